using System.Collections.Generic;

namespace SolleRia
{
    /// <summary>
    /// What the caption editor sends with one draft request: the creator's description of the
    /// video, the keywords and hashtags copied from another video, and the disclosure chosen.
    /// </summary>
    public sealed class CaptionRequest
    {
        public string ContextText { get; set; }
        public IEnumerable<string> KeywordSeed { get; set; }
        public IEnumerable<string> HashtagSeed { get; set; }
        public bool IntendedAiDisclosure { get; set; }
    }
}
