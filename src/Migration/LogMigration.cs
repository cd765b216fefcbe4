/*
 * Moves update records from the old XML action logs into the storage written by
 * FileUtil.SaveToFile. PC driver entries get the current PC's serial number and are saved as one
 * list. Printer entries from the action log are merged with those from GetAllPrinterUpdates and
 * saved per printer serial number. An existing Updates.json stops any reading.
 */
#pragma warning disable 1591
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace MitaLia.Migration
{
    class LogMigration
    {
        public static void SaveToFile()
        {
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"HP\HP Support Framework\Devices\ActionLog.xml");
            string profilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"HP\HP Support Framework\Devices\ProfileActionLog.xml");
            // When Updates.json already exists, both old XML logs are deleted without being read
            // and the method returns.
            if (File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"HP\HP Support Framework\Devices\Updates.json")))
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
                if (File.Exists(profilePath))
                {
                    File.Delete(profilePath);
                }
                return;
            }
            // ProfileActionLog.xml is read instead of ActionLog.xml when both exist, and only the
            // file that was read is deleted at the end, so ActionLog.xml then stays on disk.
            if (File.Exists(profilePath))
            {
                path = profilePath;
            }
            else if (!File.Exists(path))
            {
                return;
            }
            List<Update> updates = OldLogReader.GetAllUpdatesInActionLog(path);
            string currentSN = DeviceUtil.GetCurrentPCSerialNumber();
            // Only Update entries get the current PC serial number; printer entries keep the
            // serial number of their own device.
            List<Update> driversUpdates = updates.FindAll(o => o.ActionType == ActionTypeEnum.Update);
            driversUpdates.ForEach(u =>
            {
                u.SerialNumber = currentSN;
            });
            List<Update> printDrivers = updates.FindAll(o => o.ActionType == ActionTypeEnum.PrinterDriver);
            List<Update> fwActions = OldLogReader.GetAllPrinterUpdates();
            Dictionary<string, List<Update>> printerDic = new Dictionary<string, List<Update>>();
            try
            {
                // Each entry from GetAllPrinterUpdates is grouped under its serial number. When
                // the action log holds a printer entry with the same serial number and SoftwareID,
                // that action-log entry is stored instead, which keeps its result, postpone state
                // and install history.
                foreach (Update action in fwActions)
                {
                    if (LogUtil.IsDebug)
                    {
                        LogUtil.LogDebugMessage("Add update: " + action.Symptom + " " + action.Guid, LogUtil.IndentType.None);
                    }
                    string pnSN = action.SerialNumber;
                    if (!printerDic.Keys.Contains(pnSN))
                    {
                        printerDic[pnSN] = new List<Update>();
                    }

                    Update issue = printDrivers.Find(o => o.SerialNumber == action.SerialNumber && o.SoftwareID == action.SoftwareID);
                    if (issue != null)
                    {
                        printerDic[pnSN].Add(issue);
                    }
                    else
                    {
                        printerDic[pnSN].Add(action);
                    }
                }
                // Action-log printer entries with no match are added afterwards, so each matched
                // pair appears once and unmatched entries from either source still appear.
                foreach (Update issue in printDrivers)
                {
                    if (!fwActions.Exists(o => o.SerialNumber == issue.SerialNumber && o.SoftwareID == issue.SoftwareID))
                    {
                        string printerSN = issue.SerialNumber;
                        if (!printerDic.Keys.Contains(printerSN))
                        {
                            printerDic[printerSN] = new List<Update>();
                        }
                        printerDic[printerSN].Add(issue);
                    }
                }
            }
            catch (Exception exc)
            {
                // A failure while grouping is logged only in debug mode, and whatever was grouped
                // before it is still saved below.
                if (LogUtil.IsDebug)
                {
                    LogUtil.LogDebugMessage("Exception in SaveToFile:" + exc.Message, LogUtil.IndentType.None);
                }
            }
            // The result of each printer save is ignored; only the PC save below decides whether
            // the old log is deleted.
            foreach (string sn in printerDic.Keys)
            {
                FileUtil.SaveToFile(printerDic[sn], false, sn, false, DateTime.MinValue);
            }

            // The old log is deleted only once the PC updates are saved, so a failed save keeps it.
            if (FileUtil.SaveToFile(driversUpdates, false, currentSN, false, DateTime.MinValue))
            {
                File.Delete(path);
            }
            // SaveUpdateResult runs last, whether or not the PC save succeeded.
            FileUtil.SaveUpdateResult();
        }
    }
}
