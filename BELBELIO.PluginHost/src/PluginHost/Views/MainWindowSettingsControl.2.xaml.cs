/*
 * Lets the user turn a global hotkey on or off, set its key combination, and apply it so that it
 * shows or hides the main window. On load, the control reads the plugin settings into a cached
 * JsonObject and fills the check box and text box, falling back to the default gesture. Saving
 * validates the text, writes both keys into that cached object and persists it. It then calls
 * ApplySettings, which reads the settings again, clears every registered global hotkey, and
 * registers the parsed gesture again only when it is enabled. TryParseHotkey is shared by both
 * paths and turns text into a KeyGesture without throwing.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Text.Json.Nodes;
using BELBELIO.Core.Resources.Services;
using BELBELIO.Core.Resources.Views;

namespace BELBELIO.PluginHost.Views
{
    /// <summary>
    /// Instance Setting View
    /// </summary>
    public partial class MainWindowSettingsControl : UserControl
    {
        private const string HotkeyEnabledKey = "MainFormHotkeyEnabled";
        private const string HotkeyKey = "MainFormHotkey";
        /// <summary>
        /// Used when the stored hotkey is missing, blank or unreadable; for example, a stored value
        /// of "   " is shown and registered as Ctrl+Shift+H.
        /// </summary>
        private const string DefaultHotkey = "Ctrl+Shift+H";
        private readonly PluginSettingsService settingsService = new(System.Reflection.Assembly.GetExecutingAssembly(), Core.Resources.Common.Utilities.ProjectName, Core.Resources.Common.Utilities.exeFilePath);
        /// <summary>
        /// Set only by a successful load in SettingsControl_Loaded; while it is null,
        /// SaveButton_Click does nothing.
        /// </summary>
        private JsonObject? settings;

        /// <summary>
        /// This method is static and builds its own settings service, so it can run without a
        /// control instance. It reads the stored settings from disk rather than using any control's
        /// cached copy.
        /// </summary>
        public static void ApplySettings(MainWindow mainWindow)
        {
            PluginSettingsService settingsService = new(System.Reflection.Assembly.GetExecutingAssembly(), Core.Resources.Common.Utilities.ProjectName, Core.Resources.Common.Utilities.exeFilePath);
            SettingsResult<JsonObject> settingsResult = settingsService.GetSettings();

            // All hotkeys are unregistered before any early return, so a failed read, a disabled
            // flag or unparsable text leaves no hotkey active. Calling this again after a save
            // replaces the old gesture instead of adding a second one.
            GlobalHotkeyManagerInstance.Initialize(mainWindow);
            GlobalHotkeyManagerInstance.Instance.UnregisterAllHotKeys();

            if (!settingsResult.IsSuccess || settingsResult.Value == null)
            {
                return;
            }

            SettingsResult<bool> enabledResult = settingsService.Get<bool>(settingsResult.Value, HotkeyEnabledKey);
            SettingsResult<string> hotkeyResult = settingsService.Get<string>(settingsResult.Value, HotkeyKey);
            // A missing or unreadable enabled flag counts as disabled.
            bool hotkeyEnabled = enabledResult.IsSuccess && enabledResult.Value;
            string hotkeyText = hotkeyResult.IsSuccess && !string.IsNullOrWhiteSpace(hotkeyResult.Value)
                ? hotkeyResult.Value
                : DefaultHotkey;

            if (!hotkeyEnabled)
            {
                return;
            }

            if (!TryParseHotkey(hotkeyText, out KeyGesture gesture))
            {
                return;
            }

            GlobalHotkeyManagerInstance.Instance.RegisterGlobalHotKey(gesture, () =>
            {
                // Each press flips the window between Visible and Hidden, and the taskbar entry
                // follows the same state.
                bool show = mainWindow.Visibility != Visibility.Visible;
                mainWindow.Visibility = show ? Visibility.Visible : Visibility.Hidden;
                mainWindow.ShowInTaskbar = show;
            });
        }

        public MainWindowSettingsControl()
        {
            InitializeComponent();
        }

        private void SettingsControl_Loaded(object sender, RoutedEventArgs e)
        {
            SettingsResult<JsonObject> loadResult = settingsService.GetSettings();
            if (!loadResult.IsSuccess || loadResult.Value == null)
            {
                // The cached settings stay null here, so the Save button has no effect until a
                // later load succeeds.
                HotkeyEnabledCheckBox.IsChecked = false;
                HotkeyTextBox.Text = DefaultHotkey;
                return;
            }

            settings = loadResult.Value;
            SettingsResult<bool> enabledResult = settingsService.Get<bool>(settings, HotkeyEnabledKey);
            SettingsResult<string> hotkeyResult = settingsService.Get<string>(settings, HotkeyKey);
            HotkeyEnabledCheckBox.IsChecked = enabledResult.IsSuccess && enabledResult.Value;
            HotkeyTextBox.Text = hotkeyResult.IsSuccess && !string.IsNullOrWhiteSpace(hotkeyResult.Value)
                ? hotkeyResult.Value
                : DefaultHotkey;
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            if (settings == null)
            {
                return;
            }

            // Text is validated only when the hotkey is enabled, so a disabled hotkey can be saved
            // with text that does not parse; ApplySettings then skips registration anyway.
            if (HotkeyEnabledCheckBox.IsChecked == true && !TryParseHotkey(HotkeyTextBox.Text, out _))
            {
                return;
            }

            // Any failed step returns before Save, so nothing is written to disk, although the
            // cached object may already hold the earlier change.
            SettingsResult setResult = settingsService.Set(settings, HotkeyEnabledKey, HotkeyEnabledCheckBox.IsChecked == true);
            if (!setResult.IsSuccess)
            {
                return;
            }

            // Blank text removes the key, so later reads fall back to DefaultHotkey; any other
            // text is stored trimmed.
            setResult = string.IsNullOrWhiteSpace(HotkeyTextBox.Text)
                ? settingsService.Remove(settings, HotkeyKey)
                : settingsService.Set(settings, HotkeyKey, HotkeyTextBox.Text.Trim());
            if (!setResult.IsSuccess)
            {
                return;
            }

            SettingsResult saveResult = settingsService.Save(settings);
            if (!saveResult.IsSuccess)
            {
                return;
            }

            // The new setting takes effect at once only when the application's main window is this
            // MainWindow type.
            if (Core.Resources.Common.Utilities.MainWindow is MainWindow mainWindow)
            {
                ApplySettings(mainWindow);
            }
        }

        private static bool TryParseHotkey(string? text, out KeyGesture gesture)
        {
            // The null placeholder only satisfies the out parameter, and callers use the gesture
            // only when the method returns true.
            gesture = null!;
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            try
            {
                // The "as" cast yields null for any result that is not a KeyGesture, and that null
                // is reported as false. Text the converter rejects throws one of the exceptions
                // caught below, which also return false.
                gesture = new KeyGestureConverter().ConvertFromString(text) as KeyGesture;
                return gesture != null;
            }
            catch (FormatException)
            {
                return false;
            }
            catch (NotSupportedException)
            {
                return false;
            }
            catch (ArgumentException)
            {
                return false;
            }
        }
    }
}
