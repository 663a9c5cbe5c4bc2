/*
 * Holds the application's theme as a static Theme object and pushes it into the first merged WPF
 * resource dictionary. LoadTheme picks a theme from a per-application JSON file in the
 * executable's Settings folder, or else the "Default" entry of a Themes.json catalogue embedded in
 * this assembly. It stores that theme in CurrentTheme and calls RefreshTheme. RefreshTheme reads
 * the computed static properties at the end of the class, which turn the theme's strings into
 * colours, brushes and fonts on every read, and writes each one under a resource key of the same
 * name. The get/set node methods read or change one named theme string, and SaveCurrentThemeAsync
 * writes CurrentTheme back in the wrapped form that LoadTheme tries first.
 */
using BELBELIO.Core.Resources.Common;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using static BELBELIO.Core.Resources.Services.NotificationService;

namespace BELBELIO.Core.Resources.Services
{
    /// <summary>
    /// All state lives in static members, so every caller shares one CurrentTheme and one cached
    /// catalogue string.
    /// </summary>
    public class ThemeService
    {
        #region JSON Models
        /// <summary>
        /// Represents a complete theme with all UI element themes
        /// Matches the actual JSON structure with MainWindow, TitleFrame, ContentFrame, NotificationFrame, Borders
        /// </summary>
        public class Theme
        {
            /// <summary>
            /// LoadTheme treats a theme with a null or empty Name as not loaded, and
            /// GetDefaultTheme looks for the exact, case-sensitive value "Default".
            /// </summary>
            [JsonPropertyName("Name")]
            public string Name { get; set; } = null!;

            /// <summary>
            /// A frame missing from the JSON stays null despite the null! initializer. Every
            /// accessor below reads frames with ?. and falls back to a default or null, so a
            /// missing frame never throws during RefreshTheme.
            /// </summary>
            [JsonPropertyName("MainWindow")]
            public FrameTheme MainWindow { get; set; } = null!;

            [JsonPropertyName("TitleFrame")]
            public FrameTheme TitleFrame { get; set; } = null!;

            [JsonPropertyName("ContentFrame")]
            public FrameTheme ContentFrame { get; set; } = null!;

            [JsonPropertyName("NotificationFrame")]
            public FrameTheme NotificationFrame { get; set; } = null!;

            [JsonPropertyName("Borders")]
            public FrameTheme Borders { get; set; } = null!;
        }

        /// <summary>
        /// Represents theme properties for a specific UI frame/element
        /// </summary>
        public class FrameTheme
        {
            /// <summary>
            /// Stored as a family name string; the FontFamily properties turn it into a WPF
            /// FontFamily only when it is non-empty.
            /// </summary>
            [JsonPropertyName("FontFamily")]
            public string? FontFamily { get; set; }

            /// <summary>
            /// These values are always written, 0 included, so a saved Scale or opacity of 0 loads
            /// back as 0. Only a value missing from the file takes the initializer.
            /// </summary>
            [JsonPropertyName("Scale")]
            [JsonIgnore(Condition = JsonIgnoreCondition.Never)]
            public double Scale { get; set; } = 1.0;

            /// <summary>
            /// Used as-is by the FontSize accessors. A frame present in the JSON without this field
            /// gets 12 here, and the accessor falls back to the same 12 when the frame itself is
            /// absent.
            /// </summary>
            [JsonPropertyName("FontSize")]
            [JsonIgnore(Condition = JsonIgnoreCondition.Never)]
            public double FontSize { get; set; } = 12;

            /// <summary>
            /// Any string BrushConverter accepts, such as "#FF202020" or "White". One it rejects
            /// yields a null brush, and the resource key keeps its previous value.
            /// </summary>
            [JsonPropertyName("ForegroundColor")]
            public string? ForegroundColor { get; set; }

            /// <summary>
            /// Top stop of the vertical gradient built by BuildLinearGradientBrush, or the bottom
            /// stop in the Inversed variant.
            /// </summary>
            [JsonPropertyName("BackGroundGradient1")]
            public string? BackGroundGradient1 { get; set; }

            [JsonPropertyName("BackGroundGradient2")]
            public string? BackGroundGradient2 { get; set; }

            /// <summary>
            /// Applied as the Opacity of the whole gradient brush, not to either stop colour.
            /// </summary>
            [JsonPropertyName("BackGroundLinearGradientBrushOpacity")]
            [JsonIgnore(Condition = JsonIgnoreCondition.Never)]
            public double BackGroundLinearGradientBrushOpacity { get; set; } = 1;

            /// <summary>
            /// Used only for the ContentFrame and Borders Highlighter brushes, which reuse the same
            /// two stops with this lower opacity.
            /// </summary>
            [JsonPropertyName("BackGroundLinearGradientBrushHighlighterOpacity")]
            [JsonIgnore(Condition = JsonIgnoreCondition.Never)]
            public double BackGroundLinearGradientBrushHighlighterOpacity { get; set; } = 0.4;
        }

        /// <summary>
        /// Top-level JSON structure for all available themes
        /// </summary>
        public class ThemeCollection
        {
            /// <summary>
            /// Shape of the embedded catalogue, a JSON object with a "Themes" array. A missing
            /// array deserializes to null, which LoadThemesFromJson turns into an empty list.
            /// </summary>
            [JsonPropertyName("Themes")]
            public List<Theme> Themes { get; set; } = null!;
        }

        /// <summary>
        /// Application settings for theme persistence
        /// </summary>
        public class ApplicationSettings
        {
            /// <summary>
            /// Wraps the theme as {"Theme": {...}}. SaveCurrentThemeAsync writes this form, and it
            /// is the first form LoadTheme tries to read.
            /// </summary>
            [JsonPropertyName("Theme")]
            public Theme Theme { get; set; } = null!;
        }

