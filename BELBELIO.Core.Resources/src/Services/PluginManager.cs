/*
 * Scans a plugins folder for DLLs, loads each one as an assembly and turns the first concrete,
 * attributed IPlugin type found in it into a PluginMetadata entry. DiscoverAsync runs Discover on
 * the thread pool. Discover walks the candidate files and hands each to LoadPluginFromFile, which
 * sorts the file into loaded, ignored or failed through a PluginLoadResult. CreatePluginMetadata
 * builds the plugin instance and reads the file version. Progress and errors go out as
 * notifications, and a missing plugins folder is created and yields an empty list.
 */
using BELBELIO.Core.Resources.Common;
using BELBELIO.Core.Resources.Models;
using System.Diagnostics;
using System.Reflection;
using System.Windows.Threading;

namespace BELBELIO.Core.Resources.Services
{
    public class PluginManager
    {
        /// <summary>
        /// The result is always Success, with the count in the message. Exceptions thrown inside
        /// Discover, such as from directory access, are rethrown by the await rather than returned
        /// as a failed result.
        /// </summary>
        public static async Task<ServiceResult<List<PluginMetadata>>> DiscoverAsync(string? customFolderPath = null, Dispatcher? uiDispatcher = null)
        {
            // Runs the scan on a thread-pool thread so the caller is not blocked during assembly
            // loading. UserControl plugins are then built through the application's dispatcher
            // when the caller gives none.
            uiDispatcher ??= System.Windows.Application.Current?.Dispatcher;
            var plugins = await Task.Run(() => Discover(customFolderPath, uiDispatcher));
            return new(ResultStatus.Success, plugins, $"Discovered {plugins.Count} plugin(s).");
        }

        private static List<PluginMetadata> Discover(string? customFolderPath = null, Dispatcher? uiDispatcher = null)
        {
            List<PluginMetadata> plugins = new List<PluginMetadata>();
            // With no custom folder, the scan path is the Plugins folder under
            // Utilities.exeFilePath.
            string scanPath = customFolderPath ?? Path.Combine(Utilities.exeFilePath, Config.PluginsFolderName);

            // Only the scan folder's own name is checked here. A custom folder named "logs"
            // returns an empty list with no notification, but an ignored name higher up the path
            // does not stop the scan.
            if (IsIgnoredDirectoryPath(Path.GetFileName(scanPath)))
            {
                return plugins;
            }

            NotificationService.Notifications.Raise($"Looking for plugins in: {scanPath}");

            if (!Directory.Exists(scanPath))
            {
                NotificationService.Notifications.Raise($"Plugins folder does not exist, creating: {scanPath}");
                // The new folder is empty, so the method returns right away. A later call will
                // scan it.
                Directory.CreateDirectory(scanPath);
                return plugins;
            }

            // Searches every subfolder, but drops any DLL with an ignored folder name anywhere in
            // its directory path below the scan folder, e.g. Plugins/Foo/Settings/x.dll.
            string[] pluginCandidates = Directory.GetFiles(scanPath, "*.dll", SearchOption.AllDirectories)
                .Where(filePath => !IsIgnoredDirectoryPath(Path.GetRelativePath(scanPath, Path.GetDirectoryName(filePath) ?? scanPath)))
                .ToArray();
            NotificationService.Notifications.Raise($"Found {pluginCandidates.Length} DLL file(s)");

            int ignoredCount = 0;
            int failureCount = 0;
            // Files are handled one at a time in the order GetFiles returns them. Each file adds
            // to exactly one of the loaded list, the failure count or the ignored count.
            foreach (string dll in pluginCandidates)
            {
                PluginLoadResult result = LoadPluginFromFile(dll, uiDispatcher);
                switch (result.Status)
                {
                    case PluginLoadStatus.Loaded:
                        // A Loaded result is only built in CreatePluginMetadata, always with
                        // metadata attached, so Metadata is set here.
                        PluginMetadata metadata = result.Metadata!;
                        plugins.Add(metadata);
                        NotificationService.Notifications.Raise($"✓ Loaded: {metadata.Instance.Name} v{metadata.Instance.Version} by {metadata.Instance.Author}");
                        break;
                    case PluginLoadStatus.Failed:
                        failureCount++;
                        NotificationService.Notifications.Raise($"✗ Error loading plugin {Path.GetFileName(dll)}: {result.ErrorMessage}", NotificationService.AlertLevel.GeneralError, "BELBELIO Alert", null, false, true);
                        break;
                    // This branch covers Ignored: DLLs that cannot be loaded or hold no plugin
                    // type. They are counted but not reported one by one.
                    default:
                        ignoredCount++;
                        break;
                }
            }

            if (ignoredCount > 0)
            {
                NotificationService.Notifications.Raise($"Ignored {ignoredCount} non-plugin DLL(s).");
            }

            NotificationService.Notifications.Raise($"Plugin discovery complete: {plugins.Count} plugin(s) loaded; {ignoredCount} non-plugin DLL(s) ignored; {failureCount} plugin failure(s).");
            return plugins;
        }

