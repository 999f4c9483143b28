/*
 * Plain data carriers with no behavior: the result of reviewing one video, and the outgoing HTTP
 * request and incoming reply exchanged with a review endpoint. None of the classes checks or fills
 * its values.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Runtime.Serialization.Json;

namespace SolleRia {
    /// <summary>
    /// There is no constructor, so each list property stays null until a caller assigns it, and
    /// ReviewedUtc starts as DateTime.MinValue.
    /// </summary>
    public sealed class VideoReviewMetadata {
        public string WorkspaceId { get; set; }
        public string VideoId { get; set; }
        public string SourceHash { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public List<string> Hashtags { get; set; }
        public List<string> SeoTags { get; set; }
        public string VisualSummary { get; set; }
        public List<string> Limitations { get; set; }
        public string Provider { get; set; }
        public string Model { get; set; }
        public int SampledFrameCount { get; set; }
        public List<double> SampleTimes { get; set; }
        public bool AudioReviewed { get; set; }
        public bool AiGeneratedDisclosure { get; set; }
        public DateTime ReviewedUtc { get; set; }
        // The proposals offered to the editor, best first; Title and Description hold the one
        // chosen.
        public List<string> Titles { get; set; }
        public List<string> Captions { get; set; }
    }

    public sealed class VideoReviewHttpRequest {
        public Uri Endpoint { get; set; }
        public string JsonBody { get; set; }
        public Dictionary<string, string> Headers { get; set; }
    }

    /// <summary>
    /// Holds the raw status code and body text exactly as set; nothing here parses or validates
    /// them.
    /// </summary>
    public sealed class VideoReviewHttpReply {
        public int StatusCode { get; set; }
        public string Body { get; set; }
    }
}
