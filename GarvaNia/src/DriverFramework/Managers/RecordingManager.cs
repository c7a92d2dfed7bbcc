using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GarvaNia.Api.Models;
using GarvaNia.PlaybackSessions;
using Mp4Parser.Boxes;
using Serilog;

namespace GarvaNia.DriverFramework.Managers
{
  /// <summary>
  /// Keeps recordings in memory by id and guards them with one lock, so fetching, downloading,
  /// subscribing and unsubscribing for the same recording never run at the same time.
  /// </summary>
  public class RecordingManager
  {
    private readonly Container _container;
    private readonly ConcurrentDictionary<uint, Recording> _recordings = new ConcurrentDictionary<uint, Recording>();
    private readonly object _recordingsLock = new object();

    public RecordingManager(Container container)
    {
      _container = container;
    }

    public IEnumerable<Recording> GetRecordings(Api.Models.Device device)
    {
      // The list is copied, so callers can enumerate it while other threads add or remove
      // recordings.
      return _recordings.Values.Where(r => r.RecordingDescriptor.DeviceId == device.Id).OrderBy(r => r.RecordingDescriptor.Start).ToList();
    }

    public byte[] FetchDecryptedRecording(Recording recording, long offsetMin, long offsetMax)
    {
      // An empty or reversed range is rejected before anything is downloaded.
      if (offsetMax - offsetMin <= 0)
        throw new InvalidOperationException("Offsets are zero or less than zero bytes");

      lock (_recordingsLock)
      {
        // The first request for a recording creates its backing temporary file; later requests
        // reuse it and its downloaded bytes.
        if (!recording.RecordingFileExists())
        {
          var filename = Path.GetTempFileName();
          Log.Information("Creating temporary file: " + filename);
          recording.SetRecordingFile(filename);
        }

        using (var fileStream = recording.GetRecordingFileStream())
        {
          var fileSize = fileStream.Length;

          // Partial downloads are appended until the file holds the requested end offset. Each
          // request starts at the current file size, so the file only grows and never holds gaps.
          while (offsetMax >= fileSize)
          {
            var buffer = _container.ConnectionManager.FetchRecordingPartial(recording.RecordingDescriptor, fileSize, null);
            // An empty partial would leave the file size unchanged and the loop would never end,
            // so it throws instead.
            if (buffer.Length == 0)
              throw new InvalidOperationException("Buffer is empty, partial recording not found");
            fileStream.WriteBytes(buffer);
            fileSize = fileStream.Length;
            Log.Information($"\tFetching recording partial (from = {fileSize}) and writing bytes ({buffer.Length} bytes)");
          }
        }

        // The stream is closed before reading the range back from the file.
        return recording.GetRecordingFileBuffer(offsetMin, offsetMax);
      }
    }

    /// <summary>
    /// Fetch recording index, downloading it from ZCM if it isn't loaded yet.
    /// </summary>
    public Recording FetchRecordingIndex(Recording recording)
    {
      lock (_recordingsLock)
      {
        // The index is downloaded once per recording and then kept on the recording until it is
        // removed.
        if (recording.RecordingIndex == null)
        {
          Log.Information($"Downloading recording index of recording {recording.Id}");
          var buffer = _container.ConnectionManager.FetchRecordingIndex(recording.RecordingDescriptor);
          recording.RecordingIndex = new RecordingIndex(buffer, recording.RecordingDescriptor.Start.UtcDateTime);
        }

        return recording;
      }
    }

    /// <summary>
    /// Retrieve the recording descriptors from the database and then from ZCM
    /// We're looking for any new recordings to retrieve
    /// </summary>
    public void FetchRecordings(Api.Models.Device device)
    {
      lock (_recordingsLock)
      {
        Log.Information($"Fetching available recording for device {device.Guid}");
        var existingDatabaseRecordings = _container.DatabaseManager.SelectRecordings(device);

        // This is the latest time that we have in the database. Ignore all the recordings which
        // have a start time up to just before this time. This allows us to look for new recordings
        // since the last fetch, and skip (for now) handling partial overlap in recordings.
        DateTimeOffset? latestStartTime = existingDatabaseRecordings.Max(r =>
          r.RecordingDescriptor.UpdatedAt ?? (DateTimeOffset?)r.RecordingDescriptor.CreatedAt)?.AddSeconds(1); // Add an extra second because the resolution of dates from the DB and ZCM differ. This might create duplicate records (those who are 0.0 - 0.999 seconds apart).

        // Create list for newly created recordings
        // We will store all of those in the database on the next step
        var newlyCreatedRecordings = new List<Recording>();

        // Descriptors are sorted by start time, so the overlap check below compares each one with
        // the stop time of the last recording it accepted.
        var recordingDescriptors = _container.ConnectionManager
          .FetchRecordingDescriptors(latestStartTime, device.Guid)
          .Where(r => r.DeviceId == device.Id)
          .OrderBy(recording => recording.Start);

        // First fill up existing recordings from the database
        foreach (var recording in existingDatabaseRecordings)
        {
          // TryAdd leaves a recording already in memory in place, together with its file, index
          // and subscribers.
          _recordings.TryAdd(recording.Id, recording);
        }

        // Then add all new recordings
        var latestStopTime = DateTime.MinValue;
        foreach (var recordingDescriptor in recordingDescriptors)
        {
          Log.Debug($"Recording Manager - creating recording {recordingDescriptor.Id}");
          var recording = new Recording(recordingDescriptor);
          // A recording that starts before the previous accepted one stops is skipped. It is not
          // stored, so it can show up again on a later fetch.
          if (recording.RecordingDescriptor.Start.UtcDateTime < latestStopTime)
          {
            Log.Debug("Detected recordings intervals that overlap based on ZCM specified start / stop times");
            continue;
          }

          newlyCreatedRecordings.Add(recording);
          _recordings.TryAdd(recording.Id, recording);

          latestStopTime = recording.RecordingDescriptor.Stop.UtcDateTime;
        }

        // Only recordings accepted in this pass are inserted; recordings loaded from the database
        // are not written again.
        _container.DatabaseManager.InsertRecordings(newlyCreatedRecordings);
      }
    }

    public void SubscribeToRecording(Recording recording, Guid playbackSessionId)
    {
      lock (_recordingsLock)
      {
        Log.Information($"Subscribing playback Session {playbackSessionId} to recording {recording.Id}");
        recording.AddSubscriber(playbackSessionId);
      }
    }

    public void UnsubscribeFromRecording(Recording recording, Guid playbackSessionId)
    {
      lock (_recordingsLock)
      {
        Log.Information($"Unsubscribing playback Session {playbackSessionId} from recording {recording.Id}");
        // When the last subscriber leaves, the recording is removed from memory and the next fetch
        // reloads it from the database.
        if (recording.RemoveSubscriber(playbackSessionId) == 0)
        {
          Log.Debug($"Removed recording {recording.Id} and all its data");
          _recordings.TryRemove(recording.Id, out _);
        }
      }
    }
  }
}
