using Realms;
using System;
using System.Collections.Generic;

namespace CalvaTo
{
    /// <summary>
    /// A pick visit and its drop visit with the packages carried between them. The member names
    /// are those of JsonVisitPair, which Utils.PropertyCopy copies by name.
    /// </summary>
    [Preserve(AllMembers = true)]
    public class RealmVisitPair : RealmObject
    {
        [PrimaryKey]
        [Preserve]
        public string ID { get; set; } = Guid.NewGuid().ToString();

        [Preserve]
        public int pickVisitId { get; set; }

        [Preserve]
        public int dropVisitId { get; set; }

        [Preserve]
        public bool? AllowMagazineUnitInput { get; set; }

        [Preserve]
        public IList<RealmPlannedPackage> planPkgs { get; }

        [Preserve]
        public IList<RealmPlannedPackage> unplPkgs { get; }

        [Preserve]
        public IList<RealmAdditionalInfo> additionalInfos { get; }
    }
}
