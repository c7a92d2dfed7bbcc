// Plain stand-in for the recording server's driver framework: the data a driver hands the host.
using System;
using System.Collections.Generic;

namespace VideoOS.Platform.DriverFramework.Data
{
    public class BaseDataHeader
    {
        public int SequenceNumber { get; set; }
        public ulong Length { get; set; }
    }

    public class VideoHeader : BaseDataHeader
    {
        public uint CodecType { get; set; }
        public bool SyncFrame { get; set; }
        public DateTime TimestampSync { get; set; }
        public DateTime TimestampFrame { get; set; }
    }

    public class AudioHeader : BaseDataHeader
    {
        public uint CodecType { get; set; }
        public uint CodecSubtype { get; set; }
        public DateTime Timestamp { get; set; }
        public int ChannelCount { get; set; }
        public int Frequency { get; set; }
        public int BitsPerSample { get; set; }
        public int SampleCount { get; set; }
    }

    public class MetadataHeader : BaseDataHeader
    {
        public DateTime Timestamp { get; set; }
    }

    public enum StreamLiveStatus
    {
        NoNewData,
        Error
    }

    public class GetLiveFrameResult
    {
        public GetLiveFrameResult(BaseDataHeader header, byte[] data)
        {
            Header = header;
            Data = data;
        }

        public BaseDataHeader Header { get; }
        public byte[] Data { get; }
        public StreamLiveStatus? Status { get; private set; }

        public static GetLiveFrameResult ErrorResult(StreamLiveStatus status) => new GetLiveFrameResult(null, null) { Status = status };
    }

    public class PlaybackFrame
    {
        public byte[] Data { get; set; }
        public BaseDataHeader Header { get; set; }
        public bool AnyMotion { get; set; }
    }

    public class PlaybackReadResponse
    {
        public int SequenceNumber { get; set; }
        public DateTime Previous { get; set; }
        public DateTime Next { get; set; }
        public ICollection<PlaybackFrame> Frames { get; set; }
    }

    public class SequenceEntry
    {
        public SequenceEntry(DateTime startDateTime, DateTime endDateTime)
        {
            StartDateTime = startDateTime;
            EndDateTime = endDateTime;
        }

        public DateTime StartDateTime { get; }
        public DateTime EndDateTime { get; }
    }

    public enum SequenceType
    {
        RecordingSequence,
        MotionSequence
    }

    public enum MoveCriteria
    {
        GreaterThan,
        GreaterThanOrEqual,
        LessThan,
        LessThanOrEqual
    }

    public enum NavigateCriteria
    {
        FirstRecording,
        LastRecording,
        PreviousSequence,
        NextSequence,
        PreviousIndependentSequence,
        NextIndependentSequence
    }
}

namespace VideoOS.Platform.DriverFramework.Data.Ptz
{
    public class PtzMoveStartData { }
    public class PtzMoveAbsoluteData { }
    public class PtzRectangleData { }
    public class PtzCenterData { }

    public class PtzGetAbsoluteData
    {
        public double Pan { get; set; }
        public double Tilt { get; set; }
        public double Zoom { get; set; }
    }
}

namespace VideoOS.Platform.DriverFramework.Data.Settings
{
    public class HardwareSetting { }
}

namespace VideoOS.Platform.DriverFramework.Exceptions
{
    public class MIPDriverException : Exception
    {
        public MIPDriverException(string message) : base(message) { }
    }

    public class ConnectionLostException : MIPDriverException
    {
        public ConnectionLostException(string message) : base(message) { }
    }

    public class AuthenticationException : MIPDriverException
    {
        public AuthenticationException(string message) : base(message) { }
    }
}

namespace VideoOS.Platform.DriverFramework.Utilities.Toolbox
{
    /// <summary>
    /// The framework log; here each line goes to standard error.
    /// </summary>
    public static class Log
    {
        public static void Trace(string message) => Console.Error.WriteLine(message);

        public static void LogError(string source, string message) => Console.Error.WriteLine($"ERROR [{source}] {message}");
    }
}
