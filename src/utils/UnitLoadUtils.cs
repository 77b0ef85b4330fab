using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace CalvaTo.utils
{
    /// <summary>
    /// Unit load lookups shared by the driver and terminal sides.
    /// </summary>
    public static class UnitLoadUtils
    {
        /// <summary>
        /// An unknown unit load comes back from the backend as a problem, thrown as DictionaryExp.
        /// </summary>
        public static async Task<(HttpStatusCode status, BackendManager.ResponseModelGetUnitLoad uls, HttpResponseMessage resp)> GetUnitLoad(string unitLoadBarCode)
        {
            var resp = await BackendManager.GetJsonRespWithPath<BackendManager.ResponseModelGetUnitLoad>(string.Format(Constants.actionGetUnitLoad, unitLoadBarCode));
            return (resp.HttpError, resp, null);
        }
    }
}
