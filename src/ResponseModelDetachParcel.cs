/*
 * Response holding the parcel ident and unit load ident, matched to the JSON by their property
 * names.
 */
using Newtonsoft.Json;

namespace CalvaTo
{
    public class ResponseModelDetachParcel : JsonBase
    {
        public string ParcelIdent { get; set; }
        public string UnitLoadIdent { get; set; }
    }

}
