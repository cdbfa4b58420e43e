using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace Alvolia
{
    /// <summary>
    /// The contract the trace scanners share (see the top of Alvolia.cs). OnItemCollected reports
    /// the running total to ItemCollected every EventOnEvery items and answers false once the scan
    /// is cancelled or a listener asks to stop.
    /// </summary>
    public abstract class Scanner
    {
        public event ScannerItemCollectedDelegate ItemCollected;
        public int EventOnEvery = 1;
        public int No;
        public List<string> ExcludedList = new List<string>();
        private CancellationTokenSource _cts;

        public virtual bool Analyse(CancellationTokenSource cts)
        {
            _cts = cts;
            return true;
        }

        protected bool OnItemCollected(int count)
        {
            if (_cts != null && _cts.IsCancellationRequested)
                return false;
            if (ItemCollected == null || EventOnEvery > 1 && count % EventOnEvery != 0)
                return true;
            return ItemCollected(this, count);
        }

        public virtual int Count => No;
        public abstract int Delete(CancellationTokenSource cts);
        public abstract List<LocalRecords> Rezultati { get; }
        public abstract string SerializeFileName { get; }

        public virtual void Clear()
        {
            No = 0;
        }

        public static string SerializeName(string folder, string code)
        {
            return Path.Combine(folder, code);
        }
    }

    /// <summary>
    /// A chat program scanner.
    /// </summary>
    public abstract class ImScanner : Scanner
    {
    }

    /// <summary>One finding as listed and reported: what it is and where.</summary>
    public class LocalRecords
    {
        public LocalRecords()
        {
        }

        public LocalRecords(string title, string value)
        {
            Title = title;
            Value = value;
        }

        public string Title { get; set; }
        public string Value { get; set; }
    }

    public class Chat
    {
        public Chat(string sender, string partner, DateTime time, string body)
        {
            Sender = sender;
            Partner = partner;
            Time = time;
            Body = body;
        }

        public string Sender { get; }
        public string Partner { get; }
        public DateTime Time { get; }
        public string Body { get; }
    }

    public class FileItem
    {
        public FileItem(string path, DateTime time)
        {
            Path = path;
            Time = time;
        }

        public string Path { get; }
        public DateTime Time { get; }
    }
}
