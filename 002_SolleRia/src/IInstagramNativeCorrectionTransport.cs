/*
 * Declares a transport that reads an Instagram native schedule proof for a correction action, and
 * reschedules when given that earlier proof.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
namespace SolleRia {
 public interface IInstagramNativeCorrectionTransport{Task<InstagramNativeScheduleProof> ReadAsync(UnifiedCorrectionAction action,CancellationToken cancellation);Task<InstagramNativeScheduleProof> RescheduleAsync(UnifiedCorrectionAction action,InstagramNativeScheduleProof original,Action beforeDispatch,CancellationToken cancellation);}
}
