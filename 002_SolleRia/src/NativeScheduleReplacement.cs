/*
 * Declares the contracts for replacing a natively scheduled post. A provider's five methods all
 * take the same replacement request, two recovery interfaces also take that request, and a
 * delegate carries TikTok commands with an expected username.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
namespace SolleRia {
 public interface INativeScheduleReplacementProvider {
  Task<NativeReplacementPreflight> PreflightAsync(NativeScheduleReplacementRequest request, CancellationToken cancellation);
  /// <summary>
  /// Returns a string. DeleteOldAsync and VerifyReplacementAsync each take a replacement id string,
  /// and the beforeDispatch callback is passed on to the implementation.
  /// </summary>
  Task<string> CreateAsync(NativeScheduleReplacementRequest request, Action beforeDispatch, CancellationToken cancellation);
  Task<NativeReplacementEvidence> VerifyReplacementAsync(NativeScheduleReplacementRequest request, string knownReplacementId, CancellationToken cancellation);
  /// <summary>
  /// Needs a NativeReplacementDeleteApproval argument as well as the replacement id.
  /// </summary>
  Task DeleteOldAsync(NativeScheduleReplacementRequest request, string replacementId, NativeReplacementDeleteApproval approval, Action beforeDispatch, CancellationToken cancellation);
  Task<NativeOldAbsenceEvidence> VerifyOldAbsentAsync(NativeScheduleReplacementRequest request, CancellationToken cancellation);
 }
 public interface INativePreparationRecovery { Task<bool> RecoverBeforeUploadAsync(NativeScheduleReplacementRequest request,CancellationToken cancellation); }
 public interface INativeExternalRemovalRecovery { Task<NativeOldAbsenceEvidence> ReconcileRemovalAsync(NativeScheduleReplacementRequest request,CancellationToken cancellation); }
 public delegate Task<Dictionary<string,object>> NativeTikTokCommand(string command,string workspace,string pageId,string expectedUsername,Dictionary<string,object> request,CancellationToken cancellation);
}
