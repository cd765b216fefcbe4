/*
 * A spinner whose stroke widths and clip are sized from the control's width and height once it has
 * loaded.
 */
using System.Windows;
using System.Windows.Controls;

namespace MitaLia
{
    /// <summary>
    /// Interaction logic for Loading.xaml
    /// </summary>
    public partial class Loading : UserControl
    {

        public Loading()
        {
            InitializeComponent();

            this.Loaded += Loading_Loaded;
        }

        private void Loading_Loaded(object sender, RoutedEventArgs e)
        {
            // If either dimension is unset, both become 100, so one that was set explicitly is
            // overwritten too.
            if(double.IsNaN(this.Height)||double.IsNaN(this.Width))
            {
                this.Width = 100;
                this.Height = 100;
            }
            // At width 100 the full ring is 7 thick and the partial ring is 9. These values are
            // not recomputed on later resizes.
            epFull.StrokeThickness = this.Width * 0.07;
            epPart.StrokeThickness = this.Width * 0.09;

            // Clips the partial ring to the top-left quarter. At 100 by 100 the clip is the
            // rectangle (0, 0, 50, 50).
            this.epPart.Clip = new System.Windows.Media.RectangleGeometry() { Rect = new Rect(0,0, this.Width/2, this.Height/2) };
       }
    }
}
