/*
 * Realm-stored unit record holding a count, a type code, a task, and the pick and drop visit ids.
 */
using Realms;

namespace CalvaTo.DataModels
{
    [Preserve(AllMembers = true)]
    public class RealmMagazineUnit : RealmObject
    {
        /// <summary>
        /// Each new instance generates its own GUID string as the primary key unless another value
        /// is assigned.
        /// </summary>
        [PrimaryKey]
        [Preserve]
        public string ID { get; set; } = System.Guid.NewGuid().ToString();
        [Preserve]
        public int Count { get; set; } = 0;
        [Preserve]
        public string? TypeCode { get; set; }
        [Preserve]
        public string? Task { get; set; }
        [Preserve]
        public int PickVisitId { get; set; } = 0;
        [Preserve]
        public int DropVisitId { get; set; } = 0;
    }
}