        /// <summary>
        /// Outcome of saving the current theme, so a caller can act only after a saved theme.
        /// </summary>
        public enum ThemeCatalogStatus { Success, Failed }
        /// <summary>
        /// Message repeats the text that was also raised as a notification, so a caller can show it
        /// without rebuilding it.
        /// </summary>
        public readonly record struct ThemeCatalogResult(ThemeCatalogStatus Status, string Message);
        #endregion

        #region Fields
        /// <summary>
        /// Shared by every read and write in this class. Case-insensitive names let a file with
        /// "mainwindow" or "themes" still bind, and WhenWritingNull drops unset colour or font
        /// strings from saved files; they load back as null either way.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            PropertyNameCaseInsensitive = true,
            WriteIndented = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
        };

        /// <summary>
        /// Cached themes JSON string (loaded once from embedded resources)
        /// </summary>
        private static string? _cachedThemesJson;
        #endregion

        #region Singleton
        /// <summary>
        /// The methods and properties are all static; this shared object exists alongside them but
        /// holds no state of its own.
        /// </summary>
        public static ThemeService Instance { get; } = new();
        #endregion

        #region Properties
        /// <summary>
        /// Assigning this directly changes nothing on screen until RefreshTheme runs. Theme objects
        /// from GetAllThemes are fresh copies, so edits to CurrentTheme never alter the embedded
        /// catalogue.
        /// </summary>
        public static Theme? CurrentTheme { get; set; }

        /// <summary>
        /// Keys the settings file to the application title, so different applications sharing one
        /// executable folder keep separate theme files.
        /// </summary>
        private static string GetThemeFileName()
        {
            // Spaces become underscores, so a title of "My App" gives "My_App_Theme.json". Other
            // characters pass through unchanged.
            string safeTitle = Utilities.Get_Title(false).Replace(" ", "_");
            return $"{safeTitle}_Theme.json";
        }
        #endregion

        #region Core Theme Methods
        /// <summary>
        /// Loads a theme from saved settings file in the Settings folder
        /// Falls back to default theme if settings file not found or load fails
        /// </summary>
        public static void LoadTheme()
        {
            // Both LoadTheme and SaveCurrentThemeAsync build this same path, so a saved theme is
            // found on the next load.
            string settingsDirPath = Path.Combine(Utilities.exeFilePath, "Settings");
            string settingsFileName = GetThemeFileName();
            string settingsFilePath = Path.Combine(settingsDirPath, settingsFileName);

            bool settingsFileExists = File.Exists(settingsFilePath);
            // Holding the left Ctrl key while this runs forces the default theme. This gives a way
            // out of a saved theme that makes the UI unusable, and the file itself is left
            // untouched.
            bool skipSavedSettings = System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.LeftCtrl);

