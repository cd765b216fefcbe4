/*
 * Tests FileUtil's save and load of the update list for one serial number. It also covers
 * InstallHelper's bookkeeping after a restart, postponed and hidden rows, how a rescan merges with
 * saved rows, and migration from the old encrypted XML logs. SaveAndLoad writes the encrypted meta
 * file, saves through FileUtil, clears the cache and loads again, so each assertion sees what
 * reached the disk. Each fact runs inside its own TestFolder, and the class joins the static-state
 * collection because those paths are shared statics.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MitaLia.Migration;
using Xunit;

namespace MitaLia.Tests
{
    [Collection("Static state")]
    public class UpdateFileTests
    {
        private const string SN = "SN-TEST-1";

        /// <summary>
        /// A minimal detected update keyed by id. The rescan fact shows that a CanBeDetected of "2"
        /// instead of "0" drops the row.
        /// </summary>
        private static Update NewUpdate(string id)
        {
            return new Update { Guid = "guid-" + id, SoftwareID = id, SerialNumber = SN, Symptom = "Update " + id, SPSize = "1024", CanBeDetected = "0" };
        }

        private static List<Update> SaveAndLoad(params Update[] updates)
        {
            // The meta file holds the comma-joined software IDs, for example "a,b", encrypted
            // before the save.
            new DataProtectTool().EncryptFile(string.Join(",", updates.Select(o => o.SoftwareID)), SharedCommon.UPDATE_META_FILE_PATH);
            Assert.True(FileUtil.SaveToFile(updates.ToList(), true, SN));
            // Read back from the file, not from FileUtil's cache.
            TestFolder.ClearUpdateCache();
            return FileUtil.LoadFromFile(new List<string> { SN });
        }

        [Fact]
        public void ScanListIsSavedAndLoadedWithActiveAndHistoryRows()
        {
            using (new TestFolder())
            {
                Update failed = NewUpdate("b");
                // An install history entry comes back as an extra row. Its Result is FailInstall,
                // and its exit code appears as SPExitCode.
                failed.InstallHistory.Add(new InstallHistory { Result = IssueResult.FailInstall, InstallDate = DateTime.UtcNow.AddHours(-1), ExiteCode = "5" });
                // CheckSum is a SecureString and must come back as the same text.
                failed.CheckSum = SharedCommon.StringToSecureString("0123abcd");

                List<Update> rows = SaveAndLoad(NewUpdate("a"), failed);

                Assert.True(File.Exists(SharedCommon.UPDATE_FILE_PATH));
                // Both updates stay active; the failed one also shows up as its separate history
                // row.
                Assert.Equal(new[] { "a", "b" }, rows.Where(o => o.IsActive()).Select(o => o.SoftwareID).OrderBy(o => o));
                Update history = Assert.Single(rows, o => o.Result == IssueResult.FailInstall);
                Assert.Equal("b", history.SoftwareID);
                Assert.Equal("5", history.SPExitCode);
                Assert.Equal("0123abcd", SharedCommon.SecureStringToString(history.CheckSum));
                // Saving also stamps the device's last check time.
                Assert.NotNull(SharedCommon.CurrentDeviceLastCheck);
            }
        }

        [Fact]
        public void UpdateThatNeededARestartIsRecordedInstalledOnlyAfterTheRestart()
        {
            using (new TestFolder())
            {
                DateTime lastStart = DateTime.UtcNow.AddHours(-1);
                Update done = NewUpdate("done");
                Update waiting = NewUpdate("waiting");
                foreach (Update o in new[] { done, waiting })
                {
                    o.Result = IssueResult.SuccessReboot;
                    o.IsPending = true;
                    o.SilentFailCount = 2;
                }
                // lastStart is one hour ago. done went pending an hour before that, so the restart
                // finished it. waiting went pending 30 minutes after the start, so it still waits.
                done.PendingDate = lastStart.AddHours(-1);
                waiting.PendingDate = lastStart.AddMinutes(30);
                SaveAndLoad(done, waiting);

                // Only updates pending since before lastStart become installed. Their
                // StatusChangeDate moves past lastStart, and IsPending and SilentFailCount are
                // cleared.
                InstallHelper.RecordInstallsAfterRestart(lastStart);

                List<Update> rows = FileUtil.LoadFromFile(new List<string> { SN });
                // done now appears exactly once, as an installed row that is no longer pending.
                Update history = Assert.Single(rows, o => o.SoftwareID == "done");
                Assert.Equal(IssueResult.SuccessReboot, history.Result);
                Assert.True(history.StatusChangeDate > lastStart);
                Assert.False(history.IsPending);
                Assert.Equal(0, history.SilentFailCount);
                Assert.True(Assert.Single(rows, o => o.SoftwareID == "waiting").IsPending);
            }
        }

        [Fact]
        public void PostponedUpdateIsHiddenUntilItsTimeHasPassed()
        {
            using (new TestFolder())
            {
                Update recent = NewUpdate("recent");
                Update expired = NewUpdate("expired");
                foreach (Update o in new[] { recent, expired })
                {
                    o.Result = IssueResult.Postpone1Week;
                    o.PostponeStatus = IssueResult.Postpone1Week;
                }
                // Under Postpone1Week, six days ago is still inside the week and eight days ago is
                // past it.
                recent.StatusChangeDate = DateTime.UtcNow.AddDays(-6);
                expired.StatusChangeDate = DateTime.UtcNow.AddDays(-8);

                List<Update> rows = SaveAndLoad(recent, expired);

                Assert.False(rows.Single(o => o.SoftwareID == "recent").IsActive());
                Assert.True(rows.Single(o => o.SoftwareID == "expired").IsActive());
            }
        }

        [Fact]
        public void HiddenUpdateStaysListedButNotActive()
        {
            using (new TestFolder())
            {
                Update hidden = NewUpdate("hidden");
                // PostponeNever keeps the row and its result in the list but never lets it become
                // active.
                hidden.Result = IssueResult.PostponeNever;
                hidden.PostponeStatus = IssueResult.PostponeNever;
                hidden.StatusChangeDate = DateTime.UtcNow;

                Update row = Assert.Single(SaveAndLoad(hidden));

                Assert.Equal(IssueResult.PostponeNever, row.Result);
                Assert.False(row.IsActive());
            }
        }

        [Fact]
        public void RescanKeepsPostponementAndDropsUpdatesNoLongerFound()
        {
            using (new TestFolder())
            {
                Update postponed = NewUpdate("p");
                postponed.Result = IssueResult.Postpone1Month;
                postponed.PostponeStatus = IssueResult.Postpone1Month;
                postponed.StatusChangeDate = DateTime.UtcNow;
                SaveAndLoad(postponed, NewUpdate("gone"));

                Update again = NewUpdate("p");
                Update gone = NewUpdate("gone");
                gone.CanBeDetected = "2";
                // The second scan finds p again without postponement fields and marks gone with
                // "2". p's saved postponement must carry over, and gone must be dropped.
                List<Update> rows = SaveAndLoad(again, gone);

                Assert.Equal(IssueResult.Postpone1Month, rows.Single(o => o.SoftwareID == "p").PostponeStatus);
                Assert.DoesNotContain(rows, o => o.SoftwareID == "gone");
            }
        }

        [Fact]
        public void OldActionLogIsMigratedWithStatePostponementAndHistory()
        {
            using (TestFolder folder = new TestFolder())
            {
                string saved = DateTime.UtcNow.AddDays(-1).ToString("s");
                string until = DateTime.UtcNow.AddDays(6).ToString("s");
                // Of the two actions, only the one with Type Update is read, so the RemoteUpdate
                // action does not appear.
                string xml =
                    "<ActionLog><Actions>" +
                    "<Action GUID=\"g1\"><Type>Update</Type><Title>Audio driver</Title><SoftwareId>audio</SoftwareId><SerialNumber>" + SN + "</SerialNumber>" +
                    "<CanBeDetected>true</CanBeDetected><Severity>Alert</Severity><UrlResult>http://127.0.0.1/sp1.exe</UrlResult>" +
                    "<Persistance><Activity>Postponed</Activity><DateSaved>" + saved + "</DateSaved><Date>" + until + "</Date><PostponeResult>x</PostponeResult></Persistance>" +
                    "<Logs><Log><START>2020-01-02T03:04:05</START><RETURNCODE>FailInstall</RETURNCODE><RESULT2>1603</RESULT2></Log></Logs></Action>" +
                    "<Action GUID=\"g2\"><Type>RemoteUpdate</Type><Title>Other</Title></Action>" +
                    "</Actions></ActionLog>";
                string path = Path.Combine(folder.Path, "ActionLog.xml");
                File.WriteAllText(path, DataProtectUtil.Encrypt(xml));

                Update update = Assert.Single(OldLogReader.GetAllUpdatesInActionLog(path));

                // The file name is taken from the end of UrlResult. CanBeDetected true becomes
                // "0", and Severity Alert becomes Critical.
                Assert.Equal("sp1.exe", update.ExecutableName);
                Assert.Equal("0", update.CanBeDetected);
                Assert.Equal(ActionImportanceEnum.Critical, update.ActionImportance);
                // The postponement was saved a day ago and runs until six days ahead, seven days
                // in all. It comes out as Postpone1Week even though PostponeResult holds x.
                Assert.Equal(IssueResult.Postpone1Week, update.PostponeStatus);
                InstallHistory history = Assert.Single(update.InstallHistory);
                // RETURNCODE becomes the history result, and RESULT2 becomes its exit code.
                Assert.Equal(IssueResult.FailInstall, history.Result);
                Assert.Equal("1603", history.ExiteCode);

                // The whole migration: a save that fails keeps the old log for the next start, one
                // that works removes it. (Its closing summary throws under Mono.)
                string log = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"HP\HP Support Framework\Devices\ActionLog.xml");
                // The migration reads the log from a fixed path under CommonApplicationData, so a
                // copy is placed there.
                Directory.CreateDirectory(Path.GetDirectoryName(log));
                File.Copy(path, log, true);
                string updatesFile = SharedCommon.UPDATE_FILE_PATH;
                // With a folder as the updates file path, the save cannot write its file.
                SharedCommon.UPDATE_FILE_PATH = folder.Path;
                // Record.Exception catches whatever the migration throws at its end, so the file
                // checks below still run.
                Record.Exception(() => LogMigration.SaveToFile());
                Assert.True(File.Exists(log));
                SharedCommon.UPDATE_FILE_PATH = updatesFile;
                Record.Exception(() => LogMigration.SaveToFile());
                Assert.False(File.Exists(log));
                Assert.Contains(FileUtil.LoadFromFile(new List<string> { DeviceUtil.GetCurrentPCSerialNumber() }), o => o.SoftwareID == "audio");

                // The printer list read by the same migration: an entry without a file name
                // takes it from its URL, and the entries after it are kept.
                string printers = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"HP\HP Support Framework\Devices\DeviceUpdates.xml");
                Directory.CreateDirectory(Path.GetDirectoryName(printers));
                File.WriteAllText(printers, DataProtectUtil.Encrypt("<ArrayOfDeviceActionItem>" +
                    "<DeviceActionItem><SoftwareId>fw1</SoftwareId><ExecutableName>fw1.bin</ExecutableName></DeviceActionItem>" +
                    "<DeviceActionItem><SoftwareId>fw2</SoftwareId><UrlResult>http://127.0.0.1/fw/fw2.exe</UrlResult></DeviceActionItem>" +
                    "<DeviceActionItem><SoftwareId>fw3</SoftwareId><ExecutableName>fw3.bin</ExecutableName></DeviceActionItem>" +
                    "</ArrayOfDeviceActionItem>"));
                List<Update> fw = OldLogReader.GetAllPrinterUpdates();
                // fw2 has no ExecutableName, so its name is the last segment of its URL.
                Assert.Equal(new[] { "fw1.bin", "fw2.exe", "fw3.bin" }, fw.Select(o => o.ExecutableName));
                // Reading the printer list also deletes the file.
                Assert.False(File.Exists(printers));
            }
        }
    }
}
