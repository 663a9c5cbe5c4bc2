/*
 * Hosts the application shell. The constructor loads an optional icon and background, registers
 * the window in Utilities.MainWindow, navigates the frame to a first module, shows itself, hooks
 * notification and zoom handlers, then raises two startup notices. The settings button toggles
 * between a SettingsControl and the page remembered in PreviousControl. Load_Initial_Module falls
 * back to a shared MainTabView held in Utilities.Tab_Module. Notifications may arrive on any
 * thread and are moved to the dispatcher before joining a pruned stack. Ctrl with the wheel or
 * Ctrl+0 changes ThemeService.ContentFrameScale, and closing the window unhooks the handlers.
 */
using BELBELIO.Core.Resources.Common;
using BELBELIO.Core.Resources.Controls;
using BELBELIO.Core.Resources.Services;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Navigation;
using System.Windows.Threading;
using Forms = System.Windows.Forms;
using Media = System.Windows.Media;
using Threading = System.Threading;

namespace BELBELIO.Core.Resources.Views
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Set only when the constructor gets a non-blank URI; otherwise it stays null and the
        /// window keeps what its markup defines.
        /// </summary>
        public Media.ImageSource? AppIconSource { get; set; } = null;
        public Media.ImageSource? AppBackgroundSource { get; set; } = null;
        /// <summary>
        /// Page to return to after settings, set when Load_Initial_Module gets an explicit control
        /// and by the settings button before it navigates away.
        /// </summary>
        private UserControl? PreviousControl { get; set; } = null;
        public MainWindow(UserControl? initialControl = null, string? appIconUri = null, string? appBackgroundUri = null)
        {
            // The bitmaps are built before InitializeComponent, and a malformed URI string throws
            // from the Uri constructor here.
            if (!string.IsNullOrWhiteSpace(appIconUri))
                AppIconSource = new BitmapImage(new Uri(appIconUri));

            if (!string.IsNullOrWhiteSpace(appBackgroundUri))
                AppBackgroundSource = new BitmapImage(new Uri(appBackgroundUri));

            // Named elements such as AppIcon and the ApplicationBackground resource exist only
            // after this call, so the assignments below must follow it.
            InitializeComponent();

            // Set App Icon
            if (AppIconSource != null)
            {
                AppIcon.Source = AppIconSource;
                this.Icon = AppIconSource;
            }

            // Set App Background
            // This swaps the ImageDrawing inside the DrawingGroup inside the DrawingBrush
            if (AppBackgroundSource != null)
            {
                // Only the first ImageDrawing one level inside a nested DrawingGroup is replaced,
                // as in Drawing → DrawingGroup → DrawingGroup → ImageDrawing; if the brush has
                // another shape, the background stays as it was.
                if (FindResource("ApplicationBackground") is Media.DrawingBrush brush)
                {
                    if (brush.Drawing is Media.DrawingGroup drawingGroup)
                    {

                        var imageDrawing = drawingGroup.Children
                            .OfType<Media.DrawingGroup>()
                            .SelectMany(group => group.Children)
                            .OfType<Media.ImageDrawing>()
                            .FirstOrDefault();

                        if (imageDrawing != null)
                            imageDrawing.ImageSource = AppBackgroundSource;
                    }
                }
            }

            // Title Window
            this.Title = Utilities.Get_Title(false);

            // Store windows instance
            Utilities.MainWindow = this;

            // Default Initialization
            Load_Initial_Module(initialControl);
            // The loading flag is cleared only once the first module has been navigated to.
            Utilities.Application_Loading = false;

            // The window shows itself from inside its constructor, so creating it also displays
            // it.
            this.Show();

            // Input Bindings
            NotificationService.Notifications.NotificationRaised += Notifications_New_Notification_Alert;

            // Zoom Limit Hotkeys
            PreviewMouseWheel += MainWindow_PreviewMouseWheel;
            PreviewKeyUp += MainWindow_PreviewKeyUp;

            // Notify application has started
            NotificationService.Notifications.Raise(Utilities.Version_Information(), message_in: "BELBELIO Alert");
            // The second notice names the project, falling back to the entry assembly's name and
            // then to "Unknown".
            NotificationService.Notifications.Raise(Utilities.ProjectName ?? Assembly.GetEntryAssembly()?.GetName().Name ?? "Unknown", message_in: "BELBELIO Alert");
        }

        /// <summary>
        /// Modifiers must equal Control exactly, so Ctrl+0 resets the scale to 1 but Ctrl+Shift+0
        /// does nothing.
        /// </summary>
        private void MainWindow_PreviewKeyUp(object sender, KeyEventArgs e)
        {
            if (Keyboard.Modifiers != ModifierKeys.Control)
                return;
            if (e.Key == Key.D0)
            {
                ThemeService.ContentFrameScale = 1;
                ThemeService.RefreshTheme();
            }
        }

        /// <summary>
        /// A positive delta zooms in and a negative one zooms out by 0.1 each; a zero delta changes
        /// nothing.
        /// </summary>
        private void MainWindow_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if ((Keyboard.Modifiers != ModifierKeys.Control))
                return;

            if (e.Delta > 0)
            {
                ZoomIn();
            }
            else
            if (e.Delta < 0)
            {
                ZoomOut();
            }
        }

        /// <summary>
        /// For example, a scale of 1.0 becomes 0.9, and RefreshTheme then applies the new value.
        /// </summary>
        private void ZoomOut()
        {
            ThemeService.ContentFrameScale -= 0.1;
            ThemeService.RefreshTheme();
        }

        private void ZoomIn()
        {
            ThemeService.ContentFrameScale += 0.1;
            ThemeService.RefreshTheme();
        }

        /// <summary>
        /// CheckAccess runs the update directly on the UI thread; from any other thread it is
        /// queued asynchronously on the dispatcher.
        /// </summary>
        private void Notifications_New_Notification_Alert(object? sender, NotificationService.AlertEventArgs e)
        {
            if (Dispatcher.CheckAccess())
                UpdateUINotifications(e.AlertObject, e.DisplayControl);
            else
                Dispatcher.BeginInvoke(() => UpdateUINotifications(e.AlertObject, e.DisplayControl));
        }

        /// <summary>
        /// The oldest children are removed from the front until at most nine remain, then up to two
        /// are added, so one call leaves at most eleven.
        /// </summary>
        private void UpdateUINotifications(NotificationService.AlertObject alertObject, UIElement displayControl)
        {
            // Prune
            do
            {
                if (Notification_Stack.Children.Count > 9)
                    Notification_Stack.Children.RemoveAt(0);
            } while (Notification_Stack.Children.Count > 9);

            // Add
            if (alertObject.AlertText != "")
                Notification_Stack.Children.Add(displayControl);

            // AlertData is shown inline only when it is not used as a toast, and it must be a
            // UIElement or the cast throws.
            if (alertObject.AlertData != null && alertObject.ShowToast == false)
                Notification_Stack.Children.Add((UIElement)alertObject.AlertData);

            // Scroll Most Recent
            Notification_Stack_Scroller.ScrollToBottom();
        }

        // Close Application
        private void Close_Button_Click(object sender, RoutedEventArgs e)
        {
            CloseApplication();
        }

        /// <summary>
        /// ToList snapshots the window list because closing windows changes
        /// Application.Current.Windows. Windows not yet loaded are skipped, and this window closes
        /// last.
        /// </summary>
        private void CloseApplication()
        {
            // Close all windows, then exit.
            foreach (Window window in Application.Current.Windows.Cast<Window>().ToList())
            {
                if (window == this || !window.IsLoaded)
                    continue;

                window.Close();
            }

            Close();
        }

        private void Restore_Button_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
        }

        private void Minimize_Button_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        private void Anchor_Button_Click(object sender, RoutedEventArgs e)
        {
            // Toggle the topmost status of the window
            Topmost = !Topmost;

            Set_Anchor_Image_Settings();
        }

        /// <summary>
        /// Works as a toggle. While settings is showing, Load_Initial_Module returns to
        /// PreviousControl. Otherwise the current page is remembered first, or null if it is not a
        /// UserControl.
        /// </summary>
        private void Settings_Button_Click(object sender, RoutedEventArgs e)
        {
            if (NavFrame.Content is SettingsControl)
                Load_Initial_Module();
            else
            {
                PreviousControl = NavFrame.Content as UserControl;
                NavFrame.Navigate(new SettingsControl());
            }
        }

        private void NavFrame_Navigated(object sender, NavigationEventArgs e)
        {
            NavFrame.NavigationService.RemoveBackEntry();
        }

        /// <summary>
        /// The minimum size comes from the loaded page. For example, MinHeight 400 plus a control
        /// row of 30 plus 44 gives 474, and the width is MinWidth plus 8. The content must be a
        /// UserControl, and the row height must be absolute for Value to be in pixels.
        /// </summary>
        private void NavFrame_LoadCompleted(object sender, NavigationEventArgs e)
        {
            // Release loading bar
            LoadingBar.SetVisibility = Visibility.Collapsed;

            // Set min window size to fit contents
            Utilities.MainWindow!.MinHeight = ((UserControl)Utilities.MainWindow!.NavFrame.Content).MinHeight + Utilities.MainWindow!.Control_Row.Height.Value + 44;

            Utilities.MainWindow!.MinWidth = ((UserControl)Utilities.MainWindow!.NavFrame.Content).MinWidth + 8;
        }

        /// <summary>
        /// Paired with NavFrame_LoadCompleted, which hides the bar again.
        /// </summary>
        private void NavFrame_Navigating(object sender, NavigatingCancelEventArgs e)
        {
            // Raise loading screen
            LoadingBar.SetVisibility = Visibility.Visible;
        }

        /// <summary>
        /// Checks in order: an explicit control is shown and remembered, else PreviousControl, else
        /// the shared MainTabView, which is created on the first call with nothing stored and
        /// reused after that.
        /// </summary>
        public void Load_Initial_Module(UserControl? control = null)
        {
            if (control is UserControl)
            {
                NavFrame.Navigate(control);
                PreviousControl = control;
                return;
            }
            else
            if (PreviousControl != null)
            {
                NavFrame.Navigate(PreviousControl);
                return;
            }
            else
            if (Utilities.Tab_Module == null)
            {
                Utilities.Tab_Module = new MainTabView();
            }
            NavFrame.Navigate(Utilities.Tab_Module);
        }

        /// <summary>
        /// The lock image marks a topmost window and the unlock image a normal one.
        /// </summary>
        private void Set_Anchor_Image_Settings()
        {
            if (Topmost)
                Anchor_Image.Source = Utilities.getResourceImage("Resources/Assets/Images/lock.png");
            else
                Anchor_Image.Source = Utilities.getResourceImage("Resources/Assets/Images/unlock.png");
        }

        /// <summary>
        /// Unhooks from the static notification source so later notifications no longer reach the
        /// closed window.
        /// </summary>
        private void MainWindow_Closing(object sender, CancelEventArgs e)
        {
            // Remove event handlers
            NotificationService.Notifications.NotificationRaised -= Notifications_New_Notification_Alert;
            PreviewMouseWheel -= MainWindow_PreviewMouseWheel;
            PreviewKeyUp -= MainWindow_PreviewKeyUp;
            
        }
    }


}
