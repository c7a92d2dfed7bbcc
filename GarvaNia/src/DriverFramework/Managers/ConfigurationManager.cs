/*
 * Describes a connected device to the driver framework: product information read from the live
 * connection, and a device layout chosen by the device's product. The layout is a camera and
 * microphone, plus a GPS metadata device for some products. The base class calls the Build and
 * Fetch overrides. BuildDevices asks the connection manager for the product, so a connected device
 * gets its own layout and a disconnected one falls back to the T3 layout. Every camera stream
 * shares VideoStreamId, every audio stream shares AudioStreamId, and the GPS stream uses
 * GpsStreamId.
 */
using System;
using System.Collections.Generic;
using GarvaNia.Api;
using GarvaNia.Api.Models;
using Serilog;
using VideoOS.Platform.DriverFramework.Data.Settings;
using VideoOS.Platform.DriverFramework.Definitions;
using VideoOS.Platform.DriverFramework.Exceptions;
using Device = GarvaNia.Api.Models.Device;

namespace GarvaNia.DriverFramework.Managers
{
  public class ConfigurationManager : VideoOS.Platform.DriverFramework.Managers.ConfigurationManager
  {
    /// <summary>
    /// Fixed ids used as the ReferenceId of every video and audio stream built below; being static
    /// readonly, they are the same for each device layout.
    /// </summary>
    public static readonly Guid VideoStreamId = new Guid("635d859c-7b5b-4e91-a532-a9a2f6428246");
    public static readonly Guid AudioStreamId = new Guid("78e0dae6-f54f-4f3d-9feb-66e4ac6c415f");
    /// <summary>
    /// The GPS stream's ReferenceId reuses the metadata type id, so the stream and its single
    /// metadata type carry the same Guid.
    /// </summary>
    public static readonly Guid GpsStreamId = MetadataType.GpsTypeId;

    /// <summary>
    /// Casts the base container to this driver's Container; the as cast yields null if the base
    /// holds another type, and every member access here would then throw.
    /// </summary>
    private Container Container => base.Container as Container;

    public ConfigurationManager(Container container) : base(container)
    {
    }

    /// <exception cref="ConnectionLostException"></exception>
    protected override ProductInformation FetchProductInformation()
    {
      // Reading IsConnected may itself attempt a reconnect when the last check is older than the
      // connection manager's check period, so this call can block on a sign-in.
      if(!Container.ConnectionManager.IsConnected)
        throw new ConnectionLostException("Connection not established");

      var driverInfo = Container.Definition.DriverInfo;
      var device = Container.ConnectionManager.Device;

      // Product id and name are derived from the device's product value, the MAC address is
      // upper-cased, and ProductVersion comes from the driver definition rather than from the
      // device.
      return new ProductInformation
      {
        ProductId = device.Product.Guid(),
        ProductName = $"Dallabex {ProductExtensions.Name(device.Product)}",
        ProductVersion = driverInfo.Version,
        MacAddress = device.MacAddress.ToUpper(),
        Firmware = device.Version,
        FirmwareVersion = device.FirmwareVersion,
        HardwareName = device.Name,
        SerialNumber = device.SerialNumber
      };
    }

    /// <summary>
    /// Returns a new empty dictionary, so no hardware-level defaults are added.
    /// </summary>
    protected override IDictionary<string, string> BuildHardwareSettings()
    {
      // This method is used to create default values for settings recognized by all drivers
      return new Dictionary<string, string>();
    }

    /// <summary>
    /// No setup fields and no hardware events are declared; both methods return new, empty lists on
    /// each call.
    /// </summary>
    protected override ICollection<ISetupField> BuildFields()
    {
      return new List<ISetupField>();
    }

    protected override ICollection<EventDefinition> BuildHardwareEvents()
    {
      return new List<EventDefinition>();
    }

    private ICollection<DeviceDefinitionBase> BuildDevicesForMVB()
    {
      var result = new List<DeviceDefinitionBase>();
      // The bound of 1 means the loop runs only for port 0, so exactly one camera named "Camera
      // Port 0" and one microphone named "Microphone Port 0" are added.
      for (var port = 0; port < 1; port++)
      {
        // The camera gets PTZ capabilities from BuildPtzSupport; no GPS device is added for these
        // products.
        result.Add(new CameraDeviceDefinition
        {
          DisplayName = $"Camera Port {port}",
          DeviceId = Device.Video.Guid().ToString(),
          DeviceEvents = BuildDeviceEvents(),
          Settings = new Dictionary<string, string>(),
          Streams = BuildCameraStreams(),
          PtzSupport = BuildPtzSupport()
        });
        result.Add(new MicrophoneDeviceDefinition
        {
          DisplayName = $"Microphone Port {port}",
          DeviceId = Device.Audio.Guid().ToString(),
          Streams = BuildAudioStream()
        });
      }

      return result;
    }

