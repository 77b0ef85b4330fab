using System.Collections.Generic;
using System.Linq;

namespace CalvaTo.utils
{
    /// <summary>
    /// Visits and their parcels listed once: a visit id twice has its parcels under the first, and
    /// a parcel code twice in a visit's list is kept once (the first).
    /// </summary>
    public static class DuplicateCleaner
    {
        public static Dictionary<JsonVisit, List<JsonPlannedPackage>> CleanDuplicates(Dictionary<JsonVisit, List<JsonPlannedPackage>> visitsAndPackages)
        {
            if (visitsAndPackages == null)
            {
                return null;
            }
            foreach (var same in visitsAndPackages.Keys.Where(v => v.VisitId != null).GroupBy(v => v.VisitId).Where(g => g.Count() > 1).ToList())
            {
                var first = same.First();
                foreach (var other in same.Skip(1))
                {
                    visitsAndPackages[first].AddRange(visitsAndPackages[other] ?? new List<JsonPlannedPackage>());
                    visitsAndPackages.Remove(other);
                }
            }
            foreach (var pkgs in visitsAndPackages.Values.Where(p => p != null))
            {
                var seen = new HashSet<string>();
                pkgs.RemoveAll(p => p.PackageIdentity != null && !seen.Add(p.PackageIdentity));
            }
            return visitsAndPackages;
        }

        public static List<JsonPlannedPackage> CleanDuplicates(List<JsonPlannedPackage> packages)
        {
            var seen = new HashSet<string>();
            packages?.RemoveAll(p => p.PackageIdentity != null && !seen.Add(p.PackageIdentity));
            return packages;
        }
    }
}
