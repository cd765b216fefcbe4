/*
 * Defines the shared enums for update records, their outcomes, scan kinds and history codes. On
 * enums marked DataContract, only members marked EnumMember are part of the serialized contract.
 * OldLogReader also parses old log text into ActionTypeEnum and IssueResult, by name or by number.
 */
#pragma warning disable 1591
using System.Runtime.Serialization;

namespace MitaLia
{
    public enum Category
    {
        Video = 0,
        Audio,
        BIOS,
        Printer,
        Network,
        Placeholder
    }

    /// <summary>
    /// Stored as a byte with value 2 unused, so Optional is 3 and a parsed 2 would give an
    /// undefined value.
    /// </summary>
    [DataContract]
    public enum ActionImportanceEnum : byte
    {
        [EnumMember]
        Critical = 0,
        [EnumMember]
        Recommended = 1,
        [EnumMember]
        Optional = 3,
    }

    [DataContract]
    public enum ActionSourceEnum : byte
    {
        [EnumMember]
        SUDF = 0,
        [EnumMember]
        SSF = 1,
    }

    /// <summary>
    /// The numeric values are explicit and skip 3, so RemoteUpdate is 4.
    /// </summary>
    [DataContract]
    public enum ActionTypeEnum
    {
        [EnumMember]
        Update = 0,
        /// <summary>
        /// A PC driver update is stored as Update and takes the PC paths of the installer.
        /// </summary>
        PCDriverUpdate = 0,
        [EnumMember]
        Software = 1,
        [EnumMember]
        PrinterDriver = 2,
        [EnumMember]
        RemoteUpdate = 4,
    }

    public enum ActionCompletion
    {
        Postponed,
        Completed,
        Deleted,
        Failed,
        Cancelled,
        Skipped
    }

    /// <summary>
    /// Outcome of an update. Unknown and NewDetected share the value 0: a rescan sets a record to
    /// NewDetected, and Update.IsActive reads it as Unknown.
    /// </summary>
    [DataContract]
    public enum IssueResult
    {
        [EnumMember]
        Unknown = 0,
        NewDetected = 0,
        /// <summary>
        /// Members from here number upward from 1: Postpone1Day is 1, SuccessNoReboot 5,
        /// FailInstall 11 and StoppedInstall 18. Numeric codes in old logs are parsed by these
        /// positions, so inserting or reordering a member changes what a stored number means.
        /// </summary>
        [EnumMember]
        Postpone1Day,
        [EnumMember]
        Postpone1Week,
        [EnumMember]
        Postpone1Month,
        [EnumMember]
        PostponeNever,
        [EnumMember]
        SuccessNoReboot,
        [EnumMember]
        SuccessReboot,
        [EnumMember]
        Cancel,
        [EnumMember]
        FailDownload,
        [EnumMember]
        FailSignatureCode,
        [EnumMember]
        FailInvalidDetailFile,
        [EnumMember]
        FailInstall,
        [EnumMember]
        FailTimeout,
        [EnumMember]
        FailUnknownReturnCode,
        [EnumMember]
        FailInvalidSilentCommand,
        [EnumMember]
        InvalidPackageWrapper,
        [EnumMember]
        ExtractError,
        [EnumMember]
        Skipped,
        [EnumMember]
        StoppedInstall,
    }

    /// <summary>
    /// IssueType has no explicit values and is not a data contract; OldLogReader uses it to choose
    /// which extra fields of an old log entry to read.
    /// </summary>
    public enum IssueType
    {
        NewDetected,
        Pending,
        Deleted,
        Postponed
    }

    [DataContract]
    public enum ScanType
    {
        [EnumMember]
        Manual = 0,
        [EnumMember]
        Weekly,
        [EnumMember]
        Background,
        [EnumMember]
        BackgroundAll,
        [EnumMember]
        DailyBackground
    }

    /// <summary>
    /// Numbers written to the summary's history for the host app.
    /// </summary>
    public class MemberEnum
    {
        public enum Result
        {
            Null = 0,
            Pending
        }

        public enum StatusHisotry
        {
            NewDected = 0,
            Skipped,
            Installed,
            Postponed,
            Ignored
        }

        public enum StatusHisotryResult
        {
            Skipped = 0,
            Failed,
            Cancelled
        }
    }

    public class Global
    {
        /// <summary>
        /// Values are fixed at 0 to 3 and match the step numbers in their names.
        /// </summary>
        public enum StepStatus
        {
            STEP_0_DEFAULT = 0,
            STEP_1_CONNECT_SERVER = 1,
            STEP_2_CHECKING_DISK_SPACE = 2,
            STEP_3_CREATE_RESTORE_POINT = 3
        }
    }
}
