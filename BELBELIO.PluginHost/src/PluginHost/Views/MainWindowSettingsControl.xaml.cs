/*
 * Loads, edits and applies the host window's global show/hide hotkey, stored under
 * MainFormHotkeyEnabled and MainFormHotkey. The Loaded handler fills the check box and text box
 * once. Save validates the input, writes the settings, then calls the static ApplySettings, which
 * reads the settings again and replaces the registered hotkey. The registered id is kept in a
 * static field, so all instances and all ApplySettings calls share one registration.
 */
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BELBELIO.Core.Resources.Common;
using BELBELIO.Core.Resources.Models;
using BELBELIO.Core.Resources.Services;
using BELBELIO.Core.Resources.Views;

namespace BELBELIO.PluginHost.Views;

public partial class MainWindowSettingsControl : UserControl
{
    private const string HotkeyEnabledKey = "MainFormHotkeyEnabled";
    private const string HotkeyKey = "MainFormHotkey";
    private const string DefaultHotkey = "Ctrl+Shift+H";
    private static int? hostHotkeyId;
    private JsonObject? settings;
    private readonly PluginSettingsService settingsService = new(Assembly.GetExecutingAssembly(), Utilities.ProjectName, Utilities.exeFilePath);

    /// <summary>
    /// Can run more than once, because each call unregisters the tracked id before registering a
    /// new one. An absent key means disabled or DefaultHotkey. A failed read or an invalid gesture
    /// returns early and keeps the current registration.
    /// </summary>
    public static void ApplySettings(MainWindow mainWindow)
    {
        PluginSettingsService settingsService = new(Assembly.GetExecutingAssembly(), Utilities.ProjectName, Utilities.exeFilePath);
        ServiceResult<JsonObject> read = settingsService.GetSettings();
        if (read.Status != ResultStatus.Success || read.Data is null)
            return;

        ServiceResult<bool> enabled = settingsService.Get<bool>(read.Data, HotkeyEnabledKey);
        ServiceResult<string> hotkey = settingsService.Get<string>(read.Data, HotkeyKey);
        // Missing status means the key is absent and falls back below. Any other failure leaves
        // the current registration untouched.
        if (enabled.Status is not (ResultStatus.Success or ResultStatus.Missing) ||
            hotkey.Status is not (ResultStatus.Success or ResultStatus.Missing))
        {
            return;
        }

        // Example: a missing enabled key gives false, so any old hotkey is unregistered and
        // nothing new is registered.
        bool isEnabled = enabled.Status == ResultStatus.Success && enabled.Data;
        string gestureText = hotkey.Status == ResultStatus.Success && !string.IsNullOrWhiteSpace(hotkey.Data)
            ? hotkey.Data!
            : DefaultHotkey;

        KeyGesture? gesture = null;
        if (isEnabled && !TryParseHotkey(gestureText, out gesture))
        {
            ReportError("The saved window hotkey is invalid.");
            return;
        }

        GlobalHotkeyManagerInstance.Initialize(mainWindow);
        GlobalHotkeyManager hotkeyManager = GlobalHotkeyManagerInstance.Instance;
        if (hostHotkeyId is int oldId)
        {
            ServiceResult<object> unregister = hotkeyManager.UnregisterGlobalHotKey(oldId);
            // Missing is accepted, so an id the manager no longer knows is still cleared. On any
            // other failure the id is kept and nothing new is registered.
            if (unregister.Status is not (ResultStatus.Success or ResultStatus.Missing))
            {
                ReportError(unregister.Message);
                return;
            }

            hostHotkeyId = null;
        }

        if (!isEnabled)
            return;

        // gesture is non-null here because isEnabled was true and parsing succeeded above. The
        // callback toggles the window between visible and hidden and keeps the taskbar entry in
        // step.
        ServiceResult<int?> register = hotkeyManager.RegisterGlobalHotKey(gesture!, () =>
        {
            bool shouldShow = mainWindow.Visibility != Visibility.Visible;
            mainWindow.Visibility = shouldShow ? Visibility.Visible : Visibility.Hidden;
            mainWindow.ShowInTaskbar = shouldShow;
        });

        // On failure hostHotkeyId stays null, since the old id was already cleared.
        if (register.Status == ResultStatus.Success && register.Data is int id)
            hostHotkeyId = id;
        else
            ReportError(register.Message);
    }