        private static bool IsIgnoredDirectoryPath(string path)
        {
            // Compares whole path segments, ignoring case, so "logs" matches but "MyLogs" does
            // not. Every segment of the given path is checked, so callers pass only the plugins
            // folder's own name or the part below it.
            return path.Split(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries)
                .Any(directory => Config.IgnoredDirectoryNames.Contains(directory, StringComparer.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Carries a file's outcome. Metadata is set only for Loaded and ErrorMessage only for
        /// Failed.
        /// </summary>
        private readonly record struct PluginLoadResult(PluginLoadStatus Status, PluginMetadata? Metadata = null, string? ErrorMessage = null);

        private enum PluginLoadStatus
        {
            Loaded,
            Ignored,
            Failed
        }

        static PluginLoadResult LoadPluginFromFile(string filePath, Dispatcher? uiDispatcher = null)
        {
            Assembly assembly;
            try
            {
                // Any load error, for example a native DLL that is not a .NET assembly, marks the
                // file as ignored rather than failed.
                assembly = Assembly.LoadFrom(filePath);
            }
            catch
            {
                return new PluginLoadResult(PluginLoadStatus.Ignored);
            }

            Type[] loadedTypes;
            try
            {
                loadedTypes = assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                // When some types fail to load, the exception's Types array holds null in their
                // place. The first loadable plugin type is still used, so a partly broken assembly
                // can still yield a plugin.
                Type? partiallyLoadedType = ex.Types.FirstOrDefault(type => type is not null && IsPluginType(type));
                return partiallyLoadedType is null
                    ? new PluginLoadResult(PluginLoadStatus.Ignored)
                    : CreatePluginMetadata(filePath, partiallyLoadedType, uiDispatcher);
            }
            catch
            {
                return new PluginLoadResult(PluginLoadStatus.Ignored);
            }

            // Only the first plugin type in an assembly is used, and any further plugin types in
            // the same DLL are not loaded.
            Type? pluginType = loadedTypes.FirstOrDefault(IsPluginType);
            return pluginType is not null
                ? CreatePluginMetadata(filePath, pluginType, uiDispatcher)
                : new PluginLoadResult(PluginLoadStatus.Ignored);
        }

        /// <summary>
        /// A plugin must implement IPlugin, be a concrete class and carry BELBELIO_PluginAttribute.
        /// </summary>
        private static bool IsPluginType(Type type)
        {
            // IsAssignableFrom is also true for IPlugin itself and for abstract implementations.
            // The interface and abstract checks exclude those, because Activator needs a concrete
            // type.
            return typeof(IPlugin).IsAssignableFrom(type) &&
                   !type.IsInterface &&
                   !type.IsAbstract &&
                   type.GetCustomAttribute<BELBELIO_PluginAttribute>() is not null;
        }

        private static PluginLoadResult CreatePluginMetadata(string filePath, Type pluginType, Dispatcher? uiDispatcher)
        {
            try
            {
                // WPF controls must be created on the thread that owns them, so UserControl
                // plugins are built through the dispatcher. Without a dispatcher (no running
                // application) they are built on the calling thread.
                var instance = typeof(System.Windows.Controls.UserControl).IsAssignableFrom(pluginType) && uiDispatcher is not null
                    ? uiDispatcher.Invoke(() => (IPlugin)Activator.CreateInstance(pluginType)!)
                    : (IPlugin)Activator.CreateInstance(pluginType)!;
                // The file version is read after the instance is created, so a constructor that
                // throws leaves the file marked Failed without reading it.
                var fileVersion = GetFileVersion(filePath);

                return new PluginLoadResult(
                    PluginLoadStatus.Loaded,
                    new PluginMetadata(instance, filePath, fileVersion));
            }
            catch (Exception ex)
            {
                // Constructor exceptions reach here wrapped by Activator in a
                // TargetInvocationException, so the message reported may be the wrapper's rather
                // than the constructor's.
                return new PluginLoadResult(PluginLoadStatus.Failed, ErrorMessage: ex.Message);
            }
        }

        static string GetFileVersion(string filePath)
        {
            try
            {
                var versionInfo = FileVersionInfo.GetVersionInfo(filePath);
                return !string.IsNullOrEmpty(versionInfo.FileVersion) ? versionInfo.FileVersion : "1.0.0.0";
            }
            catch
            {
                return "1.0.0.0";
            }
        }

        private static class Config
        {
            public const string PluginsFolderName = "Plugins";
            public const string DebugPrefix = "[PluginManager]";
            /// <summary>
            /// These names are compared case-insensitively as whole folder names. "Settings" is
            /// also the folder PluginSettingsService writes into, so DLLs placed there are not
            /// scanned.
            /// </summary>
            public static readonly string[] IgnoredDirectoryNames = { "Settings", "Logs" };
        }
    }
}
