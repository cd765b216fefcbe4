/*
 * Tests WebDownloader and InstallHelper.InstallSoftpaq against a local HttpListener that each test
 * instance starts on a free loopback port. A background thread runs the Serve loop for that
 * listener. Dispose closes the listener, which ends the loop, and deletes the instance's temporary
 * folder. Download runs one WebDownloader inside Bounded, so a hung transfer fails its test after
 * 60 seconds instead of blocking the whole run. It returns the final status and, when asked, the
 * progress values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
using Status = MitaLia.WebDownloader.DownloadStatusType;

namespace MitaLia.Tests
{
    [Collection("Static state")]
    public class InstallTests : IDisposable
    {
        /// <summary>
        /// 1,048,576 bytes. The first fact expects more than one progress report for a file of this
        /// size.
        /// </summary>
        private const int Size = 1024 * 1024;
        /// <summary>
        /// Byte i holds i modulo 256 (byte 257 is 1), so a dropped, repeated or reordered chunk
        /// fails the byte-by-byte comparison.
        /// </summary>
        private static readonly byte[] Content = Enumerable.Range(0, Size).Select(i => (byte)i).ToArray();
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _baseUrl;
        /// <summary>
        /// The trailing separator is trimmed, and silentUpdate adds exactly one back for
        /// TempDirectory. TestFolder also redirects SharedCommon's paths into this folder.
        /// </summary>
        private readonly string _folder = new TestFolder().Path.TrimEnd(Path.DirectorySeparatorChar);

        public InstallTests()
        {
            // Binding port 0 lets the operating system pick a free port. The probe is stopped so
            // that HttpListener can take that port.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            _baseUrl = "http://" + IPAddress.Loopback + ":" + port + "/";
            _listener.Prefixes.Add(_baseUrl);
            _listener.Start();
            // It is a background thread so that a Serve loop still blocked in GetContext cannot
            // keep the test process alive.
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            // Closing the listener makes the blocked GetContext throw, which ends Serve.
            _listener.Close();
            Directory.Delete(_folder, true);
        }

        // "/file" serves Content (HEAD gives its size only); anything else is 404.
        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                // GetContext blocks until a request arrives. Once the listener is closed it
                // throws, and the loop returns.
                try { context = _listener.GetContext(); }
                catch (Exception) { return; }
                try
                {
                    if (context.Request.Url.AbsolutePath == "/file")
                    {
                        // The length is set for HEAD as well, so a size query gets it without a
                        // body.
                        context.Response.ContentLength64 = Size;
                        if (context.Request.HttpMethod != "HEAD")
                            context.Response.OutputStream.Write(Content, 0, Size);
                    }
                    else
                    {
                        context.Response.StatusCode = 404;
                    }
                    // Close sends the response; the 404 response has an empty body.
                    context.Response.Close();
                }
                catch (Exception)
                {
                    // the client went away (cancelled download)
                }
            }
        }

        /// <summary>
        /// Runs work on the thread pool and fails the test if it has not finished within 60
        /// seconds. Result then rethrows any exception from work, wrapped in an AggregateException.
        /// </summary>
        private static T Bounded<T>(Func<T> work)
        {
            Task<T> task = Task.Run(work);
            Assert.True(task.Wait(TimeSpan.FromSeconds(60)), "timed out");
            return task.Result;
        }

        /// <summary>
        /// Every progress percentage is recorded when a list is given. cancelAtFirstProgress
        /// cancels from inside the first progress callback. The status is read after Dispose.
        /// </summary>
        private Status Download(string name, long expectedSize, bool checkSignature, bool cancelAtFirstProgress, string localPath, List<double> progress = null)
        {
            return Bounded(() =>
            {
                WebDownloader downloader = new WebDownloader(_baseUrl + name, localPath, expectedSize, true, checkSignature);
                downloader.OnDownloadProgress += (sender, e) =>
                {
                    progress?.Add(e.ProgressPercentage);
                    if (cancelAtFirstProgress) downloader.CancelDownload();
                };
                downloader.DownloadFileSync();
                downloader.Dispose();
                return downloader.DownloadStatus;
            });
        }

        [Fact]
        public void DownloadsFileWithProgressAndGivesServerSize()
        {
            Assert.Equal(Size, Bounded(() => WebDownloader.GetFileSizeFromServer(_baseUrl + "file")));

            string path = Path.Combine(_folder, "sp1.exe");
            List<double> progress = new List<double>();
            Assert.Equal(Status.Completed, Download("file", Size, false, false, path, progress));
            Assert.Equal(Content, File.ReadAllBytes(path));
            Assert.True(progress.Count > 1);
            // Sorting the progress values must give back the same sequence, so the values never
            // decrease.
            Assert.Equal(progress.OrderBy(p => p), progress);
            Assert.Equal(100, progress.Last());
        }

        [Fact]
        public void FailedDownloadsEndBelowCompletedAndLeaveNoFile()
        {
            string path = Path.Combine(_folder, "sp2.exe");
            // An unknown path answers 404, which must give a size of zero or less rather than
            // throw.
            Assert.True(Bounded(() => WebDownloader.GetFileSizeFromServer(_baseUrl + "missing")) <= 0);

            // Every failure case reuses one path and also checks that no partial or rejected file
            // is left behind.
            Func<string, long, bool, bool, Status> failing = (name, expectedSize, checkSignature, cancel) =>
            {
                Status status = Download(name, expectedSize, checkSignature, cancel, path);
                Assert.False(File.Exists(path));
                return status;
            };

            Assert.Equal(Status.FailHttp, failing("missing", Size, false, false));
            Assert.Equal(Status.FailSize, failing("file", Size + 10, false, false));   // the server's file is short
            // Cancelling at the first progress report cuts the transfer short. Serve's catch
            // absorbs the write error this causes.
            Assert.Equal(Status.Cancelled, failing("file", Size, false, true));
            Assert.Equal(Status.FailSignature, failing("file", Size, true, false));   // not signed
            // Keeping every failure value below Completed lets callers test status < Completed to
            // catch any failure.
            Assert.True(Status.FailHttp < Status.Completed && Status.FailSize < Status.Completed
                && Status.Cancelled < Status.Completed && Status.FailSignature < Status.Completed);
        }

        [Fact]
        public void InstallSoftpaqRefusesInvalidMissingAndUnsignedPackages()
        {
            SharedCommon.ScanMode = ScanType.Manual;
            Func<Update> silentUpdate = () => new Update
            {
                ActionType = ActionTypeEnum.PCDriverUpdate,
                SPName = "sp3",
                ExecutableName = "sp3.exe",
                SilentInstallString = "-s",
                TempDirectory = _folder + Path.DirectorySeparatorChar,
            };

            Update invalid = silentUpdate();
            invalid.SilentInstallString = "-s & del *";
            // The unsafe switch gives FailInstall even though no package exists yet, so validation
            // is decided before the download check.
            Assert.Equal(IssueResult.FailInstall, InstallHelper.InstallSoftpaq(invalid, false).Result);

            // No sp3.exe exists in TempDirectory yet, so this gives FailDownload.
            Assert.Equal(IssueResult.FailDownload, InstallHelper.InstallSoftpaq(silentUpdate(), false).Result);

            string package = Path.Combine(_folder, "sp3.exe");
            // A short file without any signature, placed where InstallSoftpaq looks for the
            // package.
            File.WriteAllBytes(package, new byte[] { 0x4D, 0x5A, 1, 2, 3 });
            Assert.Equal(IssueResult.FailSignatureCode, InstallHelper.InstallSoftpaq(silentUpdate(), false).Result);
            // A package refused for its signature is deleted.
            Assert.False(File.Exists(package));
        }
    }
}
