using System;

namespace GarvaNia.LiveStream {
    /// <summary>
    /// Each call is keyed by stream id, so one muxed source can serve several streams enabled and
    /// disabled independently.
    /// </summary>
    public interface IMuxedLiveStream {
        /// <summary>
        /// Enable Device for streaming
        /// </summary>
        void Enable(Guid streamId);
        
        /// <summary>
        /// Disables Device from streaming
        ///
        /// Note: Device may still be streaming when call returns, but
        /// should no longer stream after a period of time
        /// </summary>
        void Disable(Guid streamId);
        
        /// <summary>
        /// Take Frame from buffer
        /// </summary>
        /// <returns>Frame</returns>
        GenericByteData TakeFrame(Guid streamId);
    }
}
