/*
 * Realm-persisted failed visit record that pairs route and visit strings with their identifiers.
 */
using Realms;

namespace CalvaTo
{
    [Preserve(AllMembers = true)]
    public class RealmFailedVisit : RealmObject
    {
        /// <summary>
        /// Unlike the other records, this key has no default, so it stays null until assigned.
        /// </summary>
        [PrimaryKey]
        [Preserve]
        public string ID { get; set; }

        [Preserve]
        public string Route { get; set; }

        [Preserve]
        public string Visit { get; set; }

        [Preserve]
        public string RouteId { get; set; }

        [Preserve]
        public int VisitId { get; set; }
    }
}
