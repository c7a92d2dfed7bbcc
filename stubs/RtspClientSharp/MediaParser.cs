// Small working replacement for the RtspClientSharp library: the media descriptions of an SDP
// (RFC 4566) and the RTP payloads (RFC 3550) put together into frames.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RtspClientSharp.RawFrames;
using RtspClientSharp.RawFrames.Audio;
using RtspClientSharp.RawFrames.Video;

namespace RtspClientSharp
{
    internal class MediaDescription
    {
        public string Kind;
        public int PayloadType;
        public string Encoding;
        public int ClockRate;
        public int Channels = 1;
        public Dictionary<string, string> Format = new Dictionary<string, string>();
        public string Control;
    }

    internal abstract class MediaParser
    {
        private readonly Action<RawFrame> _frameHandler;
        private readonly int _clockRate;
        private bool _clockStarted;
        private uint _lastTimestamp;
        private long _elapsedTicks;
        private DateTime _clockBase;

        protected MediaParser(MediaDescription media, Action<RawFrame> frameHandler)
        {
            _clockRate = media.ClockRate;
            _frameHandler = frameHandler;
        }

        /// <summary>
        /// The video and audio media of an SDP, each with its payload type, codec and control.
        /// </summary>
        public static List<MediaDescription> ParseSdp(string sdp)
        {
            var media = new List<MediaDescription>();
            MediaDescription current = null;
            foreach (var rawLine in sdp.Split('\n'))
            {
                var line = rawLine.Trim();
                if (line.StartsWith("m="))
                {
                    var fields = line.Substring(2).Split(' ');
                    current = new MediaDescription { Kind = fields[0], PayloadType = fields.Length > 3 && int.TryParse(fields[3], out var pt) ? pt : -1 };
                    // The static payload types of G.711 need no rtpmap line.
                    if (current.PayloadType == 0 || current.PayloadType == 8)
                    {
                        current.Encoding = current.PayloadType == 0 ? "PCMU" : "PCMA";
                        current.ClockRate = 8000;
                    }
                    media.Add(current);
                }
                else if (current == null)
                {
                    continue;
                }
                else if (line.StartsWith($"a=rtpmap:{current.PayloadType} "))
                {
                    var encoding = line.Substring(line.IndexOf(' ') + 1).Split('/');
                    current.Encoding = encoding[0].ToUpperInvariant();
                    current.ClockRate = int.Parse(encoding[1]);
                    current.Channels = encoding.Length > 2 ? int.Parse(encoding[2]) : 1;
                }
                else if (line.StartsWith($"a=fmtp:{current.PayloadType} "))
                {
                    foreach (var parameter in line.Substring(line.IndexOf(' ') + 1).Split(';'))
                    {
                        var pair = parameter.Split('=', 2);
                        current.Format[pair[0].Trim().ToLowerInvariant()] = pair.Length > 1 ? pair[1].Trim() : string.Empty;
                    }
                }
                else if (line.StartsWith("a=control:"))
                {
                    current.Control = line.Substring("a=control:".Length);
                }
            }
            return media.Where(m => m.Kind == "video" || m.Kind == "audio").ToList();
        }

        /// <summary>
        /// The parser for a medium's codec, or null for a codec that cannot be received.
        /// </summary>
        public static MediaParser Create(MediaDescription media, Action<RawFrame> frameHandler)
        {
            switch (media.Encoding)
            {
                case "H264":
                    return new H264Parser(media, frameHandler);
                case "PCMU":
                case "PCMA":
                case "L16":
                case "MPEG4-GENERIC":
                    return new AudioParser(media, frameHandler);
                default:
                    // Any other encoding, JPEG (RFC 2435) included, gets no parser here and its
                    // track is skipped, so no RawJpegFrame is ever produced; the RtspClientSharp
                    // library does parse JPEG payloads into such frames.
                    return media.Encoding != null && media.Encoding.StartsWith("G726-") ? new AudioParser(media, frameHandler) : null;
            }
        }

