/*
 * Describes one software update item as a data contract: its package details, install commands,
 * return codes, timings, failure counters, checksum and install history. It also checks whether
 * the item's text fields are acceptable and whether it still awaits handling. IsValidUpdate
 * screens the name, URL, command, version and temp-directory fields. IsActive tests the status
 * fields. Equals and GetHashCode identify an item by its Guid joined with a serial number, using
 * the current machine's serial when none is set. InstallHistory holds one install attempt and is
 * kept as a list inside each Update.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;
using System.Security;
using System.Web.Script.Serialization;

using HP.SUDFClient.Common;

namespace MitaLia
{
    /// <summary>
    /// The KnownType list names the enum and result types the data-contract serializer must be able
    /// to resolve when it reads or writes an Update.
    /// </summary>
    [KnownType(typeof(ActionSourceEnum))]
    [KnownType(typeof(ActionImportanceEnum))]
    [KnownType(typeof(ActionTypeEnum))]
    [KnownType(typeof(IssueResult))]
    [DataContract()]
    public class Update
    {
        [DataMember()]
        public ActionSourceEnum ActionSource { get; set; }

        [DataMember()]
        public string SerialNumber { get; set; }

        [DataMember()]
        public ActionImportanceEnum ActionImportance { get; set; }

        [DataMember()]
        public ActionTypeEnum ActionType { get; set; }

        [DataMember()]
        public ScanType ScanType { get; set; }

        [DataMember()]
        public IssueResult Result { get; set; }

        [DataMember()]
        public string Status { get; set; }

        [DataMember()]
        public string Guid { get; set; }

        [DataMember()]
        public string UrlResult { get; set; }

        [DataMember()]
        public string UrlResultUI { get; set; }

        [DataMember()]
        public bool ExceptionSP { get; set; }

        [DataMember()]
        public string CategoryRaw { get; set; }

        [DataMember()]
        public string Symptom { get; set; }

        [DataMember()]
        public string AdditionalInfo { get; set; }

        [DataMember()]
        public string SPName { get; set; }

        [DataMember()]
        public string SPVersion { get; set; }

        [DataMember()]
        public string SPType { get; set; }

        [DataMember()]
        public string SPId { get; set; }

        [DataMember()]
        public string SPSize { get; set; }

        [DataMember()]
        public bool IsBiosException { get; set; }

        [DataMember()]
        public bool IsRebootRequired { get; set; }

        [DataMember()]
        public string SilentInstallString { get; set; }

        [DataMember()]
        public string ExecutableName { get; set; }

        [DataMember()]
        public string TempDirectory { get; set; }

        [DataMember()]
        public string NoRebootSuccessReturnCode { get; set; }

        [DataMember()]
        public string NoRebootFailureReturnCode { get; set; }

        [DataMember()]
        public string RebootSuccessReturnCode { get; set; }

        [DataMember()]
        public string NoRebootCancelReturnCode { get; set; }

        [DataMember()]
        public string SPExitCode { get; set; }

        [DataMember()]
        public bool IsApplicable { get; set; }

        [DataMember()]
        public string CanBeDetected { get; set; }

        [DataMember()]
        public string Auto { get; set; }

        [DataMember()]
        public string Mode { get; set; }

        [DataMember()]
        public int DownloadTime { get; set; }

        [DataMember()]
        public int InstallTime { get; set; }

        [DataMember()]
        public IssueResult PostponeStatus { get; set; }

        [DataMember()]
        public DateTime? StatusChangeDate { get; set; }

        [DataMember()]
        public DateTime? DetectedDate { get; set; }

        [DataMember()]
        public DateTime? SizeGetDate { get; set; }

        [DataMember()]
        public string SoftwareID { get; set; }

        /// <summary>
        /// The checksum is held as a SecureString; code that compares it has to read the characters
        /// out of it rather than compare strings directly. The serializers keep it as CheckSumText.
        /// </summary>
        [ScriptIgnore]
        public SecureString CheckSum { get; set; }

        /// <summary>
        /// Carries the checksum through serialization as plain text, because the SecureString
        /// itself is not emitted. The getter yields null when no checksum is set. The setter always
        /// replaces CheckSum with a fresh conversion of the given text.
        /// </summary>
        [DataMember()]
        public string CheckSumText
        {
            get { return CheckSum == null ? null : SharedCommon.SecureStringToString(CheckSum); }
            set { CheckSum = SharedCommon.StringToSecureString(value); }
        }

        [DataMember()]
        public string Cdn { get; set; }

        /// <summary>
        /// Backing field for the lazily created history list.
        /// </summary>
        private List<InstallHistory> _installHistory;
        [DataMember()]
        public List<InstallHistory> InstallHistory
        {
            // Creates the list on first read, so callers never see null here. This covers objects
            // built by the data-contract serializer, which does not run constructors or field
            // initializers. It also covers the setter being given null, since the next read
            // replaces it with an empty list.
            get
            {
                if(_installHistory == null) { _installHistory = new List<InstallHistory>(); }

                return _installHistory;
            }
            set { _installHistory = value; }
        }

        [DataMember()]
        public int LoudFailCount { get; set; }

        [DataMember()]
        public int SilentFailCount { get; set; }

        [DataMember()]
        public int CancelCount { get; set; }

        [DataMember()]
        public int TimeoutCount { get; set; }

        [DataMember()]
        public bool IsPending { get; set; }

        [DataMember()]
        public bool IsNotified { get; set; }

        [DataMember()]
        public DateTime? PendingDate { get; set; }

        [DataMember()]
        public string StorePackages { get; set; }

        [DataMember()]
        public bool ExternalySigned { get; set; }

        [DataMember()]
        public string InstallCmd { get; set; }

        [DataMember()]
        public bool AutoInstall { get; set; }

        [DataMember()]
        public string CompressionType { get; set; }
        
        [DataMember()]
        public Category? Category { get; set; }

        /// <summary>
        /// MemberwiseClone copies field values only. The copy shares the same InstallHistory list
        /// and CheckSum SecureString as the original, so changes to either through one object show
        /// in the other.
        /// </summary>
        public Update ShallowCopy()
        {
            return (Update)this.MemberwiseClone();
        }

        /// <summary>
        /// Returns false at the first unacceptable field and true only if every check passes. Null
        /// or empty fields are skipped, so an item with no commands or URLs is valid. The action
        /// argument must not be null, because its fields are read unconditionally.
        /// </summary>
        internal static bool IsValidUpdate(Update action)
        {
            if (LogUtil.IsDebug) { LogUtil.LogDebugMessage("Start validate ActionItemBase"); }

            if (LogUtil.IsDebug) { LogUtil.LogDebugMessage("ExecutableName=" + action.ExecutableName); }
            if (LogUtil.IsDebug) { LogUtil.LogDebugMessage("SilentInstallString=" + action.SilentInstallString); }

            // Package, executable, symptom and software ID are all checked as command-field text.
            // The two command strings get the stricter command check, and the two URLs the URL
            // check.
            List<string> commandAndFileNameFields = new List<string>();
            commandAndFileNameFields.Add(action.SPName);
            commandAndFileNameFields.Add(action.ExecutableName);
            commandAndFileNameFields.Add(action.Symptom);
            commandAndFileNameFields.Add(action.SoftwareID);

            List<string> cmdFields = new List<string>(new string[] { action.InstallCmd, action.SilentInstallString });
            List<string> urlFields = new List<string>();
            urlFields.Add(action.UrlResultUI);
            urlFields.Add(action.UrlResult);

            foreach (string field in commandAndFileNameFields)
            {
                if (!string.IsNullOrEmpty(field) && !FieldValidator.IsValidCommandField(field))
                {
                    if (LogUtil.IsDebug) { LogUtil.LogDebugMessage("ActionItem has invalid field: " + field); }
                    return false;
                }
            }
            foreach (string field in urlFields)
            {
                if (!string.IsNullOrEmpty(field) && !FieldValidator.IsValidURL(field))
                {
                    if (LogUtil.IsDebug) { LogUtil.LogDebugMessage("ActionItem has invalid url: " + field); }
                    return false;
                }
            }
            foreach (string field in cmdFields)
            {
                if (!String.IsNullOrEmpty(field) && !FieldValidator.IsValidCommand(field))
                {
                    if (LogUtil.IsDebug) { LogUtil.LogDebugMessage("ActionItem has invalid cmdFields: " + field); }
                    return false;
                }
            }

            Version version;
            // A version passes if System.Version can parse it or if it holds only letters, digits
            // and dots. For example, "1.2.3" passes the parse, "A01b" passes the pattern, and
            // "1.2-3" fails both and is rejected. This rejection path writes no debug message.
            if (!String.IsNullOrEmpty(action.SPVersion) && !Version.TryParse(action.SPVersion, out version) && !Regex.IsMatch(action.SPVersion, @"^[A-Za-z0-9.]+$"))
            {
                return false;
            }

            // TempDirectory is checked with the file-format validator rather than the command
            // checks above.
            if (!String.IsNullOrEmpty(action.TempDirectory) && !FileValidator.IsValidFileFormat(action.TempDirectory))
            {
                if (LogUtil.IsDebug) { LogUtil.LogDebugMessage("ActionItem has invalid field TempDirectory: " + action.TempDirectory); }
                return false;
            }

            if (LogUtil.IsDebug) { LogUtil.LogDebugMessage("Field validation passed."); }

            return true;

        }

        /// <summary>
        /// True only when Result and PostponeStatus are both still Unknown, CanBeDetected is
        /// exactly the string "0", and the item is applicable. For example, CanBeDetected of "1",
        /// of null, or a postponed status each give false.
        /// </summary>
        internal bool IsActive()
        {
            if (Result == IssueResult.Unknown
                && PostponeStatus == IssueResult.Unknown
                && CanBeDetected == "0"
                && IsApplicable)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Equality rests entirely on GetHashCode, meaning the Guid-and-serial key. Two items that
        /// differ only in status, counters or history therefore compare equal.
        /// </summary>
        public override bool Equals(object obj)
        {

            if (obj == null)
            {
                return false;
            }

            Update converted = obj as Update;
            if (converted == null)
            {
                return false;
            }

            return converted.GetHashCode() == this.GetHashCode();
        }

        public override int GetHashCode()
        {
            // The key is Guid followed by the serial number, with a null Guid contributing
            // nothing. A blank serial is replaced by the current PC's serial. On a machine with
            // serial "S", an item with Guid "g" and serial "" therefore hashes like one with Guid
            // "g" and serial "S".
            return (Guid + (String.IsNullOrEmpty(SerialNumber) ? DeviceUtil.GetCurrentPCSerialNumber() : SerialNumber)).GetHashCode();
        }
    }

    /// <summary>
    /// Records one install attempt: its outcome, when it ran, the exit code as text, and the mode
    /// used.
    /// </summary>
    [DataContract()]
    public class InstallHistory
    {
        [DataMember()]
        public IssueResult Result { get; set; }

        [DataMember()]
        public DateTime InstallDate { get; set; }

        [DataMember()]
        public string ExiteCode { get; set; }

        [DataMember()]
        public string Mode { get; set; }
    }



}
