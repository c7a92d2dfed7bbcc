/*
 * Maps each of three Device values to a fixed GUID and back, using one shared dictionary.
 */
using System;
using System.Collections.Generic;

namespace GarvaNia.DriverFramework
{
    public static class Extensions
    {
        static readonly Dictionary<Device, Guid> DeviceDetails = new Dictionary<Device, Guid>
        {
                { Device.Video,new Guid("9b102fef-da76-4719-9228-02be38ebb00c")},
                { Device.Audio,new Guid("956a5740-9a01-47d3-9d5e-249552730f2f")},
                { Device.Gps,new Guid("9e47cce5-9a17-47a7-a09b-67574c4b13c6")}
            };

        /// <summary>
        /// The dictionary indexer throws KeyNotFoundException for a device that is not in the map.
        /// </summary>
        public static Guid Guid(this Device device)
        {
            return DeviceDetails[device];
        }

        /// <summary>
        /// Does a linear search over the entries. An unknown GUID throws
        /// ArgumentOutOfRangeException rather than returning a default device.
        /// </summary>
        public static Device GetDevice(this Guid guid)
        {
            foreach (var x in DeviceDetails)
            {
                if (x.Value == guid) { return x.Key; }
            }
            throw new ArgumentOutOfRangeException(nameof(guid), string.Format("Unknown guid {0}", guid));
        }

    }
}
