/*
 * Picks the Track subclass for a track box from the handler type in its media box. vide gives
 * VideoTrack, soun gives AudioTrack, text gives GpsTrack, and any other handler throws
 * NotSupportedException.
 */
using MatrixIO.IO.Bmff;
using MatrixIO.IO.Bmff.Boxes;
using Mp4Parser.Boxes;
using System;

namespace Mp4Parser.Tracks
{
    public class TrackFactory
    {
        /// <summary>
        /// Compares the handler type of the track's media box with the given FourCC.
        /// </summary>
        public static bool HasTrackType(TrackBox track, FourCC fourCC) => track.Child<MediaBox>().Child<HandlerBox>().HandlerType == fourCC;

        /// <summary>
        /// Given a track box, returns a track associated with that track
        /// </summary>
        /// <param name="startTime">Start time</param>
        public static Track CreateTrack(TrackBox track, DateTime startTime = new DateTime())
        {
            HandlerBox handler = track.Child<MediaBox>().Child<HandlerBox>();
            // The switch matches on the FourCC's string form.
            switch (handler.HandlerType.ToString())
            {
                case "vide":
                    return new VideoTrack(track, startTime);

                case "soun":
                    return new AudioTrack(track, startTime);

                // Every text track is treated as GPS, so its samples must be in the recording
                // format that GpsData parses.
                case "text":
                    return new GpsTrack(track, startTime);

                default:
                    throw new NotSupportedException($"Track specifies unsupported handler type '{handler.HandlerType}'");
            }
        }
    }
}
