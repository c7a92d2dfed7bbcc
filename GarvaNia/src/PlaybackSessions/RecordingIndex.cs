/*
 * Parses an in-memory MP4 recording into its first video, audio and GPS tracks. The factory turns
 * each track box in the movie box into a Track, given the recording's start time, and the tracks
 * are then sorted by type.
 */
using System.IO;
using System.Linq;
using Mp4Parser.Tracks;
using Mp4Parser.Boxes;
using MatrixIO.IO.Bmff;
using MatrixIO.IO.Bmff.Boxes;
using Serilog;

namespace GarvaNia.PlaybackSessions
{
	public class RecordingIndex
	{
		public VideoTrack Video { get; }
		public AudioTrack Audio { get; }
		public GpsTrack Gps { get; }

		public RecordingIndex(byte[] data, System.DateTime startTime)
		{
			using var stream = new MemoryStream(data);
			var movieBox = new BmffReader(stream).Child<MovieBox>();
			var tracks = new System.Collections.Generic.List<Track>();
			foreach (var trackBox in movieBox.Children<TrackBox>())
			{
				 tracks.Add(TrackFactory.CreateTrack(trackBox, startTime));
			}

			var videoTracks = tracks.OfType<VideoTrack>();
			var audioTracks = tracks.OfType<AudioTrack>();
			var gpsTracks =  tracks.OfType<GpsTrack>();

			// Missing or extra video and audio tracks only log warnings. A property stays null
			// when its kind of track is absent, and GPS tracks get no warnings at all.
			if (videoTracks.Count() == 0)
			{
				Log.Warning("Detected recording without video track");
			}

			if (audioTracks.Count() == 0)
			{
				Log.Warning("Detected recording without audio track");
			}

			if (videoTracks.Count() > 1)
			{
				Log.Warning("Detected recording with multiple video tracks, only the first one is processed");
			}

			if (audioTracks.Count() > 1)
			{
				Log.Warning("Detected recording with multiple audio tracks, only the first one is processed");
			}
			
			Video = videoTracks.FirstOrDefault();
			Audio = audioTracks.FirstOrDefault();
			Gps = gpsTracks.FirstOrDefault();
		}
	}
}
