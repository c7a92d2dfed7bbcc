/*
 * Base for an HTTP client that exchanges network credentials for a bearer token and attaches that
 * token to GET requests. ConnectAsync must run first, because GetAsync throws when not connected.
 * ConnectAsync obtains or refreshes the token through the subclass's AuthenticateAsync and keeps
 * the credentials. GetAsync reuses those credentials to authenticate again and retry once when a
 * request returns 401. Disconnect clears the token, its timestamp and the credentials, so the next
 * ConnectAsync authenticates from scratch.
 */
using GarvaNia.Api.Models;
using GarvaNia.Util.Extensions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Serilog;
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using GarvaNia.Api.Auth;

namespace GarvaNia.Api
{
    public abstract class Connection
    {
        private bool _connected = false;

        protected HttpClient _httpClient;

        // For reconnecting with original credentials
        private NetworkCredential _credentials;
        // Token
        private AuthBearer _authBearer;
        /// <summary>
        /// Time the current token was obtained; ConnectAsync compares its age with the token
        /// lifetime to decide whether to refresh.
        /// </summary>
        private DateTime _lastBearerUpdate;
        protected abstract Task<AuthBearer> AuthenticateAsync(NetworkCredential credentials);

        /// <summary>
        /// Formats a response status as code and reason, for example "404 - Not Found".
        /// </summary>
        protected string Summary(HttpResponseMessage response) => string.Format("{0} - {1}", (UInt16)response.StatusCode, response.ReasonPhrase);

        public Connection(Uri baseAddress)
        {

            Environment.SetEnvironmentVariable("BeldebexSecret", "YOUR_SECRET");

            // BaseAddress resolves the relative paths callers pass in, and the timeout applies to
            // every request sent on this client.
            _httpClient = new HttpClient()
            {
                Timeout = TimeSpan.FromMinutes(10),
                BaseAddress = baseAddress
            };

            _httpClient.DefaultRequestHeaders.Accept.Clear();
            _httpClient.DefaultRequestHeaders.Accept.Add(
                new MediaTypeWithQualityHeaderValue("application/json")
            );
        }

        public async Task ConnectAsync(NetworkCredential credentials)
        {
            if (_authBearer is null)
            {
                _authBearer = await AuthenticateAsync(credentials);
                _lastBearerUpdate = DateTime.Now;
            }
            else if (_lastBearerUpdate.TimeDiff() >= (_authBearer.Expires) / 45)
            {
                Log.Debug("Token expired refreshing");
                _authBearer = await AuthenticateAsync(credentials);
                _lastBearerUpdate = DateTime.Now;
            }

            // These are set only after authentication succeeds, so if AuthenticateAsync throws,
            // the connection state is left as it was.
            _credentials = credentials;

            _connected = true;
        }

        public void Disconnect()
        {
            if (!IsConnected)
            {
                return;
            }

            _credentials = null;
            _connected = false;
            _lastBearerUpdate = default;
            _authBearer = null;

        }

        public bool IsConnected { get => _connected; }

        protected async Task<HttpResponseMessage> GetAsync(string requestUri, bool forceRefreshAuth = false)
        {
            if (!IsConnected)
            {
                throw new UnauthorizedAccessException("Not connected");
            }

            if (forceRefreshAuth)
            {
                Log.Information("Force refreshing the auth token");
                _authBearer = await AuthenticateAsync(_credentials);
                // Replaces the token without resetting _lastBearerUpdate and sends no request; the
                // new empty response has the default status 200 OK.
                return new HttpResponseMessage();
            }

            var request = new HttpRequestMessage(HttpMethod.Get, requestUri);

            request.Headers.Authorization = new BearerAuthenticationHeaderValue(_authBearer.Token);
            var response = await _httpClient.SendAsync(request);

            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                Log.Information("Authentication token seems to be expired; Attempting to reconnect using original credentials");
                response.Dispose();
                // The rejected token counts as expired, so ConnectAsync authenticates afresh
                // before the retry.
                _lastBearerUpdate = default;
                await ConnectAsync(_credentials); // If an exception is thrown while trying to re-authenticate; excellent.

                // A new request message is needed because HttpClient will not send the same
                // HttpRequestMessage twice; the retry happens once, and its response is returned
                // whatever its status.
                var recoveredRequest = new HttpRequestMessage(HttpMethod.Get, requestUri);
                recoveredRequest.Headers.Authorization = new BearerAuthenticationHeaderValue(_authBearer.Token);
                response = await _httpClient.SendAsync(recoveredRequest);
            }

            return response;
        }
    }
}
