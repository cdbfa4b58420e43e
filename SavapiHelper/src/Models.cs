using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Util;
using Util.QuarantineFiles;

namespace SavapiHelper
{
    /// <summary>
    /// A finding with what was done about it, as the history and the on-access alert keep it.
    /// </summary>
    public class FoundIssuesFileStatusData : FileStatusData
    {
        public SavapiScanner.CleanAction Action { get; set; } = SavapiScanner.CleanAction.Recommended;
        public SavapiScanner.CleanAction CleanResult { get; set; }
        public int ScannedSoFar { get; set; }

        public override bool Equals(object obj)
        {
            return obj is FoundIssuesFileStatusData other && other.FileDetails?.Name == FileDetails?.Name;
        }

        public override int GetHashCode()
        {
            return FileDetails?.Name?.GetHashCode() ?? 0;
        }
    }

    /// <summary>
    /// The files vault used as the scanner's quarantine; a finding goes to the first category.
    /// </summary>
    public class Quarantine : QuarantineFiles
    {
        public Quarantine() : base(SavapiScanner.QuarantineFolder, null, null, null)
        {
        }

        public void Add(FoundIssuesFileStatusData data)
        {
            Add(data, 0, null, out _);
        }
    }

    /// <summary>
    /// A queue that takes an item only while an equal one is not in it.
    /// </summary>
    public class NoDuplicatesConcurrentQueue<T> : IProducerConsumerCollection<T>
    {
        private readonly ConcurrentQueue<T> queue = new ConcurrentQueue<T>();
        private readonly object sync = new object();

        public bool TryAdd(T item)
        {
            lock (sync)
            {
                if (queue.Contains(item))
                    return false;
                queue.Enqueue(item);
                return true;
            }
        }

        public bool TryTake(out T item)
        {
            lock (sync)
                return queue.TryDequeue(out item);
        }

        public int Count => queue.Count;
        public bool IsSynchronized => false;
        public object SyncRoot => sync;
        public void CopyTo(T[] array, int index) => queue.CopyTo(array, index);
        void System.Collections.ICollection.CopyTo(Array array, int index) => ((System.Collections.ICollection)queue).CopyTo(array, index);
        public T[] ToArray() => queue.ToArray();
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)queue).GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public static class Global
    {
        public static bool LicenseExpired { get; set; }
    }

    public class HistoryFile
    {
        public SavapiScanner.ScanTypes ScanType { get; set; }
        public SavapiScanner.RunTypes RunType { get; set; }
        public string DefinitionsVersion { get; set; }
        public DateTime Date { get; set; } = DateTime.Now;
        public TimeSpan Duration { get; set; }
        public int TotalScanned { get; set; }
        public int CleanedCount { get; set; }
        public List<FoundIssuesFileStatusData> IssueFiles { get; set; } = new List<FoundIssuesFileStatusData>();
    }

    /// <summary>
    /// The scans' history: one JSON file per entry in the history folder.
    /// </summary>
    public class History
    {
        private readonly string folder;
        private readonly List<HistoryFile> unsaved = new List<HistoryFile>();

        public History(string folder)
        {
            this.folder = folder;
            Directory.CreateDirectory(folder);
        }

        public void Add(HistoryFile historyFile)
        {
            lock (unsaved)
                unsaved.Add(historyFile);
        }

        public void Save()
        {
            lock (unsaved)
            {
                foreach (var historyFile in unsaved)
                    File.WriteAllText(Path.Combine(folder, historyFile.Date.ToString("yyyyMMddHHmmssfff") + Guid.NewGuid().ToString("N").Substring(0, 6) + ".json"),
                        Serializer.SerializeObject(historyFile));
                unsaved.Clear();
            }
        }
    }
}
