/*
 * Lists device states numbered 0 to 9 and adds extension checks for validity and for streaming or
 * recording activity.
 */
using System;

namespace GarvaNia.Api.Models
{
    public enum DeviceState
    {
        Offline = 0,
        Link = 1,
        Recording = 2,
        Streaming = 3,
        Recording_Streaming = 4,
        Service = 5,
        Hibernate = 6,
        Fresh = 7,
        Timeout_Stop = 8,
        Offloading = 9
    }

    public static class DeviceStateExtensions
    {
        /// <summary>
        /// Values cast from integers outside 0–9 are not defined, so this returns false for them.
        /// </summary>
        public static bool IsValid(this DeviceState state) => Enum.IsDefined(typeof(DeviceState), state);
        /// <summary>
        /// Recording_Streaming counts as both streaming and recording, so it passes this check and
        /// IsRecording.
        /// </summary>
        public static bool IsStreaming(this DeviceState state) => state == DeviceState.Streaming || state == DeviceState.Recording_Streaming;
        public static bool IsRecording(this DeviceState state) => state == DeviceState.Recording || state == DeviceState.Recording_Streaming;
    }
}
