// Example host: does the recording server's part through the stand-in framework. It loads the
// driver, connects one hardware and asks for its layout, live frames, playback and PTZ.
// Usage: GarvaNia.Example <cloud address> <user:deviceGuid> <password>
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Text;
using System.Threading;
using VideoOS.Platform.DriverFramework.Data;
using VideoOS.Platform.DriverFramework.Data.Ptz;
using VideoOS.Platform.DriverFramework.Data.Settings;
using VideoOS.Platform.DriverFramework.Definitions;

// Fewer than three arguments throw IndexOutOfRangeException here, and an address that is not an
// absolute URI throws UriFormatException.
var uri = new Uri(args[0]);
var userName = args[1];
// GetContainer and Connect take the password as a SecureString, so the argument is copied into one
// char by char.
var password = new SecureString();
foreach (var c in args[2])
{
    password.AppendChar(c);
}
var settings = new List<HardwareSetting>();

var definition = new GarvaNia.DriverFramework.DriverDefinition();
var info = definition.DriverInfo;
Console.WriteLine($"Driver {info.Name} ({info.GroupName}) {info.Version} id {info.Id}");
foreach (var product in info.SupportedProducts)
{
    Console.WriteLine($"  product {product.Name} {product.Id}");
}

// A failed Connect is only printed, and the steps below still run.
var container = definition.GetContainer(uri, userName, password, settings);
try
{
    container.ConnectionManager.Connect(uri, userName, password, settings);
    Console.WriteLine("Connected");
}
catch (Exception e)
{
    Console.WriteLine($"Connect failed: {e.GetType().Name}: {e.Message}");
}

try
{
    var product = container.ConfigurationManager.GetProductInformation();
    Console.WriteLine($"Product {product.ProductName} {product.ProductId} MAC {product.MacAddress} firmware {product.Firmware} serial {product.SerialNumber} name {product.HardwareName}");
}
catch (Exception e)
{
    Console.WriteLine($"Product information failed: {e.GetType().Name}: {e.Message}");
}

// A null device list becomes an empty one, so every later phase then has nothing to do.
var devices = container.ConfigurationManager.GetDevices() ?? new List<DeviceDefinitionBase>();
Console.WriteLine("Layout:");
foreach (var device in devices)
{
    // Only a camera with a non-null PtzSupport is marked; the as cast gives null for other
    // devices.
    var ptz = (device as CameraDeviceDefinition)?.PtzSupport != null ? " with PTZ" : "";
    Console.WriteLine($"  {device.GetType().Name} '{device.DisplayName}' {device.DeviceId}{ptz}: {string.Join(", ", device.Streams.Select(s => $"{s.DisplayName} {s.ReferenceId}"))}");
}

// Live: one session per stream, polled together for a few seconds.
var sessions = devices.SelectMany(d => d.Streams.Select(s => (Name: $"{d.DisplayName}/{s.DisplayName}", Id: SafeOpen(d.DeviceId, s.ReferenceId))))
    .Where(s => s.Id != Guid.Empty).ToList();
// Sessions that failed to open were filtered out as Guid.Empty, so every key here is an opened
// session.
var counts = sessions.ToDictionary(s => s.Id, s => 0);
// Polling ends when 15 seconds pass or every session has 4 frames. Each pass waits up to 100 ms
// per session still under 4, e.g. at most 300 ms for 3 such sessions.
var deadline = DateTime.UtcNow + TimeSpan.FromSeconds(15);
while (sessions.Count > 0 && DateTime.UtcNow < deadline && counts.Values.Any(n => n < 4))
{
    foreach (var (name, id) in sessions.Where(s => counts[s.Id] < 4))
    {
        var result = container.StreamManager.GetLiveFrame(id, TimeSpan.FromMilliseconds(100));
        // A result without a header is not counted, and that session is asked again on the next
        // pass.
        if (result.Header != null)
        {
            counts[id]++;
            Console.WriteLine($"  live {name}: {Describe(result.Header, result.Data)}");
        }
    }
}
foreach (var (name, id) in sessions)
{
    Console.WriteLine($"  live {name}: {counts[id]} frames");
    container.StreamManager.CloseSession(id);
}

