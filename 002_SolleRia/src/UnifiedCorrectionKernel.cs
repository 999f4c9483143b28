/*
 * Declares the correction kernel's contracts. Adapters report a capability and read or apply a
 * correction action. Workspaces supply schedule items, a delegate runs the QR connect, and an enum
 * gives three results for queueing a pending Meta read.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace SolleRia {
 #region Kernel
 public interface IScopedUnifiedCorrectionAdapter{bool Supports(UnifiedCorrectionAction action);}
 public interface IWorkspaceAppJobSource{List<WorkspaceScheduleItem> AppJobs(string workspace);}
 internal interface IWorkspaceTikTokHistorySource{List<WorkspaceScheduleItem> TikTokHistory(string workspace);}
 internal delegate Task<TikTokAccountIdentity> TikTokQrConnect(Action<string>showCode,Action<string>progress,CancellationToken cancel);
 public interface IUnifiedCorrectionAdapter {
  UnifiedCorrectionCapability Capability{get;}
  Task<UnifiedCorrectionObservation> ReadAsync(UnifiedCorrectionAction action,CancellationToken cancellation);
  /// <summary>
  /// Unlike ReadAsync, this method also takes a beforeDispatch callback, which is handed to the
  /// implementation.
  /// </summary>
  Task<UnifiedCorrectionObservation> ApplyAsync(UnifiedCorrectionAction action,Action beforeDispatch,CancellationToken cancellation);
 }
 public enum PendingMetaReadResult{Queued,AlreadyQueued,Rejected}
 #endregion
}
