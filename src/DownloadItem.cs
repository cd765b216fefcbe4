/*
 * Holds one download row's title and progress, and tells bound views when the percentage changes.
 */
using System.ComponentModel;

namespace MitaLia
{
    /// <summary>
    /// One row of the download list; DownloadInstall binds to it.
    /// </summary>
    public class DownloadItem : INotifyPropertyChanged
    {
        private double _downloadPercentage;

        public event PropertyChangedEventHandler PropertyChanged;

        public string Title { get; set; }

        public double DownloadPercentage
        {
            get { return _downloadPercentage; }
            set
            {
                _downloadPercentage = value;
                // Every set notifies, even when the value is unchanged. Title raises no
                // notification.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DownloadPercentage)));
            }
        }
    }
}
