using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace MitaLia
{
    /// <summary>
    /// The scan of one device, shared by the PC and the printer: the device's catalog from the
    /// update server, the versions installed on it, and which records are still needed (CanBeDetected
    /// "0"). A scan runs in the background; Completed ends it once, Stop cancels it, Wait blocks until
    /// it has ended.
    /// </summary>
    internal abstract class UpdateDetector : Detector
    {
        private readonly object _lock = new object();
        private readonly ManualResetEvent _done = new ManualResetEvent(false);
        private volatile bool _isStopped;
        private bool _isCompleted;

        public event EventHandler<ScanProgressEventArgs> ProgessChanged;
        public event EventHandler<ScanResultEventArgs> Completed;

        /// <summary>
        /// Serial number of the device that RunAll and ScanStatus scan.
        /// </summary>
        protected abstract string SerialNumber { get; }

        /// <summary>
        /// CanBeDetected of a record that is not needed.
        /// </summary>
        protected abstract string NotNeeded { get; }

        /// <summary>
        /// The installed version that a record of the device sn is compared with; null when none.
        /// </summary>
        protected abstract Func<Update, string> GetInstalledVersions(string sn);

        /// <summary>
        /// Scans with the device's catalog, which replaces what currentList shows.
        /// </summary>
        public void RunAll(List<Update> currentList)
        {
            Task.Run(() => Scan(true, null));
        }

        /// <summary>
        /// Detects again the stored records of currentList, without the server.
        /// </summary>
        public void ScanStatus(List<Update> currentList)
        {
            Task.Run(() => Scan(false, currentList ?? new List<Update>()));
        }

        public void Stop()
        {
            _isStopped = true;
            Finish(null, false, null);
        }

        public void Wait()
        {
            _done.WaitOne();
        }

        /// <summary>
        /// The stored records of the device sn, detected again (copies, nothing saved).
        /// </summary>
        internal List<Update> Redetect(string sn)
        {
            List<Update> updates = Stored(sn);
            Detect(updates, GetInstalledVersions(sn));
            return updates;
        }

        private static List<Update> Stored(string sn)
        {
            return FileUtil.LoadFromFileWithoutHistory(new List<string> { sn }).Select(o => o.ShallowCopy()).ToList();
        }

        /// <summary>
        /// The device's catalog, or the stored records of statusList, detected and saved.
        /// </summary>
        private void Scan(bool fromCatalog, List<Update> statusList)
        {
            List<Update> updates = null;
            try
            {
                string sn = SerialNumber;
                if (fromCatalog)
                {
                    SharedCommon.SessionID = Guid.NewGuid().ToString();
                    bool isConnected = WebUtil.IsInternetConnected();
                    Report("[2]", isConnected);
                    if (!isConnected || _isStopped)
                        return;

                    updates = GetCatalog(sn);
                    Report("[3]", updates != null);
                    if (updates == null || _isStopped)
                        return;
                }
                else
                {
                    updates = Stored(sn).FindAll(o => statusList.Exists(s => s.Guid == o.Guid));
                }

                Func<Update, string> installedVersion = GetInstalledVersions(sn);
                Report("[4]", true);
                Detect(updates, installedVersion);
                Report("[5]", true);

                // A scan of the catalog keeps its ids for IsApplicable and merges as a scan; a status
                // scan only refreshes the records it was given.
                Finish(updates, false, () =>
                {
                    if (fromCatalog)
                        WriteMeta(sn, updates);
                    return FileUtil.SaveToFile(updates, fromCatalog, sn);
                });
            }
            catch (Exception ex)
            {
                if (LogUtil.IsDebug) LogUtil.LogDebugMessage("Exception in scan: " + ex.Message, LogUtil.IndentType.None);
            }
            finally
            {
                // Any way out before the save is a failure (or the stop that already ended it).
                Finish(updates, true, null);
            }
        }

        /// <summary>
        /// Ends the scan once: save runs first unless the scan was stopped; it fails when save does.
        /// </summary>
        private void Finish(List<Update> updates, bool isFailed, Func<bool> save)
        {
            lock (_lock)
            {
                if (_isCompleted)
                    return;
                _isCompleted = true;
                if (!_isStopped && save != null)
                {
                    try
                    {
                        isFailed = !save();
                    }
                    catch (Exception ex)
                    {
                        isFailed = true;
                        if (LogUtil.IsDebug) LogUtil.LogDebugMessage("Exception when saving the scan: " + ex.Message, LogUtil.IndentType.None);
                    }
                }
            }
            Completed?.Invoke(this, new ScanResultEventArgs(updates, isFailed && !_isStopped, _isStopped));
            _done.Set();
        }

        private void Report(string progress, bool status)
        {
            ProgessChanged?.Invoke(this, new ScanProgressEventArgs(progress, status));
        }

        private void Detect(List<Update> updates, Func<Update, string> installedVersion)
        {
            foreach (Update update in updates)
            {
                string installed = installedVersion(update);
                bool isNeeded = installed == null || CompareVersions(installed, update.SPVersion) < 0;
                if (isNeeded && update.CanBeDetected != "0")
                    update.DetectedDate = DateTime.UtcNow;
                update.CanBeDetected = isNeeded ? "0" : NotNeeded;
            }
        }

        /// <summary>
        /// The catalog: a JSON array of updates, named by Update's properties; null when it can't
        /// be had.
        /// </summary>
        private static List<Update> GetCatalog(string sn)
        {
            try
            {
                string url = WebUtil.ServerUrl(string.Format("catalog/{0}?country={1}&lang={2}&os={3}", Uri.EscapeDataString(sn ?? ""),
                    Uri.EscapeDataString(SharedCommon.Country), Uri.EscapeDataString(SharedCommon.Language), Uri.EscapeDataString(SharedCommon.WindowNTVersion)));
                List<Update> updates = new JavaScriptSerializer().Deserialize<List<Update>>(WebUtil.DownloadString(url)) ?? new List<Update>();
                DateTime now = DateTime.UtcNow;
                foreach (Update update in updates)
                {
                    update.SerialNumber = sn;
                    update.ScanType = SharedCommon.ScanMode;
                    update.IsApplicable = true;
                    update.DetectedDate = now;
                    update.StatusChangeDate = now;
                }
                return updates;
            }
            catch (Exception ex)
            {
                if (LogUtil.IsDebug) LogUtil.LogDebugMessage("Exception when getting the catalog: " + ex.Message, LogUtil.IndentType.None);
                return null;
            }
        }

        /// <summary>
        /// UpdatesMeta.json keeps, for each device, the ids of its catalog records; FileUtil.LoadMeta
        /// reads it for IsApplicable.
        /// </summary>
        private static void WriteMeta(string sn, List<Update> updates)
        {
            JavaScriptSerializer jss = new JavaScriptSerializer();
            DataProtectTool tool = new DataProtectTool();
            Dictionary<string, List<string>> meta = null;
            try
            {
                if (File.Exists(SharedCommon.UPDATE_META_FILE_PATH))
                    meta = jss.Deserialize<Dictionary<string, List<string>>>(tool.DecryptFile(SharedCommon.UPDATE_META_FILE_PATH));
            }
            catch (Exception ex)
            {
                if (LogUtil.IsDebug) LogUtil.LogDebugMessage("Meta file not readable, written anew: " + ex.Message, LogUtil.IndentType.None);
            }
            meta = meta ?? new Dictionary<string, List<string>>();
            meta[sn] = updates.Select(o => o.SoftwareID ?? o.SPName ?? o.Guid).ToList();
            tool.EncryptFile(jss.Serialize(meta), SharedCommon.UPDATE_META_FILE_PATH);
        }

        /// <summary>
        /// Versions compare as System.Version when both parse, else as ordinal strings.
        /// </summary>
        protected static int CompareVersions(string a, string b)
        {
            Version va, vb;
            if (Version.TryParse(a, out va) && Version.TryParse(b, out vb))
                return va.CompareTo(vb);
            return string.CompareOrdinal(a, b);
        }
    }
}