    public MainWindowSettingsControl()
    {
        InitializeComponent();
    }

    private void SettingsControl_Loaded(object sender, RoutedEventArgs e)
    {
        // The body runs until settings is set, here or on Save. After that, later Loaded events
        // leave the fields as they are. A failed read leaves settings null, so the next Loaded
        // tries again.
        if (settings is not null)
            return;

        ServiceResult<JsonObject> read = settingsService.GetSettings();
        if (read.Status != ResultStatus.Success || read.Data is null)
            return;

        settings = read.Data;
        ServiceResult<bool> enabled = settingsService.Get<bool>(settings, HotkeyEnabledKey);
        ServiceResult<string> hotkey = settingsService.Get<string>(settings, HotkeyKey);
        HotkeyEnabledCheckBox.IsChecked = enabled.Status == ResultStatus.Success && enabled.Data;
        HotkeyTextBox.Text = hotkey.Status == ResultStatus.Success && !string.IsNullOrWhiteSpace(hotkey.Data)
            ? hotkey.Data
            : DefaultHotkey;
    }

    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        // Validation comes before anything is written, so an invalid gesture with the box checked
        // changes nothing. The text is not checked when the box is cleared.
        if (HotkeyEnabledCheckBox.IsChecked == true && !TryParseHotkey(HotkeyTextBox.Text, out _))
        {
            ReportError("Enter a valid window hotkey.");
            return;
        }

        // Settings are read fresh rather than reusing the copy from Loaded. Changes go into this
        // object and reach Save only at the end, so any early return skips Save.
        ServiceResult<JsonObject> read = settingsService.GetSettings();
        if (read.Status != ResultStatus.Success || read.Data is null)
            return;

        settings = read.Data;
        ServiceResult<object> enabledResult = settingsService.Set<bool>(settings, HotkeyEnabledKey, HotkeyEnabledCheckBox.IsChecked == true);
        if (enabledResult.Status != ResultStatus.Success)
        {
            ReportError(enabledResult.Message);
            return;
        }

        // Blank text removes the key, so ApplySettings uses DefaultHotkey. Missing status from
        // Remove is accepted below.
        ServiceResult<object> hotkeyResult = string.IsNullOrWhiteSpace(HotkeyTextBox.Text)
            ? settingsService.Remove(settings, HotkeyKey)
            : settingsService.Set<string>(settings, HotkeyKey, HotkeyTextBox.Text.Trim());

        if (hotkeyResult.Status is not (ResultStatus.Success or ResultStatus.Missing))
        {
            ReportError(hotkeyResult.Message);
            return;
        }

        // The hotkey is re-applied only when Save succeeds and the main window is a MainWindow.
        if (settingsService.Save(settings).Status == ResultStatus.Success &&
            Utilities.MainWindow is MainWindow mainWindow)
        {
            ApplySettings(mainWindow);
        }
    }

    /// <summary>
    /// Example: 'Ctrl+Shift+H' yields a KeyGesture and true. Blank text, a non-KeyGesture result,
    /// or a FormatException or NotSupportedException from the converter gives false with gesture
    /// null, while other exceptions propagate.
    /// </summary>
    private static bool TryParseHotkey(string? text, out KeyGesture? gesture)
    {
        gesture = null;
        if (string.IsNullOrWhiteSpace(text))
            return false;

        try
        {
            gesture = new KeyGestureConverter().ConvertFromString(text!) as KeyGesture;
            return gesture is not null;
        }
        catch (FormatException)
        {
            return false;
        }
        catch (NotSupportedException)
        {
            return false;
        }
    }

    private static void ReportError(string message)
    {
        NotificationService.Notifications.Raise(message);
    }
}
