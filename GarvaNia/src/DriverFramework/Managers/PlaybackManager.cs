/*
 * Hosts a driver's playback sessions. Create turns a device id into a video, audio or GPS session
 * and stores it under a new random playback id. The read, move and navigate calls look that id up
 * and hand the work to the session. Destroy removes the session and drops its recording
 * subscription. Create and Destroy serialise on one lock, while lookups read the concurrent map
 * without it, so an id is usable only between its Create and its Destroy.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;
using Mp4Parser.Tracks;
using MatrixIO.IO.Bmff;
using GarvaNia.PlaybackSessions;
using GarvaNia.Util.Extensions;
using Serilog;
using VideoOS.Platform;
using VideoOS.Platform.DriverFramework.Data;
using VideoOS.Platform.DriverFramework.Exceptions;

namespace GarvaNia.DriverFramework.Managers {
    /// <summary>
    /// Plugin for handling playback of recorded data
    /// </summary>
    public class PlaybackManager : VideoOS.Platform.DriverFramework.Managers.PlaybackManager {
        
        
        #region Fields

        /// <summary>
        /// The as cast gives null if the base container is not this driver's Container type.
        /// </summary>
        private Container Container => base.Container as Container;
        private readonly ConcurrentDictionary<Guid, PlaybackSession> _playbackSessions = 
            new ConcurrentDictionary<Guid, PlaybackSession>();
        /// <summary>
        /// Held only by Create and Destroy, so that fetching recordings, building the session and
        /// adding or removing it happen as one step.
        /// </summary>
        private readonly object _playbackSessionsLock = new object();
        
        #endregion

        #region Constructor

        public PlaybackManager(Container container) : base(container) {
            MaxParallelDevices = 2;
            
            // MatrixIO BMFF Initialization
            Box.AddBoxTypesFromAssembly(Assembly.GetAssembly(typeof(Track)));
        }
        
        #endregion

        #region Implemented Methods

        /// <inheritdoc />
        public override Guid Create(string deviceId) {
            lock (_playbackSessionsLock) {
                // new Guid throws a FormatException when deviceId is not a valid GUID string.
                var device = new Guid(deviceId).GetDevice();
                var playbackId = Guid.NewGuid();
 
                // Recordings are refetched on every Create, before the session is built, for
                // ConnectionManager's device rather than for the id passed in.
                Container.RecordingManager.FetchRecordings(Container.ConnectionManager.Device);
                
                Log.Information($"Creating playback session {playbackId} ({device})");
                
                // An enum value outside the three known kinds falls to the default arm and yields
                // null.
                PlaybackSession session = device switch {
                    GarvaNia.DriverFramework.Device.Video => new PlaybackSessionVideo(
                        Container.ConnectionManager.Device, playbackId, Container
                    ),
                    GarvaNia.DriverFramework.Device.Audio => new PlaybackSessionAudio(
                        Container.ConnectionManager.Device, playbackId, Container
                    ),
                    GarvaNia.DriverFramework.Device.Gps => new PlaybackSessionGps(
                        Container.ConnectionManager.Device, playbackId, Container
                    ),
                    _ => default
                };

                if (session == null) {
                    Log.Error($"Device {device} is not supported");
                    
                    // An unsupported device returns Guid.Empty rather than throwing, so callers
                    // must check for it.
                    return Guid.Empty;
                }

                // The id was just generated, so this fails only on a duplicate Guid.
                if (!_playbackSessions.TryAdd(playbackId, session)) {
                    throw new MIPDriverException("Trying to create a playback session that already exists");
                }

                return playbackId;
            }
        }

        /// <inheritdoc />
        public override void Destroy(Guid playbackId) {
            lock (_playbackSessionsLock) {
                // Destroying an unknown or already destroyed id throws here, before any
                // unsubscribe.
                if (!_playbackSessions.TryRemove(playbackId, out PlaybackSession session)) {
                    throw new Exception("Unable to remove playback session");
                }

                if (session.Recording != null) {
                    Container.RecordingManager.UnsubscribeFromRecording(session.Recording, playbackId);
                }

                Log.Information($"Destroyed playback session {playbackId}");
            }
        }

        /// <inheritdoc />
        public override ICollection<SequenceEntry> GetSequences(Guid playbackId, SequenceType sequenceType, 
            DateTime dateTime, TimeSpan maxTimeBefore, int maxCountBefore, TimeSpan maxTimeAfter, int maxCountAfter) {
            // Like the other delegating calls, this throws KeyNotFoundException through
            // GetPlaybackSession when the id was never created or has been destroyed.
            return GetPlaybackSession(playbackId).GetSequences(sequenceType, dateTime, 
                maxTimeBefore, maxCountBefore, maxTimeAfter, maxCountAfter);
        }

        /// <inheritdoc />
        public override bool MoveTo(Guid playbackId, DateTime dateTime, MoveCriteria moveCriteria) {
            return GetPlaybackSession(playbackId).MoveTo(dateTime, moveCriteria);
        }

        /// <inheritdoc />
        public override bool Navigate(Guid playbackId, NavigateCriteria navigateCriteria) {
            return GetPlaybackSession(playbackId).Navigate(navigateCriteria);
        }

        /// <inheritdoc />
        public override PlaybackReadResponse ReadData(Guid playbackId) {
            return GetPlaybackSession(playbackId).ReadData();
        }
        #endregion
        
        #region Private Methods

        /// <summary>
        /// Reads without the lock; the concurrent map keeps the lookup consistent while Create or
        /// Destroy run.
        /// </summary>
        private PlaybackSession GetPlaybackSession(Guid playbackId) {
            if (!_playbackSessions.TryGetValue(playbackId, out PlaybackSession playbackSession)) {
                throw new KeyNotFoundException(nameof(playbackId));
            }
            
            return playbackSession;
        }
        
        #endregion
    }
}
