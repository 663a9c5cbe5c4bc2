/*
 * Builds the host's plugin tabs from the folder '<exe name>.Plugins' inside Utilities.exeFilePath.
 * LoadTabsAsync has PluginManager discover plugins there, then BuildFolderTabs walks the folder
 * tree. It makes a tab for each plugin file that sits directly in a folder, and turns each
 * subfolder into a tab that holds its own TabControl. The caller's plugins list receives the
 * metadata of each plugin whose tab was created. Failures go to Trace with their inner exceptions
 * and are also raised as notifications.
 */
using System.Diagnostics;
using System.Text;
using System.Windows.Controls;
using System.Windows.Threading;
using BELBELIO.Core.Resources.Common;
using BELBELIO.Core.Resources.Models;
using BELBELIO.Core.Resources.Services;

namespace BELBELIO.PluginHost.Services;

internal static class PluginLoader
{
    /// <summary>
    /// Shown by MainTabView in place of the tabs when loading them fails.
    /// </summary>
    public static string ErrorMessage => "The plugin tabs could not be loaded.";

    public static async Task<List<TabItem>> LoadTabsAsync(Dispatcher dispatcher, List<PluginMetadata> plugins)
    {
        string appDirectory = Utilities.exeFilePath;
        string applicationName = Path.GetFileNameWithoutExtension(Utilities.exeFileInfo.Name);
        string pluginsDirectory = Path.Combine(appDirectory, $"{applicationName}.Plugins");

        Log($"Plugin loading started. Base directory: '{appDirectory}'. Plugin directory: '{pluginsDirectory}'. Dispatcher access: {dispatcher.CheckAccess()}.");

        // A non-success status is only reported, and any data that discovery still returned is
        // used. Null data yields no tabs and leaves plugins untouched.
        var pluginResult = await PluginManager.DiscoverAsync(pluginsDirectory, dispatcher);
        if (pluginResult.Status != ResultStatus.Success)
            NotificationService.Notifications.Raise(pluginResult.Message);

        if (pluginResult.Data is null)
            return [];

        return BuildFolderTabs(pluginsDirectory, pluginsDirectory, pluginResult.Data, plugins);
    }

    /// <summary>
    /// directory is the folder being built, while pluginsDirectory stays the root for all relative
    /// paths.
    /// </summary>
    private static List<TabItem> BuildFolderTabs(
        string directory,
        string pluginsDirectory,
        IReadOnlyList<PluginMetadata> discoveredPlugins,
        List<PluginMetadata> plugins)
    {
        List<TabItem> items = [];

        foreach (PluginMetadata metadata in discoveredPlugins.Where(metadata => IsPluginInDirectory(metadata, directory)))
        {
            TabItem? tab = CreatePluginTab(metadata, pluginsDirectory);
            if (tab is not null)
            {
                items.Add(tab);
                plugins.Add(metadata);
            }
        }

        foreach (string childDirectory in Directory.EnumerateDirectories(directory).OrderBy(path => path))
        {
            List<TabItem> childItems = BuildFolderTabs(childDirectory, pluginsDirectory, discoveredPlugins, plugins);
            if (childItems.Count == 0)
                continue;

            // A lone plugin tab is lifted into the parent instead of getting its own folder, and
            // its SortKey becomes the folder path so it sorts where the folder would. Example:
            // Tools holding only A.dll gives tab A with Identity 'Tools/A.dll' and SortKey
            // 'Tools'.
            if (childItems.Count == 1 && childItems[0].Content is not TabControl)
            {
                if (childItems[0].Tag is TabMetadata existingTag)
                    childItems[0].Tag = existingTag with { SortKey = GetRelativePluginPath(childDirectory, pluginsDirectory) };

                items.Add(childItems[0]);
                continue;
            }

            TabControl childTabs = new();
            foreach (TabItem tab in childItems)
                childTabs.Items.Add(tab);

            // Folder tabs carry the relative folder path as both Identity and SortKey, with
            // IsFolder true.
            items.Add(new TabItem
            {
                Header = Path.GetFileName(childDirectory),
                Content = childTabs,
                Tag = new TabMetadata(
                    GetRelativePluginPath(childDirectory, pluginsDirectory),
                    GetRelativePluginPath(childDirectory, pluginsDirectory),
                    true)
            });
        }

        // Plugin and folder tabs sort together by SortKey, ignoring case, so folder 'A' comes
        // before file 'b.dll'.
        return items
            .OrderBy(tab => tab.Tag is TabMetadata metadata ? metadata.SortKey : tab.Header?.ToString(), StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Only plugins whose file sits directly in directory match, not ones in its subfolders. Both
    /// paths are made full and compared ignoring case.
    /// </summary>
    private static bool IsPluginInDirectory(PluginMetadata metadata, string directory)
    {
        string pluginDirectory = Path.GetDirectoryName(Path.GetFullPath(metadata.FilePath))!;
        string fullDirectory = Path.GetFullPath(directory);
        return string.Equals(pluginDirectory, fullDirectory, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns null when the plugin throws, so the plugin is skipped and not added to plugins. A
    /// blank TabName or Name falls back to the file name without its extension.
    /// </summary>
    private static TabItem? CreatePluginTab(PluginMetadata metadata, string pluginsDirectory)
    {
        try
        {
            // Exceptions from Initialize or GetExtensionControl are caught below, and that plugin
            // is skipped.
            metadata.Instance.Initialize();
            string tabName = metadata.Instance is PluginBase pluginBase
                ? pluginBase.TabName
                : metadata.Instance.Name;
            return new TabItem
            {
                Header = string.IsNullOrWhiteSpace(tabName)
                    ? Path.GetFileNameWithoutExtension(metadata.FilePath)
                    : tabName,
                Content = metadata.Instance.GetExtensionControl(),
                Tag = new TabMetadata(
                    GetRelativePluginPath(metadata.FilePath, pluginsDirectory),
                    GetRelativePluginPath(metadata.FilePath, pluginsDirectory))
            };
        }
        catch (Exception exception)
        {
            ReportPluginFailure(metadata, "initialization or control creation", exception);
            return null;
        }
    }

    /// <summary>
    /// Internal so other host code can report plugin failures the same way. The notification
    /// carries the exception's ToString with isAssertion set.
    /// </summary>
    internal static void ReportPluginFailure(PluginMetadata plugin, string stage, Exception exception)
    {
        string context = $"Plugin {stage} failed for '{plugin.Instance.GetType().FullName}' in '{plugin.FilePath}'.";
        LogException(context, exception);
        NotificationService.Notifications.Raise($"{context} {exception}", isAssertion: true);
    }

    /// <summary>
    /// Example: root C:\App\App.Plugins and file C:\App\App.Plugins\Tools\A.dll give 'Tools/A.dll'.
    /// </summary>
    private static string GetRelativePluginPath(string path, string pluginsDirectory)
    {
        return Path.GetRelativePath(pluginsDirectory, Path.GetFullPath(path))
            .Replace(Path.DirectorySeparatorChar, '/');
    }

    private static void Log(string message)
    {
        Trace.WriteLine($"[PluginLoader] {message}");
    }

    /// <summary>
    /// Follows InnerException from the outer exception (level 0) inward and collects every level
    /// into one Trace entry.
    /// </summary>
    private static void LogException(string context, Exception exception)
    {
        StringBuilder builder = new(context);
        Exception? current = exception;
        int level = 0;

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
    /// Stored in TabItem.Tag. SortKey orders siblings and differs from Identity for a lifted tab.
    /// </summary>
    internal sealed record TabMetadata(string Identity, string SortKey, bool IsFolder = false);
}
