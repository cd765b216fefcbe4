/*
 * A borderless tooltip with a transparent background, whose content uses the "toolTipContent"
 * template. It is placed by a custom callback that centers it horizontally on the mouse pointer,
 * just below it.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Controls.Primitives;

namespace MitaLia
{
    public class ToolTipCommon : ToolTip
    {
        public ToolTipCommon() : base()
        {
            BorderThickness = new Thickness(0);
            Background = new SolidColorBrush(Colors.Transparent);

            Placement = PlacementMode.Custom;
            CustomPopupPlacementCallback = placeToolTip;

            ContentTemplate = (DataTemplate)FindResource("toolTipContent");
        }

        /// <summary>
        /// The popup's left edge is the mouse X minus half the popup width, and its top is 10 units
        /// below the mouse. Example: mouse at (200, 50) with a popup 120 wide gives (140, 60).
        /// </summary>
        public CustomPopupPlacement[] placeToolTip(Size popupSize, Size targetSize, Point offset)
        {
            Point mousePoint = Mouse.GetPosition(PlacementTarget);
            CustomPopupPlacement placement1 = new CustomPopupPlacement(new Point(
                        mousePoint.X - popupSize.Width/2,
                        mousePoint.Y + 10), PopupPrimaryAxis.None);

            return new CustomPopupPlacement[] { placement1 };
        }
    }
}
