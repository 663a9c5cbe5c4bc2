/*
 * Builds the plugin tab tree by walking the plugins folder recursively, collecting plugins found
 * in each folder and nesting subfolder results beneath them. LoadTabsAsync works out the root
 * folder and hands it to BuildFolderTabsAsync, which calls itself once per subfolder.
 * CreatePluginTab turns each plugin into a tab. Every tab carries a TabMetadata tag whose paths
 * are relative to the plugins root, and each level's tabs are sorted by that tag.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows.Controls;
using System.Windows.Threading;
using BELBELIO.Core.Resources.Common;
using BELBELIO.Core.Resources.Services;

namespace BELBELIO.PluginHost.Services;

internal static class PluginLoader
{
    public static Task<List<TabItem>> LoadTabsAsync(Dispatcher dispatcher)
    {
        var basePluginDirectory = Utilities.exeFilePath;
        var base64Name = Path.GetFileNameWithoutExtension(Environment.ProcessPath) ?? "Application";
        // For a process file "App.exe", this gives "<exeFilePath>/App.Plugins"; "Application" is
        // used when the process path gives no name.
        var pluginsDirectory = Path.Combine(basePluginDirectory, $"{base64Name}.Plugins");
        // Does nothing if the folder already exists, so a first run gets an empty folder to scan.
        Directory.CreateDirectory(pluginsDirectory);
        Log($"Plugin loading started. Base directory: '{basePluginDirectory}'. Plugin directory: '{pluginsDirectory}'. Dispatcher access: {dispatcher.CheckAccess()}.");
        // The plugins root is passed twice: once as the folder to scan and once as the base that
        // every relative path is measured from.
        return BuildFolderTabsAsync(pluginsDirectory, pluginsDirectory, dispatcher);
    }

    private static async Task<List<TabItem>> BuildFolderTabsAsync(
        string directory,
        string pluginsDirectory,
        Dispatcher dispatcher)
    {
        if (!Directory.Exists(directory))
        {
            return [];
        }

        var tabs = new List<TabItem>();

        try
        {
            // Single throws when zero or several two-parameter Discover methods exist; the catch
            // below logs that, and subfolders are still scanned.
            var discoverMethod = typeof(PluginManager)
                .GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)
                .Single(method =>
                    method.Name == "Discover" &&
                    method.GetParameters().Length == 2);
            var discoveredPlugins = (IEnumerable<PluginMetadata>)discoverMethod.Invoke(null, [directory, dispatcher])!;
            Log($"BELBELIO.Core.Resources discovery completed for '{directory}'. Found {discoveredPlugins.Count()} plugin(s).");
            // Only plugins whose file sits directly in this folder are kept, so each plugin is
            // placed at its own folder's level even if Discover also reports nested files.
            foreach (var metadata in discoveredPlugins.Where(metadata => IsPluginInDirectory(metadata, directory)))
            {
                var tab = CreatePluginTab(metadata, pluginsDirectory);
                if (tab is not null)
                {
                    tabs.Add(tab);
                }
            }
        }
        catch (Exception exception)
        {
            LogException($"BELBELIO.Core.Resources discovery failed for '{directory}'.", exception);
        }

        foreach (var subdirectory in Directory.EnumerateDirectories(directory).OrderBy(path => path))
        {
            var childTabs = await BuildFolderTabsAsync(subdirectory, pluginsDirectory, dispatcher);
            if (childTabs.Count == 0)
            {
                continue;
            }

            // A lone plugin tab is lifted into the parent level instead of being wrapped. Its
            // SortKey becomes the folder path, for example "Tools" instead of "Tools/a.dll", so it
            // sorts where the folder would.
            if (childTabs.Count == 1 && childTabs[0].Content is not TabControl)
            {
                if (childTabs[0].Tag is TabMetadata tabMetadata)
                {
                    childTabs[0].Tag = tabMetadata with
                    {
                        SortKey = GetRelativePluginPath(subdirectory, pluginsDirectory)
                    };
                }
                tabs.Add(childTabs[0]);
                continue;
            }

            // Two or more tabs, or one tab that already holds a TabControl, get a folder tab named
            // after the subfolder.
            var childTabControl = new TabControl();
            foreach (var tab in childTabs)
            {
                childTabControl.Items.Add(tab);
            }

            tabs.Add(new TabItem
            {
                Header = Path.GetFileName(subdirectory),
                Content = childTabControl,
                Tag = new TabMetadata(
                    GetRelativePluginPath(subdirectory, pluginsDirectory),
                    GetRelativePluginPath(subdirectory, pluginsDirectory))
            });
        }

        // Tabs are ordered by SortKey without regard to case; a tab without TabMetadata falls back
        // to its header text.
        return tabs
            .OrderBy(tab => tab.Tag is TabMetadata metadata ? metadata.SortKey : tab.Header?.ToString(), StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    private static bool IsPluginInDirectory(PluginMetadata metadata, string directory)
    {
        // Both sides are made absolute so that relative and absolute spellings of the same folder
        // compare equal.
        var pluginDirectory = Path.GetDirectoryName(Path.GetFullPath(metadata.FilePath));
        var fullDirectory = Path.GetFullPath(directory);
        return string.Equals(pluginDirectory, fullDirectory, StringComparison.OrdinalIgnoreCase);
    }

    private static TabItem? CreatePluginTab(PluginMetadata metadata, string pluginsDirectory)
    {
        try
        {
            // Initialize runs before the name and control are read, and any failure drops only
            // this plugin by returning null.
            metadata.Instance.Initialize();
            var tabName = metadata.Instance is PluginBase pluginBase ? pluginBase.TabName : metadata.Instance.Name;
            return new TabItem
            {
                Header = string.IsNullOrWhiteSpace(tabName) ? Path.GetFileNameWithoutExtension(metadata.FilePath) : tabName,
                Content = metadata.Instance.GetExtensionControl(),
                Tag = new TabMetadata(
                    GetRelativePluginPath(metadata.FilePath, pluginsDirectory),
                    GetRelativePluginPath(metadata.FilePath, pluginsDirectory))
            };
        }
        catch (Exception exception)
        {
            LogException($"Plugin initialization or control creation failed for '{metadata.FilePath}'.", exception);
            return null;
        }
    }

    /// <summary>
    /// With the root "C:\P", the path "C:\P\Tools\a.dll" gives "Tools/a.dll"; forward slashes keep
    /// the keys the same on every platform.
    /// </summary>
    private static string GetRelativePluginPath(string path, string pluginsDirectory)
    {
        return Path.GetRelativePath(pluginsDirectory, Path.GetFullPath(path)).Replace(Path.DirectorySeparatorChar, '/');
    }

    private static void Log(string message)
    {
        Trace.WriteLine($"[PluginLoader] {message}");
    }

    private static void LogException(string context, Exception exception)
    {
        var builder = new StringBuilder(context);
        var current = exception;
        var level = 0;
        // Walks the InnerException chain and numbers each level from 0 for the outer exception, so
        // the whole chain goes into a single trace entry.
        while (current is not null)
        {
            builder.AppendLine();
            builder.AppendLine($"Inner exception level {level}: {current.GetType().FullName}");
            builder.AppendLine($"Message: {current.Message}");
            builder.AppendLine("Stack trace:");
            builder.AppendLine(current.StackTrace ?? "<no stack trace>");
            current = current.InnerException;
            level++;
        }

        Log(builder.ToString());
    }

    /// <summary>
    /// Both values start as the same relative path; only SortKey is replaced when a tab is lifted
    /// out of its folder.
    /// </summary>
    internal sealed record TabMetadata(string Identity, string SortKey);
}
