/*
 * JSON record pairing a device serial number with an error text.
 */
using Newtonsoft.Json;

namespace QuasaVo.RDService.Entities
{
    class DeviceEvent
    {
        [JsonProperty("serialNo")]
        public string SerialNumber { get; set; }
        [JsonProperty("error")]
        public string Error { get; set; }

        internal DeviceEvent() { }
    }
}
