/*
 * Keeps two registries of plugin settings pages, one for general settings and one for hotkeys,
 * each mapping a plugin name to its tab name and a factory that builds the page's UserControl.
 * Callers register or unregister entries, and listeners to the matching change event re-read the
 * sorted snapshot lists. One lock guards both dictionaries, and events are raised after it is
 * released.
 */
using System.Windows.Controls;

namespace BELBELIO.Core.Resources.Services;

public static class SettingsRegistry
{
    private static readonly object SyncRoot = new();
    /// <summary>
    /// Keys ignore case, so "Audio" and "audio" refer to the same entry.
    /// </summary>
    private static readonly Dictionary<string, PluginSettingsRegistration> RegistrationsByPlugin = new(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<string, PluginSettingsRegistration> HotkeyRegistrationsByPlugin = new(StringComparer.OrdinalIgnoreCase);

    public static event EventHandler? RegistrationsChanged;
    public static event EventHandler? HotkeyRegistrationsChanged;

    public static IReadOnlyList<PluginSettingsRegistration> Registrations
    {
        get
        {
            // Returns a sorted copy, so later changes don't affect callers holding it. Sorting is
            // by tab, then plugin: tab "b"/plugin "A" comes after tab "a"/plugin "Z".
            lock (SyncRoot)
                return RegistrationsByPlugin.Values
                    .OrderBy(registration => registration.TabName, StringComparer.OrdinalIgnoreCase)
                    .ThenBy(registration => registration.PluginName, StringComparer.OrdinalIgnoreCase)
                    .ToArray();
        }
    }

    public static IReadOnlyList<PluginSettingsRegistration> HotkeyRegistrations
    {
        get
        {
            lock (SyncRoot)
                return HotkeyRegistrationsByPlugin.Values
                    .OrderBy(registration => registration.TabName, StringComparer.OrdinalIgnoreCase)
                    .ThenBy(registration => registration.PluginName, StringComparer.OrdinalIgnoreCase)
                    .ToArray();
        }
    }

    public static void Register(string pluginName, string tabName, Func<UserControl> createControl)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(pluginName);
        ArgumentException.ThrowIfNullOrWhiteSpace(tabName);
        ArgumentNullException.ThrowIfNull(createControl);

        lock (SyncRoot)
        {
            // The indexer replaces any earlier registration for this plugin instead of throwing on
            // a duplicate.
            RegistrationsByPlugin[pluginName] = new PluginSettingsRegistration(
                pluginName,
                tabName,
                createControl);
        }
        // Fires on every call, including replacements, with a null sender because the class is
        // static.
        RegistrationsChanged?.Invoke(null, EventArgs.Empty);
    }

    public static bool Unregister(string pluginName)
    {
        // Unlike Register, a blank name returns false rather than throwing.
        if (string.IsNullOrWhiteSpace(pluginName))
            return false;

        bool removed;
        lock (SyncRoot)
            removed = RegistrationsByPlugin.Remove(pluginName);

        // Listeners are notified only when an entry was actually removed.
        if (removed)
            RegistrationsChanged?.Invoke(null, EventArgs.Empty);

        return removed;
    }

    /// <summary>
    /// Follows the same rules as Register but uses the hotkey dictionary and event, so a plugin can
    /// hold one entry in each registry.
    /// </summary>
    public static void RegisterHotkeys(string pluginName, string tabName, Func<UserControl> createControl)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(pluginName);
        ArgumentException.ThrowIfNullOrWhiteSpace(tabName);
        ArgumentNullException.ThrowIfNull(createControl);

        lock (SyncRoot)
        {
            HotkeyRegistrationsByPlugin[pluginName] = new PluginSettingsRegistration(
                pluginName,
                tabName,
                createControl);
        }
        HotkeyRegistrationsChanged?.Invoke(null, EventArgs.Empty);
    }

    public static bool UnregisterHotkeys(string pluginName)
    {
        if (string.IsNullOrWhiteSpace(pluginName))
            return false;

        bool removed;
        lock (SyncRoot)
            removed = HotkeyRegistrationsByPlugin.Remove(pluginName);

        if (removed)
            HotkeyRegistrationsChanged?.Invoke(null, EventArgs.Empty);

        return removed;
    }
}
