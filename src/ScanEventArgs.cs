/*
 * Event data for a scan: each progress step with whether it succeeded, then the final list of
 * updates and how the scan ended.
 */
using System;
using System.Collections.Generic;

namespace MitaLia
{
    /// <summary>
    /// Progress of a scan; Progress carries the step marker "[2]" to "[5]".
    /// </summary>
    public class ScanProgressEventArgs : EventArgs
    {
        public ScanProgressEventArgs(string progress, bool status)
        {
            Progress = progress;
            Status = status;
        }

        public string Progress { get; private set; }

        /// <summary>
        /// False at "[2]" when the update server did not answer, and at "[3]" when no catalog came.
        /// </summary>
        public bool Status { get; private set; }
    }

    public class ScanResultEventArgs : EventArgs
    {
        public ScanResultEventArgs(List<Update> updates, bool isFailed, bool isCancelled)
        {
            Updates = updates;
            IsFailed = isFailed;
            IsCancelled = isCancelled;
        }

        /// <summary>
        /// Null when the scan ended before any list was made.
        /// </summary>
        public List<Update> Updates { get; private set; }

        public bool IsFailed { get; private set; }

        public bool IsCancelled { get; private set; }
    }
}
