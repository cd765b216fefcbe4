/*
 * Runs the update detectors against a catalog served by an HttpListener on a free loopback port,
 * with installed versions written to the Uninstall registry key and to a printer's
 * ProductConfigDyn.xml. The constructor points WebUtil.UpdateServer at the listener and starts a
 * background thread that answers each request through the replaceable _respond delegate and
 * records every GET path. Each test sets _respond before it scans, then checks the progress and
 * completion events, the saved update files and the recorded requests. Dispose closes the listener
 * and removes the registry keys and folder the test created. SharedCommon, WebUtil and DeviceUtil
 * hold static state, so the collection attribute keeps these tests from running in parallel.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using Xunit;

namespace MitaLia.Tests
{
    /// <summary>
    /// Scans against a catalog served on 127.0.0.1, with installed versions in the (emulated)
    /// registry and in a printer's ProductConfigDyn.xml.
    /// </summary>
    [Collection("Static state")]
    public class DetectionTests : IDisposable
    {
        /// <summary>
        /// Install writes fake products beneath this key, and the PC scans find their versions
        /// here, as the Old and Current assertions show.
        /// </summary>
        private const string UNINSTALL = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";
        /// <summary>
        /// Catalog URLs and the stored update files are keyed by this serial number.
        /// </summary>
        private const string PC_SN = "PCSN-TEST";
        private readonly TestFolder _folder = new TestFolder();
        /// <summary>
        /// Eight hex characters from a new GUID keep each instance's registry names apart, e.g.
        /// Id("Old") gives "MitaLiaTestOld" followed by the tag.
        /// </summary>
        private readonly string _tag = Guid.NewGuid().ToString("n").Substring(0, 8);
        /// <summary>
        /// Records each subkey created so that Dispose can delete it even after a failed assertion.
        /// </summary>
        private readonly List<string> _keys = new List<string>();
        private readonly HttpListener _listener = new HttpListener();
        /// <summary>
        /// Written by the server thread and read by the tests, so it has to be a concurrent
        /// collection.
        /// </summary>
        private readonly ConcurrentQueue<string> _requests = new ConcurrentQueue<string>();
        /// <summary>
        /// By default every request gets null, which Serve turns into a 404, and each test replaces
        /// it for its scenario.
        /// </summary>
        private Func<string, string> _respond = url => null;

        public DetectionTests()
        {
            // These statics survive between tests, so each test resets them before any scan reads
            // them.
            SharedCommon.Locale = "en-US";
            SharedCommon.OptinString = null;
            // The PC's serial number comes from the registry path that Mono can't build.
            typeof(DeviceUtil).GetField("_currentPCsn", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, PC_SN);

            // The listener has to be bound before UpdateServer points at it, so every later
            // WebUtil request reaches this instance.
            int port = FreePort();
            _listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            _listener.Start();
            WebUtil.UpdateServer = "http://127.0.0.1:" + port + "/";
            // A background thread does not keep the test process alive, and Serve returns once the
            // listener is closed.
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            // Closing first makes GetContext throw, which ends the Serve thread. The false
            // argument lets deletion pass over keys that are already gone.
            _listener.Close();
            foreach (string key in _keys)
                Registry.LocalMachine.DeleteSubKeyTree(UNINSTALL + key, false);
            _folder.Dispose();
        }

        [Fact]
        public void PcScanSavesTheOlderInstallAsActiveAndReportsEachStep()
        {
            // Old at 1.0 is behind the catalog's 2.0, Current matches 3.0.1, and Missing has no
            // registry entry.
            Install("Old", "1.0");
            Install("Current", "3.0.1");
            _respond = url => url.StartsWith("/catalog/" + PC_SN + "?") ? Catalog(Pc("Old", "2.0"), Pc("Current", "3.0.1"), Pc("Missing", "1.0")) : null;
            var detector = new PCUpdateDetector();
            var steps = new List<string>();
            var results = new List<ScanResultEventArgs>();
            detector.ProgessChanged += (s, e) => steps.Add(e.Progress + e.Status);
            detector.Completed += (s, e) => results.Add(e);

            detector.RunAll(null);
            detector.Wait();

            // Exactly four progress reports, steps [2] to [5], each with status True.
            Assert.Equal(new[] { "[2]True", "[3]True", "[4]True", "[5]True" }, steps);
            Assert.False(Assert.Single(results).IsFailed);
            Assert.True(File.Exists(SharedCommon.UPDATE_META_FILE_PATH));
            List<Update> stored = FileUtil.LoadFromFileWithoutHistory(new List<string> { PC_SN });
            // The stored metadata keeps every catalog entry with its detection code: "2" for the
            // product at the catalog version and "0" for the one not installed.
            Assert.Equal("2", stored.Single(o => o.SoftwareID == Id("Current")).CanBeDetected);
            Assert.Equal("0", stored.Single(o => o.SoftwareID == Id("Missing")).CanBeDetected);
            // The listed updates include Old as active and leave out Current.
            List<Update> listed = FileUtil.LoadFromFile(new List<string> { PC_SN });
            Assert.True(listed.Single(o => o.SoftwareID == Id("Old")).IsActive());
            Assert.DoesNotContain(listed, o => o.SoftwareID == Id("Current"));
        }

        [Fact]
        public void AfterTheNewerVersionIsInstalledRunSingleAndScanStatusNoLongerNeedIt()
        {
            Install("Old", "1.0");
            _respond = url => url.StartsWith("/catalog/") ? Catalog(Pc("Old", "2.0")) : null;
            var scan = new PCUpdateDetector();
            scan.RunAll(null);
            scan.Wait();
            string guid = "guid-" + Id("Old");
            // RunSingle returns true while the installed 1.0 is behind the catalog's 2.0.
            Assert.True(new PCUpdateDetector().RunSingle(guid));

            Install("Old", "2.0");
            // The count taken here proves that ScanStatus below makes no server request.
            int requests = _requests.Count;
            Assert.False(new PCUpdateDetector().RunSingle(guid));
            var status = new PCUpdateDetector();
            ScanResultEventArgs result = null;
            status.Completed += (s, e) => result = e;
            status.ScanStatus(FileUtil.LoadFromFile(new List<string> { PC_SN }));
            status.Wait();

            Assert.False(result.IsFailed);
            Assert.Equal(requests, _requests.Count);
            // Once the cache is cleared, the stored entry for Old carries "2", the same code the
            // first test sees for a product at the catalog version.
            TestFolder.ClearUpdateCache();
            Assert.Equal("2", FileUtil.LoadFromFileWithoutHistory(new List<string> { PC_SN }).Single(o => o.Guid == guid).CanBeDetected);
        }

        [Fact]
        public void StopEndsTheScanCancelledAndSavesNothing()
        {
            var asked = new ManualResetEvent(false);
            var release = new ManualResetEvent(false);
            // The responder signals when the catalog request arrives and then blocks for up to 5
            // s, so Stop is called while the scan is mid-request.
            _respond = url =>
            {
                asked.Set();
                release.WaitOne(5000);
                return Catalog(Pc("Old", "2.0"));
            };
            var detector = new PCUpdateDetector();
            var results = new ConcurrentQueue<ScanResultEventArgs>();
            detector.Completed += (s, e) => results.Enqueue(e);

            detector.RunAll(null);
            Assert.True(asked.WaitOne(5000));
            detector.Stop();
            detector.Wait();
            // The release comes after Wait so the server thread can finish. The 500 ms pause gives
            // any late Completed event time to arrive, and Assert.Single would then catch it.
            release.Set();
            Thread.Sleep(500);

            ScanResultEventArgs result = Assert.Single(results);
            Assert.True(result.IsCancelled);
            Assert.False(result.IsFailed);
            Assert.False(File.Exists(SharedCommon.UPDATE_FILE_PATH));
        }

        [Fact]
        public void PrinterScanComparesTheFirmwareOfItsProductConfig()
        {
            const string sn = "PRN-TEST";
            // Firmware writes this printer's ProductConfigDyn.xml under the test folder with the
            // given dd:Version.
            SharedCommon.SerialNumberToScan = sn;
            Firmware(sn, "2.0");
            _respond = url => url.StartsWith("/catalog/" + sn + "?") ? Catalog(Printer("fw-new", "2.5"), Printer("fw-same", "2.0")) : null;
            var detector = new PrinterUpdateDetector();
            detector.RunAll(null);
            detector.Wait();

            List<Update> stored = FileUtil.LoadFromFileWithoutHistory(new List<string> { sn });
            // For a printer, fw-new at 2.5 against the installed 2.0 gives "0", and fw-same at 2.0
            // gives "1".
            Assert.Equal("0", stored.Single(o => o.SoftwareID == "fw-new").CanBeDetected);
            Assert.Equal("1", stored.Single(o => o.SoftwareID == "fw-same").CanBeDetected);

            // Locally, without the server: once the firmware is 2.5 nothing is needed.
            _listener.Stop();
            // With the listener stopped, the local run still uses the XML, and at version 2.5 it
            // finds nothing needed.
            Firmware(sn, "2.5");
            Assert.Empty(new PrinterUpdateDetector().RunLocallyBySerialNumber(sn));
        }

        [Fact]
        public void AnUnreachableServerEndsTheScanAsFailed()
        {
            // A port that was freed and never bound, so the connection fails.
            WebUtil.UpdateServer = "http://127.0.0.1:" + FreePort() + "/";
            var detector = new PCUpdateDetector();
            var steps = new List<string>();
            ScanResultEventArgs result = null;
            detector.ProgessChanged += (s, e) => steps.Add(e.Progress + e.Status);
            detector.Completed += (s, e) => result = e;

            detector.RunAll(null);
            detector.Wait();

            // Only the first step is reported, and its status is False.
            Assert.Equal(new[] { "[2]False" }, steps);
            Assert.True(result.IsFailed);
            Assert.False(result.IsCancelled);
            Assert.False(WebUtil.IsInternetConnected());
            Assert.False(File.Exists(SharedCommon.UPDATE_FILE_PATH));
        }

        [Fact]
        public void GetDownloadURLFillsThePrinterDriverChecksumThroughTheUpdateServer()
        {
            // The path holds US/en, taken from the en-US locale set in the constructor. The
            // trailing newline has to be stripped, as the checksum assertion shows.
            _respond = url => url == "/core-services/checksum/US/en/fw-1" ? "0123abcd\n" : null;
            var update = Printer("fw-1", "2.0");
            update.UrlResult = WebUtil.UpdateServer + "fw.bin";

            string url = WebUtil.GetDownloadURL(update, false);

            // The URL comes back unchanged, while the checksum is filled from the server.
            Assert.Equal(update.UrlResult, url);
            Assert.Equal("0123abcd", SharedCommon.SecureStringToString(update.CheckSum));
        }

        [Fact]
        public void TheUsageLogIsSentOnlyWhenTheUserOptedIn()
        {
            // Every request gets 200 with an empty body, so only the opt-in decides whether a
            // request is made.
            _respond = url => "";
            SharedCommon.OptinString = "0";
            ReportUtil.SendUpdateIISLog(Pc("NotSent", "1.0"));
            SharedCommon.OptinString = "1";
            ReportUtil.SendUpdateIISLog(Pc("Sent", "1.0"), true);

            // Polls for up to 50 × 100 ms = 5 s, since the log request may arrive after
            // SendUpdateIISLog returns.
            for (int i = 0; i < 50 && _requests.IsEmpty; i++)
                Thread.Sleep(100);
            // The extra wait lets an unwanted second request arrive before Assert.Single counts.
            Thread.Sleep(300);

            string request = Assert.Single(_requests);
            Assert.StartsWith("/log/update?", request);
            Assert.Contains("id=" + Id("Sent"), request);
            // install=True comes from the true argument passed with the opted-in call.
            Assert.Contains("install=True", request);
        }

        /// <summary>
        /// Handles one request at a time until the listener is stopped or closed, when GetContext
        /// throws and the loop returns.
        /// </summary>
        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch
                {
                    return;
                }
                string url = context.Request.RawUrl;
                // Only GET paths are recorded and passed to _respond. Other methods get 200 with
                // an empty body.
                if (context.Request.HttpMethod == "GET")
                    _requests.Enqueue(url);
                string body = context.Request.HttpMethod == "GET" ? _respond(url) : "";
                context.Response.StatusCode = body == null ? 404 : 200;
                byte[] bytes = Encoding.UTF8.GetBytes(body ?? "");
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        private string Id(string name)
        {
            return "MitaLiaTest" + name + _tag;
        }

        /// <summary>
        /// CreateSubKey opens an existing key, so a second call for the same name overwrites its
        /// version, as the RunSingle test relies on.
        /// </summary>
        private void Install(string name, string version)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(UNINSTALL + Id(name)))
            {
                key.SetValue("DisplayName", Id(name));
                key.SetValue("DisplayVersion", version);
            }
            _keys.Add(Id(name));
        }

        private void Firmware(string sn, string version)
        {
            Directory.CreateDirectory(Path.Combine(_folder.Path, sn));
            File.WriteAllText(Path.Combine(_folder.Path, sn, "ProductConfigDyn.xml"),
                "<prdcfgdyn:ProductConfigDyn xmlns:prdcfgdyn=\"urn:test:prdcfgdyn\" xmlns:dd=\"urn:test:dd\"><prdcfgdyn:ProductInformation>" +
                "<dd:MakeAndModel>Test Printer</dd:MakeAndModel><dd:Version>" + version + "</dd:Version></prdcfgdyn:ProductInformation></prdcfgdyn:ProductConfigDyn>");
        }

        /// <summary>
        /// The Guid is "guid-" plus the tagged id, the same form the RunSingle test builds by hand.
        /// </summary>
        private Update Pc(string name, string version)
        {
            return new Update { Guid = "guid-" + Id(name), SoftwareID = Id(name), SPName = "sp-" + name, SPVersion = version, SPSize = "100", ActionType = ActionTypeEnum.PCDriverUpdate };
        }

        /// <summary>
        /// Printer ids are not tagged, since they live in stored files and not in the registry.
        /// </summary>
        private static Update Printer(string id, string version)
        {
            return new Update { Guid = "guid-" + id, SoftwareID = id, SPVersion = version, SPSize = "100", ActionType = ActionTypeEnum.PrinterDriver };
        }

        private static string Catalog(params Update[] updates)
        {
            // The fields the server sends; CheckSum is never part of the catalog.
            return "[" + string.Join(",", updates.Select(o => string.Format(
                "{{\"Guid\":\"{0}\",\"SoftwareID\":\"{1}\",\"SPName\":\"{2}\",\"SPVersion\":\"{3}\",\"SPSize\":\"{4}\",\"ActionType\":{5}}}",
                o.Guid, o.SoftwareID, o.SPName, o.SPVersion, o.SPSize, (int)o.ActionType))) + "]";
        }

        private static int FreePort()
        {
            // Port 0 lets the system choose a port. The listener is stopped so the caller can bind
            // it, though the port is only likely to still be free.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
