/*
 * Drives the driver end to end as a host would, one job per test, against the shared services
 * fixture. Each test gets a container from the fixture: Connect gives one already connected, and
 * NewContainer gives one on which the test calls Connect itself or none at all. The test then
 * calls the framework managers, closes the connection and asserts on headers, payload bytes,
 * database rows or captured log output. Frames, Query, Contains and Id are the shared helpers. The
 * tests share the fixture's database file and data home, and two of them swap the process-wide
 * Console.Error, so they restore it in finally.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using GarvaNia.Api;
using GarvaNia.Api.Models;
using GarvaNia.DriverFramework;
using GarvaNia.DriverFramework.Managers;
using GarvaNia.LiveStream;
using RtspClientSharp.RawFrames;
using RtspClientSharp.RawFrames.Audio;
using Serilog;
using VideoOS.Platform.DriverFramework.Data;
using VideoOS.Platform.DriverFramework.Data.Ptz;
using VideoOS.Platform.DriverFramework.Definitions;
using VideoOS.Platform.DriverFramework.Exceptions;
using Xunit;
using Device = GarvaNia.DriverFramework.Device;

namespace GarvaNia.Tests
{
    /// <summary>
    /// One test a job, through the driver as the host joins it, against the cloud replacement.
    /// </summary>
    [Collection("services")]
    public class JobTests
    {
        /// <summary>
        /// Playback assertions are measured from this time. Recording 101's video, audio and GPS
        /// frames are expected at it, the second video frame at +0.1 s, the next GOP at +2 s, and
        /// recording 102's first frame at +12 s.
        /// </summary>
        public static readonly DateTime Start101 = new DateTime(2026, 12, 13, 10, 0, 0, DateTimeKind.Utc);
        /// <summary>
        /// Each array is a four-byte Annex B start code followed by an H.264 NAL header byte.
        /// Finding one in a frame shows that NAL unit is present with start-code framing, not a
        /// length prefix.
        /// </summary>
        private static readonly byte[] Sps = { 0, 0, 0, 1, 0x67 };
        private static readonly byte[] Pps = { 0, 0, 0, 1, 0x68 };
        private static readonly byte[] Idr = { 0, 0, 0, 1, 0x65 };

        /// <summary>
        /// The fixture the tests read the cloud address, product ids, password, recording bytes and
        /// paths from.
        /// </summary>
        private readonly Services _services;

        public JobTests(Services services)
        {
            _services = services;
        }

        /// <summary>
        /// The Guid in its default hyphenated string form, which is what the Layout test compares
        /// DeviceId with.
        /// </summary>
        public static string Id(Device device) => device.Guid().ToString();

        /// <summary>
        /// The span IndexOf looks for the whole byte sequence, not a single byte. An empty part
        /// would match at 0.
        /// </summary>
        public static bool Contains(byte[] data, byte[] part) => data.AsSpan().IndexOf(part) >= 0;

        /// <summary>
        /// Polls the session with 200 ms waits until count frames have come or the deadline passes.
        /// Results without a header (the no-new-data result) are skipped. The count is then
        /// asserted, so a slow stream fails here rather than in later indexing. The deadline is
        /// only checked between polls.
        /// </summary>
        public static List<GetLiveFrameResult> Frames(VideoOS.Platform.DriverFramework.Managers.SessionEnabledStreamManager streams, Guid session, int count, int seconds)
        {
            var frames = new List<GetLiveFrameResult>();
            for (var deadline = DateTime.UtcNow.AddSeconds(seconds); frames.Count < count && DateTime.UtcNow < deadline;)
            {
                var result = streams.GetLiveFrame(session, TimeSpan.FromMilliseconds(200));
                if (result.Header != null)
                {
                    frames.Add(result);
                }
            }
            Assert.Equal(count, frames.Count);
            return frames;
        }

        /// <summary>
        /// Opens a fresh SQLite connection on each call and collects only the first column of every
        /// row, read as a 64-bit integer.
        /// </summary>
        public static List<long> Query(string database, string sql)
        {
            using var connection = new SQLiteConnection($"Data Source={database}");
            connection.Open();
            using var command = new SQLiteCommand(sql, connection);
            using var reader = command.ExecuteReader();
            var values = new List<long>();
            while (reader.Read())
            {
                values.Add(reader.GetInt64(0));
            }
            return values;
        }

        [Fact]
        public void Registration_GivesTheDriverInfo()
        {
            // DriverInfo comes from the definition alone, so this test needs no connection or
            // fixture.
            var info = new DriverDefinition().DriverInfo;

            Assert.Equal(new Guid("d2052773-cd44-4a13-80ae-0cc7960e7197"), info.Id);
            Assert.Equal("Dallabex", info.Name);
            Assert.Equal("Dallabex", info.GroupName);
            // The expected version is read from the driver assembly itself, so the test follows
            // whatever version that assembly is built with.
            Assert.Equal(typeof(DriverDefinition).Assembly.GetName().Version.ToString(), info.Version);
            Assert.Equal(new[] { "T2 Bodycam", "T2+ Bodycam", "T3 Bodycam" }, info.SupportedProducts.Select(p => p.Name));
            // This is the same product id that a connected T3 reports in the next test.
            Assert.Equal(new Guid("b056c2b8-9ab2-477f-8a86-eb8bbbe7f40c"), info.SupportedProducts.Last().Id);
        }

        [Fact]
        public void Connect_SignsInAndGivesTheProductInformation()
        {
            var container = _services.Connect(Services.T3);
            var product = container.ConfigurationManager.GetProductInformation();
            // The connection is closed before any assert, so a failing assert cannot leave it
            // open.
            container.ConnectionManager.Close();

            Assert.Equal(new Guid("b056c2b8-9ab2-477f-8a86-eb8bbbe7f40c"), product.ProductId);
            Assert.Equal("Dallabex T3 Bodycam", product.ProductName);
            Assert.Equal("00:1A:2B:3C:4D:11", product.MacAddress);
            Assert.Equal("1.2 - 3.4.5", product.Firmware);
            Assert.Equal("T3-000011", product.SerialNumber);
            Assert.Equal("T3 Bodycam 11", product.HardwareName);
        }

        [Fact]
        public void Connect_RefusesAWrongPasswordAndAUserWithoutDevice()
        {
            // A container that is not connected yet, so the test can try each set of credentials
            // by hand.
            var connection = _services.NewContainer(Services.T3).ConnectionManager;
            var error = new StringWriter();
            var original = Console.Error;
            // The driver log sink writes to standard error. Console.Error is process-wide, so the
            // original writer is put back in finally.
            Console.SetError(error);
            try
            {
                // The process-wide logger as DriverDefinition sets it up.
                Log.Logger = new LoggerConfiguration().MinimumLevel.Debug().WriteTo.DriverLogSink().CreateLogger();
                // The user name is "demo:" followed by the device id. A wrong password must come
                // out as exactly AuthenticationException.
                Assert.Throws<AuthenticationException>(() => connection.Connect(_services.Cloud, "demo:" + Services.T3, Services.Secure("wrong"), null));
                // Straight after the refusal the right password connects, and the driver still logs.
                connection.Connect(_services.Cloud, "demo:" + Services.T3, Services.Secure(Services.Password), null);
            }
            finally
            {
                Console.SetError(original);
            }
            Assert.Contains("Found device " + Services.T3, error.ToString());
            // Only "demo", without a device id, is refused the same way even with the right
            // password.
            Assert.Throws<AuthenticationException>(() => connection.Connect(_services.Cloud, "demo", Services.Secure(Services.Password), null));
        }

        [Fact]
        public void Layout_FollowsTheProduct()
        {
            var t3 = _services.Connect(Services.T3);
            var bodycam = t3.ConfigurationManager.GetDevices().ToList();
            t3.ConnectionManager.Close();
            // A T3 bodycam lists camera, microphone and GPS metadata devices in that order, and
            // its camera has no PTZ.
            Assert.Equal(new[] { typeof(CameraDeviceDefinition), typeof(MicrophoneDeviceDefinition), typeof(MetadataDeviceDefinition) }, bodycam.Select(d => d.GetType()));
            Assert.Equal(new[] { Id(Device.Video), Id(Device.Audio), Id(Device.Gps) }, bodycam.Select(d => d.DeviceId));
            Assert.Null(((CameraDeviceDefinition)bodycam[0]).PtzSupport);
            // AudioStreamId is the driver's own ConfigurationManager constant, not the
            // framework's, and it is also the stream id the live tests open sessions with.
            Assert.Equal(ConfigurationManager.AudioStreamId.ToString(), bodycam[1].Streams.Single().ReferenceId);
            Assert.Equal(MetadataType.GpsTypeId, bodycam[2].Streams.Single().MetadataTypes.Single().MetadataType);

            var mvb = _services.NewContainer(Services.MVB);
            // Assert.Throws only accepts exactly Exception, not a subclass. Even though Connect
            // fails, GetDevices still gives the MVB layout, with one camera and one microphone
            // port.
            Assert.Throws<Exception>(() => mvb.ConnectionManager.Connect(_services.Cloud, "demo:" + Services.MVB, Services.Secure(Services.Password), null));
            var box = mvb.ConfigurationManager.GetDevices().ToList();
            Assert.Equal(new[] { "Camera Port 0", "Microphone Port 0" }, box.Select(d => d.DisplayName));
            Assert.True(((CameraDeviceDefinition)box[0]).PtzSupport.PanSupport.AbsoluteSupport);

            // A T3 container that is never connected still lists three devices, so the layout does
            // not need a connection.
            Assert.Equal(3, _services.NewContainer(Services.T3).ConfigurationManager.GetDevices().Count);

            var t1 = _services.NewContainer(Services.T1);
            Assert.Throws<Exception>(() => t1.ConnectionManager.Connect(_services.Cloud, "demo:" + Services.T1, Services.Secure(Services.Password), null));
            // After a failed T1 Connect, GetDevices gives null rather than an empty collection.
            Assert.Null(t1.ConfigurationManager.GetDevices());
        }

        [Fact]
        public void LiveStreamOfT3_GivesH264AndMuLawFrames()
        {
            // The T2 live test does not call this before reading frames.
            _services.StartCamera();
            var container = _services.Connect(Services.T3);
            var streams = container.StreamManager;
            var video = streams.OpenSession(Id(Device.Video), ConfigurationManager.VideoStreamId);
            var audio = streams.OpenSession(Id(Device.Audio), ConfigurationManager.AudioStreamId);

            var pictures = Frames(streams, video, 2, 30);
            var sound = Frames(streams, audio, 1, 10).Single();
            streams.CloseSession(video);
            streams.CloseSession(audio);
            container.ConnectionManager.Close();

            var first = (VideoHeader)pictures[0].Header;
            var second = (VideoHeader)pictures[1].Header;
            // The first frame must be a sync frame that begins with SPS and also carries PPS and
            // IDR. The second is a delta frame numbered one higher, whose sync timestamp is the
            // first frame's timestamp.
            Assert.Equal(10u, first.CodecType);
            Assert.True(first.SyncFrame);
            Assert.Equal(Sps, pictures[0].Data.Take(5));
            Assert.True(Contains(pictures[0].Data, Pps) && Contains(pictures[0].Data, Idr));
            Assert.False(second.SyncFrame);
            Assert.Equal(first.SequenceNumber + 1, second.SequenceNumber);
            Assert.True(second.TimestampFrame > first.TimestampFrame);
            Assert.Equal(first.TimestampFrame, second.TimestampSync);

            var soundHeader = (AudioHeader)sound.Header;
            Assert.Equal((3u, 1u, 8000), (soundHeader.CodecType, soundHeader.CodecSubtype, soundHeader.Frequency));
            // The header length must match the payload byte count.
            Assert.Equal((ulong)sound.Data.Length, soundHeader.Length);

            // A G.726-32 frame: 80 bytes of 4-bit coded samples.
            var g726 = new FrameFeed();
            // The stream id is enabled before a frame is received and disabled after TakeFrame,
            // all without any RTSP connection.
            g726.Enable(ConfigurationManager.AudioStreamId);
            g726.Receive(new RawG726Frame(DateTime.UtcNow, new ArraySegment<byte>(new byte[80]), 4));
            var adpcm = (AudioHeader)g726.TakeFrame(ConfigurationManager.AudioStreamId).Header;
            g726.Disable(ConfigurationManager.AudioStreamId);
            // 80 coded bytes × 8 bits ÷ 4 bits per sample gives the 160 samples expected in
            // SampleCount.
            Assert.Equal((9u, 3u, 160), (adpcm.CodecType, adpcm.CodecSubtype, adpcm.SampleCount));
        }

        /// <summary>
        /// The RTSP live stream's frame handling, fed by hand; its address is never there.
        /// </summary>
        private class FrameFeed : MuxedLiveStreamRtsp
        {
            /// <summary>
            /// With no address there is nothing to connect to, so frames only arrive through
            /// Receive.
            /// </summary>
            protected override Uri RtspUri() => null;

            /// <summary>
            /// Hands the frame to the base class's ReceiveFrame with this feed as the sender.
            /// </summary>
            public void Receive(RawFrame frame) => ReceiveFrame(this, frame);
        }

        [Fact]
        public void LiveStreamOfT2_GivesTheLogoAndSilenceOnceASecond()
        {
            var container = _services.Connect(Services.T2);
            var streams = container.StreamManager;
            var video = streams.OpenSession(Id(Device.Video), ConfigurationManager.VideoStreamId);
            var audio = streams.OpenSession(Id(Device.Audio), ConfigurationManager.AudioStreamId);

            // T2 gets no StartCamera: two video frames must arrive within 5 s and one audio frame
            // within 3 s.
            var pictures = Frames(streams, video, 2, 5);
            var silence = Frames(streams, audio, 1, 3).Single();
            container.ConnectionManager.Close();

            var logo = File.ReadAllBytes(Path.Combine(Services.Root, "GarvaNia", "src", "Resources", "Dallabex-Logo-1280x720.jpg"));
            Assert.Equal(1u, ((VideoHeader)pictures[0].Header).CodecType);
            // Each video frame is the whole JPEG logo file, byte for byte, and consecutive frames
            // must be 0.5 to 1.5 s apart.
            Assert.Equal(logo, pictures[0].Data);
            var gap = ((VideoHeader)pictures[1].Header).TimestampFrame - ((VideoHeader)pictures[0].Header).TimestampFrame;
            Assert.InRange(gap.TotalSeconds, 0.5, 1.5);
            Assert.Equal((1u, 8), (((AudioHeader)silence.Header).CodecType, ((AudioHeader)silence.Header).BitsPerSample));
            // A single 8-bit sample of 0x80, the midpoint of unsigned 8-bit PCM.
            Assert.Equal(new byte[] { 0x80 }, silence.Data);
        }

        [Fact]
        public void RecordingList_IsStoredAndOnlyNewerOnesAreAskedNextTime()
        {
            // A fresh database: the playback session, made straight after connecting, must find it migrated.
            foreach (var file in Directory.GetFiles(_services.DataHome, "driver.db", SearchOption.AllDirectories))
            {
                // Deleting every driver.db under the data home makes the migrations run from
                // nothing on the next connect.
                File.Delete(file);
            }
            var first = _services.Connect(Services.T3);
            first.PlaybackManager.Create(Id(Device.Video));
            var listed = first.RecordingManager.GetRecordings(first.ConnectionManager.Device).Select(r => r.Id).ToList();
            first.ConnectionManager.Close();
            // Only 101 and 102 are stored. The client test shows the cloud also lists 103, with
            // status REDACTED.
            Assert.Equal(new uint[] { 101, 102 }, listed);
            Assert.Equal(new long[] { 101, 102 }, Query(_services.DatabaseFile, "SELECT id FROM recording_descriptors WHERE device_id = 11 ORDER BY id"));

            // Asking the cloud for all of them again would insert stored ids a second time and fail.
            var second = _services.Connect(Services.T3);
            second.PlaybackManager.Create(Id(Device.Video));
            Assert.Equal(2, second.RecordingManager.GetRecordings(second.ConnectionManager.Device).Count());
            second.ConnectionManager.Close();
            Assert.Equal(new long[] { 101, 102 }, Query(_services.DatabaseFile, "SELECT id FROM recording_descriptors WHERE device_id = 11 ORDER BY id"));
            // Versions 1 and 2 appear once each after two connections, so each migration ran only
            // once. SQLite's table_info notnull is 0, which means the uri column accepts NULL.
            Assert.Equal(new long[] { 1, 2 }, Query(_services.DatabaseFile, "SELECT Version FROM VersionInfo ORDER BY Version"));
            Assert.Equal(new long[] { 0 }, Query(_services.DatabaseFile, "SELECT \"notnull\" FROM pragma_table_info('recording_descriptors') WHERE name = 'uri'"));
        }

        [Fact]
        public void VideoPlayback_GivesAnnexBGopsOfTheCloudRecording()
        {
            var container = _services.Connect(Services.T3);
            var playback = container.PlaybackManager;
            var id = playback.Create(Id(Device.Video));

            // FirstRecording, then NextSequence, then MoveTo 12.9 s, with each step followed by a
            // ReadData of the GOP it reached.
            Assert.True(playback.Navigate(id, NavigateCriteria.FirstRecording));
            var gop = playback.ReadData(id);
            Assert.True(playback.Navigate(id, NavigateCriteria.NextSequence));
            var nextGop = playback.ReadData(id);
            Assert.True(playback.MoveTo(id, Start101.AddSeconds(12.9), MoveCriteria.GreaterThanOrEqual));
            var later = playback.ReadData(id);
            playback.Destroy(id);
            container.ConnectionManager.Close();

            var frames = gop.Frames.ToList();
            // The first GOP has 20 frames and the next one starts at +2 s, so frames are 0.1 s
            // apart, which matches the second frame's +0.1 s.
            Assert.Equal((101, 20), (gop.SequenceNumber, frames.Count));
            var header = (VideoHeader)frames[0].Header;
            Assert.Equal((10u, true, Start101), (header.CodecType, header.SyncFrame, header.TimestampFrame));
            Assert.Equal(Sps, frames[0].Data.Take(5));
            Assert.True(Contains(frames[0].Data, Pps) && Contains(frames[0].Data, Idr));
            // The second frame is the sample at 4647 (292 bytes), its length prefix a start code.
            Assert.Equal(new byte[] { 0, 0, 0, 1 }.Concat(Services.RecordingFile.Skip(4651).Take(288)), frames[1].Data);
            // Following the check above, 4647 + 4 = 4651 skips the 4-byte length prefix, and 292 −
            // 4 = 288 payload bytes follow. This frame is a delta frame whose sync time stays at
            // the GOP start.
            Assert.Equal((false, Start101.AddSeconds(0.1), Start101), (((VideoHeader)frames[1].Header).SyncFrame, ((VideoHeader)frames[1].Header).TimestampFrame, ((VideoHeader)frames[1].Header).TimestampSync));
            // Next points to the start of the following GOP.
            Assert.Equal(Start101.AddSeconds(2), gop.Next);

            Assert.Equal((20, Start101.AddSeconds(2)), (nextGop.Frames.First().Header.SequenceNumber, ((VideoHeader)nextGop.Frames.First().Header).TimestampFrame));
            // Moving to +12.9 s reads recording 102, whose first frame is at +12 s.
            Assert.Equal((102, Start101.AddSeconds(12)), (later.SequenceNumber, ((VideoHeader)later.Frames.First().Header).TimestampFrame));
        }

        [Fact]
        public void AudioPlayback_GivesAacFramesWithAdtsHeaders()
        {
            var container = _services.Connect(Services.T3);
            var id = container.PlaybackManager.Create(Id(Device.Audio));
            Assert.True(container.PlaybackManager.Navigate(id, NavigateCriteria.FirstRecording));
            var frame = container.PlaybackManager.ReadData(id).Frames.Single();
            container.PlaybackManager.Destroy(id);
            container.ConnectionManager.Close();

            var header = (AudioHeader)frame.Header;
            var data = frame.Data;
            // AAC at 16 kHz, with the first frame stamped at the recording start.
            Assert.Equal((18u, 16000, Start101), (header.CodecType, header.Frequency, header.Timestamp));
            // 0xFF 0xF1 is the ADTS sync word with protection absent, so the header is 7 bytes
            // with no CRC. That is why data.Skip(7) below is the raw sample.
            Assert.Equal(new byte[] { 0xFF, 0xF1 }, data.Take(2));
            Assert.Equal(1, data[2] >> 6); // AAC LC
            Assert.Equal(8, (data[2] >> 2) & 0xF); // 16 kHz
            Assert.Equal(1, (data[2] & 1) << 2 | data[3] >> 6); // mono
            // The 13-bit frame length spans bytes 3 to 5 and counts the header too, so with the
            // 267-byte sample it must be 274.
            Assert.Equal(data.Length, (data[3] & 3) << 11 | data[4] << 3 | data[5] >> 5);
            // The first AAC sample of the file: 267 bytes at 48.
            Assert.Equal(Services.RecordingFile.Skip(48).Take(267), data.Skip(7));
        }

        [Fact]
        public void GpsPlayback_GivesThePositionAsMetadataXml()
        {
            var container = _services.Connect(Services.T3);
            var id = container.PlaybackManager.Create(Id(Device.Gps));
            Assert.True(container.PlaybackManager.Navigate(id, NavigateCriteria.FirstRecording));
            var first = container.PlaybackManager.ReadData(id).Frames.Single();
            Assert.True(container.PlaybackManager.Navigate(id, NavigateCriteria.NextSequence));
            var second = container.PlaybackManager.ReadData(id).Frames.Single();
            container.PlaybackManager.Destroy(id);
            container.ConnectionManager.Close();

            // The XML root is the serialized MetadataStream, and the position is read from its
            // NavigationalData element.
            var position = XDocument.Load(new MemoryStream(first.Data)).Root.Element("NavigationalData");
            Assert.Equal(52.0904, (double)position.Element("Latitude"));
            Assert.Equal(5.1214, (double)position.Element("Longitude"));
            Assert.Equal(10.0, (double)position.Element("Speed"), 6); // 36 km/h
            Assert.Equal(Start101, ((MetadataHeader)first.Header).Timestamp);
            // The next second's sample moves the latitude by 0.0001.
            Assert.Equal(52.0905, (double)XDocument.Load(new MemoryStream(second.Data)).Root.Element("NavigationalData").Element("Latitude"));
            Assert.Equal(Start101.AddSeconds(1), ((MetadataHeader)second.Header).Timestamp);
        }

        [Fact]
        public void EndingAPlaybackSession_RemovesItsRecordingFile()
        {
            var container = _services.Connect(Services.T3);
            var playback = container.PlaybackManager;
            var id = playback.Create(Id(Device.Video));
            playback.Navigate(id, NavigateCriteria.FirstRecording);
            playback.ReadData(id);
            // The recording path is only looked up after ReadData, when the file must already be
            // on disk.
            var file = container.RecordingManager.GetRecordings(container.ConnectionManager.Device).Single(r => r.Id == 101).RecordingAbsolutePath;
            Assert.True(File.Exists(file));

            playback.Destroy(id);

            Assert.False(File.Exists(file));
            // A second Destroy of the same id must throw exactly Exception. A read on the
            // destroyed id must throw KeyNotFoundException.
            Assert.Throws<Exception>(() => playback.Destroy(id));
            Assert.Throws<KeyNotFoundException>(() => playback.ReadData(id));
            container.ConnectionManager.Close();
        }

        [Fact]
        public void Ptz_AnswersTheVideoDeviceAndRefusesOthers()
        {
            // MVB is the product with PTZ. The container is never connected, and the PTZ calls are
            // still expected to answer.
            var ptz = _services.NewContainer(Services.MVB).PtzManager;

            Assert.Empty(ptz.GetPresets(Id(Device.Video)));
            ptz.MoveStart(Id(Device.Video), new PtzMoveStartData());
            ptz.ActivatePreset(Id(Device.Video), "1");
            var position = ptz.GetAbsolutePosition(Id(Device.Video));
            // The position the test expects for the video device after the move and preset calls.
            Assert.Equal((0.5, 0.6, 1.0), (position.Pan, position.Tilt, position.Zoom));
            // Non-video devices must be refused with exactly MIPDriverException, both for reads
            // and for moves.
            Assert.Throws<MIPDriverException>(() => ptz.GetPresets(Id(Device.Audio)));
            Assert.Throws<MIPDriverException>(() => ptz.MoveAbsolute(Id(Device.Gps), new PtzMoveAbsoluteData()));
        }

        [Fact]
        public async Task CloudClient_GivesStateRecordingsAndThrottlesLiveLookups()
        {
            var api = new ConnectionAPI(_services.Cloud);
            // The API signs in as plain "demo", without the ":device" suffix the driver's Connect
            // uses.
            await api.ConnectAsync(new NetworkCredential("demo", Services.Password));
            var t3 = api.FetchDevice(new Guid(Services.T3));

            Assert.Equal(DeviceState.Streaming, api.FetchDeviceState(t3));
            Assert.Null(api.FetchLiveStreamUri(t3)); // within five seconds of the client's start
            var descriptors = api.FetchRecordingDescriptors(null, t3.Guid).ToList();
            Assert.Equal(new uint[] { 101, 102, 103 }, descriptors.Select(r => r.Id));
            // The third descriptor is the one with status REDACTED.
            Assert.Equal(FFStatus.REDACTED, descriptors[2].Status);
            // Downloading recording 101 gives exactly the fixture's recording bytes.
            Assert.Equal(Services.RecordingFile, api.FetchRecording(descriptors[0]));
            // For a T2 the live stream lookup is not supported at all, which is not the same as
            // the throttled null above.
            Assert.Throws<NotSupportedException>(() => api.FetchLiveStreamUri(api.FetchDevice(new Guid(Services.T2))));
        }

        [Fact]
        public void Logging_ReachesTheFrameworkLog()
        {
            var error = new StringWriter();
            var original = Console.Error;
            Console.SetError(error);
            try
            {
                // Without MinimumLevel, Serilog's default of Information still lets both events
                // through.
                var logger = new LoggerConfiguration().WriteTo.DriverLogSink().CreateLogger();
                logger.Information("Fetched {Count} recordings", 2);
                logger.Error(new InvalidOperationException("boom"), "Download failed");
            }
            finally
            {
                Console.SetError(original);
            }

            // Information comes out as the bare rendered message, and an error as "ERROR [Driver]"
            // plus its message. The exception follows on its own line. It was never thrown, so it
            // has no stack trace and its ToString is the single line "type: message".
            Assert.Equal("Fetched 2 recordings\nERROR [Driver] Download failed\nSystem.InvalidOperationException: boom\n", error.ToString());
        }
    }
}
