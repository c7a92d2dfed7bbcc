/*
 * Reads devices, live state, stream addresses and recordings from a service over the authenticated
 * connection, and downloads recording content, byte ranges and indexes. AuthenticateAsync sends
 * the credentials as Basic auth and gets the bearer token back. Metadata calls go through the base
 * GetAsync, which requires a connection and retries once on 401. Each recording download first
 * fetches a per-recording token through GetAsync. It then builds a relative decrypt URI that
 * carries that token and the recording location, and sends it straight through the shared
 * HttpClient. Blocking wrappers run each async method on the thread pool and wait for the result.
 */
using GarvaNia.Api.Auth;
using GarvaNia.Api.Models;
using GarvaNia.Util.Extensions;
using Newtonsoft.Json;
using Serilog;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace GarvaNia.Api
{
    public class ConnectionAPI : Connection
    {
        /// <summary>
        /// Time of the last live-stream lookup, shared by every call; because it starts at
        /// construction time, lookups in the first 5 seconds also return null.
        /// </summary>
        DateTime lastCall = DateTime.Now;

        public ConnectionAPI(Uri baseAddress)
            : base(baseAddress)
        {
        }

        /// <summary>
        /// Exchanges the credentials, sent as Basic auth, for a bearer token; rejected credentials
        /// (401) throw UnauthorizedAccessException, any other non-success status throws.
        /// </summary>
        protected override async Task<AuthBearer> AuthenticateAsync(NetworkCredential credentials)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, "api/auth");
            request.Headers.Authorization = new BasicAuthenticationHeaderValue(credentials);
            Log.Debug("Called ZENLELIA for Auth");
            var response = await _httpClient.SendAsync(request);
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                throw new UnauthorizedAccessException("Authentication failure: " + Summary(response));
            }
            if (!response.IsSuccessStatusCode)
            {
                throw new Exception("Authentication failure: " + Summary(response));
            }

            return await response.Content.ReadAsAsync<AuthBearer>();
        }

        /// <summary>
        /// Return the live stream RTSP uri for a device.
        /// </summary>
        /// <param name="device">Live stream RTSP uri for a device.</param>
        /// <returns>Live stream RTSP Uri. Null if device is not currently live.</returns>
        public async Task<Uri> FetchLiveStreamUriAsync(Device device)
        {

            Product product = device.Product;
            if (!product.SupportsLiveStream())
            {
                throw new NotSupportedException($"{product.Name()} does not support live streaming");
            }

            HttpResponseMessage response;

            // Throttle: when TimeDiffInSeconds on lastCall is below 5, null is returned and no
            // request is sent, the same result as a device that is not live. lastCall is updated
            // only after GetAsync completes, so a request that throws leaves the throttle open.
            if (lastCall.TimeDiffInSeconds() >= 5)
            {
                response = await GetAsync($"api/v1/livedevice/{device.Id}");
                lastCall = DateTime.Now;
            }
            else
            {
                return null;
            }


            // A 401 here has already come through GetAsync's own retry; the forced call replaces
            // the token, and the response, still a 401, then reaches the exception below.
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                Log.Information($"401 occured while retrieving live streams for device {device.Name}");
                await GetAsync("", true);
            }

            if (!response.IsSuccessStatusCode)
            {
                throw new Exception($"Unable to fetch live stream uri for device {device.Name}: {Summary(response)}");
            }

            // The body is read dynamically: only cuid and StateId are used, and StateId is cast to
            // DeviceState.
            var info = await response.Content.ReadAsAsync<dynamic>();
            var cuid = info.cuid;
            var state = (DeviceState)info.StateId;
            if (state.IsStreaming() && cuid != null)
            {
                return new Uri($"rtsp://{_httpClient.BaseAddress.Host}/{info.cuid}");
            }

            return null;
        }

        public async Task<Device> FetchDeviceAsync(Guid uuid)
        {
            Log.Debug("Called ZENLELIA to fetch a device");
            // The device is addressed by its uuid; a non-success status is logged before it is
            // thrown.
            var response = await GetAsync($"api/v1/devices/{uuid}/milestone");
            if (!response.IsSuccessStatusCode)
            {
                Log.Error($"Unable to query device ({uuid}): {Summary(response)}");
                throw new Exception($"Unable to query device ({uuid}): {Summary(response)}");
            }



            return await response.Content.ReadAsAsync<Device>();
        }

        public async Task<DeviceState> FetchDeviceStateAsync(Device device)
        {
            // Same endpoint as the live-stream lookup but with no throttle; only StateId is read
            // from the body.
            var response = await GetAsync($"api/v1/livedevice/{device.Id}");
            Log.Debug("Called ZENLELIA to fetch a live device");
            if (!response.IsSuccessStatusCode)
            {
                throw new Exception($"Unable to fetch state of device {device.Name}: {Summary(response)}");
            }

            var deviceInfo = await response.Content.ReadAsAsync<dynamic>();
            return (DeviceState)deviceInfo.StateId;
        }

        public async Task<ICollection<RecordingDescriptor>> FetchRecordingDescriptorsAsync(DateTimeOffset? dateTime, Guid? uuid)
        {
            // A missing date becomes DateTimeOffset.MinValue, which the round-trip "O" pattern
            // writes as 0001-01-01T00:00:00.0000000+00:00; a null uuid becomes empty, leaving an
            // empty path segment before milestone.
            if (!dateTime.HasValue)
            {
                dateTime = DateTimeOffset.MinValue;
            }

            var response = await GetAsync($"api/v1/recordings/{dateTime.Value.ToString("O", System.Globalization.CultureInfo.InvariantCulture)}/{uuid}/milestone");
            if (!response.IsSuccessStatusCode)
            {
                throw new Exception("Unable to query recordings: " + Summary(response));
            }
            Log.Debug("Called ZENLELIA to fetch recordings");
            return await response.Content.ReadAsAsync<List<RecordingDescriptor>>();
        }
        
        private async Task<string> FetchDecryptionTokenAsync(RecordingDescriptor recordingDescriptor)
        {
            var response = await GetAsync($"api/v1/recording/{recordingDescriptor.Id}/token");
            if (!response.IsSuccessStatusCode)
            {
                throw new Exception($"Unable to fetch decryption information for recording {recordingDescriptor.Id}: {Summary(response)}");
            }

            dynamic obj = await response.Content.ReadAsAsync<dynamic>();
            // The token property of the JSON body is converted to string through dynamic binding.
            return obj.token;
        }

        private async Task<Uri> DecryptionUriAsync(string path, RecordingDescriptor recordingDescriptor)
        {
            var token = await FetchDecryptionTokenAsync(recordingDescriptor);
            // FormUrlEncodedContent escapes both values, so they can be appended as a query string
            // of the form path?location=...&token=...
            var body = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                { "location", recordingDescriptor.Uri }, // Cloud url
                { "token", token}
            });
            // An empty location is only logged; the URI is still built and returned.
            if (recordingDescriptor.Uri is null || recordingDescriptor.Uri.Length == 0)
            {
                Log.Error("CloudUri/URI is empty");
            }

            // The result is relative, so HttpClient resolves it against its BaseAddress.
            return new Uri(path + "?" + (await body.ReadAsStringAsync()), UriKind.Relative);
        }

        public async Task<byte[]> FetchRecordingAsync(
            RecordingDescriptor recordingDescriptor)
        {
            var uri = await DecryptionUriAsync(@"decrypt/Download", recordingDescriptor);
            // Sent directly through the HttpClient, not through GetAsync, so no bearer header,
            // connection check or 401 retry applies; any non-success status is raised as
            // UnauthorizedAccessException.
            var response = await _httpClient.GetAsync(uri);
            if (!response.IsSuccessStatusCode)
            {
                throw new UnauthorizedAccessException($"Failed to download recording with id {recordingDescriptor.Id}: {Summary(response)}");
            }

            return await response.Content.ReadAsByteArrayAsync();
        }

        public async Task<byte[]> FetchRecordingPartialAsync(
            RecordingDescriptor recordingDescriptor,
            long? from,
            long? to)
        {

            // Set `from` to 0 if null
            from = from ?? 0;

            var uri = await DecryptionUriAsync(@"decrypt/Stream", recordingDescriptor);
            var request = new HttpRequestMessage(HttpMethod.Get, uri);
            // Both ends of the range are inclusive: from 100 to 199 sends bytes=100-199, which is
            // 100 bytes, and a null to sends bytes=100-, which reads to the end. from is set to 0
            // above because RangeHeaderValue rejects two nulls.
            request.Headers.Range = new RangeHeaderValue(from, to);
            using (var response = await _httpClient.SendAsync(request))
            {
                if (!response.IsSuccessStatusCode)
                {
                    throw new UnauthorizedAccessException($"Failed to download bytes of recording with id {recordingDescriptor.Id}: {Summary(response)}");
                }
                return await response.Content.ReadAsByteArrayAsync();
            }
        }

        public async Task<byte[]> FetchRecordingIndexAsync(
            RecordingDescriptor recordingDescriptor)
        {
            // Same flow as FetchRecordingAsync but against the Metadata path, and a failure is
            // logged as well as thrown.
            var uri = await DecryptionUriAsync(@"decrypt/Metadata", recordingDescriptor);
            var response = await _httpClient.GetAsync(uri);

            if (!response.IsSuccessStatusCode)
            {

                Log.Error($"Failed to download recording {recordingDescriptor.Id} response index = {Summary(response)}");
                throw new UnauthorizedAccessException($"Failed to download recording index: {Summary(response)}");
            }
            return await response.Content.ReadAsByteArrayAsync();
        }

        /*
         * Blocking overloads
         */

        public Uri FetchLiveStreamUri(Device device)
            => Task.Run(() => FetchLiveStreamUriAsync(device)).GetAwaiter().GetResult();

        /// <summary>
        /// Task.Run moves the async work onto the thread pool, so its continuations do not need the
        /// caller's synchronization context while the caller blocks; GetAwaiter().GetResult()
        /// rethrows the original exception, not an AggregateException.
        /// </summary>
        public DeviceState FetchDeviceState(Device device)
            => Task.Run(() => FetchDeviceStateAsync(device)).GetAwaiter().GetResult();

        public Device FetchDevice(Guid uuid)
            => Task.Run(() => FetchDeviceAsync(uuid)).GetAwaiter().GetResult();

        public ICollection<RecordingDescriptor> FetchRecordingDescriptors(DateTimeOffset? dateTime, Guid? uuid)
            => Task.Run(() => FetchRecordingDescriptorsAsync(dateTime, uuid)).GetAwaiter().GetResult();

        public byte[] FetchRecording(RecordingDescriptor recordingDescriptor)
            => Task.Run(() => FetchRecordingAsync(recordingDescriptor)).GetAwaiter().GetResult();

        public byte[] FetchRecordingIndex(RecordingDescriptor recordingDescriptor)
            => Task.Run(() => FetchRecordingIndexAsync(recordingDescriptor)).GetAwaiter().GetResult();

        public byte[] FetchRecordingPartial(RecordingDescriptor recordingDescriptor, long? from, long? to)
            => Task.Run(() => FetchRecordingPartialAsync(recordingDescriptor, from, to)).GetAwaiter().GetResult();
    }
}
