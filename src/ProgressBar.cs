/*
 * Lookless control exposing a DownloadPercentage dependency property, default 0.0001, for its
 * template to bind to.
 */
using System.Windows;
using System.Windows.Controls;

namespace MitaLia
{
    public class ProgressBar : Control
    {
        public static readonly DependencyProperty DownloadPercentageProperty =
            DependencyProperty.Register("DownloadPercentage", typeof(double), typeof(ProgressBar),
                new PropertyMetadata(0.0001));

        public double DownloadPercentage
        {
            get
            {
                return (double)GetValue(DownloadPercentageProperty);
            }
            set
            {
                SetValue(DownloadPercentageProperty, value);
            }
        }

        static ProgressBar()
        {
            // Points the default style key at this type, so WPF takes the control's look from a
            // theme style keyed to ProgressBar rather than the base Control style.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(ProgressBar), new FrameworkPropertyMetadata(typeof(ProgressBar)));
        }
    }
}