    private ICollection<DeviceDefinitionBase> BuildDevicesForBodycam()
    {
      var result = new List<DeviceDefinitionBase>();
      // Three devices: a camera whose PtzSupport is left null so no PTZ is offered, a microphone,
      // and a GPS metadata device.
      result.Add(new CameraDeviceDefinition
      {
        DisplayName = "Camera",
        DeviceId = Device.Video.Guid().ToString(),
        DeviceEvents = BuildDeviceEvents(),
        Settings = new Dictionary<string, string>(),
        Streams = BuildCameraStreams(),
        PtzSupport = null
      });
      result.Add(new MicrophoneDeviceDefinition
      {
        DisplayName = "Microphone",
        DeviceId = Device.Audio.Guid().ToString(),
        Streams = BuildAudioStream()
      });
      result.Add(new MetadataDeviceDefinition
      {
        DisplayName = "GPS",
        DeviceId = Device.Gps.Guid().ToString(),
        Streams = BuildGpsStreams()
      });

      return result;
    }

    protected override ICollection<DeviceDefinitionBase> BuildDevices()
    {
      Product product;
      // IsConnected may trigger a reconnect; when it reports false the product defaults to T3,
      // giving the bodycam layout without reading a device.
      if (Container.ConnectionManager.IsConnected)
      {
        product = Container.ConnectionManager.Device.Product;
      }
      else
      {
        product = Product.T3;
      }

      // Example: an M2_MVB_20 device yields a camera with PTZ plus a microphone; a T2P yields a
      // camera, a microphone and GPS.
      switch (product)
      {
        case Product.M2_MVB_10:
        case Product.M2_MVB_20:
        case Product.M2_MVB_30:
          return BuildDevicesForMVB();
        case Product.T2:
        case Product.T2P:
        case Product.T3:
          return BuildDevicesForBodycam();
        // Any other product is logged by name and code, and the method returns null rather than an
        // empty list.
        default:
          Log.Error("Driver does not support the {ProductName} ({ProductCode}) product", product.Name(),
            product.Code());
          return null;
      }
    }

    private static ICollection<StreamDefinition> BuildCameraStreams()
    {
      return new List<StreamDefinition>
      {
        new StreamDefinition
        {
          DisplayName = "Video stream",
          ReferenceId = VideoStreamId.ToString(),
          Settings = new Dictionary<string, string>(),
          RemotePlaybackSupport = true
        }
      };
    }

    private static ICollection<StreamDefinition> BuildAudioStream()
    {
      return new List<StreamDefinition>
      {
        new StreamDefinition
        {
          DisplayName = "Audio stream",
          ReferenceId = AudioStreamId.ToString(),
          Settings = new Dictionary<string, string>(),
          RemotePlaybackSupport = true
        }
      };
    }

    private static ICollection<StreamDefinition> BuildGpsStreams()
    {
      return new List<StreamDefinition>
      {
        new StreamDefinition
        {
          DisplayName = "GPS stream",
          ReferenceId = GpsStreamId.ToString(),
          MetadataTypes = new List<MetadataTypeDefinition>
          {
            new MetadataTypeDefinition
            {
              // Each GPS position is declared valid for one second after its timestamp.
              DisplayName = "GPS position",
              DisplayNameId = MetadataType.GpsDisplayId,
              MetadataType = MetadataType.GpsTypeId,
              ValidTime = TimeSpan.FromSeconds(1)
            }
          },
          RemotePlaybackSupport = true
        }
      };
    }

    private static ICollection<EventDefinition> BuildDeviceEvents()
    {
      return new List<EventDefinition>();
    }

    private static PtzSupport BuildPtzSupport()
    {
      // Pan and tilt share this one instance below, so changing it changes both axes.
      var positionalMovementSupport = new PtzMoveSupport
      {
        AbsoluteSupport = true,
        AutomaticSupport = false,
        RelativeSupport = true,
        SpeedSupport = true,
        StartSupport = true,
        StopSupport = true
      };

      // Zoom matches the positional settings except that speed control is off.
      var zoomMovementSupport = new PtzMoveSupport
      {
        AbsoluteSupport = true,
        AutomaticSupport = false,
        RelativeSupport = true,
        SpeedSupport = false,
        StartSupport = true,
        StopSupport = true
      };

      var presetSupport = new PresetSupport
      {
        AbsoluteSpeedSupport = false,
        LoadFromDeviceSupport = true,
        QueryAbsolutePositionSupport = true,
        SetPresetSupport = true,
        SpeedSupport = true
      };

      return new PtzSupport
      {
        CenterSupport = true,
        DiagonalSupport = true,
        HomeSupport = true,
        RectangleSupport = true,
        PanSupport = positionalMovementSupport,
        TiltSupport = positionalMovementSupport,
        ZoomSupport = zoomMovementSupport,
        PresetSupport = presetSupport
      };
    }
  }
}
