/*
 * Describes a device as the device endpoint returns it, mapping JSON property names onto model
 * properties; DeviceTypeId is read into a Product.
 */
using Newtonsoft.Json;
using System;

namespace GarvaNia.Api.Models
{
    public class Device
    {
        [JsonProperty("id")]
        public uint Id { get; set; }

        [JsonProperty("AccountId")]
        public uint AccountId { get; set; }

        [JsonProperty("DeviceTypeId")]
        public Product Product { get; set; }

        [JsonProperty("uuid")]
        public Guid Guid { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("mac")]
        public string MacAddress { get; set; }

        [JsonProperty("serial")]
        public string SerialNumber { get; set; }

        [JsonProperty("hwversion")]
        public string HardwareVersion { get; set; }

        [JsonProperty("swversion")]
        public string FirmwareVersion { get; set; }

        [JsonProperty("comment")]
        public string Comment { get; set; }

        /// <summary>
        /// Computed and left out of serialization: hardware "2.1" with firmware "4.0" gives "2.1 -
        /// 4.0", and a null part contributes an empty string.
        /// </summary>
        [JsonIgnore]
        public string Version { get => HardwareVersion + " - " + FirmwareVersion; }
    }
}
