using System.Collections.Generic;
using System.Linq;

namespace SolleRia
{
    public partial class MainWindow
    {
        /// <summary>The active workspace's videos, removed ones included.</summary>
        IEnumerable<Video> Videos { get { return state.Videos.Where(v => v.WorkspaceId == Wid); } }

        /// <summary>The active workspace's calendar entries.</summary>
        IEnumerable<ScheduledPost> Posts { get { return state.Posts.Where(p => p.WorkspaceId == Wid); } }
    }
}
