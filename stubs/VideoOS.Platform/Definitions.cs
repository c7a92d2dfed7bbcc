// Plain stand-in for the recording server's driver framework: the definitions a driver describes
// itself and its hardware with.
using System;
using System.Collections.Generic;

namespace VideoOS.Platform.DriverFramework.Definitions
{
    public class DriverInfo
    {
        public DriverInfo(Guid id, string name, string groupName, string version, ICollection<ProductDefinition> supportedProducts)
        {
            Id = id;
            Name = name;
            GroupName = groupName;
            Version = version;
            SupportedProducts = supportedProducts;
        }

        public Guid Id { get; }
        public string Name { get; }
        public string GroupName { get; }
        public string Version { get; }
        public ICollection<ProductDefinition> SupportedProducts { get; }
    }

    public class ProductDefinition
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
    }

    public class ProductInformation
    {
        public Guid ProductId { get; set; }
        public string ProductName { get; set; }
        public string ProductVersion { get; set; }
        public string MacAddress { get; set; }
        public string Firmware { get; set; }
        public string FirmwareVersion { get; set; }
        public string HardwareName { get; set; }
        public string SerialNumber { get; set; }
    }

    public interface ISetupField { }

    public class EventDefinition { }

    public abstract class DeviceDefinitionBase
    {
        public string DisplayName { get; set; }
        public string DeviceId { get; set; }
        public ICollection<StreamDefinition> Streams { get; set; }
    }

    public class CameraDeviceDefinition : DeviceDefinitionBase
    {
        public ICollection<EventDefinition> DeviceEvents { get; set; }
        public IDictionary<string, string> Settings { get; set; }
        public PtzSupport PtzSupport { get; set; }
    }

    public class MicrophoneDeviceDefinition : DeviceDefinitionBase { }

    public class MetadataDeviceDefinition : DeviceDefinitionBase { }

    public class StreamDefinition
    {
        public string DisplayName { get; set; }
        public string ReferenceId { get; set; }
        public IDictionary<string, string> Settings { get; set; }
        public bool RemotePlaybackSupport { get; set; }
        public ICollection<MetadataTypeDefinition> MetadataTypes { get; set; }
    }

    public class MetadataTypeDefinition
    {
        public string DisplayName { get; set; }
        public Guid DisplayNameId { get; set; }
        public Guid MetadataType { get; set; }
        public TimeSpan ValidTime { get; set; }
    }

    public static class MetadataType
    {
        public static readonly Guid GpsTypeId = new Guid("3f8a9a2e-5b7c-4d1e-9f60-2c4b8e7d1a01");
        public static readonly Guid GpsDisplayId = new Guid("3f8a9a2e-5b7c-4d1e-9f60-2c4b8e7d1a02");
    }

    public class PtzSupport
    {
        public bool CenterSupport { get; set; }
        public bool DiagonalSupport { get; set; }
        public bool HomeSupport { get; set; }
        public bool RectangleSupport { get; set; }
        public PtzMoveSupport PanSupport { get; set; }
        public PtzMoveSupport TiltSupport { get; set; }
        public PtzMoveSupport ZoomSupport { get; set; }
        public PresetSupport PresetSupport { get; set; }
    }

    public class PtzMoveSupport
    {
        public bool AbsoluteSupport { get; set; }
        public bool AutomaticSupport { get; set; }
        public bool RelativeSupport { get; set; }
        public bool SpeedSupport { get; set; }
        public bool StartSupport { get; set; }
        public bool StopSupport { get; set; }
    }

    public class PresetSupport
    {
        public bool AbsoluteSpeedSupport { get; set; }
        public bool LoadFromDeviceSupport { get; set; }
        public bool QueryAbsolutePositionSupport { get; set; }
        public bool SetPresetSupport { get; set; }
        public bool SpeedSupport { get; set; }
    }
}
