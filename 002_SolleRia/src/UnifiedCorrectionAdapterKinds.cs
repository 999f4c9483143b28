namespace SolleRia
{
    /// <summary>
    /// An adapter that moves a platform's own native schedule. Its readback is proved by
    /// NativeScheduleVerified, and only it may report FailedNotSent from its operation journal.
    /// </summary>
    public interface INativeScheduleCorrectionAdapter : IUnifiedCorrectionAdapter { }
    /// <summary>
    /// An adapter that moves an unsent local app job ("appjob:" remote ids). Its readback is
    /// proved by LocalJobVerified with status "AppScheduled"; it is not a native schedule.
    /// </summary>
    public interface IAppJobCorrectionAdapter : IUnifiedCorrectionAdapter { }
    /// <summary>
    /// An adapter that corrects by creating a later replacement copy instead of moving the post.
    /// Its proof names the replacement id and phase; routine runs and in-place checks skip it.
    /// </summary>
    public interface IReplacementCorrectionAdapter : IUnifiedCorrectionAdapter { }
}
