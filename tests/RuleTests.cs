/*
 * Tests the driver's separate rules against a fake token-issuing handler, the shared cloud
 * replacement and the sample recording file. The Connection test runs fully in process with its
 * own HttpMessageHandler. The other tests go through the Services fixture, which xUnit injects
 * once for the whole "services" collection. Times are checked as offsets from Start101, and
 * fetched bytes and sample offsets are compared with slices of Services.RecordingFile, so that one
 * file's layout underpins the recording, track and ADTS checks. Each test that opens a container
 * or playback session also closes it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using GarvaNia.Api;
using GarvaNia.Api.Models;
using GarvaNia.PlaybackSessions;
using MatrixIO.IO.Bmff;
using Mp4Parser.ElementaryStream;
using Mp4Parser.Tracks;
using VideoOS.Platform.DriverFramework.Data;
using Xunit;
using Device = GarvaNia.DriverFramework.Device;

namespace GarvaNia.Tests
{
    /// <summary>
    /// The rules, branches and error paths the jobs rest on.
    /// </summary>
    [Collection("services")]
    public class RuleTests
    {
        /// <summary>
        /// The shared start time of the sample recordings; every expected time below is written as
        /// an offset from it.
        /// </summary>
        private static readonly DateTime Start101 = JobTests.Start101;
        /// <summary>
        /// The same fixture instance is used by every class in the "services" collection, so these
        /// tests share one cloud process and one data folder.
        /// </summary>
        private readonly Services _services;

        public RuleTests(Services services)
        {
            _services = services;
        }

        /// <summary>
        /// Records each request's bearer token and answers 401 only for "token1", so a connection's
        /// first token is rejected and must be renewed.
        /// </summary>
        private class AnswerByToken : HttpMessageHandler
        {
            public readonly List<string> Tokens = new List<string>();

            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                // Every request must carry an Authorization header, because its Parameter is read
                // without a check.
                Tokens.Add(request.Headers.Authorization.Parameter);
                return Task.FromResult(new HttpResponseMessage(request.Headers.Authorization.Parameter == "token1" ? HttpStatusCode.Unauthorized : HttpStatusCode.OK));
            }
        }

        /// <summary>
        /// A connection whose sign-in hands out token1, token2, … with the given lifetime.
        /// </summary>
        private class TokenConnection : Connection
        {
            /// <summary>
            /// Counts sign-ins and also numbers the tokens, so the test can tell whether
            /// ConnectAsync reused or renewed the token.
            /// </summary>
            public int SignIns;
            /// <summary>
            /// Passed as the token lifetime: 0 makes each ConnectAsync sign in again, and 3600
            /// keeps the first token.
            /// </summary>
            private readonly int _expires;

            public TokenConnection(HttpMessageHandler handler, int expires) : base(new Uri("http://127.0.0.1/"))
            {
                // Replaces the base client so that requests reach the handler instead of the
                // network, with the same base address so relative paths still resolve.
                _httpClient = new HttpClient(handler) { BaseAddress = new Uri("http://127.0.0.1/") };
                _expires = expires;
            }

            /// <summary>
            /// The prefix increment makes the first sign-in return token1 and the second return
            /// token2.
            /// </summary>
            protected override Task<AuthBearer> AuthenticateAsync(NetworkCredential credentials) =>
                Task.FromResult(new AuthBearer { Token = "token" + ++SignIns, Expires = _expires });

            /// <summary>
            /// Makes the protected GetAsync callable so the 401 retry path can be driven directly.
            /// </summary>
            public Task<HttpResponseMessage> Get(string uri) => GetAsync(uri);
        }

        [Fact]
        public async Task Connection_RenewsTheTokenAfterItsIntervalOrOnA401AndRetriesOnce()
        {
            var renewing = new TokenConnection(new AnswerByToken(), 0);
            await renewing.ConnectAsync(new NetworkCredential("demo", "pw"));
            await renewing.ConnectAsync(new NetworkCredential("demo", "pw"));
            // Lifetime 0: two connects give two sign-ins.
            Assert.Equal(2, renewing.SignIns);

            var fresh = new AnswerByToken();
            var keeping = new TokenConnection(fresh, 3600);
            await keeping.ConnectAsync(new NetworkCredential("demo", "pw"));
            await keeping.ConnectAsync(new NetworkCredential("demo", "pw"));
            // Lifetime 3600: the second connect reuses token1.
            Assert.Equal(1, keeping.SignIns);
            // token1 gets a 401, the connection signs in again for token2 and retries, and the
            // retry returns OK; the handler therefore sees exactly token1 and then token2.
            Assert.Equal(HttpStatusCode.OK, (await keeping.Get("api/v1/x")).StatusCode);
            Assert.Equal(new[] { "token1", "token2" }, fresh.Tokens);

            // A connection that never called ConnectAsync gets UnauthorizedAccessException from a
            // plain Get.
            await Assert.ThrowsAsync<UnauthorizedAccessException>(() => new TokenConnection(fresh, 0).Get("api/v1/x"));
        }

        [Fact]
        public async Task ConnectionApi_ReportsFailuresAndServesByteRanges()
        {
            var refused = new ConnectionAPI(_services.Cloud);
            var signIn = await Assert.ThrowsAsync<UnauthorizedAccessException>(() => refused.ConnectAsync(new NetworkCredential("demo", "wrong")));
            // A wrong password comes back as UnauthorizedAccessException whose message carries the
            // 401 status.
            Assert.StartsWith("Authentication failure: 401", signIn.Message);

            var api = new ConnectionAPI(_services.Cloud);
            await api.ConnectAsync(new NetworkCredential("demo", Services.Password));
            // An unknown device id gives a plain Exception, not an UnauthorizedAccessException.
            Assert.StartsWith("Unable to query device", Assert.Throws<Exception>(() => api.FetchDevice(Guid.NewGuid())).Message);
            var recording = api.FetchRecordingDescriptors(null, new Guid(Services.T3)).First();
            // Range ends are inclusive: 315 to 414 returns 414 − 315 + 1 = 100 bytes.
            Assert.Equal(Services.RecordingFile.Skip(315).Take(100), api.FetchRecordingPartial(recording, 315, 414));
            // Pointing the descriptor at a different uri makes the index fetch fail as
            // unauthorized.
            recording.Uri = "recordings/elsewhere.mp4";
            Assert.Throws<UnauthorizedAccessException>(() => api.FetchRecordingIndex(recording));
        }

        [Fact]
        public void RecordingManager_SkipsOverlapsAndDownloadsRanges()
        {
            var container = _services.NewContainer(Services.T1);
            // Connecting as device 14 throws, yet the test goes on to read
            // ConnectionManager.Device and fetch its recordings.
            Assert.Throws<Exception>(() => container.ConnectionManager.Connect(_services.Cloud, "demo:" + Services.T1, Services.Secure(Services.Password), null));
            var device = container.ConnectionManager.Device;

            container.RecordingManager.FetchRecordings(device);
            var recordings = container.RecordingManager.GetRecordings(device).ToList();
            // Recording 202 starts three seconds into 201, before 201 ends, so it is dropped,
            // while 203 starts after both have ended and is kept; the database holds the same two
            // ids for device 14.
            Assert.Equal(new uint[] { 201, 203 }, recordings.Select(r => r.Id));
            Assert.Equal(new long[] { 201, 203 }, JobTests.Query(_services.DatabaseFile, "SELECT id FROM recording_descriptors WHERE device_id = 14 ORDER BY id"));

            // 315 to 4138 inclusive is 3824 bytes, exactly video sample 0 of the file as checked
            // in the Tracks test.
            Assert.Equal(Services.RecordingFile.Skip(315).Take(3824), container.RecordingManager.FetchDecryptedRecording(recordings[0], 315, 4138));
            // All three recordings serve the same recording.mp4, so the first eight bytes match
            // the sample file.
            Assert.Equal(Services.RecordingFile.Take(8), container.RecordingManager.FetchDecryptedRecording(recordings[1], 0, 7));
            // A range whose start equals its end is refused with InvalidOperationException.
            Assert.Throws<InvalidOperationException>(() => container.RecordingManager.FetchDecryptedRecording(recordings[0], 500, 500));
            container.ConnectionManager.Close();
        }

        /// <summary>
        /// The time of the first frame read after a move, null when the move failed.
        /// </summary>
        private DateTime? MoveAndRead(DriverFramework.Container container, DateTime time, MoveCriteria criteria)
        {
            var playback = container.PlaybackManager;
            // A fresh session is opened for each call, so no position carries over between moves.
            var id = playback.Create(JobTests.Id(Device.Video));
            var moved = playback.MoveTo(id, time, criteria);
            // Frames are read only when MoveTo returned true; otherwise the caller gets null.
            var frameTime = moved ? ((VideoHeader)playback.ReadData(id).Frames.First().Header).TimestampFrame : (DateTime?)null;
            playback.Destroy(id);
            return frameTime;
        }

        [Fact]
        public void PlaybackSession_MovesByCriteriaAndListsSequencesInTheirWindows()
        {
            var container = _services.Connect(Services.T3);
            var gap = Start101.AddSeconds(8);
            // Eight seconds falls in a gap between recordings: GreaterThan finds the recording
            // starting at 10 s.
            Assert.Equal(Start101.AddSeconds(10), MoveAndRead(container, gap, MoveCriteria.GreaterThan));
            // LessThanOrEqual from the gap reads the frame at 4 s, not one nearer 8 s, and from 3
            // s it reads the one at 2 s.
            Assert.Equal(Start101.AddSeconds(4), MoveAndRead(container, gap, MoveCriteria.LessThanOrEqual));
            Assert.Equal(Start101.AddSeconds(2), MoveAndRead(container, Start101.AddSeconds(3), MoveCriteria.LessThanOrEqual));
            // Nothing is recorded an hour before the start, so MoveTo fails and null is returned.
            Assert.Null(MoveAndRead(container, Start101.AddHours(-1), MoveCriteria.LessThan));

            var playback = container.PlaybackManager;
            var id = playback.Create(JobTests.Id(Device.Video));
            var hour = TimeSpan.FromHours(1);
            // The three queries differ only in the span and count on either side of the reference
            // time.
            var both = playback.GetSequences(id, SequenceType.RecordingSequence, Start101.AddSeconds(12), hour, 5, hour, 5);
            var recent = playback.GetSequences(id, SequenceType.RecordingSequence, Start101.AddSeconds(12), TimeSpan.FromSeconds(5), 5, hour, 5);
            var after = playback.GetSequences(id, SequenceType.RecordingSequence, gap, hour, 0, hour, 5);
            // The session and connection are closed before any assertion, so a failing assertion
            // cannot skip the cleanup.
            playback.Destroy(id);
            container.ConnectionManager.Close();

            // With an hour and five entries each way from 12 s, both recordings are listed, newest
            // first, and the later one ends at 14 s.
            Assert.Equal(new[] { Start101.AddSeconds(10), Start101 }, both.Select(s => s.StartDateTime));
            Assert.Equal(Start101.AddSeconds(14), both.First().EndDateTime);
            // A five-second span back from 12 s leaves out the recording that starts at 0 s.
            Assert.Equal(new[] { Start101.AddSeconds(10) }, recent.Select(s => s.StartDateTime));
            // With a count of 0 on one side, only the recording starting at 10 s is listed from
            // the 8 s gap.
            Assert.Equal(new[] { Start101.AddSeconds(10) }, after.Select(s => s.StartDateTime));
        }

        private static RecordingIndex Index()
        {
            // Registers the box types from the track assembly before parsing, so the parser
            // recognises them in the file.
            Box.AddBoxTypesFromAssembly(typeof(Track).Assembly);
            // The index is anchored at Start101, so sample times map to the same absolute times
            // the playback tests use.
            return new RecordingIndex(Services.RecordingFile, Start101);
        }

        [Fact]
        public void Tracks_FindGopsClosestSamplesAndOffsetsAcrossChunks()
        {
            var index = Index();
            var video = index.Video;

            Assert.Equal((60u, 3), (video.SampleCount, video.GopCount));
            // Twenty samples per GOP: samples 0–19 map to GOP 0, 20–39 to GOP 1, and 59 to GOP 2.
            Assert.Equal(new uint[] { 0, 0, 1, 1, 2 }, new uint[] { 0, 19, 20, 39, 59 }.Select(video.GopIndex));
            // The last sample of GOP 2 is 59, and a GOP past the end reports size 0.
            Assert.Equal((59u, 0u), (video.SampleIndexMax(2), video.GopSize(3)));
            Assert.Equal(3ul, video.ClosestSampleIndex(Start101.AddSeconds(0.26)));
            // A time before the start clamps to sample 0.
            Assert.Equal(0ul, video.ClosestSampleIndex(Start101.AddSeconds(-1)));
            // A time past the end gives 60, one past the last index, which equals SampleCount.
            Assert.Equal(60ul, video.ClosestSampleIndex(Start101.AddSeconds(10)));
            Assert.Equal(6ul, index.Gps.ClosestSampleIndex(Start101.AddSeconds(6))); // the empty last sample ends the track

            // Offsets and sizes as ffprobe -show_packets gives them for the interleaved file.
            Assert.Equal(new long[] { 315, 4647, 19957 }, new uint[] { 0, 1, 20 }.Select(video.SampleOffset));
            // Video sample 0 occupies 315 + 3824 = 4139 bytes, exactly where audio sample 1
            // begins, which shows the tracks interleaving within the file.
            Assert.Equal(3824, video.SampleSize(0));
            Assert.Equal(new long[] { 48, 4139 }, new uint[] { 0, 1 }.Select(index.Audio.SampleOffset));
            Assert.Equal(new long[] { 4416, 11233, 56995 }, new uint[] { 0, 1, 5 }.Select(index.Gps.SampleOffset));
            // Reads GPS sample 5 at offset 56995 from the file bytes and parses its latitude.
            Assert.Equal(52.0909, index.Gps.LocationSample(5, Services.RecordingFile).Latitude);
        }

        [Fact]
        public void Adts_WritesTheHeaderAndRefusesWhatItCannotCarry()
        {
            var decoderConfig = Index().Audio.StreamDescriptor.DecoderConfigDescriptor;
            var config = (AudioSpecificConfig)decoderConfig.DecoderSpecificInfo;
            // The file's audio is AAC LC at 16000 Hz, mono; the ADTS header below is written from
            // this config.
            Assert.Equal((AudioObjectType.AAC_LC, 16000u, AudioChannelConfiguration.Mono), (config.ObjectType, config.SamplingFrequency, config.ChannelConfiguration));
            // Saved, the decoder configuration is the file's own, from its tag at 67185 up to the two
            // bytes of the audio specific config.
            var saved = new MemoryStream();
            decoderConfig.Save(new GarvaNia.Util.Helpers.BitStream(saved));
            Assert.Equal(Services.RecordingFile.Skip(67185).Take(25), saved.ToArray());

            var header = new MemoryStream();
            Adts.WriteHeader(header, 100, config);
            // A seven-byte header for a size of 100.
            Assert.Equal(new byte[] { 0xFF, 0xF1, 0x60, 0x40, 0x0D, 0x7F, 0xFC }, header.ToArray());

            // A local function, so each refused case mutates its own fresh copy and leaves the
            // baseline untouched.
            AudioSpecificConfig Config() => new AudioSpecificConfig { ObjectType = AudioObjectType.AAC_LC, SamplingFrequencyIndex = SamplingFrequencyIndex.Hz16000, ChannelConfiguration = AudioChannelConfiguration.Mono, ExtensionPresentFlagSBR = -1, ExtensionPresentFlagPS = -1 };
            var sbr = Config();
            sbr.ObjectType = AudioObjectType.SBR;
            var escape = Config();
            escape.SamplingFrequencyIndex = SamplingFrequencyIndex.Escape;
            var extension = Config();
            extension.ExtensionPresentFlagSBR = 1;
            // The cases refused are: the SBR object type, the escape frequency index, the SBR
            // extension flag set, and an otherwise plain config with size 0x1FFF, which is 8191,
            // the largest value a 13-bit ADTS frame length holds.
            foreach (var (refused, size) in new[] { (sbr, 100u), (escape, 100u), (extension, 100u), (Config(), 0x1FFFu) })
            {
                Assert.Throws<InvalidDataException>(() => Adts.WriteHeader(new MemoryStream(), size, refused));
            }
        }

        /// <summary>
        /// Prefixes the text with a two-byte length, high byte zero, so the texts used here must
        /// stay under 256 characters.
        /// </summary>
        private static byte[] Sample(string text) => new byte[] { 0, (byte)text.Length }.Concat(Encoding.ASCII.GetBytes(text)).ToArray();

        [Fact]
        public void GpsData_ParsesHemispheresAndRefusesBadSamples()
        {
            var south = GpsData.ParseRecordingFormat(Sample("2026-12-13 10:00:00-S33.8688-W151.2093-S072"));
            // The S and W hemisphere letters turn into negative latitude and longitude.
            Assert.Equal((true, -33.8688, -151.2093, 72.0), (south.HasFix, south.Latitude, south.Longitude, south.Speed));
            Assert.Equal(new DateTime(2026, 12, 13, 10, 0, 0), south.Time);

            // Whitespace alone parses to a sample with no fix rather than throwing.
            Assert.False(GpsData.ParseRecordingFormat(Sample(" ")).HasFix);
            Assert.Throws<FormatException>(() => GpsData.ParseRecordingFormat(Sample("no position")));
            // The length byte says 9, but only one byte follows, so parsing fails.
            Assert.Throws<FormatException>(() => GpsData.ParseRecordingFormat(new byte[] { 0, 9, 65 }));
        }

        [Fact]
        public void ProductsAndStates_DecideLiveStreamingAndPtz()
        {
            Assert.Equal(new[] { Product.M2_MVB_10, Product.M2_MVB_20, Product.M2_MVB_30, Product.T3 }, Enum.GetValues<Product>().Where(p => p.SupportsLiveStream()));
            Assert.Equal(new[] { Product.M2_MVB_10, Product.M2_MVB_20, Product.M2_MVB_30 }, Enum.GetValues<Product>().Where(p => p.SupportsPanTiltZoom()));
            // An undefined product value falls back to "#" plus its number, an "Unknown product"
            // name and Guid.Empty.
            Assert.Equal(("#99", "Unknown product #99", Guid.Empty), (((Product)99).Code(), ((Product)99).Name(), ((Product)99).Guid()));
            Assert.Equal(new[] { DeviceState.Streaming, DeviceState.Recording_Streaming }, Enum.GetValues<DeviceState>().Where(s => s.IsStreaming()));
            Assert.Equal(new[] { DeviceState.Recording, DeviceState.Recording_Streaming }, Enum.GetValues<DeviceState>().Where(s => s.IsRecording()));
        }
    }
}