            Theme theme;
            // The saved file is read only when it exists and Ctrl is not held; every other case
            // falls to the embedded default.
            if (settingsFileExists && !skipSavedSettings)
            {
                try
                {
                    string jsonContent = File.ReadAllText(settingsFilePath);
                    // First attempt: the wrapped {"Theme": {...}} form. A bare theme object parses
                    // here without error but leaves settings.Theme null, which sends it to the
                    // fallback below.
                    var settings = JsonSerializer.Deserialize<ApplicationSettings>(jsonContent, JsonOptions);
                    if (settings?.Theme != null && !string.IsNullOrEmpty(settings.Theme.Name))
                    {
                        theme = settings.Theme;
                        Notifications.Raise("Loaded theme: " + theme.Name);
                    }
                    else
                    {
                        // Second attempt on the same text: a bare theme object such as
                        // {"Name":"Dark","MainWindow":{...}}. This succeeds where the wrapped read
                        // found no "Theme" property.
                        var legacyTheme = JsonSerializer.Deserialize<Theme>(jsonContent, JsonOptions);
                        if (legacyTheme != null && !string.IsNullOrEmpty(legacyTheme.Name))
                        {
                            theme = legacyTheme;
                            Notifications.Raise("Loaded theme: " + theme.Name);
                        }
                        else
                        {
                            // Reached when the JSON is valid but neither form yields a non-empty
                            // Name, for example a file holding just {} or null.
                            Notifications.Raise("Settings file found but theme is empty. Using default theme.");
                            theme = GetDefaultTheme();
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Malformed JSON or an unreadable file lands here. The error is reported and
                    // the default theme is used, so startup continues.
                    Notifications.Raise($"Failed to load saved theme: {ex.Message}. Using default theme.", AlertLevel.GeneralError, "Theme Load Warning");
                    theme = GetDefaultTheme();
                }
            }
            else
            {
                // Ctrl is only reported when the file exists, because a missing file takes
                // precedence in the message.
                if (!settingsFileExists)
                {
                    Notifications.Raise($"Settings file not found at {settingsFilePath}. Using default theme.");
                }
                else if (skipSavedSettings)
                {
                    Notifications.Raise("Ctrl key pressed. Skipping saved theme. Using default theme.");
                }
                theme = GetDefaultTheme();
            }

            // CurrentTheme must be set before RefreshTheme, because every property RefreshTheme
            // reads goes through CurrentTheme. If GetDefaultTheme found no "Default" entry, theme
            // is null here and RefreshTheme returns without touching resources.
            CurrentTheme = theme;
            RefreshTheme();
        }

        /// <summary>
        /// Applies current theme colors to all application brushes and colors
        /// </summary>
        public static void RefreshTheme()
        {
            // With no theme, the resources keep whatever values they already had, whether from
            // XAML or an earlier refresh.
            if (CurrentTheme == null)
                return;

            // Update the application's resource dictionary with all theme colors
            var colorPropertyMappings = new List<(string ResourceKey, object ThemeProperty)>
            {
                // MainWindow properties
                ("MainWindowScale", MainWindowScale),
                ("MainWindowBackGroundGradient1", MainWindowBackGroundGradient1),
                ("MainWindowBackGroundGradient2", MainWindowBackGroundGradient2),
                ("MainWindowBackGroundLinearGradientBrushOpacity", MainWindowBackGroundLinearGradientBrushOpacity),
                ("MainWindowBackGroundLinearGradientBrush", MainWindowBackGroundLinearGradientBrush),
                ("MainWindowBackGroundLinearGradientBrushInversed", MainWindowBackGroundLinearGradientBrushInversed),

                // TitleFrame properties
                ("TitleFrameFontFamily", TitleFrameFontFamily),
                ("TitleFrameFontSize", TitleFrameFontSize),
                ("TitleFrameScale", TitleFrameScale),
                ("TitleFrameForegroundColor", TitleFrameForegroundColor),
                ("TitleFrameBackGroundGradient1", TitleFrameBackGroundGradient1),
                ("TitleFrameBackGroundGradient2", TitleFrameBackGroundGradient2),
                ("TitleFrameBackGroundLinearGradientBrushOpacity", TitleFrameBackGroundLinearGradientBrushOpacity),
                ("TitleFrameBackGroundLinearGradientBrush", TitleFrameBackGroundLinearGradientBrush),
                ("TitleFrameBackGroundLinearGradientBrushInversed", TitleFrameBackGroundLinearGradientBrushInversed),

                // ContentFrame properties
                ("ContentFrameFontFamily", ContentFrameFontFamily),
                ("ContentFrameFontSize", ContentFrameFontSize),
                ("ContentFrameScale", ContentFrameScale),
                ("ContentFrameForegroundColor", ContentFrameForegroundColor),
                ("ContentFrameBackGroundGradient1", ContentFrameBackGroundGradient1),
                ("ContentFrameBackGroundGradient2", ContentFrameBackGroundGradient2),
                ("ContentFrameBackGroundLinearGradientBrushOpacity", ContentFrameBackGroundLinearGradientBrushOpacity),
                ("ContentFrameBackGroundLinearGradientBrushHighlighterOpacity", ContentFrameBackGroundLinearGradientBrushHighlighterOpacity),
                ("ContentFrameBackGroundLinearGradientBrush", ContentFrameBackGroundLinearGradientBrush),
                ("ContentFrameBackGroundLinearGradientBrushInversed", ContentFrameBackGroundLinearGradientBrushInversed),
                ("ContentFrameBackGroundLinearGradientBrushHighlighter", ContentFrameBackGroundLinearGradientBrushHighlighter),

                // NotificationFrame properties
                ("NotificationFrameFontFamily", NotificationFrameFontFamily),
                ("NotificationFrameFontSize", NotificationFrameFontSize),
                ("NotificationFrameScale", NotificationFrameScale),
                ("NotificationFrameForegroundColor", NotificationFrameForegroundColor),
                ("NotificationFrameBackGroundGradient1", NotificationFrameBackGroundGradient1),
                ("NotificationFrameBackGroundGradient2", NotificationFrameBackGroundGradient2),
                ("NotificationFrameBackGroundLinearGradientBrushOpacity", NotificationFrameBackGroundLinearGradientBrushOpacity),
                ("NotificationFrameBackGroundLinearGradientBrush", NotificationFrameBackGroundLinearGradientBrush),
                ("NotificationFrameBackGroundLinearGradientBrushInversed", NotificationFrameBackGroundLinearGradientBrushInversed),

                // Borders properties
                ("BordersForegroundColor", BordersForegroundColor),
                ("BordersBackGroundGradient1", BordersBackGroundGradient1),
                ("BordersBackGroundGradient2", BordersBackGroundGradient2),
                ("BordersBackGroundLinearGradientBrushOpacity", BordersBackGroundLinearGradientBrushOpacity),
                ("BordersBackGroundLinearGradientBrush", BordersBackGroundLinearGradientBrush),
                ("BordersBackGroundLinearGradientBrushInversed", BordersBackGroundLinearGradientBrushInversed),
                ("BordersBackGroundLinearGradientBrushHighlighter", BordersBackGroundLinearGradientBrushHighlighter),
            };

            // Each property is read afresh here, so a colour string changed since the last call is
            // re-parsed and a new brush is built. Entries that evaluate to null, such as an
            // unparseable colour, a missing frame or an empty font name, are skipped in
            // setMergedDictionaries and keep their old resource value.
            foreach (var (resourceKey, themeProperty) in colorPropertyMappings)
            {
                // Always targets merged dictionary 0. The application must have at least one
                // merged dictionary before this runs, or each key raises an error notification
                // instead of being set.
                setMergedDictionaries(0, resourceKey, themeProperty);
            }
        }
        #endregion

        #region Improved Node System
        /// <summary>
        /// Populates the themeComboBox with all available themes from the embedded themes JSON
        ///     Used Like :
        ///      <code>ThemeService.Enum_Themes(ref ComboboxThemeSelector);</code>
        /// </summary>
        /// <param name="themeComboBox">A standard WPF ComboBox control to be populated with theme options.</param>
        public static void Enum_Themes(ref ComboBox themeComboBox)
        {
            // Clearing first makes repeated calls replace the list rather than append duplicates.
            themeComboBox.Items.Clear();
            // Removing the sort before adding items avoids re-sorting the view on each Add; the
            // sort is put back once all items are in.
            themeComboBox.Items.SortDescriptions.Clear();

            // Items are whole Theme objects, so a selected item gives the caller a full Theme,
            // while the box shows only its Name.
            themeComboBox.DisplayMemberPath = "Name";

            // Each call re-parses the cached catalogue text, so the items are new Theme instances,
            // distinct from CurrentTheme even when the names match.
            var themes = GetAllThemes();
            foreach (var theme in themes)
            {
                themeComboBox.Items.Add(theme);
            }

            // Sorts the displayed view by Name, for example "Dark", "Default", "Light", whatever
            // order the JSON lists them in.
            var sorter = new SortDescription("Name", ListSortDirection.Ascending);
            themeComboBox.Items.SortDescriptions.Add(sorter);
        }

        /// <summary>
        /// Gets a brush from the current theme
        ///     Using:
        ///         <code>Brush brush = ThemeService.getNodeBrush("PropertyString");</code>
        /// </summary>
        public static Brush? getNodeBrush(string brushName)
        {
            // Only the seventeen colour and font names handled in GetThemePropertyString resolve;
            // any other name, or no loaded theme, gives null here.
            var brushString = GetThemePropertyString(brushName);
            if (string.IsNullOrEmpty(brushString))
                return null;

            try
            {
                // A colour string yields a SolidColorBrush; a string the converter rejects returns
                // null instead of throwing.
                return (Brush?)new BrushConverter().ConvertFromString(brushString);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Sets a brush in the current theme
        ///     Using:
        ///         <code>ThemeService.setNodeBrush("#000000FF", "PropertyString");</code>
        /// </summary>
        public static void setNodeBrush(string brushString, string brushName)
        {
            // An empty string or no loaded theme returns silently, with no notification and no
            // resource change.
            if (string.IsNullOrEmpty(brushString) || CurrentTheme == null)
                return;

            try
            {
                // The theme string is stored before the brush is built, and brushName doubles as
                // the resource key in merged dictionary 0. RefreshTheme then writes the theme's
                // values back, so a gradient stop name holds its Color again and the gradient
                // brushes built from it follow. A name that SetThemePropertyString doesn't know
                // keeps the brush and leaves the theme untouched.
                SetThemePropertyString(brushName, brushString);
                var brush = (Brush?)new BrushConverter().ConvertFromString(brushString);
                Application.Current.Resources.MergedDictionaries[0][brushName] = brush;
                RefreshTheme();
            }
            catch (Exception ex)
            {
                Notifications.Raise($"Failed to set brush: {ex.Message}", AlertLevel.GeneralError, "BELBELIO Alert");
            }
        }

        /// <summary>
        /// Gets a color from the current theme
        ///     Using:
        ///         <code>Color? colorFromString = ThemeService.getNodeColor("PropertyString");</code>
        /// </summary>
        public static Color? getNodeColor(string colorName)
        {
            // Works for the same seventeen names as getNodeBrush, including the FontFamily names,
            // which then almost always fail to parse and return null.
            var colorString = GetThemePropertyString(colorName);
            if (string.IsNullOrEmpty(colorString))
                return null;

            try
            {
                // Accepts hex forms such as "#RRGGBB" or "#AARRGGBB" and known colour names;
                // anything else returns null.
                return (Color?)ColorConverter.ConvertFromString(colorString);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Sets a color in the current theme
        ///     Using:
        ///         <code>ThemeService.setNodeColor(color, "PropertyString");</code>
        /// </summary>
        public static void setNodeColor(Color color, string colorName)
        {
            // Color.ToString gives the "#AARRGGBB" form, for example Colors.Red becomes
            // "#FFFF0000". Only the theme string changes; resources show it after the next
            // RefreshTheme, and an unknown name does nothing.
            SetThemePropertyString(colorName, color.ToString());
        }

        /// <summary>
        /// Gets a font from the current theme
        ///     Using:
        ///         <code>FontFamily? titleFont = ThemeService.getNodeFont("TitleFrameFontFamily");</code>
        /// </summary>
        public static System.Windows.Media.FontFamily? getNodeFont(string fontName)
        {
            // Falls back to Verdana when there is no theme or the name is unknown, so callers
            // always receive a non-null FontFamily here.
            return new System.Windows.Media.FontFamily(GetThemePropertyString(fontName) ?? "Verdana");
        }

        /// <summary>
        /// Sets a font in the current theme
        ///     Using:
        ///         <code>ThemeService.setNodeFont(fontFamily, "TitleFrameFontFamily");</code>
        /// </summary>
        public static void setNodeFont(System.Windows.Media.FontFamily fontFamily, string fontName)
        {
            // Stores the family's string form; like setNodeColor, it does not refresh resources by
            // itself.
            SetThemePropertyString(fontName, fontFamily.ToString());
        }

        /// <summary>
        /// Save CurrentTheme to the Settings folder in the application directory
        /// </summary>
        public static async Task<ThemeCatalogResult> SaveCurrentThemeAsync()
        {
            // Returns a Failed result instead of writing an empty file, so a caller can test
            // Status before acting on a save.
            if (CurrentTheme == null)
            {
                Notifications.Raise("No theme loaded to save.");
                return new(ThemeCatalogStatus.Failed, "No theme loaded to save.");
            }

            try
            {
                string settingsDirPath = Path.Combine(Utilities.exeFilePath, "Settings");
                string settingsFileName = GetThemeFileName();
                string settingsFilePath = Path.Combine(settingsDirPath, settingsFileName);

                // Creates the Settings folder on the first save; if it already exists, this does
                // nothing.
                Directory.CreateDirectory(settingsDirPath);

                var settings = new ApplicationSettings { Theme = CurrentTheme };
                // Serializing before touching any file means a serialization failure leaves both
                // the theme file and its backup as they were.
                var json = JsonSerializer.Serialize(settings, JsonOptions);

                // If the file exists, keep a backup copy before overwriting
                if (File.Exists(settingsFilePath))
                {
                    // There is one backup, overwritten on each save, so it holds only the version
                    // written just before the current one.
                    var backupPath = settingsFilePath + ".bak";
                    File.Copy(settingsFilePath, backupPath, overwrite: true);
                }

                // Written in the wrapped ApplicationSettings form, which LoadTheme's first read
                // expects.
                await File.WriteAllTextAsync(settingsFilePath, json);
                Notifications.Raise("Theme saved successfully.");
                return new(ThemeCatalogStatus.Success, "Theme saved successfully.");
            }
            catch (Exception ex)
            {
                // Any I/O or serialization error is reported and returned as Failed; nothing is
                // thrown to the caller.
                Notifications.Raise($"Failed to save theme: {ex.Message}", AlertLevel.GeneralError, "Save Error");
                return new(ThemeCatalogStatus.Failed, $"Failed to save theme: {ex.Message}");
            }
        }
        #endregion

        #region JSON Serialization
        /// <summary>
        /// Loads a theme from JSON string
        /// </summary>
        private static Theme? LoadThemeFromJson(string jsonContent)
        {
            try
            {
                return JsonSerializer.Deserialize<Theme>(jsonContent, JsonOptions);
            }
            catch (JsonException ex)
            {
                Notifications.Raise($"Failed to parse theme JSON: {ex.Message}", AlertLevel.GeneralError, "Theme Load Error");
                return null;
            }
        }

        /// <summary>
        /// Loads themes from a JSON string
        /// </summary>
        private static List<Theme> LoadThemesFromJson(string jsonContent)
        {
            try
            {
                // An absent "Themes" array or a JSON null gives an empty list, so callers can
                // enumerate without null checks.
                var collection = JsonSerializer.Deserialize<ThemeCollection>(jsonContent, JsonOptions);
                return collection?.Themes ?? [];
            }
            catch (JsonException ex)
            {
                // Only a JsonException is handled here; an empty input string, as GetThemesJson
                // returns on failure, is not valid JSON and ends up in this branch.
                Notifications.Raise($"Failed to parse themes collection JSON: {ex.Message}", AlertLevel.GeneralError, "Themes Load Error");
                return [];
            }
        }

        /// <summary>
        /// Saves a theme to JSON string
        /// </summary>
        private static string SaveThemeToJson(Theme theme)
        {
            try
            {
                return JsonSerializer.Serialize(theme, JsonOptions);
            }
            catch (JsonException ex)
            {
                Notifications.Raise($"Failed to serialize theme to JSON: {ex.Message}", AlertLevel.GeneralError, "Theme Save Error");
                return string.Empty;
            }
        }
        #endregion

        #region Theme Loading Methods
        /// <summary>
        /// Gets the themes JSON string from embedded resources
        /// </summary>
        private static string GetThemesJson()
        {
            // Return cached value if available
            if (!string.IsNullOrEmpty(_cachedThemesJson))
                return _cachedThemesJson;

            // A failed read is not cached, because the empty string fails the cache check above,
            // so each later call tries the resource again.
            try
            {
                // Resource lookup uses this assembly's own name. A null result is turned into an
                // exception so it is reported the same way as a read error.
                _cachedThemesJson = Utilities.getResourceText("Resources/Config/Themes.json", typeof(ThemeService).Assembly.GetName().Name!)
                    ?? throw new InvalidOperationException("Themes.json not found in embedded resources");

                return _cachedThemesJson;
            }
            catch (Exception ex)
            {
                // Returns an empty string, which then parses to an empty theme list, so
                // GetDefaultTheme yields null and LoadTheme leaves the resources alone.
                Notifications.Raise($"Failed to load embedded theme resources: {ex.Message}", AlertLevel.GeneralError, "Resource Load Error");
                return string.Empty;
            }
        }

        /// <summary>
        /// Gets the default theme from the collection
        /// </summary>
        private static Theme GetDefaultTheme()
        {
            // Each call parses a new copy of the catalogue. When no entry is named exactly
            // "Default", this returns null despite the ! operator.
            return GetAllThemes().FirstOrDefault(static t => t.Name == "Default")!;
        }

        /// <summary>
        /// Gets all available themes loaded from the embedded Themes.json
        /// </summary>
        private static List<Theme> GetAllThemes()
        {
            // No list is cached, only the JSON text, so every call allocates fresh Theme objects.
            return LoadThemesFromJson(GetThemesJson());
        }

        /// <summary>
        /// Merge dictionaries where possible.
        /// </summary>
        /// <param name="dictionaryIndex">Index of the merged dictionary</param>
        /// <param name="dictionaryKey">Resource key</param>
        /// <param name="dictionaryItem">Resource value</param>
        private static void setMergedDictionaries(int dictionaryIndex, string dictionaryKey, object dictionaryItem)
        {
            // Value types from RefreshTheme, such as the boxed doubles for Scale and FontSize, are
            // never null and so are always written. A Color? without a value boxes to null and is
            // skipped.
            if (dictionaryItem != null)
            {
                try
                {
                    // Assigning a key replaces any existing value or adds a new one, so keys need
                    // not be declared in XAML beforehand.
                    System.Windows.Application.Current.Resources.MergedDictionaries[dictionaryIndex][dictionaryKey] = dictionaryItem;
                }
                catch(Exception ex)
                {
                    // An index past the end of MergedDictionaries, or no running Application, ends
                    // here as a notification rather than an exception.
                    Notifications.Raise($"{ex.Message}", AlertLevel.GeneralError, "BELBELIO Alert");
                }
            }
            return;
        }
        #endregion

        #region Property Accessors
        /// <summary>
        /// Gets a string property from current theme by name
        /// </summary>
        private static string? GetThemePropertyString(string propertyName)
        {
            // Returns null both when no theme is loaded and when the named frame is missing, so
            // callers cannot tell these cases apart.
            if (CurrentTheme == null)
                return null;

            // Only string-typed theme fields are reachable; Scale, FontSize and the opacities have
            // no entry and fall to the default arm.
            return propertyName switch
            {
                // MainWindow properties
                "MainWindowBackGroundGradient1" => CurrentTheme.MainWindow?.BackGroundGradient1,
                "MainWindowBackGroundGradient2" => CurrentTheme.MainWindow?.BackGroundGradient2,

                // TitleFrame properties
                "TitleFrameFontFamily" => CurrentTheme.TitleFrame?.FontFamily,
                "TitleFrameForegroundColor" => CurrentTheme.TitleFrame?.ForegroundColor,
                "TitleFrameBackGroundGradient1" => CurrentTheme.TitleFrame?.BackGroundGradient1,
                "TitleFrameBackGroundGradient2" => CurrentTheme.TitleFrame?.BackGroundGradient2,

                // ContentFrame properties
                "ContentFrameFontFamily" => CurrentTheme.ContentFrame?.FontFamily,
                "ContentFrameForegroundColor" => CurrentTheme.ContentFrame?.ForegroundColor,
                "ContentFrameBackGroundGradient1" => CurrentTheme.ContentFrame?.BackGroundGradient1,
                "ContentFrameBackGroundGradient2" => CurrentTheme.ContentFrame?.BackGroundGradient2,

                // NotificationFrame properties
                "NotificationFrameFontFamily" => CurrentTheme.NotificationFrame?.FontFamily,
                "NotificationFrameForegroundColor" => CurrentTheme.NotificationFrame?.ForegroundColor,
                "NotificationFrameBackGroundGradient1" => CurrentTheme.NotificationFrame?.BackGroundGradient1,
                "NotificationFrameBackGroundGradient2" => CurrentTheme.NotificationFrame?.BackGroundGradient2,

                // Borders properties
                "BordersForegroundColor" => CurrentTheme.Borders?.ForegroundColor,
                "BordersBackGroundGradient1" => CurrentTheme.Borders?.BackGroundGradient1,
                "BordersBackGroundGradient2" => CurrentTheme.Borders?.BackGroundGradient2,

                _ => null
            };
        }

        /// <summary>
        /// Sets a string property in current theme by name
        /// </summary>
        private static void SetThemePropertyString(string propertyName, string value)
        {
            // An empty value is ignored, so this cannot clear a colour or font back to unset.
            if (CurrentTheme == null || string.IsNullOrEmpty(value))
                return;

            // Covers the same seventeen names as GetThemePropertyString. An unknown name, or a
            // frame that is null, leaves the theme unchanged without any notice.
            switch (propertyName)
            {
                // MainWindow properties
                case "MainWindowBackGroundGradient1":
                    if (CurrentTheme.MainWindow != null) CurrentTheme.MainWindow.BackGroundGradient1 = value;
                    break;
                case "MainWindowBackGroundGradient2":
                    if (CurrentTheme.MainWindow != null) CurrentTheme.MainWindow.BackGroundGradient2 = value;
                    break;

                // TitleFrame properties
                case "TitleFrameFontFamily":
                    if (CurrentTheme.TitleFrame != null) CurrentTheme.TitleFrame.FontFamily = value;
                    break;
                case "TitleFrameForegroundColor":
                    if (CurrentTheme.TitleFrame != null) CurrentTheme.TitleFrame.ForegroundColor = value;
                    break;
                case "TitleFrameBackGroundGradient1":
                    if (CurrentTheme.TitleFrame != null) CurrentTheme.TitleFrame.BackGroundGradient1 = value;
                    break;
                case "TitleFrameBackGroundGradient2":
                    if (CurrentTheme.TitleFrame != null) CurrentTheme.TitleFrame.BackGroundGradient2 = value;
                    break;

                // ContentFrame properties
                case "ContentFrameFontFamily":
                    if (CurrentTheme.ContentFrame != null) CurrentTheme.ContentFrame.FontFamily = value;
                    break;
                case "ContentFrameForegroundColor":
                    if (CurrentTheme.ContentFrame != null) CurrentTheme.ContentFrame.ForegroundColor = value;
                    break;
                case "ContentFrameBackGroundGradient1":
                    if (CurrentTheme.ContentFrame != null) CurrentTheme.ContentFrame.BackGroundGradient1 = value;
                    break;
                case "ContentFrameBackGroundGradient2":
                    if (CurrentTheme.ContentFrame != null) CurrentTheme.ContentFrame.BackGroundGradient2 = value;
                    break;

                // NotificationFrame properties
                case "NotificationFrameFontFamily":
                    if (CurrentTheme.NotificationFrame != null) CurrentTheme.NotificationFrame.FontFamily = value;
                    break;
                case "NotificationFrameForegroundColor":
                    if (CurrentTheme.NotificationFrame != null) CurrentTheme.NotificationFrame.ForegroundColor = value;
                    break;
                case "NotificationFrameBackGroundGradient1":
                    if (CurrentTheme.NotificationFrame != null) CurrentTheme.NotificationFrame.BackGroundGradient1 = value;
                    break;
                case "NotificationFrameBackGroundGradient2":
                    if (CurrentTheme.NotificationFrame != null) CurrentTheme.NotificationFrame.BackGroundGradient2 = value;
                    break;

                // Borders properties
                case "BordersForegroundColor":
                    if (CurrentTheme.Borders != null) CurrentTheme.Borders.ForegroundColor = value;
                    break;
                case "BordersBackGroundGradient1":
                    if (CurrentTheme.Borders != null) CurrentTheme.Borders.BackGroundGradient1 = value;
                    break;
                case "BordersBackGroundGradient2":
                    if (CurrentTheme.Borders != null) CurrentTheme.Borders.BackGroundGradient2 = value;
                    break;
            }
        }
        #endregion

        #region Gradient Brush Creation
        /// <summary>
        /// Creates a LinearGradientBrush from two gradient stops
        /// </summary>
        private static LinearGradientBrush? BuildLinearGradientBrush(Color? gradient1, Color? gradient2, double opacity, bool inversed = false)
        {
            // Both stops are needed; with either colour missing or unparseable there is no brush,
            // and RefreshTheme keeps the old resource.
            if (!gradient1.HasValue || !gradient2.HasValue)
                return null;

            // Start (0,0) to end (0,1) in the default relative mapping runs the gradient from top
            // to bottom of whatever the brush fills.
            var brush = new LinearGradientBrush
            {
                StartPoint = new Point(0, 0),
                EndPoint = new Point(0, 1),
                Opacity = opacity
            };

            // Swapping the stops flips the gradient: with gradient1 white and gradient2 black, the
            // normal brush is white at the top, while the inversed brush is black at the top and
            // white at the bottom.
            if (inversed)
            {
                brush.GradientStops.Add(new GradientStop(gradient2.Value, 0));
                brush.GradientStops.Add(new GradientStop(gradient1.Value, 1));
            }
            else
            {
                brush.GradientStops.Add(new GradientStop(gradient1.Value, 0));
                brush.GradientStops.Add(new GradientStop(gradient2.Value, 1));
            }

            return brush;
        }

        /// <summary>
        /// Parses a color string (supports hex and named colors)
        /// </summary>
        private static Color? ParseColor(string? colorString)
        {
            // Null and empty strings both mean "no colour", which lets the Gradient properties
            // propagate null to BuildLinearGradientBrush.
            if (string.IsNullOrEmpty(colorString))
                return null;

            try
            {
                // Hex strings and known colour names parse; anything else is caught and returns
                // null, so a bad theme file cannot make RefreshTheme throw.
                return (Color?)ColorConverter.ConvertFromString(colorString);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Parses a color string and returns a Brush (supports hex and named colors)
        /// </summary>
        private static Brush? ParseColorBrush(string? colorString)
        {
            // Same null and empty handling as ParseColor, but produces a brush for the
            // ForegroundColor properties.
            if (string.IsNullOrEmpty(colorString))
                return null;

            try
            {
                // For a colour string this yields a SolidColorBrush; a rejected string returns
                // null instead of throwing.
                return (Brush?)new BrushConverter().ConvertFromString(colorString);
            }
            catch
            {
                return null;
            }
        }
        #endregion

        #region Theme Properties
        #region MainWindow Properties
        /// <summary>
        /// These properties are computed on every read from CurrentTheme, so each one reflects the
        /// latest theme string and each brush getter builds a new brush object.
        /// </summary>
        public static double MainWindowScale => CurrentTheme?.MainWindow?.Scale ?? 1.0;
        public static Color? MainWindowBackGroundGradient1 => ParseColor(CurrentTheme?.MainWindow?.BackGroundGradient1);
        public static Color? MainWindowBackGroundGradient2 => ParseColor(CurrentTheme?.MainWindow?.BackGroundGradient2);
        public static double MainWindowBackGroundLinearGradientBrushOpacity => CurrentTheme?.MainWindow?.BackGroundLinearGradientBrushOpacity ?? 1.0;
        /// <summary>
        /// Opacity comes from the frame, e.g. 0.5 makes the whole gradient half transparent
        /// regardless of the stop colours' own alpha.
        /// </summary>
        public static LinearGradientBrush? MainWindowBackGroundLinearGradientBrush => BuildLinearGradientBrush(MainWindowBackGroundGradient1, MainWindowBackGroundGradient2, MainWindowBackGroundLinearGradientBrushOpacity, inversed: false);
        /// <summary>
        /// Same stops and opacity as the brush above, in reverse vertical order.
        /// </summary>
        public static LinearGradientBrush? MainWindowBackGroundLinearGradientBrushInversed => BuildLinearGradientBrush(MainWindowBackGroundGradient1, MainWindowBackGroundGradient2, MainWindowBackGroundLinearGradientBrushOpacity, inversed: true);
        #endregion

        #region TitleFrame Properties
        /// <summary>
        /// An empty or missing family name gives null, which RefreshTheme skips, so the resource
        /// keeps its previous font.
        /// </summary>
        public static System.Windows.Media.FontFamily? TitleFrameFontFamily { get { return string.IsNullOrEmpty(CurrentTheme?.TitleFrame?.FontFamily) ? null! : new FontFamily(CurrentTheme.TitleFrame.FontFamily); } }
        public static double TitleFrameFontSize => CurrentTheme?.TitleFrame?.FontSize ?? 12;
        public static double TitleFrameScale => CurrentTheme?.TitleFrame?.Scale ?? 1.0;
        public static Brush? TitleFrameForegroundColor => ParseColorBrush(CurrentTheme?.TitleFrame?.ForegroundColor);
        public static Color? TitleFrameBackGroundGradient1 => ParseColor(CurrentTheme?.TitleFrame?.BackGroundGradient1);
        public static Color? TitleFrameBackGroundGradient2 => ParseColor(CurrentTheme?.TitleFrame?.BackGroundGradient2);
        public static double TitleFrameBackGroundLinearGradientBrushOpacity => CurrentTheme?.TitleFrame?.BackGroundLinearGradientBrushOpacity ?? 1.0;
        public static LinearGradientBrush? TitleFrameBackGroundLinearGradientBrush => BuildLinearGradientBrush(TitleFrameBackGroundGradient1, TitleFrameBackGroundGradient2, TitleFrameBackGroundLinearGradientBrushOpacity, inversed: false);
        public static LinearGradientBrush? TitleFrameBackGroundLinearGradientBrushInversed => BuildLinearGradientBrush(TitleFrameBackGroundGradient1, TitleFrameBackGroundGradient2, TitleFrameBackGroundLinearGradientBrushOpacity, inversed: true);
        #endregion

        #region ContentFrame Properties
        public static FontFamily? ContentFrameFontFamily { get { return string.IsNullOrEmpty(CurrentTheme?.ContentFrame?.FontFamily) ? null! : new FontFamily(CurrentTheme.ContentFrame.FontFamily); } }
        public static double ContentFrameFontSize => CurrentTheme?.ContentFrame?.FontSize ?? 12;
        /// <summary>
        /// The only property here with a setter. It changes the theme value but does not push it to
        /// resources; RefreshTheme has to run afterwards.
        /// </summary>
        public static double ContentFrameScale { get => CurrentTheme?.ContentFrame?.Scale ?? 1.0; set { if (CurrentTheme?.ContentFrame != null) CurrentTheme.ContentFrame.Scale = value; } }
        public static Brush? ContentFrameForegroundColor => ParseColorBrush(CurrentTheme?.ContentFrame?.ForegroundColor);
        public static Color? ContentFrameBackGroundGradient1 => ParseColor(CurrentTheme?.ContentFrame?.BackGroundGradient1);
        public static Color? ContentFrameBackGroundGradient2 => ParseColor(CurrentTheme?.ContentFrame?.BackGroundGradient2);
        public static double ContentFrameBackGroundLinearGradientBrushOpacity => CurrentTheme?.ContentFrame?.BackGroundLinearGradientBrushOpacity ?? 1.0;
        /// <summary>
        /// 0.4 here is used only when ContentFrame itself is absent; a frame present without the
        /// field gets the same 0.4 from its initializer.
        /// </summary>
        public static double ContentFrameBackGroundLinearGradientBrushHighlighterOpacity => CurrentTheme?.ContentFrame?.BackGroundLinearGradientBrushHighlighterOpacity ?? 0.4;
        public static LinearGradientBrush? ContentFrameBackGroundLinearGradientBrush => BuildLinearGradientBrush(ContentFrameBackGroundGradient1, ContentFrameBackGroundGradient2, ContentFrameBackGroundLinearGradientBrushOpacity, inversed: false);
        public static LinearGradientBrush? ContentFrameBackGroundLinearGradientBrushInversed => BuildLinearGradientBrush(ContentFrameBackGroundGradient1, ContentFrameBackGroundGradient2, ContentFrameBackGroundLinearGradientBrushOpacity, inversed: true);
        /// <summary>
        /// Same two stops as the normal content brush but with the highlighter opacity, e.g. 0.4
        /// instead of 1.
        /// </summary>
        public static LinearGradientBrush? ContentFrameBackGroundLinearGradientBrushHighlighter => BuildLinearGradientBrush(ContentFrameBackGroundGradient1, ContentFrameBackGroundGradient2, ContentFrameBackGroundLinearGradientBrushHighlighterOpacity, inversed: false);
        #endregion

        #region NotificationFrame Properties
        public static FontFamily? NotificationFrameFontFamily { get { return string.IsNullOrEmpty(CurrentTheme?.NotificationFrame?.FontFamily) ? null! : new FontFamily(CurrentTheme.NotificationFrame.FontFamily); } }
        public static double NotificationFrameFontSize => CurrentTheme?.NotificationFrame?.FontSize ?? 12;
        public static double NotificationFrameScale => CurrentTheme?.NotificationFrame?.Scale ?? 1.0;
        public static Brush? NotificationFrameForegroundColor => ParseColorBrush(CurrentTheme?.NotificationFrame?.ForegroundColor);
        public static Color? NotificationFrameBackGroundGradient1 => ParseColor(CurrentTheme?.NotificationFrame?.BackGroundGradient1);
        public static Color? NotificationFrameBackGroundGradient2 => ParseColor(CurrentTheme?.NotificationFrame?.BackGroundGradient2);
        public static double NotificationFrameBackGroundLinearGradientBrushOpacity => CurrentTheme?.NotificationFrame?.BackGroundLinearGradientBrushOpacity ?? 1.0;
        public static LinearGradientBrush? NotificationFrameBackGroundLinearGradientBrush => BuildLinearGradientBrush(NotificationFrameBackGroundGradient1, NotificationFrameBackGroundGradient2, NotificationFrameBackGroundLinearGradientBrushOpacity, inversed: false);
        public static LinearGradientBrush? NotificationFrameBackGroundLinearGradientBrushInversed => BuildLinearGradientBrush(NotificationFrameBackGroundGradient1, NotificationFrameBackGroundGradient2, NotificationFrameBackGroundLinearGradientBrushOpacity, inversed: true);
        #endregion

        #region Borders Properties
        public static Brush? BordersForegroundColor => ParseColorBrush(CurrentTheme?.Borders?.ForegroundColor);
        public static Color? BordersBackGroundGradient1 => ParseColor(CurrentTheme?.Borders?.BackGroundGradient1);
        public static Color? BordersBackGroundGradient2 => ParseColor(CurrentTheme?.Borders?.BackGroundGradient2);
        public static double BordersBackGroundLinearGradientBrushOpacity => CurrentTheme?.Borders?.BackGroundLinearGradientBrushOpacity ?? 1.0;
        public static LinearGradientBrush? BordersBackGroundLinearGradientBrush => BuildLinearGradientBrush(BordersBackGroundGradient1, BordersBackGroundGradient2, BordersBackGroundLinearGradientBrushOpacity, inversed: false);
        public static LinearGradientBrush? BordersBackGroundLinearGradientBrushInversed => BuildLinearGradientBrush(BordersBackGroundGradient1, BordersBackGroundGradient2, BordersBackGroundLinearGradientBrushOpacity, inversed: true);
        /// <summary>
        /// The 0.8 fallback applies only when Borders is absent. A Borders frame present without
        /// the field uses its initializer value of 0.4, so the two cases give different opacities.
        /// </summary>
        public static LinearGradientBrush? BordersBackGroundLinearGradientBrushHighlighter => BuildLinearGradientBrush(BordersBackGroundGradient1, BordersBackGroundGradient2, CurrentTheme?.Borders?.BackGroundLinearGradientBrushHighlighterOpacity ?? 0.8, inversed: false);
        #endregion
        #endregion
    }
}
