// Small working replacement for the RtspClientSharp library: an RTSP client that receives RTP
// interleaved on its TCP connection (RFC 2326, section 10.12) and hands on whole frames.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using RtspClientSharp.RawFrames;
using RtspClientSharp.Rtsp;

namespace RtspClientSharp
{
    public sealed class RtspClient : IDisposable
    {
        private readonly ConnectionParameters _parameters;
        private readonly Dictionary<int, MediaParser> _parsers = new Dictionary<int, MediaParser>();
        private readonly byte[] _buffer = new byte[64 * 1024];
        private int _bufferOffset;
        private int _bufferCount;
        private TcpClient _tcpClient;
        private Stream _stream;
        private int _cseq;
        private string _session;

        public RtspClient(ConnectionParameters connectionParameters)
        {
            _parameters = connectionParameters;
        }

        public event EventHandler<RawFrame> FrameReceived;

        /// <summary>
        /// Connects, asks for the description, sets up each video and audio track it can parse
        /// and starts playing.
        /// </summary>
        public async Task ConnectAsync(CancellationToken token)
        {
            var uri = _parameters.ConnectionUri;
            _tcpClient = new TcpClient();
            try
            {
                await _tcpClient.ConnectAsync(uri.Host, uri.Port < 0 ? 554 : uri.Port, token);
            }
            catch (SocketException e)
            {
                throw new RtspClientException($"Unable to connect to {uri}: {e.Message}", e);
            }
            _stream = _tcpClient.GetStream();

            var (headers, body) = await RequestAsync("DESCRIBE", uri.ToString(), "Accept: application/sdp\r\n", token);
            var baseUri = headers.TryGetValue("content-base", out var contentBase) ? contentBase : uri.ToString();

            int channel = 0;
            foreach (var media in MediaParser.ParseSdp(body))
            {
                var parser = MediaParser.Create(media, frame => FrameReceived?.Invoke(this, frame));
                if (parser == null)
                {
                    continue;
                }

                var control = media.Control ?? "*";
                var trackUri = control.StartsWith("rtsp://", StringComparison.OrdinalIgnoreCase) ? control
                    : control == "*" ? baseUri
                    : baseUri.TrimEnd('/') + "/" + control;
                // SETUP here always asks for RTP interleaved on the RTSP connection and never
                // reads ConnectionParameters.RtpTransport; the library can also set up UDP and
                // multicast transports.
                var (setupHeaders, _) = await RequestAsync("SETUP", trackUri, $"Transport: RTP/AVP/TCP;unicast;interleaved={channel}-{channel + 1}\r\n", token);
                if (_session == null && setupHeaders.TryGetValue("session", out var session))
                {
                    _session = session.Split(';')[0].Trim();
                }
                _parsers[channel] = parser;
                channel += 2;
            }

            if (_parsers.Count == 0)
            {
                throw new RtspClientException($"{uri} offers no track that can be received");
            }

            await RequestAsync("PLAY", baseUri, "Range: npt=0.000-\r\n", token);
        }

        /// <summary>
        /// Receives until the server closes the connection; throws when nothing comes within the
        /// receive timeout.
        /// </summary>
        public async Task ReceiveAsync(CancellationToken token)
        {
            // The loop only reads. Unlike the library, it sends no RTCP receiver reports and no
            // RTSP keep-alive requests while the session runs.
            while (true)
            {
                int first = await ReadByteAsync(token);
                if (first < 0)
                {
                    return;
                }

                if (first != '$')
                {
                    // An RTSP message from the server, such as a reply to nothing we wait for.
                    _bufferOffset--;
                    _bufferCount++;
                    await ReadMessageAsync(token);
                    continue;
                }

                var header = await ReadExactlyAsync(3, token);
                var packet = await ReadExactlyAsync(header[1] << 8 | header[2], token);
                if (_parsers.TryGetValue(header[0], out var parser))
                {
                    parser.HandleRtpPacket(packet);
                }
            }
        }

