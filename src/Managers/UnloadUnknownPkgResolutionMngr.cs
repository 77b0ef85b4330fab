using System.Linq;
using System.Threading.Tasks;

namespace CalvaTo.Managers
{
    public enum ResultType
    {
        ShowRealThing,
        NotFound,
        Failed
    }

    /// <summary>
    /// A code scanned at unloading that the stop doesn't have: a parcel of the route or one the
    /// backend knows is added to the stop as unplanned; of any other code the driver is asked.
    /// </summary>
    public class UnloadUnknownPkgResolutionMngr
    {
        public static UnloadUnknownPkgResolutionMngr Current { get; } = new UnloadUnknownPkgResolutionMngr();

        public class RoutesResult
        {
            public ResultType ResultType { get; set; }
        }

        public class QueryResult
        {
            public RoutesResult RoutesResult { get; set; }
            public ResponseModelPackageStatus.JsonPackagePlanOrderInfo Package { get; set; }
            public bool OnRoute { get; set; }
        }

        public async Task<QueryResult> QueryInfoResult(string barcode, IScannResultUser user)
        {
            if (RouteScanNeed.Instance?.GetPackage(barcode) != null)
            {
                return new QueryResult { RoutesResult = new RoutesResult { ResultType = ResultType.ShowRealThing }, OnRoute = true };
            }
            var resp = await BarcodeInfoMngr.Instance.FetchInfo(barcode);
            var pkg = resp?.Packages?.FirstOrDefault(p => p.PackageIdentity == barcode);
            var type = resp == null ? ResultType.Failed : pkg != null && pkg.OrderDoesExist ? ResultType.ShowRealThing : ResultType.NotFound;
            return new QueryResult { RoutesResult = new RoutesResult { ResultType = type }, Package = pkg };
        }

        /// <summary>
        /// The parcel is added to the stop as unplanned, and scanning goes on.
        /// </summary>
        public void Resolve(QueryResult result, string barcode, IScannResultUser user)
        {
            user.GetActivity().RunOnUiThread(() => user.OnRouteOnPlaceActions(barcode));
        }
    }
}