        /// <summary>
        /// Strips the RTP header, CSRCs, header extension and padding, and passes the payload on.
        /// </summary>
        public void HandleRtpPacket(byte[] packet)
        {
            if (packet.Length < 12 || packet[0] >> 6 != 2)
            {
                return;
            }

            int offset = 12 + 4 * (packet[0] & 0x0F);
            if ((packet[0] & 0x10) != 0 && offset + 4 <= packet.Length)
            {
                offset += 4 + 4 * (packet[offset + 2] << 8 | packet[offset + 3]);
            }
            int end = (packet[0] & 0x20) != 0 ? packet.Length - packet[packet.Length - 1] : packet.Length;
            if (offset >= end)
            {
                return;
            }

            bool marker = (packet[1] & 0x80) != 0;
            uint timestamp = (uint)(packet[4] << 24 | packet[5] << 16 | packet[6] << 8 | packet[7]);
            HandlePayload(new ArraySegment<byte>(packet, offset, end - offset), timestamp, marker);
        }

        protected abstract void HandlePayload(ArraySegment<byte> payload, uint timestamp, bool marker);

        /// <summary>
        /// The time of an RTP timestamp: the arrival of the first packet plus the clock ticks since.
        /// </summary>
        protected DateTime Time(uint timestamp)
        {
            if (!_clockStarted)
            {
                _clockStarted = true;
                _clockBase = DateTime.UtcNow;
                _lastTimestamp = timestamp;
            }
            _elapsedTicks += unchecked((int)(timestamp - _lastTimestamp));
            _lastTimestamp = timestamp;
            return _clockBase + TimeSpan.FromSeconds((double)_elapsedTicks / _clockRate);
        }

        protected void Emit(RawFrame frame) => _frameHandler(frame);
    }

    /// <summary>
    /// H.264 (RFC 6184): single NAL units, STAP-A and FU-A, gathered per access unit.
    /// </summary>
    internal class H264Parser : MediaParser
    {
        private static readonly byte[] StartCode = { 0, 0, 0, 1 };

        private readonly List<byte[]> _nalUnits = new List<byte[]>();
        private MemoryStream _fragment;
        private uint _accessUnitTimestamp;
        private byte[] _sps;
        private byte[] _pps;

        public H264Parser(MediaDescription media, Action<RawFrame> frameHandler) : base(media, frameHandler)
        {
            if (media.Format.TryGetValue("sprop-parameter-sets", out var parameterSets))
            {
                foreach (var set in parameterSets.Split(','))
                {
                    AddNalUnit(Convert.FromBase64String(set));
                }
            }
        }

        protected override void HandlePayload(ArraySegment<byte> payload, uint timestamp, bool marker)
        {
            if (_nalUnits.Count > 0 && timestamp != _accessUnitTimestamp)
            {
                Flush();
            }
            _accessUnitTimestamp = timestamp;

            int type = payload[0] & 0x1F;
            if (type >= 1 && type <= 23)
            {
                AddNalUnit(payload.ToArray());
            }
            else if (type == 24)
            {
                for (int i = 1; i + 2 <= payload.Count;)
                {
                    int size = payload[i] << 8 | payload[i + 1];
                    if (size == 0 || i + 2 + size > payload.Count)
                    {
                        break;
                    }
                    AddNalUnit(payload.Slice(i + 2, size).ToArray());
                    i += 2 + size;
                }
            }
            else if (type == 28 && payload.Count > 2)
            {
                byte header = payload[1];
                if ((header & 0x80) != 0)
                {
                    _fragment = new MemoryStream();
                    _fragment.WriteByte((byte)(payload[0] & 0xE0 | header & 0x1F));
                }
                if (_fragment != null)
                {
                    _fragment.Write(payload.Array, payload.Offset + 2, payload.Count - 2);
                    if ((header & 0x40) != 0)
                    {
                        AddNalUnit(_fragment.ToArray());
                        _fragment = null;
                    }
                }
            }

            if (marker)
            {
                Flush();
            }
        }

