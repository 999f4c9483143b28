namespace SolleRia{internal sealed class PostingTimeWindow{public string Platform,Evidence;public string AccountName;public int Hour,PreferredMinute;public bool FromPosts;}}
