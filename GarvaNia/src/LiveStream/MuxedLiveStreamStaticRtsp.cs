/*
 * An RTSP stream source that always connects to the fixed URI given at construction.
 */
using System;

namespace GarvaNia.LiveStream
{
    public class MuxedLiveStreamStaticRtsp : MuxedLiveStreamRtsp
    {
        private Uri _rtspUri;

        public MuxedLiveStreamStaticRtsp(Uri rtspUri)
        {
            _rtspUri = rtspUri;
        }
        
        protected override Uri RtspUri() => _rtspUri;
    }
}
