/*
 * Keeps one plugin's settings as a JSON object in a file named after the project or assembly,
 * inside a Settings folder under a chosen root or the assembly's folder. The constructor fixes the
 * file path and creates the folder. GetSettings loads the object or creates an empty file, Get,
 * Set and Remove change only that in-memory JsonObject, and Save writes it back. Changes made with
 * Set or Remove last only after Save is called. Each operation returns a ServiceResult of Success,
 * Missing, Invalid or Failed, and failures also raise an error notification.
 */
using System.Reflection;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using BELBELIO.Core.Resources.Models;

namespace BELBELIO.Core.Resources.Services
{
    /// <summary>
    /// IsSuccess is true only when Status is Success. ErrorMessage is optional.
    /// </summary>
    public readonly record struct SettingsResult(
        SettingsResultStatus Status,
        string? ErrorMessage = null)
    {
        public bool IsSuccess => Status == SettingsResultStatus.Success;
    }

    public readonly record struct SettingsResult<T>(
        T? Value,
        SettingsResultStatus Status,
        string? ErrorMessage = null)
    {
        public bool IsSuccess => Status == SettingsResultStatus.Success;
    }

    public sealed class PluginSettingsService
    {
        private readonly string _settingsFilePath;
        /// <summary>
        /// The options are shared by all reads and writes. Property names match case-insensitively
        /// when typed values are read, output is indented, and null properties of serialized
        /// objects are left out.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            PropertyNameCaseInsensitive = true,
            WriteIndented = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
        };

        /// <summary>
        /// Creates settings storage for the plugin assembly's project.
        /// </summary>
        public PluginSettingsService(Assembly pluginAssembly)
            : this(pluginAssembly, projectName: null, settingsRoot: null)
        {
        }

        public PluginSettingsService(Assembly pluginAssembly, string? projectName)
            : this(pluginAssembly, projectName, settingsRoot: null)
        {
        }

        /// <summary>
        /// A non-blank settingsRoot wins. Otherwise the assembly's own folder is used, which
        /// requires a file location, so an assembly loaded from bytes with an empty Location throws
        /// here.
        /// </summary>
        public PluginSettingsService(Assembly pluginAssembly, string? projectName, string? settingsRoot)
        {
            ArgumentNullException.ThrowIfNull(pluginAssembly);

            var rootDirectory = settingsRoot;
            if (string.IsNullOrWhiteSpace(rootDirectory))
            {
                var assemblyLocation = pluginAssembly.Location;
                if (string.IsNullOrWhiteSpace(assemblyLocation))
                {
                    throw new ArgumentException(
                        "The plugin assembly must have a file location.",
                        nameof(pluginAssembly));
                }

                rootDirectory = Path.GetDirectoryName(assemblyLocation);
            }

            if (string.IsNullOrWhiteSpace(rootDirectory))
            {
                throw new ArgumentException("The settings root must have a directory.", nameof(settingsRoot));
            }

            // For example, an assembly at Plugins/Foo/Foo.dll with no project name stores its
            // settings in Plugins/Foo/Settings/Foo.json.
            var settingsDirectory = Path.Combine(rootDirectory, "Settings");
            Directory.CreateDirectory(settingsDirectory);

            // A blank project name falls back to the assembly's simple name.
            var fileName = SanitizeFileName(string.IsNullOrWhiteSpace(projectName)
                ? pluginAssembly.GetName().Name
                : projectName);
            _settingsFilePath = Path.Combine(settingsDirectory, fileName + ".json");
        }

        /// <summary>
        /// Loads the plugin configuration. If the file does not exist, it is created.
        /// </summary>
        public ServiceResult<JsonObject> GetSettings()
        {
            // A first call writes "{}" and returns a fresh empty object, so callers get a usable
            // object even before any settings have been saved.
            if (!File.Exists(_settingsFilePath))
            {
                try
                {
                    File.WriteAllText(_settingsFilePath, "{}");
                    return new ServiceResult<JsonObject>(ResultStatus.Success, new JsonObject(), "Created the plugin settings file.");
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    return LogFailure<JsonObject>("Unable to create the plugin settings file.", ex);
                }
            }

            try
            {
                var json = File.ReadAllText(_settingsFilePath);
                // Valid JSON that is not an object, such as an array, a number or a literal null,
                // yields null here and is reported as Failed rather than as invalid JSON.
                var configuration = JsonNode.Parse(json) as JsonObject;
                return configuration is null
                    ? LogFailure<JsonObject>("The plugin settings file does not contain a JSON object.")
                    : new ServiceResult<JsonObject>(ResultStatus.Success, configuration, "Loaded the plugin settings.");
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
        /// Reads and converts a setting value for the supplied key.
        /// </summary>
        public ServiceResult<T> Get<T>(JsonObject config, string key)
        {
            if (config is null)
            {
                return Invalid<T>("A settings configuration is required.");
            }

            if (!IsValidKey(key))
            {
                return Invalid<T>("A setting key is required.");
            }

            // An absent key and a key holding JSON null are both reported as Missing, with a
            // default value.
            if (!config.TryGetPropertyValue(key, out var node) || node is null)
            {
                return new ServiceResult<T>(ResultStatus.Missing, default!, $"The setting '{key}' was not found.");
            }

            try
            {
                // A value that does not fit T, for example the string "abc" read as int, throws
                // JsonException and becomes Failed with a default value.
                var value = node.Deserialize<T>(JsonOptions);
                return new ServiceResult<T>(ResultStatus.Success, value!, $"Read the setting '{key}'.");
            }
            catch (JsonException ex)
            {
                return LogFailure<T>($"The setting '{key}' could not be converted to the requested type.", ex);
            }
            catch (InvalidOperationException ex)
            {
                return LogFailure<T>($"The setting '{key}' could not be converted to the requested type.", ex);
            }
        }

        /// <summary>
        /// Sets a setting value for the given key. Values are converted to JSON nodes automatically.
        /// </summary>
        public ServiceResult<object?> Set<T>(JsonObject config, string key, T value)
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
                // Assigning replaces any existing value for the key. A null value is stored as a
                // null node, which Get then reports as Missing.
                config[key] = JsonSerializer.SerializeToNode(value, JsonOptions);
                return new ServiceResult<object?>(ResultStatus.Success, null, $"Set the setting '{key}'.");
            }
            catch (Exception ex) when (ex is JsonException or NotSupportedException)
            {
                return LogFailure("The setting could not be serialized.", ex);
            }
        }

