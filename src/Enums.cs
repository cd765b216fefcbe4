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

    [DataContract]
    public enum ActionTypeEnum
    {
        [EnumMember]
        Update = 0,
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
}
