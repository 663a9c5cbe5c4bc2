/*
 * Settings page that hosts plugin-supplied settings tabs, a JSON theme editor and a log viewer.
 * Plugin tabs are rebuilt from SettingsRegistry on construction, on load, and whenever the
 * registry raises RegistrationsChanged, which is subscribed on load and unsubscribed on unload.
 * The editor shows ThemeService.CurrentTheme as indented JSON. Picking a theme in the combo box
 * applies it at once, while edited text takes effect only through Apply_Theme, which parses it
 * back into CurrentTheme and refreshes the theme. The apply button then saves the theme and
 * returns to the main module through Utilities.MainWindow.
 */
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Forms = System.Windows.Forms;
using Drawing = System.Drawing;
using Media = System.Windows.Media;
using System.Text.Json;
using BELBELIO.Core.Resources.Services;
using BELBELIO.Core.Resources.Common;
using System.Linq;
using System.Threading.Tasks;

namespace BELBELIO.Core.Resources.Controls
{
    /// <summary>
    /// Interaction logic for SettingsControl.xaml
    /// </summary>
    public partial class SettingsControl : UserControl
    {
        public SettingsControl()
        {
            InitializeComponent();
            // Unsubscribing from the static registry on unload stops its event from keeping this
            // control alive and refreshing tabs on a page no longer shown.
            Unloaded += SettingsControl_Unloaded;
            RefreshPluginSettingsTabs();
        }

        /// <summary>
        /// Removes all existing plugin settings tabs.
        /// Re-creates a fresh instance of each plugin control using the original factory delegate.
        /// </summary>
        private void RefreshPluginSettingsTabs()
        {
            // Plugin tabs are recognised by a string Tag, which is the plugin name set below, and
            // other tabs are left in place. ToList copies the matches first because Items cannot
            // be changed while it is being enumerated.
            foreach (var tab in Settings_TC.Items.OfType<TabItem>().Where(tab => tab.Tag is string).ToList())
            {
                Settings_TC.Items.Remove(tab);
            }

            // Plugin tabs are inserted from index 0 in registration order, so they sit ahead of
            // the remaining tabs; two registrations land at 0 and 1.
            int insertIndex = 0;
            foreach (var reg in SettingsRegistry.Registrations)
            {
                try
                {
                    // CreateControl runs inside the initializer, before Insert, so if it throws
                    // the tab is not added and insertIndex is not advanced, and the next plugin
                    // takes the same slot.
                    var tab = new TabItem { Header = reg.TabName, Tag = reg.PluginName, Content = reg.CreateControl() };
                    Settings_TC.Items.Insert(insertIndex++, tab);
                }
                catch (Exception ex)
                {
                    // A failing plugin is reported and skipped, and the remaining registrations
                    // are still processed.
                    NotificationService.Notifications.Raise("Failed to create settings for plugin '" + reg.PluginName + "': " + ex.Message, NotificationService.AlertLevel.GeneralError);
                }
            }
        }

        /// <summary>
        /// Triggers UI thread updating of settings tabs.
        /// </summary>
        private void SettingsRegistry_RegistrationsChanged(object? sender, EventArgs e)
        {
            // RegistrationsChanged may be raised on any thread, but tab items can only be touched
            // on the dispatcher thread, so off-thread calls are queued there without waiting.
            if (Dispatcher.CheckAccess())
            {
                RefreshPluginSettingsTabs();
            }
            else
            {
                Dispatcher.BeginInvoke(new Action(RefreshPluginSettingsTabs));
            }
        }

        private void SettingsControl_Unloaded(object sender, RoutedEventArgs e)
        {
            SettingsRegistry.RegistrationsChanged -= SettingsRegistry_RegistrationsChanged;
        }

        /// <summary>
        /// Control load event to initialize components
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Removing before adding keeps a single subscription however many times Loaded fires.
            SettingsRegistry.RegistrationsChanged -= SettingsRegistry_RegistrationsChanged;
            SettingsRegistry.RegistrationsChanged += SettingsRegistry_RegistrationsChanged;
            RefreshPluginSettingsTabs();

            // The theme is loaded lazily the first time the page opens. Selecting CurrentTheme in
            // the combo afterwards can also raise SelectionChanged.
            if (ThemeService.CurrentTheme == null)
                ThemeService.LoadTheme();
            ThemeService.Enum_Themes(ref Themes_Combo);
            if (ThemeService.CurrentTheme != null)
            {
                Themes_Combo.SelectedItem = ThemeService.CurrentTheme;
            }

            Read_Theme();
        }

        /// <summary>
        /// Reads the theme object from the current theme and outputs it the form.
        /// Changes do not take effect until you click the "Use Theme" button.
        /// </summary>
        private void Read_Theme()
        {
            if (ThemeService.CurrentTheme != null)
            {
                // Null properties are omitted, so the editor shows only the values the theme sets.
                var options = new JsonSerializerOptions
                {
                    WriteIndented = true,
                    DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
                };
                string theme_string = JsonSerializer.Serialize(ThemeService.CurrentTheme, options);
                Theme_Editor.Text = theme_string;
            }
            else
            {
                Theme_Editor.Text = "No theme loaded";
            }
        }

