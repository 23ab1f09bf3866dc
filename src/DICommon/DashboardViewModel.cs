/*
 * Holds the progress and control state of one extraction, written by the extracter's thread and
 * read or steered by its caller. The counters go through Volatile reads and writes and the flags
 * are volatile fields, so each side sees the other's latest values. The message list is guarded by
 * a lock and handed out only as a copy. The worker calls StopTreatement to throw once cancelled
 * and SuspendTreatement to block while Paused is true. A cancel ends a paused wait without
 * throwing, so the work stops only where StopTreatement is called.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using DataImporterDAO.DIEnum;

namespace DICommon
{
    /// <summary>
    /// A message of an extraction for whoever shows it.
    /// </summary>
    public class DIMessage
    {
        public DIMessage(ReportAction action, string message, string color = null)
        {
            Action = action;
            Message = message;
            Color = color;
        }

        public ReportAction Action { get; }
        public string Message { get; }
        public string Color { get; }
    }

    /// <summary>
    /// State of one import's extraction, shared between the extracter's thread and its caller.
    /// </summary>
    public class DashboardViewModel
    {
        private readonly List<DIMessage> messages = new List<DIMessage>();
        /// <summary>
        /// Created set, so an extraction starts unpaused; Paused clears it with Reset and sets it
        /// again with Set.
        /// </summary>
        private readonly ManualResetEventSlim running = new ManualResetEventSlim(true);
        private volatile bool endExtraction, startImport;
        private volatile DIMessage extractionState;
        /// <summary>
        /// These are read and written only through Volatile in the properties below.
        /// </summary>
        private int nbDocsTotal, nbDocstoImportTotal, nbDocsExtracted, nbDocsErrorExtraction;

        public int ImportID { get; set; }
        public CancellationTokenSource TokenSource { get; set; } = new CancellationTokenSource();
        public bool RestartImport { get; set; }
        public bool EndExtraction { get => endExtraction; set => endExtraction = value; }
        public bool StartImport { get => startImport; set => startImport = value; }
        public DIMessage ExtractionState { get => extractionState; set => extractionState = value; }
        public int NbDocsTotal { get => Volatile.Read(ref nbDocsTotal); set => Volatile.Write(ref nbDocsTotal, value); }
        public int NbDocstoImportTotal { get => Volatile.Read(ref nbDocstoImportTotal); set => Volatile.Write(ref nbDocstoImportTotal, value); }
        public int NbDocsExtracted { get => Volatile.Read(ref nbDocsExtracted); set => Volatile.Write(ref nbDocsExtracted, value); }
        public int NbDocsErrorExtraction { get => Volatile.Read(ref nbDocsErrorExtraction); set => Volatile.Write(ref nbDocsErrorExtraction, value); }

        /// <summary>True while the extraction is paused: SuspendTreatement then blocks.</summary>
        public bool Paused
        {
            get => !running.IsSet;
            set { if (value) running.Reset(); else running.Set(); }
        }

        /// <summary>The messages added so far, oldest first.</summary>
        public List<DIMessage> Messages
        {
            // A copy taken under the lock lets callers enumerate it while the worker keeps adding.
            get { lock (messages) { return new List<DIMessage>(messages); } }
        }

        public void AddDIMessage(DIMessage message)
        {
            lock (messages)
            {
                messages.Add(message);
            }
        }

        /// <summary>Throws OperationCanceledException once TokenSource is cancelled.</summary>
        public void StopTreatement()
        {
            TokenSource.Token.ThrowIfCancellationRequested();
        }

        /// <summary>Blocks while the extraction is paused; a cancel ends the wait.</summary>
        public void SuspendTreatement()
        {
            try
            {
                // Returns at once when not paused; a cancelled token makes Wait throw, caught
                // below, so the method just returns.
                running.Wait(TokenSource.Token);
            }
            catch (OperationCanceledException)
            {
            }
        }
    }
}
