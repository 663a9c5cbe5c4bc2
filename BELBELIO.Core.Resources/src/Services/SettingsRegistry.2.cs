/*
 * Keeps a process-wide table of settings-tab registrations, at most one per plugin name
 * (case-insensitive), guarded by a single lock. Register adds or replaces an entry, Unregister
 * removes one, and each change raises RegistrationsChanged after the lock is released; readers get
 * a sorted copy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;

namespace BELBELIO.Core.Resources.Services
{
    public static class SettingsRegistry
    {
        private static readonly object SyncRoot = new();
        /// <summary>
        /// Keys ignore case, so "Foo" and "foo" share one entry and a later Register replaces the
        /// earlier one.
        /// </summary>
        private static readonly Dictionary<string, PluginSettingsRegistration> RegistrationsByPlugin = new(StringComparer.OrdinalIgnoreCase);

        public static event EventHandler RegistrationsChanged;

        public static IReadOnlyList<PluginSettingsRegistration> Registrations
        {
            get
            {
                lock (SyncRoot)
                {
                    // Copies to an array inside the lock, so callers get a snapshot ordered by tab
                    // name, then by plugin name, that later changes cannot alter.
                    return RegistrationsByPlugin.Values
                        .OrderBy(registration => registration.TabName, StringComparer.OrdinalIgnoreCase)
                        .ThenBy(registration => registration.PluginName, StringComparer.OrdinalIgnoreCase)
                        .ToArray();
                }
            }
        }

        public static void Register(string pluginName, string tabName, Func<UserControl> createControl)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(pluginName);
            ArgumentException.ThrowIfNullOrWhiteSpace(tabName);
            ArgumentNullException.ThrowIfNull(createControl);

            lock (SyncRoot)
            {
                RegistrationsByPlugin[pluginName] = new PluginSettingsRegistration(pluginName, tabName, createControl);
            }

            // Raised outside the lock with a null sender, and raised even when the new
            // registration overwrote an existing one.
            RegistrationsChanged?.Invoke(null, EventArgs.Empty);
        }

        public static bool Unregister(string pluginName)
        {
            // Null or blank names return false without touching the table or raising the event.
            if (string.IsNullOrWhiteSpace(pluginName))
            {
                return false;
            }

            var removed = false;
            lock (SyncRoot)
            {
                removed = RegistrationsByPlugin.Remove(pluginName);
            }

            if (removed)
            {
                RegistrationsChanged?.Invoke(null, EventArgs.Empty);
            }

            return removed;
        }
    }
}
