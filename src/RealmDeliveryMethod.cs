/*
 * Realm-persisted delivery method record with an identifier, a title and flags saying whether
 * placement and signature are required.
 */
using Realms;
using System;

namespace CalvaTo
{
    [Preserve(AllMembers = true)]
    class RealmDeliveryMethod : RealmObject
    {
        /// <summary>
        /// Each new instance gets a fresh GUID string as its key.
        /// </summary>
        [PrimaryKey]
        [Preserve]
        public string ID { get; set; } = Guid.NewGuid().ToString();

        [Preserve]
        public string ident { get; set; }

        [Preserve]
        public string title { get; set; }

        [Preserve]
        public bool needPlacement { get; set; }

        [Preserve]
        public bool needSignature { get; set; }
    }
}
