/*
 * Lets a playback client move through a device's recordings and read them one block at a time.
 * Subclasses supply the media track, the block layout and the frame encoding. The base class finds
 * recordings by their time bounds and keeps the cursor, the current Recording and the loaded
 * block. Navigate and MoveTo pick a target time and then call MoveCursor, which selects the
 * recording, finds the closest block and fetches its decrypted bytes. ReadData reads the block
 * that MoveCursor last loaded, so a successful move must come first.
 */
using GarvaNia.Api.Models;
using Mp4Parser.Tracks;
using System;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using System.Linq;
using VideoOS.Platform.DriverFramework.Data;

namespace GarvaNia.PlaybackSessions
{
    public abstract class PlaybackSession
    {
        // Device descriptor
        public Device Device;

        // Session ID
        public Guid PlaybackId;

        // Cursor position
        protected DateTime _cursor;

        // Driver container
        protected readonly DriverFramework.Container _container;

        // Current recording
        Recording _recording;

        /// <summary>
        /// Shared with the subclasses: MoveCursor fills it, and BlockFrames and the
        /// Previous/NextBlockTime calls read it.
        /// </summary>
        protected PlaybackSessionBlock _block;
        /// <summary>
        /// Track of the current recording for this session's media type, taken from Track() on each
        /// successful recording lookup.
        /// </summary>
        protected Track _track;

        public Recording Recording
        {
            get => _recording;

            // Changing the recording unsubscribes this session from the old one before subscribing
            // it to the new one. Setting a recording with the same Id, or null over null, does
            // nothing, so repeated moves inside one recording do not subscribe it again.
            protected set
            {
                if (_recording?.Id == value?.Id)
                    return;

                if (_recording is not null)
                    _container.RecordingManager.UnsubscribeFromRecording(_recording, PlaybackId);

                if (value is not null)
                    _container.RecordingManager.SubscribeToRecording(value, PlaybackId);

                _recording = value;
            }
        }

        /// <summary>
        /// Returns the subclass's track of the current Recording, or null when there is no
        /// recording.
        /// </summary>
        protected abstract Track Track();
        /// <summary>
        /// A block is one sample for audio and GPS and one GOP for video.
        /// </summary>
        protected abstract int ClosestBlockIndex(DateTime dateTime);
        /// <summary>
        /// Both offsets are inclusive file positions, so the fetched length is max - min + 1.
        /// </summary>
        protected abstract void BlockDataRange(int blockIndex, out long blockDataOffsetMin, out long blockDataOffsetMax);
        /// <summary>
        /// At the first block these fall back to the end of the previous recording, and at the last
        /// block NextBlockTime falls back to the start of the next one.
        /// </summary>
        protected abstract DateTime? PreviousBlockTime(int blockIndex, DateTime cursor);
        protected abstract DateTime? NextBlockTime(int blockIndex, DateTime cursor);

        protected abstract DateTime? LowerBound(RecordingIndex recordingIndex);
        /// <summary>
        /// Each call fetches the recording index through RecordingManager. A null bound (no track
        /// of this type) makes every lifted comparison in FindRecording false, so such recordings
        /// are skipped.
        /// </summary>
        private DateTime? LowerBound(Recording recording) => LowerBound(_container.RecordingManager.FetchRecordingIndex(recording).RecordingIndex);
        protected abstract DateTime? UpperBound(RecordingIndex recordingIndex);
        private DateTime? UpperBound(Recording recording) => UpperBound(_container.RecordingManager.FetchRecordingIndex(recording).RecordingIndex);

        protected PlaybackSession(Device device, Guid playbackId, DriverFramework.Container container)
        {
            Device = device;
            PlaybackId = playbackId;
            _container = container;
            _cursor = DateTime.MaxValue;
            _block = new PlaybackSessionBlock();
        }

