/*
 * Tracks one recording: its descriptor, its parsed index, an optional local file holding its data,
 * and the playback sessions subscribed to it. The file is read by inclusive byte range, and it is
 * deleted when a removal leaves no subscribers.
 */
using GarvaNia.Api.Models;
using System;
using System.Collections.Concurrent;
using System.IO;

namespace GarvaNia.PlaybackSessions
{
    public class Recording
    {
        public uint Id { get => RecordingDescriptor.Id; }
        public RecordingDescriptor RecordingDescriptor { get; }
        public RecordingIndex RecordingIndex { get; set; }
        public string RecordingAbsolutePath { get; private set; }
        /// <summary>
        /// A ConcurrentBag allows concurrent adds and removals and can hold the same session id
        /// more than once.
        /// </summary>
        private readonly ConcurrentBag<Guid> SubscribedPlaybackSessions;

        public Recording(RecordingDescriptor recordingDescriptor)
        {
            RecordingDescriptor = recordingDescriptor;
            SubscribedPlaybackSessions = new ConcurrentBag<Guid>();
        }

        public bool HasSubscribers() => (SubscribedPlaybackSessions.Count > 0);

        /// <summary>
        /// Returns the count after adding, duplicates included.
        /// </summary>
        public int AddSubscriber(Guid playbackSessionId)
        {
            SubscribedPlaybackSessions.Add(playbackSessionId);
            return SubscribedPlaybackSessions.Count;
        }

        public int RemoveSubscriber(Guid playbackSessionId)
        {
            // TryTake removes one entry from the bag, which is not necessarily the given id; the
            // out argument is overwritten. The file is deleted only when this removal empties the
            // bag.
            if (SubscribedPlaybackSessions.TryTake(out playbackSessionId))
            {
                if (!HasSubscribers())
                {
                    DeleteRecordingFile();
                }
            }
            return SubscribedPlaybackSessions.Count;
        }

        public bool RecordingFileExists()
        {
            // A null path, before a file is set or after deletion, counts as no file.
            return (RecordingAbsolutePath is null) ? false : File.Exists(RecordingAbsolutePath);
        }

        public void SetRecordingFile(string path)
        {
            RecordingAbsolutePath = path;
        }

        public FileStream GetRecordingFileStream()
        {
            // Returns null when there is no file, so callers must check the result.
            return (!RecordingFileExists()) ? null : File.Open(RecordingAbsolutePath, FileMode.OpenOrCreate, FileAccess.ReadWrite);
        }

        public long GetRecordingFileSize()
        {
            if (!RecordingFileExists())
                return 0;

            return new FileInfo(RecordingAbsolutePath).Length;
        }

        /// <summary>
        /// The range is inclusive. Example: offsets 100 to 103 read 4 bytes. A short or empty read
        /// gives null instead of a partly filled buffer.
        /// </summary>
        public byte[] GetRecordingFileBuffer(long offsetMin, long offsetMax)
        {
            if (!RecordingFileExists())
                return null;

            var buffer = new byte[offsetMax - offsetMin + 1];

            using (var stream = File.OpenRead(RecordingAbsolutePath))
            {
                stream.Seek(offsetMin, SeekOrigin.Begin);
                var len = stream.Read(buffer, 0, buffer.Length);
                if (len == 0 || len != buffer.Length)
                    return null;
            }

            return buffer;
        }

        public void DeleteRecordingFile()
        {
            if (!RecordingFileExists())
                return;

            File.Delete(RecordingAbsolutePath);
            // Clearing the path makes later existence checks false without touching the disk.
            RecordingAbsolutePath = null;
        }
    }
}
