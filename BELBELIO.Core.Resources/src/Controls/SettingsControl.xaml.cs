/*
 * A WPF settings page that shows plugin-supplied settings pages and hotkey pages as tabs and lets
 * the user view, edit, apply and save the current theme as JSON. Tabs are built once in the
 * constructor and rebuilt on each Loaded, and again whenever SettingsRegistry raises its change
 * events. It subscribes to those events on Loaded and unsubscribes on Unloaded. Theme edits go
 * through ThemeService, and the log buttons read from NotificationService.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using BELBELIO.Core.Resources.Common;
using BELBELIO.Core.Resources.Services;
using static BELBELIO.Core.Resources.Services.NotificationService;

namespace BELBELIO.Core.Resources.Controls;

public partial class SettingsControl : UserControl
{
    /// <summary>
    /// Maps each plugin name, ignoring case, to the tab and the exact registration object it was
    /// built from, so a replaced registration can be detected by reference.
    /// </summary>
    private readonly Dictionary<string, (PluginSettingsRegistration Registration, TabItem Tab)> _pluginTabs = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Same bookkeeping as _pluginTabs, for hotkey tabs.
    /// </summary>
    private readonly Dictionary<string, (PluginSettingsRegistration Registration, TabItem Tab)> _hotkeyTabs = new(StringComparer.OrdinalIgnoreCase);

    public SettingsControl()
    {
        this.InitializeComponent();
        this.Unloaded += this.SettingsControl_Unloaded;
        this.RefreshPluginSettingsTabs();
        this.RefreshPluginHotkeyTabs();
    }

    private void RefreshPluginSettingsTabs()
    {
        RefreshPluginTabs(
            this.PluginSettings_TC,
            this._pluginTabs,
            SettingsRegistry.Registrations,
            "settings");
        // The empty message shows only when no plugin tab exists, which includes the case where
        // every tab creation failed.
        this.PluginSettings_EmptyMessage.Visibility = this.PluginSettings_TC.HasItems ? Visibility.Collapsed : Visibility.Visible;
    }

    private void RefreshPluginHotkeyTabs()
    {
        RefreshPluginTabs(
            this.Hotkeys_TC,
            this._hotkeyTabs,
            SettingsRegistry.HotkeyRegistrations,
            "hotkeys");
        this.Hotkeys_EmptyMessage.Visibility = this.Hotkeys_TC.HasItems ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Reconciles the tab control with the registration list: stale tabs are removed, missing ones
    /// are created in registration order, and the previous selection is restored.
    /// </summary>
    private static void RefreshPluginTabs(
        TabControl tabControl,
        Dictionary<string, (PluginSettingsRegistration Registration, TabItem Tab)> pluginTabs,
        IReadOnlyList<PluginSettingsRegistration> registrations,
        string pageType)
    {
        // Plugin names must be unique ignoring case, because ToDictionary throws on a duplicate
        // key before any tab is touched.
        var registrationsByPlugin = registrations.ToDictionary(registration => registration.PluginName, StringComparer.OrdinalIgnoreCase);
        var selectedTab = tabControl.SelectedItem as TabItem;

        // Iterates a snapshot, because removing from the dictionary while enumerating it directly
        // would throw.
        foreach (var plugin in pluginTabs.ToArray())
        {
            // A registration that was replaced by a new object loses its tab here, and the insert
            // loop below then recreates it.
            if (!registrationsByPlugin.TryGetValue(plugin.Key, out var registration) || !ReferenceEquals(plugin.Value.Registration, registration))
            {
                tabControl.Items.Remove(plugin.Value.Tab);
                pluginTabs.Remove(plugin.Key);
            }
        }

        // insertIndex counts the tabs already placed. For registrations A, B and C, where only A
        // and C have tabs, A moves it to 1, B is inserted at 1, and C moves it to 3, giving the
        // order A, B, C.
        var insertIndex = 0;
        foreach (var registration in registrations)
        {
            if (!pluginTabs.ContainsKey(registration.PluginName))
            {
                try
                {
                    var pluginTab = new TabItem
                    {
                        Header = registration.TabName,
                        Tag = registration.PluginName,
                        Content = registration.CreateControl()
                    };

                    tabControl.Items.Insert(insertIndex, pluginTab);
                    pluginTabs.Add(registration.PluginName, (registration, pluginTab));
                }
                catch (Exception ex)
                {
                    // A failing plugin is only reported. It stays out of pluginTabs, so the next
                    // refresh tries it again.
                    Notifications.Raise(
                        $"Failed to create {pageType} for plugin '{registration.PluginName}': {ex.Message}",
                        NotificationService.AlertLevel.GeneralError);
                    // Skipping the increment lets the next plugin take this slot.
                    continue;
                }
            }

            insertIndex++;
        }

        // The selection is restored only if the previously selected tab survived the refresh.
        if (selectedTab is not null && tabControl.Items.Contains(selectedTab))
        {
            tabControl.SelectedItem = selectedTab;
        }
    }

    private void SettingsRegistry_RegistrationsChanged(object? sender, EventArgs e)
    {
        // The registry event may be raised off the UI thread, so the refresh is queued on the
        // dispatcher instead of touching controls directly.
        if (this.Dispatcher.CheckAccess())
        {
            this.RefreshPluginSettingsTabs();
        }
        else
        {
            _ = this.Dispatcher.BeginInvoke(this.RefreshPluginSettingsTabs);
        }
    }

    private void HotkeyRegistrationsChanged(object? sender, EventArgs e)
    {
        if (this.Dispatcher.CheckAccess())
        {
            this.RefreshPluginHotkeyTabs();
        }
        else
        {
            _ = this.Dispatcher.BeginInvoke(this.RefreshPluginHotkeyTabs);
        }
    }

    private void SettingsControl_Unloaded(object? sender, RoutedEventArgs e)
    {
        // Detaches from the static events so the registry no longer calls into this control once
        // it is unloaded.
        SettingsRegistry.RegistrationsChanged -= this.SettingsRegistry_RegistrationsChanged;
        SettingsRegistry.HotkeyRegistrationsChanged -= this.HotkeyRegistrationsChanged;
    }

    private void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        // Removing before adding keeps exactly one subscription, even if Loaded fires again after
        // Unloaded.
        SettingsRegistry.RegistrationsChanged -= this.SettingsRegistry_RegistrationsChanged;
        SettingsRegistry.RegistrationsChanged += this.SettingsRegistry_RegistrationsChanged;
        SettingsRegistry.HotkeyRegistrationsChanged -= this.HotkeyRegistrationsChanged;
        SettingsRegistry.HotkeyRegistrationsChanged += this.HotkeyRegistrationsChanged;

        this.RefreshPluginSettingsTabs();
        this.RefreshPluginHotkeyTabs();

        if (ThemeService.CurrentTheme is null)
        {
            ThemeService.LoadTheme();
        }

        ThemeService.Enum_Themes(ref this.Themes_Combo);
        if (ThemeService.CurrentTheme != null)
        {
            // If this changes the selection, Themes_Combo_SelectionChanged also writes the editor,
            // and Read_Theme then makes the null-omitting form the one shown.
            this.Themes_Combo.SelectedItem = ThemeService.CurrentTheme;
        }

        this.Read_Theme();
    }
    private void Read_Theme()
    {
        if (ThemeService.CurrentTheme != null)
        {
            // Null properties are omitted, so the editor lists only the values the theme actually
            // sets.
            var serializerOptions = new JsonSerializerOptions
            {
                WriteIndented = true,
                DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
            };
            var jsonString = JsonSerializer.Serialize(ThemeService.CurrentTheme, serializerOptions);
            this.Theme_Editor.Text = jsonString;
        }else
        {
            this.Theme_Editor.Text = "No theme loaded";
        }

    }

    /// <summary>
    /// Returns false and leaves the current theme unchanged when the editor text is invalid JSON or
    /// parses to null.
    /// </summary>
    private bool Apply_Theme()
    {
        ThemeService.Theme? newTheme;

        try
        {
            // Default options are used, so property names must match the Theme type exactly,
            // including case.
            newTheme = JsonSerializer.Deserialize<ThemeService.Theme>(this.Theme_Editor.Text);
        }
        catch (JsonException ex)
        {
            Notifications.Raise($"Failed to parse theme JSON: {ex.Message}", NotificationService.AlertLevel.GeneralError);
            return false;
        }

        // The text null parses without an exception but yields no object, so it is rejected here.
        if (newTheme is null)
        {
            Notifications.Raise("Failed to parse theme JSON: a theme object is required.", NotificationService.AlertLevel.GeneralError);
            return false;
        }

        ThemeService.CurrentTheme = newTheme;
        ThemeService.RefreshTheme();

        return true;
    }

    /// <summary>
    /// Saves only after the edit parses. The page returns to the main window only when the save
    /// reports Success; any other status keeps the page open.
    /// </summary>
    private async void Theme_Apply_Button_Click(object sender, RoutedEventArgs e)
    {
        if (!Apply_Theme())
        {
            return;
        }

        var saveResult = await ThemeService.SaveCurrentThemeAsync();
        if (saveResult.Status == ThemeService.ThemeCatalogStatus.Success)
        {
            this.Back_To_Mainform();
        }
    }

    private void Log_Button_Click(object sender, RoutedEventArgs e)
    {
        var logFile = NotificationService.Notifications.LogFilePath;
        // If the log file does not exist, clicking does nothing.
        if (File.Exists(logFile))
        {
            System.Diagnostics.Process.Start("notepad.exe", logFile);
        }

    }

    private void Themes_Combo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (Themes_Combo.SelectedItem is ThemeService.Theme selectedTheme)
        {
            // When a new theme is selected from the ComboBox, update the text editor with the 
            // selected theme's JSON representation and apply the theme settings immediately.
            var jsonString = JsonSerializer.Serialize(selectedTheme, new JsonSerializerOptions { WriteIndented = true });
            this.Theme_Editor.Text = jsonString;
            // The selected theme takes effect at once but is not saved until Apply is clicked.
            ThemeService.CurrentTheme = selectedTheme;
            ThemeService.RefreshTheme();
        }
    }

    private void Back_To_Mainform()
    {
        Utilities.MainWindow.Load_Initial_Module(null);
    }
#pragma warning disable IDE0060
    /// <summary>
    /// Seeds the font dialog from the two labels, so the size label must hold text that converts to
    /// a float. The labels change only when the user confirms with OK.
    /// </summary>
    private void PickFontFamily(ref Label fontFamilyLabel, ref Label fontSizeLabel)
#pragma warning restore IDE0060
    {
        var fontDialog = new System.Windows.Forms.FontDialog
        {
            Font = new System.Drawing.Font(fontFamilyLabel.Content.ToString(), Convert.ToSingle(fontSizeLabel.Content))
        };
        if (fontDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
        {
            fontFamilyLabel.Content = fontDialog.Font.Name;
            fontSizeLabel.Content = fontDialog.Font.Size;
        }
    }
#pragma warning disable IDE0060
    private void PickColor(ref Label colorLabel)
#pragma warning restore IDE0060
    {
        var colorDialog = new System.Windows.Forms.ColorDialog();
        // The label background must be a SolidColorBrush for this cast to succeed. Only RGB is
        // carried over, so a chosen colour comes back fully opaque.
        var currentBackground = (System.Windows.Media.SolidColorBrush)colorLabel.Background;
        colorDialog.Color = System.Drawing.Color.FromArgb(
            currentBackground.Color.R,
            currentBackground.Color.G,
            currentBackground.Color.B);

        if (colorDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
        {
            colorLabel.Background = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(colorDialog.Color.R, colorDialog.Color.G, colorDialog.Color.B)
            );
        }
    }

    private void Logs_Tab_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Re-reads the whole log text on every mouse-up on the tab, so the display reflects
        // entries added since the last click.
        this.LogDisplay_Textbox.Text = NotificationService.Notifications.ApplicationLogs;
    }


    private void Theme_Back_Click(object sender, RoutedEventArgs e)
    {
        this.Back_To_Mainform();
    }

    private void Theme_Reload_Button_Click(object sender, RoutedEventArgs e)
    {
        // Applies the editor text without saving or leaving the page. A parse failure is reported
        // only through the notification raised in Apply_Theme.
        this.Apply_Theme();
    }
}
