/*
 * Reads the two old XML stores into Update objects for LogMigration. GetAllUpdatesInActionLog
 * parses an action log entry by entry and keeps only Update and PrinterDriver types. It passes
 * each entry to a Set* helper by its pending, deleted or postponed state, and then
 * SetAppliedAction rebuilds install history from the entry's Logs. GetAllPrinterUpdates reads
 * DeviceUpdates.xml into PrinterDriver entries with a NewDetected result and deletes that store
 * afterwards. Both methods stop at the first exception inside their try block and return the
 * entries collected up to that point.
 */
#pragma warning disable 1591
using System;
using System.Xml;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using System.Diagnostics;
using System.Globalization;

namespace MitaLia.Migration
{
    class OldLogReader
    {
        /// <summary>
        /// The file read and DataProtectUtil.Decrypt run before the try, so their exceptions reach
        /// the caller. Any later failure, such as Enum.Parse, Int32.Parse or DateTime.Parse on bad
        /// text, ends the loop and returns the entries already added.
        /// </summary>
        public static List<Update> GetAllUpdatesInActionLog(string path)
        {
            string content = DataProtectUtil.Decrypt(File.ReadAllText(path));
            List<Update> actions = new List<Update>();
            try
            {
                // Text of five characters or fewer yields an empty list.
                if (content.Length > 5)
                {
                    // Characters before the first '<' and after the last '>' are cut so LoadXml
                    // sees only markup. For example, "xx<Actions/>yy" has begin 2 and becomes
                    // "<Actions/>yy"; end is then 9 with length 12, so the last 2 characters go,
                    // leaving "<Actions/>". With no '>' at all, end is -1 and all the text is
                    // removed, so LoadXml throws and nothing is returned.
                    int begin = content.IndexOf('<');
                    if (begin > 0)
                    {
                        content = content.Remove(0, begin);
                    }
                    int end = content.LastIndexOf('>');
                    if (end < content.Length - 1)
                    {
                        content = content.Remove(end + 1, content.Length - end - 1);
                    }
                    if (LogUtil.IsDebug)
                    {
                        LogUtil.LogDebugMessage("Finish LoadXMLDoc： " + content, LogUtil.IndentType.None);
                    }
                    XmlDocument xmlDoc = new XmlDocument();
                    xmlDoc.LoadXml(content);
                    XmlNode root = null;
                    // Only the first Actions element is used; without one, the indexer yields null
                    // and the list stays empty.
                    XmlNodeList nodes = xmlDoc.GetElementsByTagName("Actions");
                    if (nodes != null)
                        root = nodes[0];
                    if (root != null)
                    {
                        int num = root.ChildNodes.Count;
                        // Every child node needs a GUID attribute. A child without one, or a
                        // non-element child with no attributes, throws and ends the read, while an
                        // empty GUID only skips that child.
                        for (int i = 0; i < num; i++)
                        {
                            Update action = new Update();
                            string guid = (root.ChildNodes[i].Attributes["GUID"]).Value;
                            if (!string.IsNullOrEmpty(guid))
                            {
                                XmlElement snEle = root.ChildNodes[i]["SerialNumber"];
                                XmlElement detectableEle = root.ChildNodes[i]["CanBeDetected"];
                                XmlElement sizeEle = root.ChildNodes[i]["Size"];
                                XmlElement typeEle = root.ChildNodes[i]["Type"];
                                XmlElement severityEle = root.ChildNodes[i]["Severity"];
                                XmlElement symptomEle = root.ChildNodes[i]["Title"];
                                XmlElement spNameEle = root.ChildNodes[i]["SPName"];
                                XmlElement spVersionEle = root.ChildNodes[i]["SPVersion"];
                                XmlElement resultEle = root.ChildNodes[i]["Result"];
                                XmlElement isPendingEle = root.ChildNodes[i]["IsPending"];
                                XmlElement logEle = root.ChildNodes[i]["Logs"];
                                XmlElement categoryRawEle = root.ChildNodes[i]["CategoryRaw"];
                                XmlElement silentInstallEle = root.ChildNodes[i]["SilentInstallString"];
                                XmlElement urlResultEle = root.ChildNodes[i]["UrlResult"];
                                XmlElement urlResultUIEle = root.ChildNodes[i]["DownloadURLUI"];
                                XmlElement addInfoEle = root.ChildNodes[i]["AdditionalInfo"];
                                XmlElement exeNameEle = root.ChildNodes[i]["ExecutableName"];
                                XmlElement exceptionSPEle = root.ChildNodes[i]["ExceptionSP"];
                                XmlElement downloadTimeEle = root.ChildNodes[i]["DownloadTime"];
                                XmlElement installTimeEle = root.ChildNodes[i]["InstallTime"];
                                XmlElement biosExeEle = root.ChildNodes[i]["IsBiosException"];
                                XmlElement packagesEle = root.ChildNodes[i]["StorePackages"];
                                XmlElement softwareIDEle = root.ChildNodes[i]["SoftwareId"];
                                XmlElement noRebootCancelReturnCodeEle = root.ChildNodes[i]["NoRebootCancelReturnCode"];
                                XmlElement noRebootFailureReturnCodeEle = root.ChildNodes[i]["NoRebootFailureReturnCode"];
                                XmlElement noRebootSuccessCodeEle = root.ChildNodes[i]["NoRebootSuccessReturnCode"];
                                XmlElement rebootSuccessCodeEle = root.ChildNodes[i]["RebootSuccessReturnCode"];
                                XmlElement detectDateEle = root.ChildNodes[i]["DetectedDate"];
                                action.Guid = guid;
                                string typeStr = typeEle == null ? string.Empty : typeEle.InnerText;
                                // The Type text may be a member name or a number; Software and
                                // RemoteUpdate entries parse but are dropped, and a missing or
                                // unknown Type throws. "0" and "Update" give the same value, since
                                // PCDriverUpdate shares 0.
                                ActionTypeEnum actionType = (ActionTypeEnum)Enum.Parse(typeof(ActionTypeEnum), typeStr);
                                if (actionType == ActionTypeEnum.Update || actionType == ActionTypeEnum.PrinterDriver)
                                {
                                    if (actionType == ActionTypeEnum.Update)
                                    {
                                        action.ActionType = ActionTypeEnum.Update;
                                    }
                                    else if (actionType == ActionTypeEnum.PrinterDriver)
                                    {
                                        action.ActionType = ActionTypeEnum.PrinterDriver;
                                    }

                                    // Each missing text element here becomes an empty string
                                    // rather than null, so the SerialNumber grouping in
                                    // LogMigration always has a key.
                                    action.SerialNumber = snEle == null ? String.Empty : snEle.InnerText;
                                    action.SPSize = sizeEle == null ? String.Empty : sizeEle.InnerText;
                                    action.Symptom = symptomEle == null ? String.Empty : symptomEle.InnerText;
                                    action.SPName = spNameEle == null ? String.Empty : spNameEle.InnerText;
                                    action.SPVersion = spVersionEle == null ? String.Empty : spVersionEle.InnerText;
                                    action.UrlResult = urlResultEle == null ? String.Empty : urlResultEle.InnerText;
                                    action.UrlResultUI = urlResultUIEle == null ? String.Empty : urlResultUIEle.InnerText;
                                    action.SilentInstallString = silentInstallEle == null ? String.Empty : silentInstallEle.InnerText; ;
                                    action.AdditionalInfo = addInfoEle == null ? String.Empty : addInfoEle.InnerText;
                                    action.ExecutableName = exeNameEle == null ? String.Empty : exeNameEle.InnerText;
                                    // UrlResultUI stands in when UrlResult is empty. For example,
                                    // "a/b/setup.exe" gives "setup.exe"; a URL with no '/' is kept
                                    // whole because LastIndexOf returns -1; with both URLs empty
                                    // the name stays empty.
                                    if (String.IsNullOrEmpty(action.ExecutableName))
                                    {
                                        string url = !String.IsNullOrEmpty(action.UrlResult) ? action.UrlResult : action.UrlResultUI;
                                        action.ExecutableName = url.Substring(url.LastIndexOf("/") + 1);
                                    }
                                    // ExceptionSP is true only for a case-insensitive "true", and
                                    // false when the element is missing.
                                    action.ExceptionSP = exceptionSPEle != null && string.Compare(exceptionSPEle.InnerText, "true", true) == 0;
                                    // DownloadTime, InstallTime and IsBiosException use Parse, so
                                    // a present but malformed value throws and ends the read; a
                                    // missing element gives 0 or false.
                                    action.DownloadTime = downloadTimeEle == null ? 0 : Int32.Parse(downloadTimeEle.InnerText);
                                    action.InstallTime = installTimeEle == null ? 0 : Int32.Parse(installTimeEle.InnerText);
                                    action.IsBiosException = biosExeEle == null ? false : Boolean.Parse(biosExeEle.InnerText);
                                    // IsApplicable is set to true for every migrated action-log
                                    // entry, whatever the stored data says.
                                    action.IsApplicable = true;
                                    action.StorePackages = packagesEle == null ? String.Empty : packagesEle.InnerText;
                                    action.SoftwareID = softwareIDEle == null ? String.Empty : softwareIDEle.InnerText;
                                    string detectableStr = detectableEle == null ? String.Empty : detectableEle.InnerText;
                                    // CanBeDetected becomes "0" for a case-insensitive "true" and
                                    // "3" otherwise, including when the element is missing.
                                    action.CanBeDetected = string.Compare(detectableStr, "true", true) == 0 ? "0" : "3";
                                    if (detectDateEle != null)
                                    {
                                        DateTime detectDate;
                                        // A failed TryParse leaves detectDate as
                                        // DateTime.MinValue, which is still assigned.
                                        DateTime.TryParse(detectDateEle.InnerText, out detectDate);
                                        action.DetectedDate = detectDate;
                                    }
                                    action.CategoryRaw = categoryRawEle == null ? String.Empty : categoryRawEle.InnerText;
                                    action.NoRebootCancelReturnCode = noRebootCancelReturnCodeEle == null ? string.Empty : noRebootCancelReturnCodeEle.InnerText;
                                    action.NoRebootFailureReturnCode = noRebootFailureReturnCodeEle == null ? string.Empty : noRebootFailureReturnCodeEle.InnerText;
                                    action.NoRebootSuccessReturnCode = noRebootSuccessCodeEle == null ? string.Empty : noRebootSuccessCodeEle.InnerText;
                                    action.RebootSuccessReturnCode = rebootSuccessCodeEle == null ? string.Empty : rebootSuccessCodeEle.InnerText;

                                    if (resultEle != null)
                                    {
                                        // Result accepts a member name or a number by
                                        // IssueResult's positions, so "5" gives SuccessNoReboot;
                                        // later steps may overwrite it.
                                        action.Result = (IssueResult)Enum.Parse(typeof(IssueResult), resultEle.InnerText);
                                    }

                                    if (severityEle != null)
                                    {
                                        SetActionSeverity(action, severityEle.InnerText);
                                    }

                                    // Persistance/Activity holds the deleted or postponed marker.
                                    // Persistance/DateSaved, parsed with the invariant culture,
                                    // becomes StatusChangeDate, which SetPostponedAction later
                                    // uses as the base for measuring a postpone span.
                                    XmlNode activityNode = root.ChildNodes[i].SelectSingleNode("Persistance/Activity");
                                    string activity = activityNode == null ? String.Empty : activityNode.InnerText;
                                    XmlNode dateSavedNode = root.ChildNodes[i].SelectSingleNode("Persistance/DateSaved");
                                    if (dateSavedNode != null)
                                    {
                                        action.StatusChangeDate = DateTime.Parse(dateSavedNode.InnerText, CultureInfo.InvariantCulture);
                                    }

                                    // An IsPending element takes precedence over any activity, and
                                    // the activity text is compared in lower case. An entry with
                                    // neither stays NewDetected and reads no extra fields.
                                    IssueType issueType = IssueType.NewDetected;
                                    if (isPendingEle != null)
                                    {
                                        issueType = IssueType.Pending;
                                    }
                                    else if (!String.IsNullOrEmpty(activity) && activity.ToLower() == "deleted")
                                    {
                                        issueType = IssueType.Deleted;
                                    }
                                    else if (!String.IsNullOrEmpty(activity) && activity.ToLower() == "postponed")
                                    {
                                        issueType = IssueType.Postponed;
                                    }
                                    switch (issueType)
                                    {
                                        case IssueType.Pending:
                                            SetPendingAction(action, isPendingEle, root.ChildNodes[i]);
                                            break;

                                        case IssueType.Deleted:
                                            SetDeletedAction(action, root.ChildNodes[i]);
                                            break;

                                        case IssueType.Postponed:
                                            SetPostponedAction(action, root.ChildNodes[i]);
                                            break;
                                    }
                                    // The four retry counters use TryParse, so a missing or
                                    // non-numeric value gives 0. They are read before
                                    // SetAppliedAction because it compares LoudFailCount against
                                    // SharedCommon.UPDATE_INSTALL_RETRY_COUNT.
                                    XmlElement cancelEle = root.ChildNodes[i]["CancelRetry"];
                                    int cancelInt;
                                    Int32.TryParse(cancelEle == null ? String.Empty : cancelEle.InnerText, out cancelInt);
                                    action.CancelCount = cancelInt;
                                    XmlElement timeoutEle = root.ChildNodes[i]["TimeoutRetry"];
                                    int timeoutInt;
                                    Int32.TryParse(timeoutEle == null ? String.Empty : timeoutEle.InnerText, out timeoutInt);
                                    action.TimeoutCount = timeoutInt;
                                    XmlElement loudFailEle = root.ChildNodes[i]["LoudFailRetry"];
                                    int loudFailRetryInt;
                                    Int32.TryParse(loudFailEle == null ? String.Empty : loudFailEle.InnerText, out loudFailRetryInt);
                                    action.LoudFailCount = loudFailRetryInt;
                                    XmlElement failEle = root.ChildNodes[i]["Retry"];
                                    int failInt;
                                    Int32.TryParse(failEle == null ? String.Empty : failEle.InnerText, out failInt);
                                    action.SilentFailCount = failInt;

                                    // Logs are handled last, so any history and any reset of
                                    // Result in SetAppliedAction apply after every other field.
                                    if (logEle != null)
                                    {
                                        SetAppliedAction(action, logEle, root.ChildNodes[i], issueType);
                                    }
                                    if (LogUtil.IsDebug)
                                    {
                                        LogUtil.LogDebugMessage("Add update: " + action.Symptom + " " + action.Guid, LogUtil.IndentType.None);
                                    }
                                    // The entry is added only after all of its parsing has
                                    // succeeded, so a throw part-way leaves that partial entry
                                    // out.
                                    actions.Add(action);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                if (LogUtil.IsDebug)
                {
                    LogUtil.LogDebugMessage("GetAllUpdatesInActionLog exception: " + exc.Message, LogUtil.IndentType.None);
                }
            }
            return actions;
        }

        /// <summary>
        /// Any failure inside the try, including a missing store, is logged only in debug mode and
        /// keeps the entries read so far.
        /// </summary>
        public static List<Update> GetAllPrinterUpdates()
        {
            if (LogUtil.IsDebug)
            {
                LogUtil.LogDebugMessage("Get printer updates GetUpdatesLocally", LogUtil.IndentType.None);
            }

            List<Update> actions = new List<Update>();
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"HP\HP Support Framework\Devices\DeviceUpdates.xml");
            try
            {
                // Unlike the action log, no text around the markup is trimmed here, so anything
                // outside the root element makes LoadXml throw and yields an empty list.
                string content = DataProtectUtil.Decrypt(File.ReadAllText(path));
                if (content.Length > 5)
                {
                    XmlDocument xmlDoc = new XmlDocument();
                    xmlDoc.LoadXml(content);
                    XmlNode root = null;
                    // Only the first ArrayOfDeviceActionItem element is read, and each of its
                    // children becomes one PrinterDriver entry with ActionSource SSF.
                    XmlNodeList nodes = xmlDoc.GetElementsByTagName("ArrayOfDeviceActionItem");
                    if (nodes != null)
                        root = nodes[0];
                    if (root != null)
                    {
                        int num = root.ChildNodes.Count;
                        for (int i = 0; i < num; i++)
                        {
                            Update update = new Update();

                            XmlElement snEle = root.ChildNodes[i]["SerialNumber"];
                            XmlElement impEle = root.ChildNodes[i]["ActionImportance"];
                            XmlElement statusEle = root.ChildNodes[i]["Status"];
                            XmlElement guidEle = root.ChildNodes[i]["Guid"];
                            XmlElement urlResultEle = root.ChildNodes[i]["UrlResult"];
                            XmlElement urlResultUIEle = root.ChildNodes[i]["UrlResultUI"];
                            XmlElement symptomEle = root.ChildNodes[i]["Symptom"];
                            XmlElement addInfoEle = root.ChildNodes[i]["AdditionalInfo"];
                            XmlElement spNameEle = root.ChildNodes[i]["SPName"];
                            XmlElement spVersionEle = root.ChildNodes[i]["SPVersion"];
                            XmlElement spTypeEle = root.ChildNodes[i]["SPType"];
                            XmlElement silentInstallEle = root.ChildNodes[i]["SilentInstallString"];
                            XmlElement exeNameEle = root.ChildNodes[i]["ExecutableName"];
                            XmlElement tempDirEle = root.ChildNodes[i]["TempDirectory"];
                            XmlElement applicableEle = root.ChildNodes[i]["IsApplicable"];
                            XmlElement canbeDetectedEle = root.ChildNodes[i]["CanBeDetected"];
                            XmlElement detectDateEle = root.ChildNodes[i]["DetectedDate"];
                            XmlElement softIDEle = root.ChildNodes[i]["SoftwareId"];
                            XmlElement cdnEle = root.ChildNodes[i]["Cdn"];
                            XmlElement externalSignedEle = root.ChildNodes[i]["ExternalySigned"];
                            XmlElement installCmdEle = root.ChildNodes[i]["InstallCmd"];
                            XmlElement compressionEle = root.ChildNodes[i]["CompressionType"];

                            // Importance names match case-sensitively: "Tip" maps to Optional, and
                            // any other text, an empty element or a missing one maps to Critical.
                            string importance = impEle == null ? "" : impEle.InnerText;
                            switch (importance)
                            {
                                case "Critical":
                                    update.ActionImportance = ActionImportanceEnum.Critical;
                                    break;
                                case "Recommended":
                                    update.ActionImportance = ActionImportanceEnum.Recommended;
                                    break;
                                case "Optional":
                                    update.ActionImportance = ActionImportanceEnum.Optional;
                                    break;
                                case "Tip":
                                    update.ActionImportance = ActionImportanceEnum.Optional;
                                    break;
                                default:
                                    update.ActionImportance = ActionImportanceEnum.Critical;
                                    break;
                            }
                            update.ActionSource = ActionSourceEnum.SSF;
                            update.ActionType = ActionTypeEnum.PrinterDriver;
                            update.AdditionalInfo = addInfoEle == null ? "" : addInfoEle.InnerText;
                            if (canbeDetectedEle != null)
                            {
                                // Here CanBeDetected is "0" for "true" and "1" otherwise, and it
                                // stays unset when the element is missing.
                                update.CanBeDetected = string.Compare(canbeDetectedEle.InnerText, "true", true) == 0 ? "0" : "1";
                            }
                            update.Cdn = cdnEle == null ? "" : cdnEle.InnerText;
                            update.CompressionType = compressionEle == null ? "" : compressionEle.InnerText;
                            // A missing DetectedDate, or one that parses to DateTime.MinValue,
                            // becomes the current UTC time; text that does not parse throws and
                            // ends the read.
                            update.DetectedDate = detectDateEle == null ? DateTime.UtcNow : DateTime.Parse(detectDateEle.InnerText);
                            if (update.DetectedDate == DateTime.MinValue)
                            {
                                update.DetectedDate = DateTime.UtcNow;
                            }
                            // With no stored executable name, the part after the last '/' of
                            // the download URL is used.
                            update.UrlResult = urlResultEle == null ? "" : urlResultEle.InnerText;
                            update.UrlResultUI = urlResultUIEle == null ? "" : urlResultUIEle.InnerText;
                            update.ExecutableName = exeNameEle == null ? "" : exeNameEle.InnerText;
                            if (string.IsNullOrEmpty(update.ExecutableName))
                            {
                                string url = !String.IsNullOrEmpty(update.UrlResult) ? update.UrlResult : update.UrlResultUI;
                                update.ExecutableName = url.Substring(url.LastIndexOf("/") + 1);
                            }
                            // ExternalySigned and IsApplicable are true only for a
                            // case-insensitive "true".
                            update.ExternalySigned = externalSignedEle != null && string.Compare(externalSignedEle.InnerText, "true", true) == 0;
                            update.Guid = guidEle == null ? "" : guidEle.InnerText;
                            update.InstallCmd = installCmdEle == null ? "" : installCmdEle.InnerText;
                            update.IsApplicable = applicableEle != null && string.Compare(applicableEle.InnerText, "true", true) == 0;
                            // Entries from this store carry no prior result or install history;
                            // LogMigration uses the matching action-log entry instead when one
                            // exists.
                            update.Result = IssueResult.NewDetected;
                            update.SerialNumber = snEle == null ? "" : snEle.InnerText;
                            update.SilentInstallString = silentInstallEle == null ? "" : silentInstallEle.InnerText;
                            update.SoftwareID = softIDEle == null ? "" : softIDEle.InnerText;
                            update.SPName = spNameEle == null ? "" : spNameEle.InnerText;
                            update.SPType = spTypeEle == null ? "" : spTypeEle.InnerText;
                            update.SPVersion = spVersionEle == null ? "" : spVersionEle.InnerText;
                            update.Status = statusEle == null ? "" : statusEle.InnerText;
                            update.Symptom = symptomEle == null ? "" : symptomEle.InnerText;
                            update.TempDirectory = tempDirEle == null ? "" : tempDirEle.InnerText;

                            // Entries are keyed by SoftwareID and SerialNumber. The first entry
                            // with a given pair is kept and later ones are dropped, so
                            // LogMigration can match each pair at most once.
                            if (!actions.Exists(o => { return o.SoftwareID == update.SoftwareID && o.SerialNumber == update.SerialNumber; }))
                            {
                                actions.Add(update);
                            }
                        }
                    }
                }
                if (LogUtil.IsDebug)
                {
                    LogUtil.LogDebugMessage("End Get printer updates GetUpdatesLocally", LogUtil.IndentType.None);
                }
            }
            catch (Exception exc)
            {
                if (LogUtil.IsDebug)
                {
                    LogUtil.LogDebugMessage("Exception in GetUpdatesLocally: " + exc.Message, LogUtil.IndentType.None);
                }
            }
            // The store is deleted after the try whether or not parsing succeeded, so a later call
            // reads nothing and returns an empty list.
            File.Delete(path);
            return actions;
        }

        /// <summary>
        /// The Mode and Auto attributes must both exist on the IsPending element, or reading them
        /// throws and ends the whole read. The action-level RESULT2 text becomes SPExitCode when
        /// present.
        /// </summary>
        private static void SetPendingAction(Update action, XmlNode pendingNode, XmlNode actionNode)
        {
            action.Mode = pendingNode.Attributes["Mode"].Value;
            action.Auto = pendingNode.Attributes["Auto"].Value;
            action.IsPending = true;
            XmlElement exitCodeEle = actionNode["RESULT2"];
            if (exitCodeEle != null)
            {
                action.SPExitCode = exitCodeEle.InnerText;
            }
        }

        /// <summary>
        /// A deleted entry is stored as postponed forever. A Persistance/Date, parsed with the
        /// invariant culture, replaces the StatusChangeDate taken from DateSaved.
        /// </summary>
        private static void SetDeletedAction(Update action, XmlNode actionNode)
        {
            action.Result = IssueResult.PostponeNever;
            action.PostponeStatus = IssueResult.PostponeNever;
            XmlNode dateNode = actionNode.SelectSingleNode("Persistance/Date");
            if (dateNode != null)
            {
                action.StatusChangeDate = DateTime.Parse(dateNode.InnerText, CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Persistance/Date is parsed as en-US text and converted to UTC, treating the stored time
        /// as local. Without a date, postponedDate stays DateTime.MinValue, which is never in the
        /// future, so the entry returns to NewDetected.
        /// </summary>
        private static void SetPostponedAction(Update action, XmlNode actionNode)
        {
            DateTime postponedDate = DateTime.MinValue;
            XmlNode dateNode = actionNode.SelectSingleNode("Persistance/Date");
            if (dateNode != null)
            {
                postponedDate = DateTime.Parse(dateNode.InnerText, new CultureInfo("en-US")).ToUniversalTime();
            }
            // now is also in UTC, so both comparisons below are between UTC times.
            DateTime now = DateTime.Now.ToUniversalTime();
            // A date more than five years ahead counts as postponed forever.
            if (postponedDate > now.AddYears(5))
            {
                action.PostponeStatus = IssueResult.PostponeNever;
                action.Result = IssueResult.PostponeNever;
                return;
            }
            else if (postponedDate > now)
            {
                // A future date with no PostponeResult node leaves Result and PostponeStatus as
                // they were.
                XmlNode resutNode = actionNode.SelectSingleNode("Persistance/PostponeResult");
                if (resutNode != null)
                {
                    // An empty PostponeResult sets only Result to Postpone1Day and leaves
                    // PostponeStatus unchanged.
                    if (String.IsNullOrEmpty(resutNode.InnerText))
                    {
                        action.Result = IssueResult.Postpone1Day;
                        return;
                    }
                    else
                    {
                        // The whole-day span from StatusChangeDate picks the length. An entry
                        // saved at time T and postponed to T plus 7 days 3 hours gives Days 7 and
                        // Postpone1Week; a span of 1 day gives Postpone1Day; any other count, such
                        // as 6 or 30, gives Postpone1Month.
                        TimeSpan span = postponedDate - (DateTime)action.StatusChangeDate;
                        IssueResult postpone = IssueResult.Postpone1Month;
                        if (span.Days == 1)
                        {
                            postpone = IssueResult.Postpone1Day;
                        }
                        else if (span.Days == 7)
                        {
                            postpone = IssueResult.Postpone1Week;
                        }
                        action.Result = postpone;
                        action.PostponeStatus = postpone;
                        return;
                    }
                }
            }
            else
            {
                action.Result = IssueResult.NewDetected;
            }
        }

        /// <summary>
        /// Builds a new history list from the Logs children and replaces InstallHistory with it, so
        /// an entry whose logs all lack a return code ends with an empty list.
        /// </summary>
        private static void SetAppliedAction(Update action, XmlNode logsNode, XmlNode actionNode, IssueType type)
        {
            List<InstallHistory> histories = new List<InstallHistory>();
            foreach (XmlNode resultNode in logsNode.ChildNodes)
            {
                InstallHistory history = new InstallHistory();
                XmlElement startEle = resultNode["START"];
                // START is parsed with the invariant culture; a missing START parses an empty
                // string, which throws and ends the caller's whole read.
                history.InstallDate = DateTime.Parse(startEle == null ? "" : startEle.InnerText, CultureInfo.InvariantCulture);

                if (action.ActionType == ActionTypeEnum.Update || action.ActionType == ActionTypeEnum.PrinterDriver)
                {
                    // For each log, an entry whose LoudFailCount is at most
                    // SharedCommon.UPDATE_INSTALL_RETRY_COUNT has Result set back to NewDetected,
                    // even after postponed or deleted handling; PostponeStatus is left as it was.
                    if (action.LoudFailCount <= SharedCommon.UPDATE_INSTALL_RETRY_COUNT)
                    {
                        action.Result = IssueResult.NewDetected;
                    }

                    // An empty UrlResultUI is filled from UrlResult as soon as the entry has at
                    // least one log.
                    if (string.IsNullOrEmpty(action.UrlResultUI))
                    {
                        action.UrlResultUI = action.UrlResult;
                    }
                    XmlElement exitCodeEle = resultNode["RESULT2"];
                    XmlElement resultEle = resultNode["RETURNCODE"];
                    string exitCode = exitCodeEle == null ? "" : exitCodeEle.InnerText;
                    // Exit and return codes from the log itself win; when a log lacks one, the
                    // action-level RESULT2 or RETURNCODE is used instead.
                    if (exitCode == "")
                    {
                        XmlElement exitEle = actionNode["RESULT2"];
                        exitCode = exitEle == null ? "" : exitEle.InnerText;
                    }
                    history.ExiteCode = exitCode;
                    string returnCode = resultEle == null ? "" : resultEle.InnerText;
                    if (string.IsNullOrEmpty(returnCode))
                    {
                        XmlElement actionReturnCodeEle = actionNode["RETURNCODE"];
                        returnCode = actionReturnCodeEle == null ? "" : actionReturnCodeEle.InnerText;
                    }
                    // A log is kept only when it has a return code and the entry has a Symptom.
                    // The code is parsed as an IssueResult name or number, so "11" gives
                    // FailInstall, and an undefined number such as "99" is kept as a raw value.
                    if (!string.IsNullOrEmpty(returnCode))
                    {
                        history.Result = (IssueResult)Enum.Parse(typeof(IssueResult), returnCode);
                        if (!string.IsNullOrEmpty(action.Symptom))
                        {
                            histories.Add(history);
                        }
                    }
                }
            }
            action.InstallHistory = histories;
        }

        /// <summary>
        /// Severity names match case-sensitively: "Alert" gives Critical, "Warning" gives
        /// Recommended, and anything else gives Optional.
        /// </summary>
        private static void SetActionSeverity(Update issue, string severity)
        {
            if (severity == "Alert")
            {
                issue.ActionImportance = ActionImportanceEnum.Critical;
            }
            else if (severity == "Warning")
            {
                issue.ActionImportance = ActionImportanceEnum.Recommended;
            }
            else
            {
                issue.ActionImportance = ActionImportanceEnum.Optional;
            }
        }
    }
}
