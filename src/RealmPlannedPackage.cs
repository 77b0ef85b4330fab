using Realms;
using System;

namespace CalvaTo
{
    /// <summary>
    /// A parcel or unit load of a stored visit pair or visit. A package holds one exception, in
    /// the Exception* fields.
    /// </summary>
    [Preserve(AllMembers = true)]
    public class RealmPlannedPackage : RealmObject
    {
        [Preserve]
        public RealmPlannedPackage(bool unplanned)
        {
            Unplanned = unplanned;
        }

        [PrimaryKey]
        [Preserve]
        public string ID { get; set; } = Guid.NewGuid().ToString();

        [Preserve]
        public string PackageIdentity { get; set; }

        [Preserve]
        public string CargoName { get; set; }

        [Preserve]
        public string PackageTypeName { get; set; }

        [Preserve]
        public string UnitLoadIdent { get; set; }

        [Preserve]
        public bool? AllAttachedPackages { get; set; }

        [Preserve]
        public bool? DeliveryDataChanged { get; set; }

        [Preserve]
        public string Task { get; set; }

        [Preserve]
        public string ExceptionCode { get; set; }

        [Preserve]
        public string ExceptionInfo { get; set; }

        [Preserve]
        public string NextDelivDate { get; set; }

        /// <summary>
        /// The exception's ExContext as its number.
        /// </summary>
        [Preserve]
        public int ExContext { get; set; }

        /// <summary>
        /// Scanned when loaded; UnloadScanned when unloaded.
        /// </summary>
        [Preserve]
        public bool Scanned { get; set; }

        [Preserve]
        public bool UnloadScanned { get; set; }

        [Preserve]
        public bool Unplanned { get; set; }

        [Preserve]
        public bool DifferentRoute { get; set; }

        [Preserve]
        public bool RemovedUnitLoad { get; set; }

        /// <summary>
        /// -1 when the JSON had no visit id.
        /// </summary>
        [Preserve]
        public int LoadVisitId { get; set; }

        [Preserve]
        public int DropVisitId { get; set; }

        /// <summary>
        /// 0 when the JSON had no need.
        /// </summary>
        [Preserve]
        public int PickNeed { get; set; }

        [Preserve]
        public int DropNeed { get; set; }

        /// <summary>
        /// The package's images as their JSON list.
        /// </summary>
        [Preserve]
        public string JsonImages { get; set; }
    }
}
