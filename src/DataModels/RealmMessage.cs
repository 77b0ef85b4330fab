/*
 * Realm-stored message with text, a read flag, a version, evidence, timestamps kept as strings,
 * and a linked target object describing who should see it.
 */
using System;
using Realms;

namespace CalvaTo.DataModels
{
    [Preserve(AllMembers = true)]
    public class RealmMessage : RealmObject
    {
        /// <summary>
        /// The key has no default value, so it must be set before the object is added to the realm.
        /// </summary>
        [PrimaryKey()]
        [Preserve]
        public string? ID { get; set; }
        [Preserve]
        public bool? Read { get; set; }
        [Preserve]
        public string? Version { get; set; }
        [Preserve]
        public string? Evidence { get; set; }
        [Preserve]
        public string? Text { get; set; }
        [Obsolete]
        [Preserve]
        public string? RouteIdent { get; set; }
        [Obsolete]
        [Preserve]
        public int? Properties { get; set; }
        [Preserve]
        public string? ModifiedDt { get; set; }
        [Preserve]
        public string? VisibilityStartDt { get; set; }
        [Preserve]
        public string? VisibilityEndDt { get; set; }
        /// <summary>
        /// The target is a linked Realm object, stored as a separate object and referenced here,
        /// and it may be null.
        /// </summary>
        [Preserve]
        public RealmMsgTarget? Target { get; set; }
    }
}
