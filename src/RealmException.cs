/*
 * Realm-persisted delivery exception record: a code and info text, the related task, cargo and
 * package, follow-up dates, an image URL and an integer context.
 */
using Realms;
using System;

namespace CalvaTo
{
    [Preserve(AllMembers = true)]
    public class RealmException : RealmObject
    {
        /// <summary>
        /// Defaults to a new GUID string, so unsaved instances stay distinct.
        /// </summary>
        [PrimaryKey]
        [Preserve]
        public string ID { get; set; } = Guid.NewGuid().ToString();

        [Preserve]
        public string Code { get; set; }

        [Preserve]
        public string Info { get; set; }

        /// <summary>
        /// Dates are held as plain strings, with no format enforced here.
        /// </summary>
        [Preserve]
        public string NextDelivDate { get; set; }

        [Preserve]
        public string Task { get; set; }

        [Preserve]
        public string CargoName { get; set; }

        [Preserve]
        public string PackageIdent { get; set; }

        [Preserve]
        public string NextAttemptDate { get; set; }

        [Preserve]
        public string ExImageUrl { get; set; }

        [Preserve]
        public int ExContext { get; set; }
    }
}