        /// <summary>
        /// Recordings are walked in the order GetRecordings returns them, forward for the "greater"
        /// criteria and reversed for the "less" ones, and the first match wins.
        /// </summary>
        protected Recording FindRecording(DateTime dateTime, MoveCriteria moveCriteria)
        {
            var recordings = _container.RecordingManager.GetRecordings(Device);
            switch (moveCriteria)
            {
                case MoveCriteria.GreaterThan:
                    // Find first recording which begins after the given time
                    foreach (var recording in recordings)
                    {
                        if (LowerBound(recording) > dateTime)
                            return recording;
                    }
                    break;
                case MoveCriteria.GreaterThanOrEqual:
                    // Find first recording which contains or begins after the given time
                    foreach (var recording in recordings)
                    {
                        // The first test catches a recording that starts after the time. The
                        // second catches one that still runs at or after it, which covers the case
                        // where the time lies inside the recording.
                        if (LowerBound(recording) > dateTime || UpperBound(recording) >= dateTime)
                            return recording;
                    }
                    break;
                case MoveCriteria.LessThanOrEqual:
                    // Find last recording which contains or stops before the given time
                    foreach (var recording in recordings.Reverse())
                    {
                        if (UpperBound(recording) < dateTime || LowerBound(recording) <= dateTime)
                            return recording;
                    }
                    break;
                case MoveCriteria.LessThan:
                    // Find last recording which stops before the given time
                    foreach (var recording in recordings.Reverse())
                    {
                        if (UpperBound(recording) < dateTime)
                            return recording;
                    }
                    break;
                default:
                    throw new ArgumentException("Unknown MoveCriteria specified", nameof(moveCriteria));
            }
            return null;
        }

