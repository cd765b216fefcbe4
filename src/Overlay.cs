/*
 * Defines a templated overlay panel whose template supplies a close button. Clicking that button
 * raises a bubbling Closed routed event that parents can handle.
 */
using System.Windows;
using System.Windows.Controls;

namespace MitaLia
{
    /// <summary>
    /// A panel over the main screen with a close button; the button raises Closed.
    /// </summary>
    [TemplatePart(Name = "PART_CloseButton", Type = typeof(Button))]
    public class Overlay : ContentControl
    {
        /// <summary>
        /// Bubbling lets an ancestor of the overlay handle Closed, not just the overlay itself.
        /// </summary>
        public static readonly RoutedEvent ClosedEvent = EventManager.RegisterRoutedEvent(
            "Closed", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(Overlay));

        private Button _closeButton;

        static Overlay()
        {
            // Points the default style key at Overlay, so the theme style for this type supplies
            // its template.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(Overlay), new FrameworkPropertyMetadata(typeof(Overlay)));
        }

        public event RoutedEventHandler Closed
        {
            add { AddHandler(ClosedEvent, value); }
            remove { RemoveHandler(ClosedEvent, value); }
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            // Unhooks the old button first, because a template can be applied again and would
            // otherwise leave a stale handler.
            if (_closeButton != null)
                _closeButton.Click -= CloseButton_Click;
            _closeButton = GetTemplateChild("PART_CloseButton") as Button;
            if (_closeButton != null)
                _closeButton.Click += CloseButton_Click;
        }

        public void FocusCloseButton()
        {
            ApplyTemplate();
            if (_closeButton != null)
                _closeButton.Focus();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            RaiseEvent(new RoutedEventArgs(ClosedEvent, this));
        }
    }
}