// Playback: each device from its first recording, a few steps on.
foreach (var device in devices)
{
    Console.WriteLine($"Playback of {device.DisplayName}:");
    try
    {
        var playback = container.PlaybackManager;
        // Nothing is read unless the move to the first recording succeeds; the id is destroyed
        // either way when no call throws.
        var id = playback.Create(device.DeviceId);
        if (playback.Navigate(id, NavigateCriteria.FirstRecording))
        {
            // Up to four reads, each after a successful move to the next sequence, stopping early
            // when there is no next one.
            for (int step = 0; step < 4; step++)
            {
                Print("read", playback.ReadData(id));
                if (!playback.Navigate(id, NavigateCriteria.NextSequence))
                {
                    break;
                }
            }
            if (playback.Navigate(id, NavigateCriteria.LastRecording))
            {
                Print("last recording", playback.ReadData(id));
            }
            foreach (var sequence in playback.GetSequences(id, SequenceType.RecordingSequence, DateTime.UtcNow, TimeSpan.FromDays(30), 10, TimeSpan.Zero, 0))
            {
                Console.WriteLine($"  sequence {sequence.StartDateTime:O} - {sequence.EndDateTime:O}");
            }
        }
        playback.Destroy(id);
    }
    catch (Exception e)
    {
        Console.WriteLine($"  failed: {e.GetType().Name}: {e.Message}");
    }
}

// PTZ, where the layout offers it.
foreach (var camera in devices.OfType<CameraDeviceDefinition>().Where(c => c.PtzSupport != null))
{
    var ptz = container.PtzManager;
    Console.WriteLine($"PTZ of {camera.DisplayName}: presets [{string.Join(", ", ptz.GetPresets(camera.DeviceId))}]");
    // A default move request is sent, and the position is read back after it.
    ptz.MoveAbsolute(camera.DeviceId, new PtzMoveAbsoluteData());
    var position = ptz.GetAbsolutePosition(camera.DeviceId);
    Console.WriteLine($"  after a move: pan {position.Pan}, tilt {position.Tilt}, zoom {position.Zoom}");
}

container.ConnectionManager.Close();
Console.WriteLine("Closed");

// A reference id that is not a GUID makes the Guid constructor throw FormatException, which is
// caught like any open failure. The returned Guid.Empty then drops that stream from the live
// phase.
Guid SafeOpen(string deviceId, string streamId)
{
    try
    {
        return container.StreamManager.OpenSession(deviceId, new Guid(streamId));
    }
    catch (Exception e)
    {
        Console.WriteLine($"  live session on {deviceId} failed: {e.GetType().Name}: {e.Message}");
        return Guid.Empty;
    }
}

// Previous and next print in round-trip O format, then each frame through Describe.
static void Print(string what, PlaybackReadResponse response)
{
    Console.WriteLine($"  {what}: recording {response.SequenceNumber}, previous {response.Previous:O}, next {response.Next:O}");
    foreach (var frame in response.Frames)
    {
        Console.WriteLine($"    {Describe(frame.Header, frame.Data)}");
    }
}

// Picks the arm by the header's runtime type. Video shows its first 6 bytes and audio its first 7
// as hex, with Math.Min keeping short data in range. Any other header shows only its type and
// sequence number.
static string Describe(BaseDataHeader header, byte[] data) => header switch
{
    VideoHeader video => $"video codec {video.CodecType} #{video.SequenceNumber} {video.Length} bytes sync {video.SyncFrame} at {video.TimestampFrame:O} starts {BitConverter.ToString(data, 0, Math.Min(6, data.Length))}",
    AudioHeader audio => $"audio codec {audio.CodecType}/{audio.CodecSubtype} #{audio.SequenceNumber} {data.Length} bytes {audio.Frequency} Hz at {audio.Timestamp:O} starts {BitConverter.ToString(data, 0, Math.Min(7, data.Length))}",
    MetadataHeader metadata => $"metadata #{metadata.SequenceNumber} at {metadata.Timestamp:O}: {Encoding.UTF8.GetString(data)}",
    _ => $"{header.GetType().Name} #{header.SequenceNumber}"
};
