/*
 * Runs the main shell window. It applies optional icon and background images, registers itself in
 * Utilities, navigates its frame to a starting control and then shows itself. After that it
 * subscribes to notifications, Ctrl+wheel zoom and Ctrl+0 reset, and it drops those subscriptions
 * when closing. Notifications go into a capped stack and are marshalled onto the UI thread when
 * raised elsewhere. The frame keeps no back history, so PreviousControl records where to return,
 * and Load_Initial_Module picks between a given control, that stored one and a shared tab module.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Navigation;
using BELBELIO.Core.Resources.Common;
using BELBELIO.Core.Resources.Controls;
using BELBELIO.Core.Resources.Services;

namespace BELBELIO.Core.Resources.Views;

/// <summary>
/// Interaction logic for MainWindow.xaml
/// </summary>
public partial class MainWindow : Window
{
    public ImageSource AppIconSource { get; set; }
    public ImageSource AppBackgroundSource { get; set; }

    public MainWindow(UserControl? initialControl = null,
    string? appIconUri = null, string? appBackgroundUri = null)
    {
        // Checks and assigns app icon and background as provided by the executable running the library
        if (!string.IsNullOrWhiteSpace(appIconUri))
        {
            // new Uri(string) throws for a relative or malformed string, so the icon and
            // background values must be absolute URIs.
            AppIconSource = new BitmapImage(new Uri(appIconUri));
        }
        if (!string.IsNullOrWhiteSpace(appBackgroundUri))
        {
            AppBackgroundSource = new BitmapImage(new Uri(appBackgroundUri));
        }

        // Initializes the main window
        InitializeComponent();

        // Assigns app icon and background images if provided
        if (AppIconSource != null)
        {
            // Named elements such as AppIcon exist only after InitializeComponent, which is why
            // the images are applied here.
            AppIcon.Source = AppIconSource;
            this.Icon = AppIconSource;
        }
        if (AppBackgroundSource != null)
        {
            // The ApplicationBackground brush's nested DrawingGroups are flattened, and only the
            // first ImageDrawing found gets the new source; if the resource has another shape,
            // nothing is replaced.
            if (FindResource("ApplicationBackground") is DrawingBrush brush
            && brush.Drawing is DrawingGroup group)
            {
                foreach (var child in group.Children.OfType<DrawingGroup>()
                .SelectMany(group => group.Children))
                {
                    if (child is ImageDrawing image)
                    {
                        image.ImageSource = AppBackgroundSource;
                        break;
                    }
                }
            }
        }
        Title = Utilities.Get_Title(false);

        // Stores a reference to this main window in the utilities class
        Utilities.MainWindow = this;

        // Sets the active content module
        Load_Initial_Module(initialControl);

        // Utilities.MainWindow already points here at this stage, which the frame handlers and
        // views such as About rely on when they call back into the window.
        Utilities.Application_Loading = false;

        // Show is called from the constructor, so creating a MainWindow also displays it, and the
        // event subscriptions below start only after that.
        Show();

        // Subscribe to new notification events, and setup event handler
        NotificationService.Notifications.NotificationRaised += Notifications_New_Notification_Alert;

        // Subscribe to Zoom in or out events
        PreviewMouseWheel += MainWindow_PreviewMouseWheel;

        // Subscribe to Resetting to 100% (Ctrl+0) events
        PreviewKeyUp += MainWindow_PreviewKeyUp;

        // Display a message
        NotificationService.Notifications.Raise(Utilities.Version_Information(), NotificationService.AlertLevel.General, "BELBELIO Alert");
        // The project name falls back to the entry assembly's name, and to "Unknown" when both are
        // null.
        NotificationService.Notifications.Raise(Utilities.ProjectName ?? Assembly.GetEntryAssembly()?.GetName().Name ?? "Unknown", NotificationService.AlertLevel.General, "BELBELIO Alert");
    }

    #region Zoom
    private void MainWindow_PreviewKeyUp(object sender, KeyEventArgs e)
    {
        // This is an exact comparison, so Ctrl held together with Shift or Alt is ignored.
        if (Keyboard.Modifiers != ModifierKeys.Control)
        {
            return;
        }

        // Only the top-row 0 key matches; the numpad 0 key is a different Key value.
        if (e.Key == Key.D0)
        {
            ThemeService.ContentFrameScale = 1;
            ThemeService.RefreshTheme();
        }
    }

    private void MainWindow_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (Keyboard.Modifiers != ModifierKeys.Control)
        {
            return;
        }

        // Only the sign of Delta is used, so each wheel event changes the scale by 0.1 whatever
        // its size, and a zero Delta does nothing.
        if (e.Delta > 0)
        {
            ZoomIn();
        }
        else if (e.Delta < 0)
        {
            ZoomOut();
        }
    }

    private void ZoomOut()
    {
        // Starting from 1.0, three zoom-out steps give about 0.7; repeated floating-point steps
        // may leave tiny remainders.
        ThemeService.ContentFrameScale -= 0.1;
        ThemeService.RefreshTheme();
    }

    private void ZoomIn()
    {
        ThemeService.ContentFrameScale += 0.1;
        ThemeService.RefreshTheme();
    }
    #endregion

    #region Messages
    private void Notifications_New_Notification_Alert(
    object? sender, NotificationService.AlertEventArgs e)
    {
        // Raises from other threads are queued onto the UI thread with BeginInvoke, because the
        // stack's UI elements may only be touched there.
        if (Dispatcher.CheckAccess())
        {
            UpdateUINotifications(e.AlertObject, e.DisplayControl);
        }
        else
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                UpdateUINotifications(e.AlertObject, e.DisplayControl);
            }));
        }
    }

    private void UpdateUINotifications
    (NotificationService.AlertObject alertObject, UIElement displayControl)
    {
        // Remove excess messages
        const int maxNotifications = 10;
        // The oldest items are removed from the front until at most nine remain; for example, 12
        // children lose 3. Up to two items may then be added.
        while (Notification_Stack.Children.Count > maxNotifications - 1)
        {
            Notification_Stack.Children.RemoveAt(0);
        }

        if (alertObject.AlertText != "")
        {
            Notification_Stack.Children.Add(displayControl);
        }

        // When ShowToast is false, AlertData must be a UIElement, because the cast throws
        // otherwise.
        if (alertObject.AlertData != null && alertObject.ShowToast == false)
        {
            Notification_Stack.Children.Add((UIElement)alertObject.AlertData);
        }

        // Set the notification scroller to the bottom
        Notification_Stack_Scroller.ScrollToBottom();
    }

    #endregion

    #region Button actions

    /// <summary>
    /// Closes the window on request
    /// </summary>
    private void Close_Button_Click(object sender, RoutedEventArgs e)
    {
        CloseApplication();
    }
    private void CloseApplication()
    {
        // Close all other windows created by this library
        foreach (var window in Application.Current.Windows.Cast<Window>().ToList())
        {
            if (window != this && window.IsLoaded)
            {
                window.Close();
            }
        }

        // Close the main window
        Close();
    }

    private void Restore_Button_Click(object sender, RoutedEventArgs e)
    {
        // A minimized window also goes to maximized, because only the Maximized state maps to
        // Normal.
        WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
    }

    private void Minimize_Button_Click(object sender, RoutedEventArgs e)
    {
        WindowState = WindowState.Minimized;
    }
    private void Anchor_Button_Click(object sender, RoutedEventArgs e)
    {
        Topmost = !Topmost;
        // The anchor image follows the new Topmost value: a lock when pinned and an unlock
        // otherwise.
        Set_Anchor_Image_Settings();
    }
    private void Settings_Button_Click(object sender, RoutedEventArgs e)
    {
        // Check if the control is a settings control; if true, load the previous saved control
        // otherwise load the settings control
        if (NavFrame.Content is SettingsControl)
        {
            // With no argument, Load_Initial_Module restores PreviousControl, so the settings
            // button toggles back to what was shown before.
            Load_Initial_Module();
        }
        else
        {
            // If the content is not a UserControl, this stores null and a later return falls
            // through to the tab module.
            PreviousControl = NavFrame.Content as UserControl;
            NavFrame.Navigate(new SettingsControl());
        }
    }
    #endregion

    #region NavFrame
    private void NavFrame_Navigated(object sender, NavigationEventArgs e)
    {
        NavFrame.NavigationService.RemoveBackEntry();
    }
    private void NavFrame_LoadCompleted(object sender, NavigationEventArgs e)
    {
        // Hide the loader screen on Page load completion
        LoadingBar.SetVisibility = Visibility.Collapsed;

        // Sets the minimum Height/Width based on the Height/Width of the loaded user control
        Utilities.MainWindow.MinHeight =
        ((UserControl)Utilities.MainWindow.NavFrame.Content).MinHeight +
        Utilities.MainWindow.Control_Row.Height.Value +
        44;

        // The minimum size derives from the loaded control: height adds Control_Row's height plus
        // 44, and width adds 8. For example, MinHeight 400 with a 30-high row gives 474. The cast
        // throws if the content is not a UserControl.
        Utilities.MainWindow.MinWidth =
        ((UserControl)Utilities.MainWindow.NavFrame.Content).MinWidth + 8;

    }

    /// <summary>
    /// The loading bar shown here is hidden again in NavFrame_LoadCompleted.
    /// </summary>
    private void NavFrame_Navigating(object sender, NavigatingCancelEventArgs e)
    {
        // Show the loading bar on Page load request
        LoadingBar.SetVisibility = Visibility.Visible;
    }
    #endregion

    /// <summary>
    /// The priority is an explicit control, then the stored PreviousControl, then the cached shared
    /// tab module.
    /// </summary>
    public void Load_Initial_Module(UserControl? control = null)
    {
        if (control != null)
        {
            NavFrame.Navigate(control);
            // Remembering the explicit control lets later calls with no argument return to it.
            PreviousControl = control;
            return;
        }

        if (PreviousControl != null)
        {
            NavFrame.Navigate(PreviousControl);
            return;
        }

        // The tab module is created once, cached in Utilities and reused on every fallback.
        Utilities.Tab_Module ??= new MainTabView();
        NavFrame.Navigate(Utilities.Tab_Module);
    }

    /// <summary>
    /// This is the control that settings and the About back button return to; it stays null until a
    /// control is explicitly loaded or settings is opened.
    /// </summary>
    private UserControl? PreviousControl { get; set; }

    private void Set_Anchor_Image_Settings()
    {
        if (Topmost == true)
        {
            Anchor_Image.Source = Utilities.getResourceImage(
                "Resources/Assets/Images/lock.png", "");
        }
        else
        {
            Anchor_Image.Source = Utilities.getResourceImage(
                "Resources/Assets/Images/unlock.png", "");
        }
    }


    private void MainWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
    {
        // The notification event is reached through the type, so it outlives the window; leaving
        // the handler attached would keep this window referenced and updating after close.
        NotificationService.Notifications.NotificationRaised -= Notifications_New_Notification_Alert;
        PreviewMouseWheel -= MainWindow_PreviewMouseWheel;
        PreviewKeyUp -= MainWindow_PreviewKeyUp;
    }
}
