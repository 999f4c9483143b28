namespace SolleRia
{
    /// <summary>Outcome of a library hover-preview self-test.</summary>
    public enum FrameState { Failed, Passed, NoVideo }
}
