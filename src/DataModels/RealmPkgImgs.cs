/*
 * Realm record holding a package's images as one JSON string, keyed by route, optional visit and
 * package identity; each new instance gets a random GUID primary key.
 */
using Realms;

namespace CalvaTo.DataModels
{
    internal class RealmPkgImgs : RealmObject
    {
        [PrimaryKey, Preserve]
        public string ID { get; set; } = Guid.NewGuid().ToString();

        [Preserve]
        public string RouteId { get; set; }

        [Preserve]
        public int? VisitId { get; set; }

        [Preserve]
        public string PackageIdentity { get; set; }

        [Preserve]
        public string JsonImages { get; set; }

        [Preserve]
        public RealmPkgImgs()
        { }
    }
}