        private async Task<(Dictionary<string, string> Headers, string Body)> RequestAsync(string method, string uri, string headers, CancellationToken token)
        {
            var request = new StringBuilder();
            request.Append($"{method} {uri} RTSP/1.0\r\nCSeq: {++_cseq}\r\nUser-Agent: RtspClientSharp\r\n");
            if (_session != null)
            {
                request.Append($"Session: {_session}\r\n");
            }
            request.Append(headers).Append("\r\n");
            var bytes = Encoding.ASCII.GetBytes(request.ToString());
            await _stream.WriteAsync(bytes, 0, bytes.Length, token);

            while (true)
            {
                var (statusLine, responseHeaders, body) = await ReadMessageAsync(token);
                if (statusLine == null)
                {
                    throw new RtspClientException($"Connection closed before the reply to {method}");
                }
                if (!statusLine.StartsWith("RTSP/") || !responseHeaders.TryGetValue("cseq", out var cseq) || cseq != _cseq.ToString())
                {
                    continue;
                }

                var status = statusLine.Split(' ');
                // Any reply other than 200 throws here, a 401 included. No credentials are ever
                // sent, whereas the library answers a 401 with Basic or Digest authentication
                // built from ConnectionParameters.Credentials.
                if (status.Length < 2 || status[1] != "200")
                {
                    throw new RtspClientException($"{method} {uri} failed: {statusLine}");
                }
                return (responseHeaders, body);
            }
        }

        /// <summary>
        /// Reads a start line, headers and a body of Content-Length bytes; the start line is null
        /// when the connection closed.
        /// </summary>
        private async Task<(string StartLine, Dictionary<string, string> Headers, string Body)> ReadMessageAsync(CancellationToken token)
        {
            var headers = new Dictionary<string, string>();
            var startLine = await ReadLineAsync(token);
            if (startLine == null)
            {
                return (null, headers, null);
            }

            string line;
            while (!string.IsNullOrEmpty(line = await ReadLineAsync(token)))
            {
                int colon = line.IndexOf(':');
                if (colon > 0)
                {
                    headers[line.Substring(0, colon).Trim().ToLowerInvariant()] = line.Substring(colon + 1).Trim();
                }
            }

            var body = headers.TryGetValue("content-length", out var length) && int.Parse(length) > 0
                ? Encoding.UTF8.GetString(await ReadExactlyAsync(int.Parse(length), token))
                : string.Empty;
            return (startLine, headers, body);
        }

        private async Task<string> ReadLineAsync(CancellationToken token)
        {
            var line = new StringBuilder();
            int value;
            while ((value = await ReadByteAsync(token)) >= 0 && value != '\n')
            {
                if (value != '\r')
                {
                    line.Append((char)value);
                }
            }
            return value < 0 && line.Length == 0 ? null : line.ToString();
        }

        private async Task<byte[]> ReadExactlyAsync(int count, CancellationToken token)
        {
            var result = new byte[count];
            for (int done = 0; done < count;)
            {
                if (_bufferCount == 0 && !await FillAsync(token))
                {
                    throw new RtspClientException("Connection closed in the middle of a message");
                }
                int take = Math.Min(count - done, _bufferCount);
                Buffer.BlockCopy(_buffer, _bufferOffset, result, done, take);
                _bufferOffset += take;
                _bufferCount -= take;
                done += take;
            }
            return result;
        }

        private async Task<int> ReadByteAsync(CancellationToken token)
        {
            if (_bufferCount == 0 && !await FillAsync(token))
            {
                return -1;
            }
            _bufferCount--;
            return _buffer[_bufferOffset++];
        }

        /// <summary>
        /// Reads more bytes from the connection; false when the server closed it.
        /// </summary>
        private async Task<bool> FillAsync(CancellationToken token)
        {
            using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                timeout.CancelAfter(_parameters.ReceiveTimeout);
                try
                {
                    _bufferOffset = 0;
                    _bufferCount = await _stream.ReadAsync(_buffer, 0, _buffer.Length, timeout.Token);
                    return _bufferCount > 0;
                }
                catch (OperationCanceledException) when (!token.IsCancellationRequested)
                {
                    throw new RtspClientException($"Nothing received within {_parameters.ReceiveTimeout}");
                }
                catch (IOException e)
                {
                    throw new RtspClientException($"Connection lost: {e.Message}", e);
                }
            }
        }

        public void Dispose()
        {
            _tcpClient?.Dispose();
        }
    }
}
