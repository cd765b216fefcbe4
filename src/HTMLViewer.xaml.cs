/*
 * A window that lies exactly over a target element of its owner window and shows an HTML page in a
 * WebBrowser. The constructor makes the target's window the owner and hooks the owner's
 * LocationChanged and the target's SizeChanged, so each move or resize repositions the viewer.
 * Open loads a localized page file, or an embedded HTML resource when the file is absent or
 * building the path throws, hands page script a COM object, shows the window and positions it.
 * Closing the viewer also closes the owner, while the close button only hides it.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;

namespace MitaLia
{
   /// <summary>
   /// Interaction logic for HTMLViewer.xaml
   /// </summary>
   [ComVisibleAttribute(true)]
   public partial class HTMLViewer : Window
   {
      /// <summary>
      /// The element whose on-screen rectangle this window covers; it also supplies the window used
      /// for dragging and bringing to front.
      /// </summary>
      private FrameworkElement _placementTarget;

      public HTMLViewer(FrameworkElement placementTarget)
      {
         InitializeComponent();

        HideScriptErrors(wbContent,true);

         _placementTarget = placementTarget;

         // The target must already be inside a window, as the result is used at once to attach a
         // handler and becomes the Owner.
         Window window = Window.GetWindow(placementTarget);
         window.LocationChanged += (sender, e) => OnSizeLocationChanged();
         _placementTarget.SizeChanged += (sender, e) => OnSizeLocationChanged();

         Owner = window;
      }

      /// <summary>
      /// Open a HTML window.
      /// </summary>
      public void Open()
      {

         try
         {
            // For an app folder of C:\App\bin and locale en-US this gives
            // C:\App\Content\en-US\GARRIRAUpdatesCollectedData.html.
            var locFile = Path.Combine(Directory.GetParent(SharedCommon.CurrentAppFolder).FullName, "Content", SharedCommon.Locale, "GARRIRAUpdatesCollectedData.html");
            if (LogUtil.IsDebug)
            {
               LogUtil.LogDebugMessage("Open GARRIRAUpdatesCollectedData= " + locFile, LogUtil.IndentType.None);
            }

            if (File.Exists(locFile))
            {
               wbContent.Navigate(locFile);
            }
            else
            {
               wbContent.NavigateToString(Resource.GARRIRACollectedData);
            }
         }
         catch
         {
            wbContent.NavigateToString(Resource.GARRIRACollectedData);
         }

         // Page script reaches this object through window.external, which requires the COM-visible
         // TestObject class below.
         wbContent.ObjectForScripting = new TestObject();

         Show();
         OnSizeLocationChanged();
      }

      /// <summary>
      /// Hide the JS error.
      /// </summary>
      /// <param name="wb"></param>
      /// <param name="hide"></param>
      public void HideScriptErrors(WebBrowser wb, bool hide)
      {
         FieldInfo fiComWebBrowser = typeof(WebBrowser).GetField("_axIWebBrowser2", BindingFlags.Instance | BindingFlags.NonPublic);
         if (fiComWebBrowser == null)
         {
            return;
         }
         object objComWebBrowser = fiComWebBrowser.GetValue(wb);
         if (objComWebBrowser == null)
         {
            // The underlying ActiveX object is created later, so the call repeats once the browser
            // has loaded.
            wb.Loaded += (o, s) => HideScriptErrors(wb, hide);
            return;
         }
         // Late-bound set of the ActiveX Silent property; true stops script error dialogs from
         // appearing.
         objComWebBrowser.GetType().InvokeMember("Silent", BindingFlags.SetProperty, null, objComWebBrowser, new object[] { hide });
      }

      #region Event Handler

      private void btnClose_Click(object sender, RoutedEventArgs e)
      {
         // Hidden rather than closed, so OnClosing does not close the owner and Open can show it
         // again.
         Visibility = Visibility.Hidden;

         WindowForeground.BringToFront(Window.GetWindow(_placementTarget));
      }

      private void Border_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
      {
         Window.GetWindow(_placementTarget).DragMove();
      }

      protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
      {
         base.OnClosing(e);
         if (!e.Cancel)
         {
            // Queued on the dispatcher so the owner closes after this window's close finishes, not
            // from inside its Closing event.
            Dispatcher.BeginInvoke(new Action(() => Owner.Close()));
         }
      }

      #endregion Event Handler

      #region Private methods

      private void OnSizeLocationChanged()
      {
         // Before Open has shown this window it has no HwndSource to move; Open positions it.
         if (PresentationSource.FromVisual(this) == null)
         {
            return;
         }

         // Cast the Source property to HwndSource to get a handle on
         // the parent window.
         HwndSource ownerSource = (HwndSource)PresentationSource.FromVisual(Owner);

            // Compute the Origin of where we want to display the Popup
            Point contentTopLeft = _placementTarget.TranslatePoint(new Point(0, 0), Owner);
            // Width and height ride in a Point so the same matrix scales them.
            Point contentSize = new Point(_placementTarget.ActualWidth, _placementTarget.ActualHeight);

            // TransformToDevice scales device-independent units to pixels: at 144 DPI the factor
            // is 1.5, so a 200 by 100 target becomes 300 by 150.
            var matrix = ownerSource.CompositionTarget.TransformToDevice;
            contentTopLeft = matrix.Transform(contentTopLeft);
            contentSize = matrix.Transform(contentSize);

            Win32.POINT screenPosition = new Win32.POINT(contentTopLeft);

            // Convert Element top left corner position to Desktop/Screen reference
            Win32.ClientToScreen(ownerSource.Handle, ref screenPosition);

            //find the size of the element
            Win32.POINT pixelSize = new Win32.POINT(contentSize);

            // Move the Popup Window to the good position...
            Win32.MoveWindow(((HwndSource)PresentationSource.FromVisual(this)).Handle, screenPosition.X, screenPosition.Y, pixelSize.X, pixelSize.Y, true);
      }

      #endregion Private methods
   }

   /// <summary>
   /// With no class interface and ITestObject as default interface, script sees only ITestObject
   /// members; App returns the same JSApp each time for this object.
   /// </summary>
   [ComVisible(true)]
   [ClassInterface(ClassInterfaceType.None)]
   [ComDefaultInterface(typeof(ITestObject))]
   public class TestObject : ITestObject
   {
      private readonly JSApp _app = new JSApp();

      public IApp App { get { return _app; } }
   }
}
