/*
 * Runs one worker thread that takes file paths from a shared blocking queue and scans each with
 * its scanner until it takes StopTag. Take blocks while the queue is empty, and each agent
 * consumes exactly one StopTag, so agents sharing a queue need one tag each.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace SavapiNET
{
    public class ScannerAgent : IDisposable
    {
        public const string StopTag = "STOP#1EC6500B-1D3C-49C1-A5CF-4ED62C4BF78E";      

        public ScannerAgent(BlockingCollection<string> source, IScanner scanner)
        {
            this.scanner = scanner;            
            this.source = source;            
        }       
    
        public void Start()
        {
            thread = new Thread(() =>
            {
                while (true)
                {
                    var file = source.Take();
                    if (file == StopTag)
                        break;
                    scanner.ScanFile(file);
                }
            });
            thread.Start();
        }

        public IScanner Scanner
        {
            get { return scanner; }
        }

        public void Dispose()
        {
            // Blocks until this agent's thread has taken a StopTag; an agent never started has none.
            thread?.Join();
            // Only a concrete Scanner is disposed; other IScanner implementations are not disposed
            // here.
            var scannerToDispose = scanner as Scanner;
            if (scannerToDispose != null)
                scannerToDispose.Dispose();
        }
        
        private readonly BlockingCollection<string> source;
        private readonly IScanner scanner;
        private Thread thread;     
    }
}
