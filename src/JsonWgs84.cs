/*
 * Holds a WGS84 coordinate pair for Json.NET, written as lat and lon. Each nullable double is set
 * through Specified.SetValue with its own bit in specifiedMask, and LatitudeSpecified and
 * LongitudeSpecified report those bits, so Json.NET decides separately for each coordinate whether
 * to write it.
 */
using Newtonsoft.Json;
using System.Collections.Specialized;
using static CalvaTo.Database;

namespace CalvaTo
{
    [JsonObject(MemberSerialization.OptIn)]
    public class JsonWgs84
    {
        private BitVector32 specifiedMask;

        /// <summary>
        /// MaskLatitude is 1 and MaskLongitude 2.
        /// </summary>
        private static readonly int MaskLatitude = BitVector32.CreateMask();
        private static readonly int MaskLongitude = BitVector32.CreateMask(MaskLatitude);

        [JsonProperty("lat")]
        public double? Latitude
        {
            get => latitude;
            set => Specified.SetValue(ref specifiedMask, MaskLatitude, ref latitude, value);
        }

        public bool LatitudeSpecified
        {
            get => specifiedMask[MaskLatitude];
            set => Specified.SetSpecified(ref specifiedMask, MaskLatitude, ref latitude, value);
        }

        [JsonProperty("lon")]
        public double? Longitude
        {
            get => longitude;
            set => Specified.SetValue(ref specifiedMask, MaskLongitude, ref longitude, value);
        }

        public bool LongitudeSpecified
        {
            get => specifiedMask[MaskLongitude];
            set => Specified.SetSpecified(ref specifiedMask, MaskLongitude, ref longitude, value);
        }

        double? latitude;
        double? longitude;
    }
}