        /// <summary>
        /// Processes the theme from the editable display to the current theme object.
        /// Calls the theme update.
        /// </summary>
        private void Apply_Theme()
        {
            try
            {
                // Invalid JSON throws and is reported below, leaving CurrentTheme unchanged; a
                // literal null deserializes to null and is ignored.
                var theme = JsonSerializer.Deserialize<ThemeService.Theme>(Theme_Editor.Text);
                if (theme != null)
                {
                    ThemeService.CurrentTheme = theme;
                    ThemeService.RefreshTheme();
                }
            }
            catch (Exception ex)
            {
                NotificationService.Notifications.Raise("Failed to parse theme JSON: " + ex.Message, NotificationService.AlertLevel.GeneralError);
            }
        }

        /// <summary>
        /// Applies current theme, saves it and returns to the Main UI.
        /// </summary>
        private async void Theme_Apply_Button_Click(object sender, RoutedEventArgs e)
        {
            // Apply_Theme reports parse errors instead of throwing, so saving and returning happen
            // whether or not the edit was valid. Saving runs after applying so that it stores the
            // new CurrentTheme.
            Apply_Theme();
            await Save_DefaultAsync();
            Back_To_Mainform();
        }

        private async Task Save_DefaultAsync()
        {
            try
            {
                await ThemeService.SaveCurrentThemeAsync();
            }
            catch (Exception ex)
            {
                NotificationService.Notifications.Raise("Error saving theme!\r\n" + ex.Message, NotificationService.AlertLevel.GeneralError);
            }
        }

        /// <summary>
        /// Opens the log file in notepad.exe
        /// </summary>
        private void Log_Button_Click(object sender, RoutedEventArgs e)
        {
            string logPath = NotificationService.Notifications.LogFilePath;
            if (System.IO.File.Exists(logPath))
            {
                // Nothing happens when the log file does not exist yet.
                System.Diagnostics.Process.Start("notepad.exe", logPath);
            }
        }


        // -- Action Methods
        private void Themes_Combo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (Themes_Combo.SelectedItem is ThemeService.Theme theme)
            {
                // Unlike Read_Theme, these options keep null properties, so the text can contain
                // null entries. Selecting a theme applies it immediately, without the apply
                // button, but does not save it.
                string themeJson = JsonSerializer.Serialize(theme, new JsonSerializerOptions { WriteIndented = true });
                Theme_Editor.Text  = themeJson; 
                ThemeService.CurrentTheme = theme;
                ThemeService.RefreshTheme();
            }
        }

        // Main UI Methods
        private void Back_To_Mainform()
        {
            Utilities.MainWindow.Load_Initial_Module();
        }

        private void PickFontFamily(ref Label fontFamilyLabel, ref Label fontSizeLabel)
        {
            // The dialog starts from the family named in the first label and the size parsed from
            // the second, which must hold a number or Convert.ToSingle throws. Both labels change
            // only when the user confirms with OK.
            var fontDialog = new Forms.FontDialog
            {
                Font = new Drawing.Font(fontFamilyLabel.Content.ToString(), Convert.ToSingle(fontSizeLabel.Content))
            };
            if (fontDialog.ShowDialog() == Forms.DialogResult.OK)
            {
                fontFamilyLabel.Content = fontDialog.Font.Name;
                fontSizeLabel.Content = fontDialog.Font.Size;
            }
        }

        private void PickColor(ref Label colorLabel)
        {
            var colorDialog = new Forms.ColorDialog();
            // The label background must be a SolidColorBrush or the cast throws. Only red, green
            // and blue pass through the dialog, so the chosen color comes back fully opaque.
            var brush = (Media.SolidColorBrush)colorLabel.Background;
            colorDialog.Color = Drawing.Color.FromArgb(brush.Color.R, brush.Color.G, brush.Color.B);
            if (colorDialog.ShowDialog() == Forms.DialogResult.OK)
                colorLabel.Background = new Media.SolidColorBrush(Media.Color.FromRgb(colorDialog.Color.R, colorDialog.Color.G, colorDialog.Color.B));
        }

        private void Logs_Tab_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // The log text is copied when the tab is clicked, so later entries show up only on the
            // next click.
            LogDisplay_Textbox.Text = NotificationService.Notifications.ApplicationLogs;
        }

        private void Theme_Back_Click(object sender, RoutedEventArgs e)
        {
            Back_To_Mainform();
        }

        private void Theme_Reload_Button_Click(object sender, RoutedEventArgs e)
        {
            // Reload applies the edited JSON without saving it or leaving the page.
            Apply_Theme();
        }
    }
}