        /// <summary>
        /// Returns the recording that contains the time, bounds included. The walk stops at the
        /// first recording that ends at or after the time, so if that recording starts later (the
        /// time falls in a gap), the result is null and later recordings are never checked.
        /// </summary>
        protected Recording FindRecording(DateTime dateTime)
        {
            foreach (var recording in _container.RecordingManager.GetRecordings(Device))
            {
                if (UpperBound(recording) >= dateTime)
                {
                    if (LowerBound(recording) <= dateTime)
                        return recording;
                    return null;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the end time of the previous recording, not the recording itself. NextRecording
        /// below returns the start time of the next one.
        /// </summary>
        protected DateTime? PreviousRecording(DateTime dateTime)
        {
            var previousRecording = FindRecording(dateTime, MoveCriteria.LessThan);
            if (previousRecording != null)
                return UpperBound(previousRecording);
            return null;
        }

        protected DateTime? NextRecording(DateTime dateTime)
        {
            var nextRecording = FindRecording(dateTime, MoveCriteria.GreaterThan);
            if (nextRecording != null)
                return LowerBound(nextRecording);
            return null;
        }

        protected bool AtRecording() => Recording != null;

        /// <summary>
        /// Returns false when no recording contains the time or the fetch throws. In both cases the
        /// cursor has already moved, and on a fetch error Recording and the block index and offsets
        /// are updated as well.
        /// </summary>
        protected virtual bool MoveCursor(DateTime dateTime)
        {
            _cursor = dateTime;
           
            Recording = FindRecording(_cursor);
            if (!AtRecording())
                return false;

            // Track must be set before ClosestBlockIndex and BlockDataRange, because the
            // subclasses read it through their typed accessors.
            _track = Track();

            _block.Index = ClosestBlockIndex(dateTime);
            BlockDataRange(_block.Index, out _block.OffsetMin, out _block.OffsetMax);

            try
            {
                _block.Buffer = _container.RecordingManager.FetchDecryptedRecording(
                    Recording,
                    _block.OffsetMin,
                    _block.OffsetMax
                );

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The list holds the recording containing dateTime first, then earlier recordings newest
        /// first, then later recordings oldest first. Each walk stops at its count limit, when no
        /// recording is left, or when it moves past the time window.
        /// </summary>
        public ICollection<SequenceEntry> GetSequences(
            SequenceType sequenceType,
            DateTime dateTime,
            TimeSpan maxTimeBefore,
            int maxCountBefore,
            TimeSpan maxTimeAfter,
            int maxCountAfter)
        {
            var sequences = new List<SequenceEntry>();

            var currentRecording = FindRecording(dateTime);
            if (currentRecording is not null)
                sequences.Add(new SequenceEntry(LowerBound(currentRecording).Value, UpperBound(currentRecording).Value));

            var previousCursor = dateTime;
            for (var count = 0; count < maxCountBefore; count++)
            {
                currentRecording = FindRecording(previousCursor, MoveCriteria.LessThan);
                if (currentRecording is null)
                    break;

                previousCursor = UpperBound(currentRecording).Value;
                // The window is tested on the previous recording's end. Example: dateTime 10:00
                // with maxTimeBefore 1h stops at a recording ending 08:30, even if it started
                // earlier.
                if (previousCursor < (dateTime - maxTimeBefore))
                    break;

                sequences.Add(new SequenceEntry(LowerBound(currentRecording).Value, previousCursor));
            }

            var nextCursor = dateTime;
            for (var count = 0; count < maxCountAfter; count++)
            {
                currentRecording = FindRecording(nextCursor, MoveCriteria.GreaterThan);
                if (currentRecording is null)
                    break;

                nextCursor = LowerBound(currentRecording).Value;
                // Forward walks are tested on the next recording's start, so a recording starting
                // at 11:30 ends the walk when maxTimeAfter is 1h.
                if (nextCursor > (dateTime + maxTimeAfter))
                    break;

                sequences.Add(new SequenceEntry(nextCursor, UpperBound(currentRecording).Value));
            }

            return sequences;
        }

        /// <summary>
        /// Example: with GreaterThanOrEqual at a time inside a recording, the cursor stays at that
        /// time. With GreaterThan at the same time, it jumps to the start of the next recording
        /// whose start is after the time.
        /// </summary>
        public bool MoveTo(DateTime dateTime, MoveCriteria moveCriteria)
        {
            // For inclusive criteria, move directly when the given time lies inside a recording
            if ((moveCriteria == MoveCriteria.LessThanOrEqual || moveCriteria == MoveCriteria.GreaterThanOrEqual) && FindRecording(dateTime) is not null)
                return MoveCursor(dateTime);

            // Move to the next or previous recording
            var newCursor = (moveCriteria == MoveCriteria.GreaterThan || moveCriteria == MoveCriteria.GreaterThanOrEqual) ? NextRecording(dateTime) : PreviousRecording(dateTime);
            if (!newCursor.HasValue)
                return false;

            return MoveCursor(newCursor.Value);
        }

        public bool Navigate(NavigateCriteria navigateCriteria)
        {
            DateTime? newCursor;

            switch (navigateCriteria)
            {
                case NavigateCriteria.FirstRecording:
                    // First() and Last() throw when the device has no recordings. The index is
                    // fetched only when it is not yet loaded on the recording.
                    var first = _container.RecordingManager.GetRecordings(Device).First();
                    if (first.RecordingIndex is null)
                        _container.RecordingManager.FetchRecordingIndex(first);
                    newCursor = LowerBound(first.RecordingIndex);
                    break;
                case NavigateCriteria.LastRecording:
                    var last = _container.RecordingManager.GetRecordings(Device).Last();
                    if (last.RecordingIndex is null)
                        _container.RecordingManager.FetchRecordingIndex(last);
                    newCursor = UpperBound(last.RecordingIndex);
                    break;
                case NavigateCriteria.PreviousSequence:
                    // Sequence steps move one block within the recording. Independent sequence
                    // steps jump to the edge of the adjacent recording.
                    newCursor = PreviousBlockTime(_block.Index, _cursor);
                    break;
                case NavigateCriteria.NextSequence:
                    newCursor = NextBlockTime(_block.Index, _cursor);
                    break;
                case NavigateCriteria.PreviousIndependentSequence:
                    newCursor = PreviousRecording(_cursor);
                    break;
                case NavigateCriteria.NextIndependentSequence:
                    newCursor = NextRecording(_cursor);
                    break;
                default:
                    throw new ArgumentException("Unknown NavigateCriteria specified", nameof(navigateCriteria));
            }


            // False when there is nowhere to go or MoveCursor fails to load the block.
            if (!newCursor.HasValue)
                return false;

            return MoveCursor(newCursor.Value);
        }

        /// <summary>
        /// Returns null until a move has found a recording. Previous and Next use MinValue and
        /// MaxValue when no block or recording lies that way.
        /// </summary>
        public PlaybackReadResponse ReadData()
        {
            if (!AtRecording())
                return null;

            var frames = BlockFrames();

            // The pattern match unwraps the nullable time and substitutes the sentinel when it is
            // null.
            var previous = (PreviousBlockTime(_block.Index, _cursor) is DateTime dr) ? dr : DateTime.MinValue;
            var next = (NextBlockTime(_block.Index, _cursor) is DateTime df) ? df : DateTime.MaxValue;

            return new PlaybackReadResponse
            {
                SequenceNumber = (int)Recording.Id,
                Previous = previous,
                Next = next,
                Frames = frames
            };
        }

        /// <summary>
        /// Builds the frames of the loaded block from _block.Buffer and _block.Index.
        /// </summary>
        protected abstract List<PlaybackFrame> BlockFrames();
    }
}