        private void AddNalUnit(byte[] nalUnit)
        {
            switch (nalUnit[0] & 0x1F)
            {
                case 7:
                    _sps = nalUnit;
                    break;
                case 8:
                    _pps = nalUnit;
                    break;
                case 9:
                    break; // access unit delimiter
                default:
                    _nalUnits.Add(nalUnit);
                    break;
            }
        }

        private static ArraySegment<byte> AnnexB(IEnumerable<byte[]> nalUnits)
        {
            var output = new MemoryStream();
            foreach (var nalUnit in nalUnits.Where(n => n != null))
            {
                output.Write(StartCode, 0, StartCode.Length);
                output.Write(nalUnit, 0, nalUnit.Length);
            }
            return new ArraySegment<byte>(output.ToArray());
        }

        /// <summary>
        /// Hands on the gathered access unit: an I-frame when it holds an IDR slice, else a P-frame.
        /// </summary>
        private void Flush()
        {
            if (_nalUnits.Count == 0)
            {
                return;
            }

            var time = Time(_accessUnitTimestamp);
            var frame = AnnexB(_nalUnits);
            bool idr = _nalUnits.Any(n => (n[0] & 0x1F) == 5);
            _nalUnits.Clear();
            Emit(idr ? new RawH264IFrame(time, frame, AnnexB(new[] { _sps, _pps })) : new RawH264PFrame(time, frame));
        }
    }

    /// <summary>
    /// Audio: G.711, L16 and G.726 one frame per packet; MPEG4-GENERIC (RFC 3640) one frame per
    /// access unit.
    /// </summary>
    internal class AudioParser : MediaParser
    {
        private readonly MediaDescription _media;
        private readonly int _sizeLength;
        private readonly int _indexLength;

        public AudioParser(MediaDescription media, Action<RawFrame> frameHandler) : base(media, frameHandler)
        {
            _media = media;
            _sizeLength = media.Format.TryGetValue("sizelength", out var size) ? int.Parse(size) : 13;
            _indexLength = media.Format.TryGetValue("indexlength", out var index) ? int.Parse(index) : 3;
        }

        protected override void HandlePayload(ArraySegment<byte> payload, uint timestamp, bool marker)
        {
            var time = Time(timestamp);
            switch (_media.Encoding)
            {
                case "PCMU":
                    Emit(new RawG711UFrame(time, payload, _media.ClockRate, _media.Channels));
                    break;
                case "PCMA":
                    Emit(new RawG711AFrame(time, payload, _media.ClockRate, _media.Channels));
                    break;
                case "L16":
                    Emit(new RawPCMFrame(time, payload, _media.ClockRate, 16, _media.Channels));
                    break;
                case "MPEG4-GENERIC":
                    EmitAccessUnits(payload, time);
                    break;
                default:
                    Emit(new RawG726Frame(time, payload, int.Parse(_media.Encoding.Substring("G726-".Length)) / 8));
                    break;
            }
        }

        /// <summary>
        /// A 16-bit length in bits of the AU headers, the headers (size and index), then the units.
        /// </summary>
        private void EmitAccessUnits(ArraySegment<byte> payload, DateTime time)
        {
            int headerBits = payload[0] << 8 | payload[1];
            int headerBytes = (headerBits + 7) / 8;
            int dataOffset = 2 + headerBytes;
            int headerLength = _sizeLength + _indexLength;
            for (int bit = 0; bit + headerLength <= headerBits; bit += headerLength)
            {
                int size = 0;
                for (int i = 0; i < _sizeLength; i++)
                {
                    int position = bit + i;
                    size = size << 1 | (payload[2 + position / 8] >> (7 - position % 8)) & 1;
                }
                if (dataOffset + size > payload.Count)
                {
                    return;
                }
                Emit(new RawAACFrame(time, payload.Slice(dataOffset, size)));
                dataOffset += size;
            }
        }
    }
}
