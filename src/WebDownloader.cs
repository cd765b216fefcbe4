using HP.SUDFClient.Common;
using System;
using System.IO;
using System.Net;

namespace MitaLia
{
    /// <summary>
    /// Downloads one file over HTTP to a local path, synchronously, reporting progress in percent
    /// (0 to 100). A download that does not end as Completed leaves no file behind.
    /// </summary>
    internal class WebDownloader : IDisposable
    {
        /// <summary>
        /// Every value below Completed is a download that did not succeed.
        /// </summary>
        public enum DownloadStatusType
        {
            NotStarted,
            Failed,          // no connection, read or write error, or a checksum the caller found wrong
            FailHttp,        // the server answered with an error, such as a missing file
            FailSize,        // the file has another size than expected
            Cancelled,
            FailSignature,
            Completed
        }

        public class DownloadProgress : EventArgs
        {
            public double ProgressPercentage { get; private set; }

            public DownloadProgress(double progressPercentage)
            {
                ProgressPercentage = progressPercentage;
            }
        }

        private readonly string _url;
        private readonly string _localPath;
        private readonly long _expectedSize;
        private readonly bool _checkSignature;
        private volatile bool _cancelled;
        private volatile HttpWebRequest _request;

        public event EventHandler<DownloadProgress> OnDownloadProgress;

        public DownloadStatusType DownloadStatus { get; set; }

        /// <param name="expectedSize">size in bytes; 0 or less takes the server's Content-Length</param>
        /// <param name="isManual">a user started the download (kept for the caller; a plain HTTP download has no priority to set)</param>
        /// <param name="checkSignature">the downloaded file must carry a valid signature</param>
        public WebDownloader(string url, string localPath, long expectedSize, bool isManual, bool checkSignature)
        {
            _url = url;
            _localPath = localPath;
            _expectedSize = expectedSize;
            _checkSignature = checkSignature;
            DownloadStatus = DownloadStatusType.NotStarted;
        }

        public void DownloadFileSync()
        {
            long received = 0;
            try
            {
                if (_cancelled)
                {
                    DownloadStatus = DownloadStatusType.Cancelled;
                    return;
                }
                _request = (HttpWebRequest)WebUtil.CreateRequest(_url, "GET");
                using (HttpWebResponse response = (HttpWebResponse)_request.GetResponse())
                using (Stream input = response.GetResponseStream())
                using (FileStream output = new FileStream(_localPath, FileMode.Create, FileAccess.Write))
                {
                    long total = _expectedSize > 0 ? _expectedSize : response.ContentLength;
                    byte[] buffer = new byte[81920];
                    int read;
                    int lastPercent = -1;
                    while (!_cancelled && (read = input.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        output.Write(buffer, 0, read);
                        received += read;
                        int percent = total > 0 ? (int)Math.Min(100, received * 100 / total) : 0;
                        if (percent != lastPercent)
                        {
                            lastPercent = percent;
                            OnDownloadProgress?.Invoke(this, new DownloadProgress(percent));
                        }
                    }
                    if (_cancelled)
                        DownloadStatus = DownloadStatusType.Cancelled;
                    else if (total > 0 && received != total)
                        DownloadStatus = DownloadStatusType.FailSize;
                    else
                        DownloadStatus = DownloadStatusType.Completed;
                }
                if (DownloadStatus == DownloadStatusType.Completed && _checkSignature && !FileValidator.VerifyHPSignature(_localPath))
                {
                    DownloadStatus = DownloadStatusType.FailSignature;
                }
            }
            catch (WebException e)
            {
                DownloadStatus = _cancelled ? DownloadStatusType.Cancelled
                    : (e.Status == WebExceptionStatus.ProtocolError ? DownloadStatusType.FailHttp : DownloadStatusType.Failed);
                if (LogUtil.IsDebug) LogUtil.LogDebugMessage("Download failed: " + e.Message, LogUtil.IndentType.None);
            }
            catch (Exception e)
            {
                DownloadStatus = _cancelled ? DownloadStatusType.Cancelled : DownloadStatusType.Failed;
                if (LogUtil.IsDebug) LogUtil.LogDebugMessage("Download failed: " + e.Message, LogUtil.IndentType.None);
            }
            finally
            {
                _request = null;
            }

            if (LogUtil.IsDebug) LogUtil.LogDebugMessage("Downloaded " + received + " bytes: " + DownloadStatus, LogUtil.IndentType.None);
            if (DownloadStatus != DownloadStatusType.Completed)
            {
                try
                {
                    if (File.Exists(_localPath))
                        File.Delete(_localPath);
                }
                catch (Exception e)
                {
                    if (LogUtil.IsDebug) LogUtil.LogDebugMessage("Faile to delete the file:" + e.Message, LogUtil.IndentType.None);
                }
            }
        }

        /// <summary>
        /// Stops a running download from another thread; DownloadFileSync then ends as Cancelled.
        /// </summary>
        public void CancelDownload()
        {
            _cancelled = true;
            HttpWebRequest request = _request;
            if (request != null)
                request.Abort();
        }

        public void Dispose()
        {
            OnDownloadProgress = null;
            _request = null;
        }

        /// <summary>
        /// The file's size in bytes from a HEAD request; -1 when the server can't be reached,
        /// answers with an error or gives no size.
        /// </summary>
        public static long GetFileSizeFromServer(string url)
        {
            try
            {
                using (HttpWebResponse response = (HttpWebResponse)WebUtil.CreateRequest(url, "HEAD").GetResponse())
                {
                    return response.ContentLength;
                }
            }
            catch (Exception e)
            {
                if (LogUtil.IsDebug) LogUtil.LogDebugMessage("GetFileSizeFromServer failed: " + e.Message, LogUtil.IndentType.None);
                return -1;
            }
        }
    }
}
