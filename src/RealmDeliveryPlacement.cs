/*
 * Realm-persisted delivery placement record holding only an identifier and a title.
 */
using Realms;
using System;

namespace CalvaTo
{
    [Preserve(AllMembers = true)]
    class RealmDeliveryPlacement : RealmObject
    {
        /// <summary>
        /// Defaults to a new GUID string for each instance.
        /// </summary>
        [PrimaryKey]
        [Preserve]
        public string ID { get; set; } = Guid.NewGuid().ToString();

        [Preserve]
        public string ident { get; set; }

        [Preserve]
        public string title { get; set; }
    }
}
