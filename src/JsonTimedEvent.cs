/*
 * Records a timed event read from or written to JSON: a raw "dt" time string and an optional
 * "wgs84" position. Each member keeps a bit in a shared BitVector32, DT at 1 and Wgs84 at 2, and
 * its setter hands that bit to Specified.
 */
using Newtonsoft.Json;

namespace CalvaTo
{
    [JsonObject(MemberSerialization.OptIn)]
    public class JsonTimedEvent
    {
        readonly static int MaskDT = System.Collections.Specialized.BitVector32.CreateMask();
        readonly static int MaskWgs84 = System.Collections.Specialized.BitVector32.CreateMask(JsonTimedEvent.MaskDT);
        System.Collections.Specialized.BitVector32 specifiedMask;

        private string dt;

        [JsonProperty("dt")]
        public string DT
        {
            get { return this.dt; }
            set { Specified.SetValue(ref this.specifiedMask, JsonTimedEvent.MaskDT, ref this.dt, value); }
        }

        private JsonWgs84 wgs84;

        [JsonProperty("wgs84")]
        public JsonWgs84 Wgs84
        {
            get { return this.wgs84; }
            set { Specified.SetValue(ref this.specifiedMask, JsonTimedEvent.MaskWgs84, ref this.wgs84, value); }
        }
            
        /// <summary>
        /// Only DT has a Specified property, so Json.NET can skip an unset "dt", but no such flag
        /// governs "wgs84".
        /// </summary>
        public bool DTSpecified
        {
            get { return this.specifiedMask[JsonTimedEvent.MaskDT]; }
            set { Specified.SetSpecified(ref this.specifiedMask, JsonTimedEvent.MaskDT, ref this.dt, value); }
        }         
    }    

    
}
