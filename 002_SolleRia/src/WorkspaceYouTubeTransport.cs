/*
 * Declares synchronous per-workspace read contracts for YouTube and Meta snapshots, identities and
 * schedules, plus native schedule batches selected by platform.
 */
using System.Collections.Generic;
namespace SolleRia {
 public interface IWorkspaceYouTubeSnapshotSource { YouTubeReadSnapshot YouTubeSnapshot(string workspace); }
 public interface IWorkspaceScheduleSource {
  bool YouTubeComplete(string workspace);
  AccountIdentity YouTubeIdentity(string workspace);
  /// <summary>
  /// This is the only read here that takes a zone as well as the workspace.
  /// </summary>
  List<RemoteScheduledPost> YouTubeSchedule(string workspace,string zone);
  MetaReadIdentity MetaIdentity(string workspace);
  MetaReadSnapshot MetaSnapshot(string workspace);
  List<NativeScheduleBatch> NativeBatches(string workspace,string platform);
 }
}
