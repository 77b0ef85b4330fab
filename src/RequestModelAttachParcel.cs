/*
 * Request body naming a parcel, the unit load it is attached to and an optional terminal work
 * place id.
 */
namespace CalvaTo
{
    public class RequestModelAttachParcel : JsonBase
    {
        public string parcelIdent { get; set; }
        public string unitLoadIdent { get; set; }
        public int? terminalWorkPlaceId { get; set; }
    }
}
