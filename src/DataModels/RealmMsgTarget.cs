/*
 * Realm-stored audience for a message, with nullable flags for app types and for other routes or
 * users, plus lists of route ids and user idents.
 */
using System.Collections.Generic;
using Realms;

namespace CalvaTo.DataModels
{
    [Preserve(AllMembers = true)]
    public class RealmMsgTarget : RealmObject
    {
        [Preserve]
        public bool? AllMobile { get; set; }
        [Preserve]
        public bool? DriverApp { get; set; }
        [Preserve]
        public bool? TerminalApp { get; set; }
        /// <summary>
        /// The list is get-only, so entries are added or removed in place and the list itself is
        /// never replaced.
        /// </summary>
        [Preserve]
        public IList<string> RouteIds { get; }
        [Preserve]
        public bool? RouteOther { get; set; }
        [Preserve]
        public IList<string> UserIdents { get; }
        [Preserve]
        public bool? UserOther { get; set; }
    }
}
