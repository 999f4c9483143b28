namespace SolleRia
{
    /// <summary>
    /// One platform's settings in the batch dialog: whether it is posted automatically, its text
    /// and the release time given to each video.
    /// </summary>
    public sealed class BatchPublishingDestination { }

    /// <summary>
    /// A video of the batch with the platforms it still goes to. The playable path is set only for
    /// a prepared copy, which the batch removes when it ends.
    /// </summary>
    public sealed class BatchPublishingVideoDestination { }
}
