namespace SolleRia{internal sealed class PostingTimeSample{public string Id;public System.DateTime Utc;public long Value;}}
