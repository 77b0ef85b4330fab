using Realms;
using System;
using System.Collections.Generic;

namespace CalvaTo
{
    /// <summary>
    /// An additional info of a visit pair, shown at pick and/or drop, for the packages listed.
    /// </summary>
    [Preserve(AllMembers = true)]
    public class RealmAdditionalInfo : RealmObject
    {
        [PrimaryKey]
        [Preserve]
        public string ID { get; set; } = Guid.NewGuid().ToString();

        [Preserve]
        public bool? ShowPick { get; set; }

        [Preserve]
        public bool? ShowDrop { get; set; }

        [Preserve]
        public string InfoText { get; set; }

        [Preserve]
        public IList<RealmAddInfPkgIdent> PackageIdents { get; }
    }

    [Preserve(AllMembers = true)]
    public class RealmAddInfPkgIdent : RealmObject
    {
        [PrimaryKey]
        [Preserve]
        public string ID { get; set; } = Guid.NewGuid().ToString();

        [Preserve]
        public string Ident { get; set; }
    }
}
