/*
 * Finished race results are stored as JSON through DataContractJsonSerializer: a history file
 * holds a list of completed events, and each event holds per-player results. Read checks the whole
 * file on load, and Write saves through a temporary file that is then swapped in. BrowseIndex
 * steps a cursor through the event list without leaving its bounds.
 */
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace EvdaRen
{
    [DataContract]
    internal sealed class EventHistoryFile
    {
        [DataMember] public List<CompletedEvent> Events = new List<CompletedEvent>();
    }

    [DataContract]
    internal sealed class CompletedEvent
    {
        [DataMember] public int Number;
        [DataMember] public string CompletedUtc;
        [DataMember] public int ParticipantCount;
        [DataMember] public List<CompletedEventResult> Results = new List<CompletedEventResult>();
    }

    [DataContract]
    internal sealed class CompletedEventResult
    {
        [DataMember] public string PlayerName;
        [DataMember] public float TimeSeconds;
        [DataMember] public int Deaths;
        [DataMember] public bool Finished;
    }

    internal static class EventHistoryArchive
    {
        internal static EventHistoryFile Read(string path)
        {
            if (!File.Exists(path)) return new EventHistoryFile();
            using (var stream = File.OpenRead(path))
            {
                var data = (EventHistoryFile)new DataContractJsonSerializer(typeof(EventHistoryFile)).ReadObject(stream);
                // A missing file gives an empty history, but a file that exists and fails a check
                // throws instead of being partly loaded.
                if (data == null || data.Events == null) throw new InvalidDataException("Missing event history.");
                var numbers = new HashSet<int>();
                // Each entry must be non-null, have a results list and a positive number, and no
                // two entries may share a number; HashSet.Add returning false catches the
                // duplicate.
                foreach (var entry in data.Events)
                    if (entry == null || entry.Results == null || entry.Number <= 0 || !numbers.Add(entry.Number))
                        throw new InvalidDataException("Invalid event history entry.");
                return data;
            }
        }

        internal static void Write(string path, EventHistoryFile data)
        {
            // The new content is fully written to the .tmp file before the real file is touched,
            // so a failed serialization leaves the saved history as it was.
            var temp = path + ".tmp";
            using (var stream = File.Create(temp))
                new DataContractJsonSerializer(typeof(EventHistoryFile)).WriteObject(stream, data);
            // File.Replace swaps the new file in and keeps the previous content as .bak; a first
            // save has nothing to replace and just renames the temp file.
            if (File.Exists(path)) File.Replace(temp, path, path + ".bak");
            else File.Move(temp, path);
        }

        internal static int BrowseIndex(int current, int direction, int count)
        {
            // Example: with count 5 and current 4, direction +1 gives Min(4, 5) = 4, so the cursor
            // stays on the last entry; with current 0 and direction -1 it gives Max(0, -1) = 0; an
            // empty list gives -1.
            return count <= 0 ? -1 : System.Math.Max(0, System.Math.Min(count - 1, current + direction));
        }
    }
}
