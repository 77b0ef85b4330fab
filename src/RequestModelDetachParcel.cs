/*
 * Request body naming a parcel to detach, with an optional terminal work place id.
 */
using Newtonsoft.Json;

namespace CalvaTo
{
    public class RequestModelDetachParcel : JsonBase
    {
        public string parcelIdent { get; set; }
        public int? terminalWorkPlaceId { get; set; }
        
    }
}
