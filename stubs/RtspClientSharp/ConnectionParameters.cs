// Small working replacement for the RtspClientSharp library: what to connect to, and how.
using System;
using System.Net;

namespace RtspClientSharp
{
    public enum RtpTransportProtocol
    {
        /// <summary>
        /// RTP interleaved on the RTSP connection; the only transport this replacement has.
        /// </summary>
        TCP
    }

    public class ConnectionParameters
    {
        /// <param name="credentials">Not used: no authentication is done.</param>
        public ConnectionParameters(Uri connectionUri, NetworkCredential credentials)
        {
            ConnectionUri = connectionUri;
        }

        public Uri ConnectionUri { get; }
        public RtpTransportProtocol RtpTransport { get; set; } = RtpTransportProtocol.TCP;
        public TimeSpan ReceiveTimeout { get; set; } = TimeSpan.FromSeconds(10);
    }
}

namespace RtspClientSharp.Rtsp
{
    public class RtspClientException : Exception
    {
        public RtspClientException(string message, Exception innerException = null) : base(message, innerException) { }
    }
}
