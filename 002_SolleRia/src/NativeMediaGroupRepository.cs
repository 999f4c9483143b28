/*
 * Holds confirmed links between media items and groups, each with evidence, link time and the
 * member's platform, account and remote identity, plus a per-workspace container of such links.
 * NativeMediaGroupLookup indexes links by item key into a group id and answers only for its own
 * workspace, building keys with NativeMediaGroupRepository.ItemKey.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Script.Serialization;

namespace SolleRia {
    public class MediaGroupMember {
        public string Platform { get; set; }
        public string AccountId { get; set; }
        public string RemoteId { get; set; }
        public string ObservationKey { get; set; }
        public string SourceHash { get; set; }
    }
    public class ConfirmedMediaGroupLink {
        public string ItemKey { get; set; }
        public string GroupId { get; set; }
        public string Evidence { get; set; }
        public DateTime LinkedUtc { get; set; }
        public MediaGroupMember Member { get; set; }
    }
    internal class MediaGroupVault {
        public string WorkspaceId { get; set; }
        public List<ConfirmedMediaGroupLink> Links { get; set; }
    }

    // Display-only snapshot of confirmed media links for one workspace.
    public sealed class NativeMediaGroupLookup {
        private readonly string workspace;
        private readonly Dictionary<string, string> groups;
        internal NativeMediaGroupLookup(string owner, IEnumerable<ConfirmedMediaGroupLink> links) {
            workspace = owner;
            // ToDictionary throws if two links share an ItemKey, so each item key maps to exactly
            // one group.
            this.groups = links.ToDictionary(link => link.ItemKey, link => link.GroupId);
        }
        public string LookupCalendarItem(string owner, string platform, string account, string remote, string observation, string permalink) {
            // The callback given to SourceGroup resolves a remote id passed to it through Lookup,
            // with the other arguments unchanged.
            return CalendarRemoteIdentity.SourceGroup(platform, remote, permalink, id => Lookup(owner, platform, account, id, observation));
        }
        public string Lookup(string owner, string platform, string account, string remote, string observation) {
            // A different owner gets null, so the snapshot never answers with another workspace's
            // groups.
            if (owner != workspace) return null;
            string group;
            return groups.TryGetValue(NativeMediaGroupRepository.ItemKey(platform, account, remote, observation), out group) ? group : null;
        }
    }
}
