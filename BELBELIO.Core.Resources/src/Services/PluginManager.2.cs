/*
 * Finds plugin assemblies in a folder tree and gives each plugin its own JSON settings file.
 * PluginManager walks every DLL under the plugins folder and skips any path segment named Settings
 * or Logs. For each assembly it loads, it creates the first concrete IPlugin type that carries
 * BELBELIO_PluginAttribute, sorts every file into loaded, ignored or failed, and reports the
 * counts through Notifications. PluginSettingsService keeps a Settings folder beside a plugin
 * assembly, which is why discovery skips that name. Callers read the whole file with GetSettings,
 * change the JsonObject with Get, Set and Remove, and only Save writes it back.
 */
using BELBELIO.Core.Resources.Common;
using NotificationService;
using System.Collections.Frozen;
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace BELBELIO.Core.Resources.Services
{
    public class PluginManager
    {
        private static class Config
        {
            public const string PluginsFolderName = "Plugins";
            public const string DebugPrefix = "[PluginManager]";
            /// <summary>
            /// IsIgnoredDirectoryPath compares these names ignoring case.
            /// </summary>
            public static readonly string[] IgnoredDirectoryNames = ["Settings", "Logs"];
        }

        public static async Task<List<PluginMetadata>> DiscoverAsync(string? customFolderPath = null, Dispatcher? uiDispatcher = null)
        {
            // Discovery runs on the thread pool so the caller's UI thread is not blocked while
            // assemblies load. UserControl plugins are built through the application's dispatcher
            // when the caller gives none.
            uiDispatcher ??= Application.Current?.Dispatcher;
            // The list holds one entry per loaded file, in the order the DLLs were scanned.
            return await Task.Run(() => Discover(customFolderPath, uiDispatcher));
        }

        private static List<PluginMetadata> Discover(string? customFolderPath = null, Dispatcher? uiDispatcher = null)
        {
            List<PluginMetadata> plugins = [];

            // With no custom path, the folder is Plugins under Common.Utilities.exeFilePath.
            string pluginsFolder = customFolderPath ?? Path.Combine(Common.Utilities.exeFilePath, Config.PluginsFolderName);
            // When the chosen folder itself is named Settings or Logs, nothing is scanned or
            // created.
            if (IsIgnoredDirectoryPath(Path.GetFileName(pluginsFolder)))
            {
                return plugins;
            }

            Notifications.Raise($"Looking for plugins in: {pluginsFolder}");

            // A missing folder is created and an empty list is returned at once, so the first run
            // loads nothing even though the folder now exists.
            if (!Directory.Exists(pluginsFolder))
            {
                Notifications.Raise($"Plugins folder does not exist, creating: {pluginsFolder}");
                Directory.CreateDirectory(pluginsFolder);
                return plugins;
            }

            // Only whole path segments below the plugins folder named Settings or Logs are matched,
            // ignoring case, so DLLs inside plugin settings folders are never loaded.
            var dllFiles = Directory.GetFiles(pluginsFolder, "*.dll", SearchOption.AllDirectories)
                .Where(filePath => !IsIgnoredDirectoryPath(Path.GetRelativePath(pluginsFolder, Path.GetDirectoryName(filePath) ?? pluginsFolder)))
                .ToArray();
            Notifications.Raise($"Found {dllFiles.Length} DLL file(s)");

            int ignoredCount = 0;
            int failureCount = 0;
            // A file that is not a loadable managed assembly, or that holds no plugin type, counts
            // as ignored. Only a plugin type whose creation throws counts as a failure.
            foreach (var dllFile in dllFiles)
            {
                var loadResult = LoadPluginFromFile(dllFile, uiDispatcher);
                switch (loadResult.Status)
                {
                    case PluginLoadStatus.Loaded:
                        // Metadata is non-null here because CreatePluginMetadata sets it whenever
                        // it reports Loaded.
                        var metadata = loadResult.Metadata!;
                        plugins.Add(metadata);
                        Notifications.Raise($"✓ Loaded: {metadata.Instance.Name} v{metadata.Instance.Version} by {metadata.Instance.Author}");
                        break;
                    case PluginLoadStatus.Failed:
                        failureCount++;
                        Notifications.Raise($"✗ Error loading plugin {Path.GetFileName(dllFile)}: {loadResult.ErrorMessage}", AlertLevel.GeneralError, "BELBELIO Alert", null, false, true);
                        break;
                    case PluginLoadStatus.Ignored:
                    default:
                        ignoredCount++;
                        break;
                }
            }

            if (ignoredCount > 0)
            {
                Notifications.Raise($"Ignored {ignoredCount} non-plugin DLL(s).");
            }

            Notifications.Raise($"Plugin discovery complete: {plugins.Count} plugin(s) loaded; {ignoredCount} non-plugin DLL(s) ignored; {failureCount} plugin failure(s).");
            return plugins;
        }

        /// <summary>
        /// Splits on both separators and drops empty pieces. So Tools\settings\x64 is ignored
        /// because one segment equals Settings ignoring case, while SettingsBackup is kept because
        /// only whole segments match. A DLL directly in the plugins folder gives the relative path
        /// ".", which matches nothing.
        /// </summary>
        private static bool IsIgnoredDirectoryPath(string path)
        {
            return path
                .Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries)
                .Any(directory => Config.IgnoredDirectoryNames.Contains(directory, StringComparer.OrdinalIgnoreCase));
        }

        private static PluginLoadResult LoadPluginFromFile(string filePath, Dispatcher? uiDispatcher = null)
        {
            Assembly pluginAssembly;

            try
            {
                // Assembly.LoadFrom throws for native DLLs and other files that are not managed
                // assemblies, and those are treated as non-plugins rather than failures.
                pluginAssembly = Assembly.LoadFrom(filePath);
            }
            catch
            {
                return new PluginLoadResult(PluginLoadStatus.Ignored);
            }

            Type[] exportedTypes;
            try
            {
                // GetTypes throws ReflectionTypeLoadException when some types cannot load, for
                // example when a dependency is missing. ex.Types still holds the types that did
                // load, with null in place of the rest, so a plugin type can still be found among
                // them.
                exportedTypes = pluginAssembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                var loadedType = ex.Types.FirstOrDefault(type => type is not null && IsPluginType(type!));
                return loadedType is null
                    ? new PluginLoadResult(PluginLoadStatus.Ignored)
                    : CreatePluginMetadata(filePath, loadedType, uiDispatcher);
            }
            catch
            {
                return new PluginLoadResult(PluginLoadStatus.Ignored);
            }

            // Only the first matching type is used; any further plugin types in the same assembly
            // are not instantiated.
            var pluginType = exportedTypes.FirstOrDefault(IsPluginType);

            if (pluginType is not null)
            {
                return CreatePluginMetadata(filePath, pluginType, uiDispatcher);
            }

            return new PluginLoadResult(PluginLoadStatus.Ignored);
        }

        /// <summary>
        /// All three tests must pass: the type implements IPlugin, is neither an interface nor
        /// abstract, and carries BELBELIO_PluginAttribute. An IPlugin class without the attribute
        /// is treated as a non-plugin.
        /// </summary>
        private static bool IsPluginType(Type type)
        {
            return typeof(IPlugin).IsAssignableFrom(type)
                && type is { IsInterface: false, IsAbstract: false }
                && type.GetCustomAttribute<BELBELIO_PluginAttribute>() is not null;
        }

        private static PluginLoadResult CreatePluginMetadata(string filePath, Type pluginType, Dispatcher? uiDispatcher)
        {
            // Activator.CreateInstance needs an accessible parameterless constructor.
            // Dispatcher.Invoke waits until the constructor has run on the UI thread and rethrows
            // any exception from it here, so both construction paths end in the same catch and
            // report Failed with the exception message.
            try
            {
                // WPF controls must be created on the dispatcher's thread, and discovery runs on a
                // pool thread, so UserControl plugins are built through the dispatcher. With no
                // dispatcher (no running application) they are built on the pool thread like other
                // plugins.
                IPlugin pluginInstance = typeof(UserControl).IsAssignableFrom(pluginType) && uiDispatcher is not null
                    ? uiDispatcher.Invoke(() => (IPlugin)Activator.CreateInstance(pluginType)!)
                    : (IPlugin)Activator.CreateInstance(pluginType)!;
                string fileVersion = GetFileVersion(filePath);

                return new PluginLoadResult(
                    PluginLoadStatus.Loaded,
                    new PluginMetadata(pluginInstance, filePath, fileVersion));
            }
            catch (Exception ex)
            {
                return new PluginLoadResult(PluginLoadStatus.Failed, ErrorMessage: ex.Message);
            }
        }

        private static string GetFileVersion(string filePath)
        {
            try
            {
                var fileVersionInfo = System.Diagnostics.FileVersionInfo.GetVersionInfo(filePath);
                return !string.IsNullOrEmpty(fileVersionInfo.FileVersion)
                    ? fileVersionInfo.FileVersion
                    : "1.0.0.0";
            }
            catch
            {
                return "1.0.0.0";
            }
        }

        /// <summary>
        /// Ignored covers files that are not plugins at all and is counted apart from Failed, which
        /// Discover raises as an error alert per file.
        /// </summary>
        private enum PluginLoadStatus
        {
            Loaded,
            Ignored,
            Failed
        }

        /// <summary>
        /// Metadata is set only with Loaded and ErrorMessage only with Failed; an Ignored result
        /// carries neither.
        /// </summary>
        private readonly record struct PluginLoadResult(
            PluginLoadStatus Status,
            PluginMetadata? Metadata = null,
            string? ErrorMessage = null);
    }

    /// <summary>
    /// Each instance is bound to one JSON file chosen at construction and keeps no settings in
    /// memory. The JsonObject from GetSettings is the working copy that callers pass back into Get,
    /// Set, Remove and Save.
    /// </summary>
    public sealed class PluginSettingsService
    {
        /// <summary>
        /// PropertyNameCaseInsensitive affects only property names inside values that Get
        /// deserializes, not the top-level key lookup. WhenWritingNull drops null-valued properties
        /// when Set serializes an object.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            PropertyNameCaseInsensitive = true,
            WriteIndented = true,
            DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
        };

        private readonly string _settingsFilePath;

        public PluginSettingsService(Assembly pluginAssembly)
            : this(pluginAssembly, null, null)
        {
        }

        public PluginSettingsService(Assembly pluginAssembly, string? projectName)
            : this(pluginAssembly, projectName, null)
        {
        }

        /// <summary>
        /// Example: an assembly at Plugins\Foo\Foo.dll with no project name and no root gives
        /// Plugins\Foo\Settings\Foo.json. The Settings directory is created here, so an IO or
        /// permission error surfaces from the constructor rather than from GetSettings.
        /// </summary>
        public PluginSettingsService(Assembly pluginAssembly, string? projectName, string? settingsRoot)
        {
            ArgumentNullException.ThrowIfNull(pluginAssembly);

            string? root = settingsRoot;
            if (string.IsNullOrWhiteSpace(root))
            {
                var assemblyDirectory = pluginAssembly.Location;
                // Location is empty for an assembly loaded without a file, such as one loaded from
                // a byte array, so the default root cannot be derived.
                if (string.IsNullOrWhiteSpace(assemblyDirectory))
                {
                    throw new ArgumentException("The plugin assembly must have a file location.", nameof(pluginAssembly));
                }

                root = Path.GetDirectoryName(assemblyDirectory);
            }

            if (string.IsNullOrWhiteSpace(root))
            {
                throw new ArgumentException("The settings root must have a directory.", nameof(settingsRoot));
            }

            string settingsDirectory = Path.Combine(root, "Settings");
            Directory.CreateDirectory(settingsDirectory);

            // A blank projectName falls back to the assembly's simple name. Either way, invalid
            // file-name characters become underscores, so on Windows My:Plugin is stored as
            // My_Plugin.json.
            string configName = SanitizeFileName(string.IsNullOrWhiteSpace(projectName)
                ? pluginAssembly.GetName().Name!
                : projectName);

            _settingsFilePath = Path.Combine(settingsDirectory, configName + ".json");
        }

        /// <summary>
        /// A present file must parse to a JSON object. An empty file, malformed text, or a
        /// top-level array or literal is reported as Failed with a notification instead of
        /// throwing.
        /// </summary>
        public SettingsResult<JsonObject> GetSettings()
        {
            if (!File.Exists(_settingsFilePath))
            {
                try
                {
                    File.WriteAllText(_settingsFilePath, "{}");
                    // The new object is not linked to the file; edits reach disk only through
                    // Save.
                    return new SettingsResult<JsonObject>(new JsonObject(), SettingsResultStatus.Success);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    return LogFailure<JsonObject>("Unable to create the plugin settings file.", ex);
                }
            }

            try
            {
                var json = File.ReadAllText(_settingsFilePath);
                var parsed = JsonNode.Parse(json) as JsonObject;

                if (parsed is null)
                {
                    return LogFailure<JsonObject>("The plugin settings file does not contain a JSON object.");
                }

                return new SettingsResult<JsonObject>(parsed, SettingsResultStatus.Success);
            }
            catch (JsonException ex)
            {
                return LogFailure<JsonObject>("The plugin settings file contains invalid JSON.", ex);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return LogFailure<JsonObject>("Unable to read the plugin settings file.", ex);
            }
        }

        /// <summary>
        /// A missing key and a key holding JSON null both give Missing with default(T), so a value
        /// set to null through Set reads back as Missing. Example: with {"Count":5}, Get&lt;int&gt;
        /// on Count yields Success with 5, while Get&lt;bool&gt; hits a JsonException and returns
        /// Failed.
        /// </summary>
        public SettingsResult<T> Get<T>(JsonObject config, string key)
        {
            if (config is null)
            {
                return Invalid<T>("A settings configuration is required.");
            }

            if (!IsValidKey(key))
            {
                return Invalid<T>("A setting key is required.");
            }

            if (!config.TryGetPropertyValue(key, out var value) || value is null)
            {
                return new SettingsResult<T>(default, SettingsResultStatus.Missing);
            }

            try
            {
                // Type mismatches raise JsonException and unusable target types raise
                // InvalidOperationException, and both become Failed. Other exception types
                // propagate to the caller.
                return new SettingsResult<T>(value.Deserialize<T>(JsonOptions), SettingsResultStatus.Success);
            }
            catch (Exception ex) when (ex is JsonException or InvalidOperationException)
            {
                return LogFailure<T>($"The setting '{key}' could not be converted to the requested type.", ex);
            }
        }

        /// <summary>
        /// Overwrites any existing value under the key and changes only the in-memory object;
        /// nothing is written until Save. A null value is stored as JSON null, which Get then
        /// reports as Missing.
        /// </summary>
        public SettingsResult Set<T>(JsonObject config, string key, T value)
        {
            if (config is null)
            {
                return Invalid("A settings configuration is required.");
            }

            if (!IsValidKey(key))
            {
                return Invalid("A setting key is required.");
            }

            try
            {
                config[key] = JsonSerializer.SerializeToNode(value, JsonOptions);
                return new SettingsResult(SettingsResultStatus.Success);
            }
            catch (Exception ex) when (ex is JsonException or NotSupportedException)
            {
                return LogFailure("The setting could not be serialized.", ex);
            }
        }

        /// <summary>
        /// Missing means the key was not present, and the object is left unchanged.
        /// </summary>
        public SettingsResult Remove(JsonObject config, string key)
        {
            if (config is null)
            {
                return Invalid("A settings configuration is required.");
            }

            if (!IsValidKey(key))
            {
                return Invalid("A setting key is required.");
            }

            return config.Remove(key)
                ? new SettingsResult(SettingsResultStatus.Success)
                : new SettingsResult(SettingsResultStatus.Missing);
        }

        /// <summary>
        /// Writes the whole object to a temporary file beside the target, then swaps it in, so a
        /// failed write leaves the previous file intact. The finally block deletes the temporary
        /// file whenever it still exists, such as after a failed write or Replace.
        /// </summary>
        public SettingsResult Save(JsonObject config)
        {
            if (config is null)
            {
                return Invalid("A settings configuration is required.");
            }

            // The N format gives 32 hex digits without hyphens, so each save gets its own
            // temporary file name.
            string temporaryFilePath = $"{_settingsFilePath}.{Guid.NewGuid():N}.tmp";
            try
            {
                File.WriteAllText(temporaryFilePath, config.ToJsonString(JsonOptions));
                // File.Replace needs an existing destination, so the first save uses File.Move
                // instead.
                if (File.Exists(_settingsFilePath))
                {
                    File.Replace(temporaryFilePath, _settingsFilePath, null);
                }
                else
                {
                    File.Move(temporaryFilePath, _settingsFilePath);
                }

                return new SettingsResult(SettingsResultStatus.Success);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
            {
                return LogFailure("Unable to save the plugin settings file.", ex);
            }
            finally
            {
                if (File.Exists(temporaryFilePath))
                {
                    File.Delete(temporaryFilePath);
                }
            }
        }

        /// <summary>
        /// Null, empty and whitespace-only keys are rejected; any other string, including one with
        /// surrounding spaces, is used as is.
        /// </summary>
        private static bool IsValidKey(string? key)
            => !string.IsNullOrWhiteSpace(key);

        /// <summary>
        /// Invalid results raise no notification, unlike LogFailure; they are returned for bad
        /// arguments.
        /// </summary>
        private static SettingsResult Invalid(string message)
            => new(SettingsResultStatus.Invalid, message);

        private static SettingsResult<T> Invalid<T>(string message)
            => new(default, SettingsResultStatus.Invalid, message);

        /// <summary>
        /// Hands the notification to the non-generic overload, discards its result, and returns
        /// default(TResult) with Failed.
        /// </summary>
        private static SettingsResult<TResult> LogFailure<TResult>(
            string message,
            Exception? exception = null)
        {
            LogFailure(message, exception);
            return new SettingsResult<TResult>(default, SettingsResultStatus.Failed, message);
        }

        /// <summary>
        /// The alert text appends the exception message, while the returned result carries only the
        /// plain message.
        /// </summary>
        private static SettingsResult LogFailure(string message, Exception? exception = null)
        {
            string detail = exception is null ? message : $"{message} {exception.Message}";
            NotificationService.Notifications.Raise(
                detail,
                AlertLevel.GeneralError,
                "BELBELIO Alert",
                null,
                false,
                true);
            return new SettingsResult(SettingsResultStatus.Failed, message);
        }

        /// <summary>
        /// A blank name becomes Plugin. Each character found in Path.GetInvalidFileNameChars, which
        /// differs by platform, is replaced one for one, so the length never changes.
        /// </summary>
        private static string SanitizeFileName(string name)
        {
            string safeName = string.IsNullOrWhiteSpace(name) ? "Plugin" : name;
            char[] invalidCharacters = Path.GetInvalidFileNameChars();
            return new string(safeName.Select(character => invalidCharacters.Contains(character) ? '_' : character).ToArray());
        }
    }
}
