/*
 * Shapes a signed customer acknowledgement for JSON. With opt-in serialization, only the
 * attributed members are written. The signing time goes out as "dt" and the signer's name as
 * "signerName". The signature is skipped when null; otherwise it is an object holding "base64"
 * data and a header object whose "Content-Type" key names that data's type.
 */
using Newtonsoft.Json;

namespace CalvaTo
{
    [JsonObject(MemberSerialization.OptIn)]
    public class JsonCustomerAcknowledgement
    {
        [JsonIgnore]
        public string DBGuidId { get; set; }
        [JsonProperty("dt")]
        public string SignTime { get; set; }
        [JsonProperty("signature", NullValueHandling = NullValueHandling.Ignore)]
        public JsonSignature Signature { get; set; }
        string signerName;
        [JsonProperty("signerName")]
        public string SignerName
        {
            get => signerName;
            set => signerName = value;
        }
        [JsonIgnore]
        public bool? ExceptionAck { get; set; }
    }
    [JsonObject(MemberSerialization.OptIn)]
    public class JsonSignature
    {
        [JsonProperty("h")]
        public JsonContentType ContentType { get; set; }
        [JsonProperty("base64")]
        public string Base64 { get; set; }
    }
    [JsonObject(MemberSerialization.OptIn)]
    public class JsonContentType
    {
        [JsonProperty("Content-Type")]
        public string ContentType { get; set; }
    }
}
