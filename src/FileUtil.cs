/*
 * Keeps per-device update records in one encrypted JSON file and derives the summaries and
 * histories built from them. SaveToFile merges an incoming list into the stored record for one
 * serial number through RefreshUpdates, then caches and writes the result with EncryptUpdateFile.
 * LoadFromFile reads through the shared cache in LoadFromFileWithoutHistory and expands each
 * record with LoadHistoryUpdates. SaveUpdateResult builds a summary and a settings object through
 * GetUpdateList and SetHistory and writes both as encrypted files. LoadMeta must run before
 * LoadHistoryUpdates, which reads the _meta text it fills. File and folder deletion with retries
 * and ACL tightening sit alongside.
 */
using HP.SUDFClient.Common;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace MitaLia
{
    internal class FileUtil
    {
        #region Field
        /// <summary>
        /// Only LoadFromFileWithoutHistory takes this lock; the other methods read and write the
        /// file and _cacheUpdates without it.
        /// </summary>
        private static readonly object __lock = new object();

        /// <summary>
        /// Filled by the first LoadFromFileWithoutHistory that finds the file, and replaced by
        /// every SaveToFile that reaches its final write. Once it is set,
        /// LoadFromFileWithoutHistory returns its objects instead of reading the file.
        /// SaveAutoInstallToFile writes the file without touching it.
        /// </summary>
        private static UpdateData _cacheUpdates;

        /// <summary>
        /// Concatenated decrypted text of every "UpdatesMeta" file in the device folder.
        /// Applicability is a substring test against this text, so an id counts as applicable if it
        /// appears anywhere in it. It stays null until LoadMeta has run once.
        /// </summary>
        private static string _meta;
        #endregion

        #region Constructor
        /// <summary>
        /// Runs before the first use of any member, so every later Directory.GetFiles and file
        /// write can assume the device folder exists.
        /// </summary>
        static FileUtil()
        {
            if (!Directory.Exists(SharedCommon.DEVICE_FOLDER_PATH))
            {
                Directory.CreateDirectory(SharedCommon.DEVICE_FOLDER_PATH);
            }
        }
        #endregion

        #region Method
        /// <summary>
        /// Save the current update result and update settings to file
        /// </summary>
        internal static void SaveUpdateResult()
        {
            #region json
            // When cancelled it returns before anything is read or built, so both output files
            // keep their previous contents.
            if (SharedCommon.IsAppCancelled)
            {
                if (LogUtil.IsDebug)
                {
                    LogUtil.LogDebugMessage("App is cancelled, won't save UpdatesLight.json", LogUtil.IndentType.None);
                }

                return;
            }

            // The setting object is created first because GetUpdateList fills its Devices list as
            // a side effect while it builds the update list.
            DORDALIOUpdateSetting dordalioUpdateSetting = new DORDALIOUpdateSetting();
            List<DeviceUpdateInterchange> list = GetUpdateList(dordalioUpdateSetting);
            var dordalioUpdateData = new DORDALIOUpdateData();
            dordalioUpdateData.Updates = list;
            dordalioUpdateData.UpdateStates = new List<UpdateState>();
            if (LogUtil.IsDebug)
            {
                LogUtil.LogDebugMessage("Save state data.", LogUtil.IndentType.None);
                foreach (var us in dordalioUpdateData.UpdateStates)
                {
                    LogUtil.LogDebugMessage(string.Format("{0}_{1}_{2}_{3},", us.SPName, us.Mode, us.Result, us.Result2), LogUtil.IndentType.None);
                }
            }

            // The schedule values are copied from shared state only after GetUpdateList has filled
            // Devices, so the settings file holds both parts.
            dordalioUpdateSetting.InstallLevel = SharedCommon.InstallLevel;
            dordalioUpdateSetting.ScanDayofWeekSetting = SharedCommon.ScanDayofWeekSetting;
            dordalioUpdateSetting.ScanTimeSetting = SharedCommon.ScanTimeSetting;

            // Up to ten attempts, 500 ms apart. Any exception, such as a locked file, is swallowed
            // and retried. Success leaves through the break and skips the pause. After the tenth
            // failure the method returns with nothing written and no error.
            for (int i = 0; i < 10; i++)
            {
                try
                {
                    // The folder is checked again on each attempt because it may have been removed
                    // since the static constructor ran.
                    if (!Directory.Exists(SharedCommon.DEVICE_FOLDER_PATH))
                    {
                        Directory.CreateDirectory(SharedCommon.DEVICE_FOLDER_PATH);
                    }
                    var jss = new JavaScriptSerializer();
                    // The summary file is written before the settings file. If the second write
                    // throws, the next attempt rewrites both.
                    var encryptedSummary = DataProtectUtil.Encrypt(jss.Serialize(dordalioUpdateData));
                    File.WriteAllText(SharedCommon.UPDATE_SIMPLE_FILE_PATH, encryptedSummary);

                    var encryptText = DataProtectUtil.Encrypt(jss.Serialize(dordalioUpdateSetting));
                    File.WriteAllText(SharedCommon.UPDATE_SETTING_FILE_PATH, encryptText);
                    break;
                }
                catch
                {
                }

                Thread.Sleep(500);
            }
            #endregion
        }

        /// <summary>
        /// Save auto install settign to file
        /// </summary>
        /// <param name="autoInstall">the auto install value</param>
        /// <returns></returns>
        internal static bool SaveAutoInstallToFile(bool autoInstall)
        {
            // Read-modify-write of the whole update file: decrypt, change AutoInstall, encrypt
            // again. Any exception is logged in debug mode and the method returns false.
            // _cacheUpdates is not changed here.
            try
            {
                var readData = DecryptUpdateFile();
                readData.AutoInstall = autoInstall;

                return EncryptUpdateFile(readData);
            }
            catch (Exception ex)
            {
                if (LogUtil.IsDebug)
                {
                    LogUtil.LogDebugMessage("Exception when SaveAutoInstallToFile: " + ex.Message, LogUtil.IndentType.None);
                }
            }

            return false;
        }

        /// <summary>
        /// Save updates to file
        /// </summary>
        /// <param name="list"></param>
        /// <param name="fromScan"></param>
        /// <param name="sn"></param>
        /// <returns></returns>
        internal static bool SaveToFile(List<Update> list, bool fromScan, string sn, bool fromInstall = false, DateTime? lastScan = null)
        {
            try
            {
                // Unlike SaveUpdateResult, a cancelled app reports success (true) here even though
                // nothing is written.
                if (SharedCommon.IsAppCancelled)
                {
                    if (LogUtil.IsDebug)
                    {
                        LogUtil.LogDebugMessage("App is cancelled, won't save Updates.json", LogUtil.IndentType.None);
                    }

                    return true;
                }

                // When called from a scan, each item that is NewDetected with CanBeDetected "0" is
                // reported through ReportUtil.SendUpdateIISLog. Items already stored under the
                // same Guid for this serial are skipped. The lookup uses _cacheUpdates, not the
                // file. If no cache exists yet in this process, every such item takes the
                // new-device branch and is reported.
                if (fromScan)
                {
                    if (LogUtil.IsDebug)
                    {
                        LogUtil.LogDebugMessage("Start send IIS log for new detected updates for: " + sn, LogUtil.IndentType.None);
                    }

                    Device oldDevice = null;

                    if (_cacheUpdates != null && _cacheUpdates.Devices != null)
                    {
                        oldDevice = _cacheUpdates.Devices.FirstOrDefault(o => o.SerialNumber == sn);
                    }

                    foreach (var update in list)
                    {
                        if (update.Result == IssueResult.NewDetected && update.CanBeDetected == "0")
                        {
                            if (oldDevice != null)
                            {
                                if (LogUtil.IsDebug)
                                {
                                    LogUtil.LogDebugMessage("Existed device, check existed in local: " + update.Guid + " " + update.Symptom, LogUtil.IndentType.None);
                                }

                                if (!oldDevice.Updates.Exists(o => o.Guid == update.Guid))
                                {
                                    if (LogUtil.IsDebug)
                                    {
                                        LogUtil.LogDebugMessage("Doesn't exist, is new, start send IIS", LogUtil.IndentType.None);
                                    }

                                    ReportUtil.SendUpdateIISLog(update);
                                }
                            }
                            else
                            {
                                if (LogUtil.IsDebug)
                                {
                                    LogUtil.LogDebugMessage("New device, send IIS.", LogUtil.IndentType.None);
                                }

                                ReportUtil.SendUpdateIISLog(update);
                            }
                        }
                    }
                }

                if (LogUtil.IsDebug)
                {
                    LogUtil.LogDebugMessage("Load current list.", LogUtil.IndentType.None);
                }

                // This default is used only when the file is missing. LastCheck starts from the
                // shared current-device value.
                UpdateData updateData = new UpdateData { LastCheck = SharedCommon.CurrentDeviceLastCheck };

                if (File.Exists(SharedCommon.UPDATE_FILE_PATH))
                {
                    // If the file exists, its decrypted content replaces the default entirely,
                    // including LastCheck.
                    updateData = DecryptUpdateFile();
                }

                if (updateData.Devices != null)
                {
                    // For a known serial, RefreshUpdates merges the incoming list into
                    // device.Updates in place, so the changes reach updateData without any
                    // reassignment.
                    Device device = updateData.Devices.Find(o => o.SerialNumber == sn);

                    if (device != null)
                    {
                        if (LogUtil.IsDebug)
                        {
                            LogUtil.LogDebugMessage("Refresh current list.", LogUtil.IndentType.None);
                        }

                        RefreshUpdates(device.Updates, list, fromScan);

                        // DailyBackground scans move only LastStatusScanDate. Every other scan
                        // mode and non-scan call also moves LastScanDate.
                        if (SharedCommon.ScanMode != ScanType.DailyBackground)
                        {
                            device.LastScanDate = DateTime.UtcNow;
                        }

                        device.LastStatusScanDate = DateTime.UtcNow;
                    }
                    else
                    {
                        // A serial not yet stored keeps the incoming list exactly as given, with
                        // no CanBeDetected filtering as in RefreshUpdates. LastScanDate takes
                        // lastScan when supplied, otherwise the current UTC time.
                        updateData.Devices.Add(new Device { SerialNumber = sn, Updates = list, LastScanDate = lastScan == null ? DateTime.UtcNow : lastScan.Value, LastStatusScanDate = DateTime.UtcNow });
                    }
                }
                else
                {
                    updateData.Devices = new List<Device>();
                    updateData.Devices.Add(new Device { SerialNumber = sn, Updates = list, LastScanDate = lastScan == null ? DateTime.UtcNow : lastScan.Value, LastStatusScanDate = DateTime.UtcNow });
                }

                // Only scans stamp LastCheck and the session id; install and other saves leave
                // both as read.
                if (fromScan)
                {
                    updateData.LastCheck = DateTime.UtcNow;
                    updateData.SesionID = SharedCommon.SessionID;
                }
                // The cache is replaced before the write, so it holds the merged data even when
                // EncryptUpdateFile returns false.
                _cacheUpdates = updateData;

                return EncryptUpdateFile(updateData);
            }
            catch (Exception ex)
            {
                if (LogUtil.IsDebug)
                {
                    LogUtil.LogDebugMessage("Exception when save file: " + ex.Message, LogUtil.IndentType.None);
                }
            }

            return false;
        }

        /// <summary>
        /// Load updates from file
        /// </summary>
        /// <returns></returns>
        internal static List<Update> LoadFromFile(List<string> snList = null)
        {
            // LoadMeta has to run first because LoadHistoryUpdates reads _meta for every update.
            LoadMeta();

            // The updates returned by LoadFromFileWithoutHistory are the objects held in
            // _cacheUpdates, so the in-place changes made by LoadHistoryUpdates (Result,
            // PostponeStatus, CanBeDetected, IsApplicable) stay on the cached records.
            return LoadHistoryUpdates(LoadFromFileWithoutHistory(snList));
        }

        /// <summary>
        /// Load pending updates from file
        /// </summary>
        /// <param name="sn">device serial number</param>
        /// <returns></returns>
        internal static List<Update> LoadPendingUpdates(string sn)
        {
            // Always reads the file, never the cache. Any exception, a missing file, or an unknown
            // serial gives an empty list.
            try
            {
                if (File.Exists(SharedCommon.UPDATE_FILE_PATH))
                {
                    UpdateData updateData = DecryptUpdateFile();

                    if (updateData.Devices != null)
                    {
                        // With a serial number it returns that device's pending updates. With an
                        // empty or null one it returns the pending updates of every device, in
                        // stored order.
                        if (!string.IsNullOrEmpty(sn))
                        {
                            var device = updateData.Devices.Find(o => o.SerialNumber == sn);

                            if (device != null && device.Updates != null)
                            {
                                var list = device.Updates.FindAll(o => o.IsPending);

                                if (list != null)
                                {
                                    return list;
                                }
                            }
                        }
                        else
                        {
                            var list = new List<Update>();

                            foreach (var item in updateData.Devices)
                            {
                                if (item.Updates != null)
                                {
                                    var tempList = item.Updates.FindAll(o => o.IsPending);

                                    if (tempList != null)
                                    {
                                        list.AddRange(tempList);
                                    }
                                }
                            }

                            return list;
                        }
                    }
                }
            }
            catch
            {
            }

            return new List<Update>();
        }

        /// <summary>
        /// Load updates from file without history
        /// </summary>
        /// <returns></returns>
        internal static List<Update> LoadFromFileWithoutHistory(List<string> snList = null)
        {
            lock (__lock)
            {
                var updates = new List<Update>();

                try
                {
                    if (File.Exists(SharedCommon.UPDATE_FILE_PATH))
                    {
                        // The file is decrypted only when the cache is empty. A missing file still
                        // returns an empty list even if a cache exists, because File.Exists is
                        // checked first.
                        UpdateData readData = _cacheUpdates ?? DecryptUpdateFile();

                        _cacheUpdates = readData;

                        if (readData.Devices != null)
                        {
                            // A null snList collects every device. Otherwise only the listed
                            // serials are collected, in list order. CurrentDeviceLastCheck ends as
                            // the LastScanDate of the last serial in snList that was found. If an
                            // exception stops the loop, the catch logs it and the updates
                            // collected so far are returned.
                            if (snList == null)
                            {
                                foreach (var device in readData.Devices)
                                {
                                    if (device.Updates != null)
                                    {
                                        updates.AddRange(device.Updates.Distinct());
                                    }
                                }
                            }
                            else
                            {
                                foreach (var sn in snList)
                                {
                                    var device = readData.Devices.Find(o => o.SerialNumber == sn);

                                    if (device != null)
                                    {
                                        updates.AddRange(device.Updates.Distinct());
                                        SharedCommon.CurrentDeviceLastCheck = device.LastScanDate;
                                    }
                                }
                            }

                            foreach (var device in readData.Devices)
                            {
                                if (!SharedCommon.AllLastLocalScanDate.ContainsKey(device.SerialNumber))
                                {
                                    SharedCommon.AllLastLocalScanDate.Add(device.SerialNumber, device.LastScanDate);
                                }
                                else
                                {
                                    SharedCommon.AllLastLocalScanDate[device.SerialNumber] = device.LastStatusScanDate;
                                }
                            }
                        }

                        // Only updates with no Category get one, so after the first pass the
                        // cached objects keep it. The printer-driver check runs after the BIOS
                        // check, so an item matching both ends as Printer.
                        foreach (var update in updates)
                        {
                            if (update.Category == null)
                            {
                                update.Category = CategoryMapping.Get(update.CategoryRaw);

                                if (update.IsBiosException)
                                {
                                    update.Category = Category.BIOS;
                                }

                                if (update.ActionType == ActionTypeEnum.PrinterDriver)
                                {
                                    update.Category = Category.Printer;
                                }
                            }
                        }
                        // The stored session id becomes the shared one, so a later scan-driven
                        // SaveToFile writes it back unless SessionID is changed in between.
                        SharedCommon.SessionID = readData.SesionID;
                    }
                }
                catch (Exception ex)
                {
                    if (LogUtil.IsDebug)
                    {
                        LogUtil.LogDebugMessage("Exception when load local file: " + ex.Message, LogUtil.IndentType.None);
                    }
                }

                return updates;
            }
        }
        #endregion

        #region Private Method
        /// <summary>
        /// Refresh updates
        /// </summary>
        /// <param name="oldList"></param>
        /// <param name="newList"></param>
        private static void RefreshUpdates(List<Update> oldList, List<Update> newList, bool fromScan)
        {
            // On a scan, every stored item with "0" first becomes "2". An item the new scan
            // reports again is set back from the new value below, because the two values now
            // differ. For example, stored "0" and new "0" gives "2", then "0" again, and
            // DetectedDate is refreshed. Stored items the scan did not report keep "2".
            if (fromScan)
            {
                foreach (var item in oldList)
                {
                    if (item.CanBeDetected == "0")
                    {
                        item.CanBeDetected = "2";
                    }
                }
            }

            // Items without a serial number are treated as belonging to the current PC, on both
            // the new side and, inside the match predicate, the old side.
            var currentSN = DeviceUtil.GetCurrentPCSerialNumber();

            foreach (var item in newList)
            {
                if (string.IsNullOrEmpty(item.SerialNumber))
                {
                    item.SerialNumber = currentSN;
                }

                // A match needs the same Guid and the same serial number. The predicate also fills
                // the empty serial of any old item with that Guid as it scans, even if it does not
                // match.
                var oldItem = oldList.Find(o => {
                    if (o.Guid == item.Guid)
                    {
                        if (string.IsNullOrEmpty(o.SerialNumber))
                        {
                            o.SerialNumber = currentSN;
                        }
                        return o.SerialNumber == item.SerialNumber;
                    }

                    return false;
                });

                // An unmatched new item is stored only when it is detectable ("0"); any other
                // value is dropped.
                if (oldItem == null)
                {
                    if (item.CanBeDetected == "0")
                    {
                        oldList.Add(item);
                    }
                }
                else
                {
                    // A change in CanBeDetected is copied, except that a stored "3" is kept when
                    // the new value is "1". DetectedDate is taken only when the value changes to
                    // "0".
                    if (oldItem.CanBeDetected != item.CanBeDetected)
                    {
                        if (!(oldItem.CanBeDetected == "3" && item.CanBeDetected == "1"))
                        {
                            oldItem.CanBeDetected = item.CanBeDetected;
                        }

                        if (item.CanBeDetected == "0")
                        {
                            oldItem.DetectedDate = item.DetectedDate;
                        }
                    }
                    // A scan appends the new install history and resets the status to NewDetected
                    // only when the stored item is detectable and not postponed for a day, week,
                    // month or forever. A non-scan save takes history and all status fields from
                    // the new item as they are.
                    if (fromScan)
                    {
                        oldItem.InstallHistory.AddRange(item.InstallHistory);
                        if (oldItem.PostponeStatus != IssueResult.Postpone1Day && oldItem.PostponeStatus != IssueResult.Postpone1Month && oldItem.PostponeStatus != IssueResult.Postpone1Week && oldItem.PostponeStatus != IssueResult.PostponeNever && oldItem.CanBeDetected == "0")
                        {
                            oldItem.Result = IssueResult.NewDetected;
                            oldItem.PostponeStatus = IssueResult.NewDetected;
                            oldItem.StatusChangeDate = item.StatusChangeDate;
                            oldItem.IsNotified = false;
                        }
                    }
                    else
                    {
                        oldItem.InstallHistory = item.InstallHistory;
                        oldItem.Result = item.Result;
                        oldItem.PostponeStatus = item.PostponeStatus;
                        oldItem.StatusChangeDate = item.StatusChangeDate;
                        oldItem.IsNotified = item.IsNotified;
                    }

                    // Every readable property is then copied by name from the new item to the old
                    // one, except the listed status fields. During a scan the failure counters,
                    // pending flag and download and install times are also kept, so scans do not
                    // reset them.
                    foreach (var newPInfo in item.GetType().GetProperties())
                    {
                        if (newPInfo.CanRead)
                        {
                            var value = newPInfo.GetValue(item);

                            foreach (PropertyInfo oldPInfo in oldItem.GetType().GetProperties())
                            {
                                if (oldPInfo.Name == newPInfo.Name)
                                {
                                    List<string> except = new List<string> { "DetectedDate", "InstallHistory", "Result", "PostponeStatus", "StatusChangeDate", "CanBeDetected", "ScanType", "IsNotified", "SPExitCode" };

                                    if (fromScan)
                                    {
                                        except.AddRange(new List<string> { "LoudFailCount", "CancelCount", "SilentFailCount", "TimeoutCount", "IsPending", "DownloadTime", "InstallTime" });
                                    }

                                    if (!except.Exists(o => o == oldPInfo.Name))
                                    {
                                        oldPInfo.SetValue(oldItem, value);
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Get update list
        /// </summary>
        /// <param name="updateSetting"></param>
        /// <returns></returns>
        private static List<DeviceUpdateInterchange> GetUpdateList(DORDALIOUpdateSetting updateSetting)
        {
            // Refreshes _meta before LoadHistoryUpdates uses it for each device below.
            LoadMeta();

            // The caller's setting object gets this list now and it fills as devices are found, so
            // a failure later in the try still leaves the devices added so far.
            var devices = new List<DORDALIOUpdateDeviceSetting>();
            updateSetting.Devices = devices;

            var list = new List<DeviceUpdateInterchange>();
            var currentSN = DeviceUtil.GetCurrentPCSerialNumber();

            var snList = DeviceUtil.GetSerialNumberList(true);

            snList.Add(currentSN);

            try
            {
                if (File.Exists(SharedCommon.UPDATE_FILE_PATH))
                {
                    // Reads the file directly and bypasses _cacheUpdates, so the summary follows
                    // what is on disk.
                    UpdateData readData = DecryptUpdateFile();

                    if (readData.Devices != null)
                    {
                        foreach (var sn in snList)
                        {
                            if (LogUtil.IsDebug)
                            {
                                LogUtil.LogDebugMessage("Start get updates for saving: " + sn, LogUtil.IndentType.None);
                            }

                            var device = readData.Devices.Find(o => o.SerialNumber == sn);

                            if (device != null)
                            {
                                var deviceUpdateSetting = new DORDALIOUpdateDeviceSetting
                                {
                                    SerialNumber = sn,
                                    LastCheck = device.LastScanDate.ToString("s"),
                                    LastStatusCheck = device.LastStatusScanDate.ToString("s")
                                };

                                // Each stored update expands into one copy per install-history
                                // entry, plus the update itself when it is still open or ignored.
                                List<Update> updates = LoadHistoryUpdates(device.Updates);

                                var openUpdates = new List<Update>();

                                foreach (var item in updates)
                                {
                                    {
                                        if (LogUtil.IsDebug)
                                        {
                                            LogUtil.LogDebugMessage("Item Symptom: " + item.Symptom, LogUtil.IndentType.None);
                                            LogUtil.LogDebugMessage("Item Result: " + item.Result, LogUtil.IndentType.None);
                                            LogUtil.LogDebugMessage("Item SPSize: " + item.SPSize, LogUtil.IndentType.None);
                                            LogUtil.LogDebugMessage("Item IsPending: " + item.IsPending.ToString(), LogUtil.IndentType.None);
                                            LogUtil.LogDebugMessage("Item IsApplicable: " + item.IsApplicable.ToString(), LogUtil.IndentType.None);
                                            LogUtil.LogDebugMessage("Item CanBeDetected: " + item.CanBeDetected, LogUtil.IndentType.None);
                                        }

                                        // An item is left out only when both Result and
                                        // PostponeStatus are NewDetected and it lacks a known
                                        // non-zero size with IsApplicable. For example, a new item
                                        // with SPSize "0" is skipped, while the same item with
                                        // SPSize "2048" and IsApplicable true is kept.
                                        if (item.Result != IssueResult.NewDetected ||
                                            item.PostponeStatus != IssueResult.NewDetected
                                                || (item.SPSize != "0" && !string.IsNullOrEmpty(item.SPSize) && item.IsApplicable))
                                        {

                                            // Open updates, meaning those still new and detectable
                                            // or pending, decide the device's AlertStatus below.
                                            // Everything that passes the filter above also feeds
                                            // the history list.
                                            if ((item.Result == IssueResult.NewDetected &&
                                                item.PostponeStatus == IssueResult.NewDetected && item.CanBeDetected == "0") || item.IsPending)
                                            {
                                                if (LogUtil.IsDebug)
                                                {
                                                    LogUtil.LogDebugMessage("Add to save", LogUtil.IndentType.None);
                                                }

                                                openUpdates.Add(item);
                                            }

                                            // The key is SoftwareID for SSF items, otherwise
                                            // SPName. Items of the current PC match on the key
                                            // alone. Items of other devices must also match
                                            // AssociatedDevice, which is set only for them at 631.
                                            var id = item.ActionSource == ActionSourceEnum.SSF ? item.SoftwareID : item.SPName;
                                            var historyTemp = list.Find(o => item.SerialNumber == currentSN ? o.SoftwareId == id :
                                            (o.AssociatedDevice == item.SerialNumber && o.SoftwareId == id));

                                            // The first copy with a key creates the interchange
                                            // entry. Later copies of the same update, from its
                                            // history expansion, only add or refresh entries in
                                            // its StatusHistory through SetHistory.
                                            if (historyTemp == null)
                                            {
                                                if (LogUtil.IsDebug)
                                                {
                                                    LogUtil.LogDebugMessage("No exist update, add history", LogUtil.IndentType.None);
                                                }

                                                var history = new DeviceUpdateInterchange();
                                                history.Title = item.Symptom;
                                                history.DateSaved = DateTime.UtcNow.ToString("s");
                                                history.Description = item.AdditionalInfo;
                                                history.HelpUrl = "";
                                                history.Severity = (int)item.ActionImportance;
                                                string sizeString = item.SPSize;

                                                if (!string.IsNullOrEmpty(sizeString))
                                                {
                                                    // A size that double.Parse rejects throws. The outer
                                                    // catch swallows it, so the remaining updates and
                                                    // devices are not added, but the partial list and
                                                    // devices are still returned.
                                                    history.Size = double.Parse(sizeString);
                                                }

                                                history.SizeUnit = "B";
                                                history.SoftwareId = item.ActionSource == ActionSourceEnum.SSF ? item.SoftwareID : item.SPName;
                                                history.Version = item.SPVersion;
                                                history.Source = (int)item.ActionSource;
                                                history.Type = (int)ActionTypeEnum.Software;
                                                if (item.SerialNumber != DeviceUtil.GetCurrentPCSerialNumber())
                                                {
                                                    history.AssociatedDevice = item.SerialNumber;
                                                }
                                                history.IsDeleted = false;
                                                history.SPState = (int)MemberEnum.Result.Null;
                                                if (item.IsPending)
                                                {
                                                    history.SPState = (int)MemberEnum.Result.Pending;
                                                }
                                                SetHistory(history, item);
                                                list.Add(history);
                                            }
                                            else
                                            {
                                                if (LogUtil.IsDebug)
                                                {
                                                    LogUtil.LogDebugMessage("Find exist update, add history", LogUtil.IndentType.None);
                                                }

                                                SetHistory(historyTemp, item);
                                            }
                                        }
                                    }
                                }

                                if (openUpdates.Count > 0)
                                {
                                    // The alert is the smallest ActionImportance value among open
                                    // updates, cast to byte. With no open updates it is -1.
                                    var alert = openUpdates.Min(o => o.ActionImportance);

                                    deviceUpdateSetting.AlertStatus = (byte)alert;
                                }
                                else
                                {
                                    deviceUpdateSetting.AlertStatus = -1;
                                }

                                devices.Add(deviceUpdateSetting);
                            }
                        }
                    }
                }
            }
            catch
            {
            }

            if (LogUtil.IsDebug)
            {
                LogUtil.LogDebugMessage(string.Format("Update list before distinct: {0}", list.Count), LogUtil.IndentType.None);
            }

            // Duplicates are removed by DeviceUpdateInterchange's equality. The counts before and
            // after are logged in debug mode.
            var listAfterDistinct = list.Distinct().ToList();

            if (LogUtil.IsDebug)
            {
                LogUtil.LogDebugMessage(string.Format("Update list after distinct: {0}", listAfterDistinct.Count), LogUtil.IndentType.None);
            }

            return listAfterDistinct;
        }

        /// <summary>
        /// Load history updates
        /// </summary>
        /// <param name="updates"></param>
        /// <returns></returns>
        private static List<Update> LoadHistoryUpdates(List<Update> updates)
        {
            // The input updates are changed in place. The returned list holds the history copies
            // and, for open or ignored items, the update objects themselves.
            var tempList = new List<Update>();

            foreach (var update in updates)
            {
                // A NewDetected result takes the postpone status, so a postponed item reports its
                // postponement as its Result.
                if (update.Result == IssueResult.NewDetected)
                {
                    update.Result = update.PostponeStatus;
                }

                // The lookup id falls back from SoftwareID to SPName to Guid. The first non-null
                // one is tested as a substring of _meta.
                string id = update.SoftwareID ?? update.SPName ?? update.Guid;
                update.IsApplicable = _meta.Contains(id);

                // Text values "true" and "false", in any case, are turned into the codes "0" and
                // "2" that the rest of the class compares against.
                if (string.Compare(update.CanBeDetected, "true", true) == 0)
                {
                    update.CanBeDetected = "0";
                }
                if (string.Compare(update.CanBeDetected, "false", true) == 0)
                {
                    update.CanBeDetected = "2";
                }

                // For a timed postponement, the end is StatusChangeDate plus one day, seven days
                // or one calendar month. For example, a week postponement changed eight days ago
                // has ended. Its PostponeStatus, and its Result if that also held a postponement,
                // go back to NewDetected, and the change date becomes now.
                if ((update.PostponeStatus == IssueResult.Postpone1Day
                    || update.PostponeStatus == IssueResult.Postpone1Month
                    || update.PostponeStatus == IssueResult.Postpone1Week))
                {
                    DateTime now = DateTime.UtcNow;

                    var postpone = update.StatusChangeDate.Value;

                    switch (update.PostponeStatus)
                    {
                        case IssueResult.Postpone1Day:
                            postpone = postpone.AddDays(1);
                            break;
                        case IssueResult.Postpone1Month:
                            postpone = postpone.AddMonths(1);
                            break;
                        case IssueResult.Postpone1Week:
                            postpone = postpone.AddDays(7);
                            break;
                    }

                    if (postpone <= now)
                    {
                        update.PostponeStatus = IssueResult.NewDetected;

                        if (update.Result == IssueResult.Postpone1Day
                            || update.Result == IssueResult.Postpone1Month
                            || update.Result == IssueResult.Postpone1Week)
                        {
                            update.Result = IssueResult.NewDetected;
                        }

                        update.StatusChangeDate = DateTime.UtcNow;
                    }
                }

                // Each install-history entry becomes a ShallowCopy of the update carrying that
                // entry's result, date, exit code and mode. Skipped entries are marked not
                // applicable, so they do not count as applicable items.
                foreach (var history in update.InstallHistory)
                {
                    var updateHistory = update.ShallowCopy();
                    updateHistory.Result = history.Result;
                    updateHistory.StatusChangeDate = history.InstallDate;
                    updateHistory.SPExitCode = history.ExiteCode;
                    updateHistory.Mode = history.Mode;

                    if (updateHistory.Result == IssueResult.Skipped)
                    {
                        updateHistory.IsApplicable = false;
                    }

                    tempList.Add(updateHistory);
                }

                // A reboot success counts as installed only once it is no longer pending. An item
                // stays in the list itself if it is ignored forever, or if it is detectable, not
                // installed and its loud failures are at most UPDATE_INSTALL_RETRY_COUNT.
                // Otherwise it appears only through its history copies.
                var installSucceeded = update.Result == IssueResult.SuccessNoReboot || (update.Result == IssueResult.SuccessReboot && !update.IsPending);
                if (update.Result == IssueResult.PostponeNever)
                {
                    tempList.Add(update);
                }
                else if (update.LoudFailCount <= SharedCommon.UPDATE_INSTALL_RETRY_COUNT && !installSucceeded && update.CanBeDetected == "0")
                {
                    tempList.Add(update);
                }
            }

            return tempList;
        }

        /// <summary>
        /// Set history
        /// </summary>
        /// <param name="update"></param>
        /// <param name="action"></param>
        private static void SetHistory(DeviceUpdateInterchange update, Update action)
        {
            // The entry date is the detection date, unless the item has moved past NewDetected and
            // has a status change date.
            DateTime date = (DateTime)action.DetectedDate;

            if (action.StatusChangeDate != null && action.Result != IssueResult.NewDetected)
            {
                date = (DateTime)action.StatusChangeDate;
            }


            // resultItem keeps the raw IssueResult number unless one of the cases below maps it to
            // a history result.
            int resultItem = (int)action.Result;
            int statusItem = -1;

            switch (action.Result)
            {
                case IssueResult.NewDetected:
                    statusItem = (int)MemberEnum.StatusHisotry.NewDected;
                    break;

                case IssueResult.Skipped:
                case IssueResult.StoppedInstall:
                    statusItem = (int)MemberEnum.StatusHisotry.Skipped;
                    resultItem = (int)MemberEnum.StatusHisotryResult.Skipped;
                    break;

                case IssueResult.FailDownload:
                case IssueResult.FailSignatureCode:
                case IssueResult.FailInvalidDetailFile:
                case IssueResult.FailInstall:
                case IssueResult.FailTimeout:
                case IssueResult.FailUnknownReturnCode:
                case IssueResult.FailInvalidSilentCommand:
                case IssueResult.InvalidPackageWrapper:
                case IssueResult.ExtractError:
                    statusItem = (int)MemberEnum.StatusHisotry.Installed;
                    resultItem = (int)MemberEnum.StatusHisotryResult.Failed;
                    break;

                case IssueResult.Cancel:
                    statusItem = (int)MemberEnum.StatusHisotry.Installed;
                    resultItem = (int)MemberEnum.StatusHisotryResult.Cancelled;
                    break;
            }

            // A result that none of the cases classified falls back to the postpone status. For
            // timed postponements the date moves to the end of the period, so a day postponement
            // changed on some day is recorded one day later.
            if (statusItem == -1)
            {
                switch (action.PostponeStatus)
                {
                    case IssueResult.Postpone1Week:
                        date = date.AddDays(7);
                        statusItem = (int)MemberEnum.StatusHisotry.Postponed;
                        break;

                    case IssueResult.Postpone1Month:
                        date = date.AddMonths(1);
                        statusItem = (int)MemberEnum.StatusHisotry.Postponed;
                        break;

                    case IssueResult.Postpone1Day:
                        date = date.AddDays(1);
                        statusItem = (int)MemberEnum.StatusHisotry.Postponed;
                        break;

                    case IssueResult.PostponeNever:
                        statusItem = (int)MemberEnum.StatusHisotry.Ignored;
                        break;
                }
            }

            // Anything still unclassified, such as the success results, is recorded as Installed
            // with its raw result number.
            if (statusItem == -1)
            {
                statusItem = (int)MemberEnum.StatusHisotry.Installed;

            }

            int tempValue;
            int? exitCode = null;

            // The exit code is kept only when it parses as an integer; otherwise Result2 is null.
            if (int.TryParse(action.SPExitCode, out tempValue))
            {
                exitCode = tempValue;
            }

            var newHistory = new DeviceUpdateStatusHistoryInterchange { ChangeDate = date.ToString("s"), Result = resultItem, Status = statusItem, Result2 = exitCode };
            
            // Entries are keyed by Result. An existing entry with the same result gets the new
            // date and exit code but keeps its Status. Any other result is appended. Sorting the
            // "s"-format date strings gives chronological order because that format is fixed-width
            // and runs from year to second.
            if(update.StatusHistory == null)
            {
                update.StatusHistory = new List<DeviceUpdateStatusHistoryInterchange> { newHistory };
            }
            else
            {
                var histories = update.StatusHistory;
                var old = histories.FirstOrDefault(o => o.Result == newHistory.Result);

                if (old != null)
                {
                    old.ChangeDate = newHistory.ChangeDate;
                    old.Result = newHistory.Result;
                    old.Result2 = newHistory.Result2;
                }
                else
                {
                    histories.Add(newHistory);
                }

                update.StatusHistory = histories.OrderBy(o => o.ChangeDate).ToList();
            }
        }

        /// <summary>
        /// Runs in a fire-and-forget task, so the caller cannot observe the outcome. Up to five
        /// attempts each wait one second and then delete. The loop stops on the first attempt that
        /// finds no file, which after a successful delete is the next one. Exceptions are swallowed
        /// and count as an attempt.
        /// </summary>
        internal static void DeleteFile(string filePath)
        {
            Task.Run(() =>
            {
                if (LogUtil.IsDebug)
                {
                    LogUtil.LogDebugMessage("DeleteFile", LogUtil.IndentType.None);
                }

                int index = 0;
                do
                {
                    if (LogUtil.IsDebug)
                    {
                        LogUtil.LogDebugMessage("DeleteFile try: " + index, LogUtil.IndentType.None);
                    }

                    try
                    {
                        if (File.Exists(filePath))
                        {
                            System.Threading.Thread.Sleep(1000);
                            File.Delete(filePath);
                        }
                        else
                        {
                            if (LogUtil.IsDebug)
                            {
                                LogUtil.LogDebugMessage("DeleteFile success", LogUtil.IndentType.None);
                            }
                            break;
                        }
                        
                    }
                    catch (Exception ex)
                    {
                    }

                    index++;
                }
                while (index < 5);
            });
        }

        /// <summary>
        /// Synchronous version of the same retry pattern, deleting the folder recursively. It
        /// returns true if an attempt found the folder gone, or if it no longer exists after the
        /// fifth attempt. A folder that never existed returns true at once, with no wait.
        /// </summary>
        internal static bool DeleteFolder(string folderPath)
        {
            if (LogUtil.IsDebug)
            {
                LogUtil.LogDebugMessage("DeleteFolder", LogUtil.IndentType.None);
            }

            bool result = false;
            int index = 0;
            do
            {
                if (LogUtil.IsDebug)
                {
                    LogUtil.LogDebugMessage("DeleteFolder try: " + index, LogUtil.IndentType.None);
                }

                try
                {
                    if (Directory.Exists(folderPath))
                    {
                        System.Threading.Thread.Sleep(1000);
                        Directory.Delete(folderPath, true);
                    }
                    else
                    {
                        result = true;
                        if (LogUtil.IsDebug)
                        {
                            LogUtil.LogDebugMessage("DeleteFolder success", LogUtil.IndentType.None);
                        }
                        break;
                    }

                }
                catch (Exception ex)
                {
                }

                index++;
            }
            while (index < 5);

            return result || !Directory.Exists(folderPath);
        }

        /// <summary>
        /// Hands ownership to Administrators, drops every rule granting Delete or
        /// ChangePermissions, and grants Administrators full control. Directories also grant
        /// Everyone read and execute, inherited by subfolders. Inheritance is then switched off
        /// without copying inherited rules. Any path that is not an existing file is treated as a
        /// directory, and every exception is swallowed.
        /// </summary>
        internal static void RemoveFileSecurity(string FileOrFolderName)
        {
            try
            {
                var adminSid = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
                var worldSid = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
                FileSystemSecurity accessControl = null;

                if (File.Exists(FileOrFolderName))
                {
                    accessControl = File.GetAccessControl(FileOrFolderName);
                }
                else
                {
                    accessControl = Directory.GetAccessControl(FileOrFolderName);
                }

                if (accessControl.GetOwner(typeof(SecurityIdentifier)) != adminSid)
                {
                    //update file's ACL Owner to Administrator
                    accessControl.SetOwner(adminSid);
                }

                // Remove edit / delete permissions
                var rules = accessControl.GetAccessRules(true, true, typeof(SecurityIdentifier));

                // Explicit and inherited rules are both checked. Inherited ones are removed in any
                // case by the protection step at 1037.
                foreach (FileSystemAccessRule rule in rules)
                {
                    if ((rule.FileSystemRights & FileSystemRights.Delete) == FileSystemRights.Delete
                        || (rule.FileSystemRights & FileSystemRights.ChangePermissions) == FileSystemRights.ChangePermissions)
                    {
                        accessControl.RemoveAccessRule(rule);
                    }
                }

                // The cast decides the branch: FileSecurity means a file, otherwise the directory
                // rules and Directory.SetAccessControl are used.
                var info = accessControl as FileSecurity;

                if (info == null)
                {
                    accessControl.AddAccessRule(new FileSystemAccessRule(adminSid, FileSystemRights.FullControl, InheritanceFlags.ContainerInherit, PropagationFlags.None, AccessControlType.Allow));
                    accessControl.AddAccessRule(new FileSystemAccessRule(worldSid, FileSystemRights.ReadAndExecute, InheritanceFlags.ContainerInherit, PropagationFlags.None, AccessControlType.Allow));
                }
                else
                {
                    accessControl.AddAccessRule(new FileSystemAccessRule(adminSid, FileSystemRights.FullControl, AccessControlType.Allow));
                }

                // Protecting the ACL with preserve false removes all inherited rules, so only the
                // explicit rules that remain after the loop and the rules just added apply.
                accessControl.SetAccessRuleProtection(true, false);

                if (info != null)
                {
                    File.SetAccessControl(FileOrFolderName, info);
                }
                else
                {
                    Directory.SetAccessControl(FileOrFolderName, accessControl as DirectorySecurity);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Rebuilds _meta from scratch on each call. It has no error handling, so a failure in
        /// listing or decrypting reaches the caller; in GetUpdateList this call sits before the
        /// try.
        /// </summary>
        private static void LoadMeta()
        {
            _meta = "";
            foreach (var file in Directory.GetFiles(SharedCommon.DEVICE_FOLDER_PATH))
            {
                if (Path.GetFileName(file).Contains("UpdatesMeta"))
                {
                    DataProtectTool tool = new DataProtectTool();
                    _meta += tool.DecryptFile(file);
                }
            }
        }

        /// <summary>
        /// Removes the first device with an empty serial number, if any, before serializing. The
        /// return value is whatever EncryptFile reports.
        /// </summary>
        private static bool EncryptUpdateFile(UpdateData saveData)
        {
            if (LogUtil.IsDebug)
            {
                LogUtil.LogDebugMessage("Serialize and save.", LogUtil.IndentType.None);
            }

            var tool = new DataProtectTool();
            var jss = new JavaScriptSerializer();

            if (saveData != null && saveData.Devices != null)
            {
                // Find returns only the first match, so a second device with an empty serial
                // number would still be written.
                var emptyDevice = saveData.Devices.Find(device => string.IsNullOrEmpty(device.SerialNumber));

                if (emptyDevice != null)
                {
                    saveData.Devices.Remove(emptyDevice);
                }
            }

            var stringData = jss.Serialize(saveData);

            return tool.EncryptFile(stringData, SharedCommon.UPDATE_FILE_PATH);
        }

        /// <summary>
        /// Fills each update's missing serial number from its device. It drops one device with an
        /// empty serial number, the last one seen. A null deserialization result becomes an empty
        /// UpdateData, so callers do not get null.
        /// </summary>
        private static UpdateData DecryptUpdateFile()
        {
            var tool = new DataProtectTool();
            var jss = new JavaScriptSerializer();
            var jsonData = tool.DecryptFile(SharedCommon.UPDATE_FILE_PATH);
            UpdateData result = jss.Deserialize<UpdateData>(jsonData);

            if (result != null && result.Devices != null)
            {
                Device emptyDevice = null;
                result.Devices.ForEach(device =>
                {
                    if (!string.IsNullOrEmpty(device.SerialNumber))
                    {
                        device.Updates.ForEach(update =>
                        {
                            if (string.IsNullOrEmpty(update.SerialNumber))
                            {
                                update.SerialNumber = device.SerialNumber;
                            }
                        });
                    }
                    else
                    {
                        emptyDevice = device;
                    }
                });

                if (emptyDevice != null)
                {
                    result.Devices.Remove(emptyDevice);
                }
            }

            return result == null ? new UpdateData() : result;
        }
        #endregion
    }
}
