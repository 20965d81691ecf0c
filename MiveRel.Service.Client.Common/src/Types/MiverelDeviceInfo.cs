/*
 * Result of AddDiskDevice: the new device's name, serial, size and per-node connection entries.
 */
using Newtonsoft.Json;

using System.Collections.Generic;

namespace MiveRel.Service.Client.Common.Types
{
    public class MiverelDeviceInfo
    {
        public string DeviceName { get; set; }

        public string DeviceSerial { get; set; }

        /// <summary>
        /// Lets the size arrive as a JSON number or a string. Unparsable strings become zero.
        /// </summary>
        [JsonConverter(typeof(DecimalConverter))]
        public decimal DeviceSize { get; set; }

        public ICollection<MiverelDeviceConnectionConfig> DevicesConnectionConfig { get; set; }

        public string TargetAlias { get; set; }
    }
}