        /// <summary>
        /// Removes a single setting by its key.
        /// </summary>
        public ServiceResult<object?> Remove(JsonObject config, string key)
        {
            if (config is null)
            {
                return Invalid("A settings configuration is required.");
            }

            if (!IsValidKey(key))
            {
                return Invalid("A setting key is required.");
            }

            // Remove returns false when the key is absent, which maps to Missing rather than to a
            // failure.
            var removed = config.Remove(key);
            return removed
                ? new ServiceResult<object?>(ResultStatus.Success, null, $"Removed the setting '{key}'.")
                : new ServiceResult<object?>(ResultStatus.Missing, null, $"The setting '{key}' was not found.");
        }

        /// <summary>
        /// Saves the config to file
        /// </summary>
        public ServiceResult<object?> Save(JsonObject config)
        {
            if (config is null)
            {
                return Invalid("A settings configuration is required.");
            }

            // The temporary file sits beside the target and gets a unique name, such as
            // Foo.json.<32 hex digits>.tmp. A failed write therefore leaves the existing settings
            // file untouched.
            var temporaryFilePath = $"{_settingsFilePath}.{Guid.NewGuid():N}.tmp";

            try
            {
                File.WriteAllText(temporaryFilePath, config.ToJsonString(JsonOptions));

                if (File.Exists(_settingsFilePath))
                {
                    // File.Replace needs an existing destination, which is why the first save
                    // falls back to Move.
                    File.Replace(temporaryFilePath, _settingsFilePath, destinationBackupFileName: null);
                }
                else
                {
                    File.Move(temporaryFilePath, _settingsFilePath);
                }

                return new ServiceResult<object?>(ResultStatus.Success, null, "Saved the plugin settings file.");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
            {
                return LogFailure("Unable to save the plugin settings file.", ex);
            }
            finally
            {
                // After a successful Replace or Move the temporary file is gone. It remains only
                // when a step failed, and then it is removed here.
                if (File.Exists(temporaryFilePath))
                {
                    File.Delete(temporaryFilePath);
                }
            }
        }

        private static bool IsValidKey(string? key) => !string.IsNullOrWhiteSpace(key);

        private static ServiceResult<object?> Invalid(string message) =>
            new(ResultStatus.Invalid, null, message);

        private static ServiceResult<T> Invalid<T>(string message) =>
            new(ResultStatus.Invalid, default!, message);

        /// <summary>
        /// Raises the notification through the non-generic overload, then returns Failed with a
        /// default value of T.
        /// </summary>
        private static ServiceResult<T> LogFailure<T>(string message, Exception? exception = null)
        {
            LogFailure(message, exception);
            return new ServiceResult<T>(ResultStatus.Failed, default!, message);
        }

        private static ServiceResult<object?> LogFailure(string message, Exception? exception = null)
        {
            // The notification includes the exception text, but the returned Message holds
            // only the plain message.
            var errorMessage = exception is null ? message : $"{message} {exception.Message}";
            NotificationService.Notifications.Raise(errorMessage, NotificationService.AlertLevel.GeneralError, "BELBELIO Alert", null, false, true);
            return new ServiceResult<object?>(ResultStatus.Failed, null, message);
        }

        private static string SanitizeFileName(string? name)
        {
            // A null or blank name becomes "Plugin". Each character that is not valid in a file
            // name is replaced with an underscore, so "A/B" becomes "A_B".
            var value = string.IsNullOrWhiteSpace(name) ? "Plugin" : name;
            var invalidCharacters = Path.GetInvalidFileNameChars();
            return new string(value.Select(character =>
                invalidCharacters.Contains(character) ? '_' : character).ToArray());
        }
    }
}
