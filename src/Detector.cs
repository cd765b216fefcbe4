/*
 * Declares enums for transfer-job error contexts, job states, priorities and proxy usage, along
 * with the Detector contract through which a scan reports progress and completion. It also
 * declares the result and step enums for automatic scans. The Detector methods take the caller's
 * current update list, and Stop and Wait are separate from the two run methods.
 */
using System;
using System.Collections.Generic;

namespace MitaLia
{
    enum BG_ERROR_CONTEXT
    {
        BG_ERROR_CONTEXT_NONE = 0,
        BG_ERROR_CONTEXT_UNKNOWN = 0x1,
        BG_ERROR_CONTEXT_GENERAL_QUEUE_MANAGER = 0x2,
        BG_ERROR_CONTEXT_QUEUE_MANAGER_NOTIFICATION = 0x3,
        BG_ERROR_CONTEXT_LOCAL_FILE = 0x4,
        BG_ERROR_CONTEXT_REMOTE_FILE = 0x5,
        BG_ERROR_CONTEXT_GENERAL_TRANSPORT = 0x6
    }

    enum BG_JOB_TYPE
    {
        BG_JOB_TYPE_DOWNLOAD = 0
    }

    enum BG_JOB_STATE
    {
        BG_JOB_STATE_QUEUED = 0,
        BG_JOB_STATE_CONNECTING = 0x1,
        BG_JOB_STATE_TRANSFERRING = 0x2,
        BG_JOB_STATE_SUSPENDED = 0x3,
        BG_JOB_STATE_ERROR = 0x4,
        BG_JOB_STATE_TRANSIENT_ERROR = 0x5,
        BG_JOB_STATE_TRANSFERRED = 0x6,
        BG_JOB_STATE_ACKNOWLEDGED = 0x7,
        BG_JOB_STATE_CANCELLED = 0x8
    }

    enum BG_JOB_PRIORITY
    {
        BG_JOB_PRIORITY_FOREGROUND = 0,
        BG_JOB_PRIORITY_HIGH = 0x1,
        BG_JOB_PRIORITY_NORMAL = 0x2,
        BG_JOB_PRIORITY_LOW = 0x3
    }

    enum BG_JOB_PROXY_USAGE
    {
        BG_JOB_PROXY_USAGE_PRECONFIG = 0,
        BG_JOB_PROXY_USAGE_NO_PROXY = 0x1,
        BG_JOB_PROXY_USAGE_OVERRIDE = 0x2
    }

    /// <summary>
    /// Progress and results reach listeners only through the two events, because every method
    /// returns nothing.
    /// </summary>
    internal interface Detector
    {
        event EventHandler<ScanProgressEventArgs> ProgessChanged;
        event EventHandler<ScanResultEventArgs> Completed;

        void RunAll(List<Update> currentList);
        void ScanStatus(List<Update> currentList);
        void Stop();
        void Wait();
    }

    /// <summary>
    /// NoNeed is the default value 0, so an unset DaiyScanResult reads as NoNeed.
    /// </summary>
    public enum DaiyScanResult
    {
        NoNeed = 0,
        Succeed,
        Stopped,
        NoInternet,
    }

    public enum AutoScanStep
    {
        Scan,
        Install,
        Complete
    }
}
