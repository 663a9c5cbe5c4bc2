/*
 * Provides a plugin attribute, a record pairing a plugin instance with its file path and file
 * version, and an abstract WPF UserControl base class for plugins. Through IPlugin, the base class
 * reports values from the attribute on the concrete class and falls back to its virtual
 * properties. Initialize registers the instance in ObjectStore under the resolved name and refuses
 * duplicates. It reports every outcome through NotificationService instead of throwing. Dispose
 * hands off to Cleanup, the override point for releasing resources.
 */
using System;
using System.Reflection;
using System.Windows.Controls;
using BELBELIO.Core.Resources.Common;
using BELBELIO.Core.Resources.Models;

namespace BELBELIO.Core.Resources.Services
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BELBELIO_PluginAttribute : Attribute
    {
        public string? Name { get; set; }
        public string? TabName { get; set; }
        public string? Version { get; set; }
        public string? Author { get; set; }
        public string? Description { get; set; }
    }
    public class PluginMetadata(IPlugin? instance, string? filePath, string? fileVersion)
    {
        public IPlugin? Instance { get; set; } = instance;
        public string? FilePath { get; set; } = filePath;
        public string? FileVersion { get; set; } = fileVersion;
    }

    /// <summary>
    /// The attribute is read from the plugin's own class only. A derived class without its own
    /// attribute falls back to its properties, so its overrides of Name and the others count.
    /// </summary>
    [BELBELIO_Plugin(Name = "DefaultPlugin", TabName = "DefaultPlugin", Description = "")]
    public abstract class PluginBase : UserControl, IPlugin, IDisposable
    {
        public virtual string Name => "DefaultPlugin";
        public virtual string TabName => "DefaultPlugin";
        public virtual string Version => "1.0.0";
        public virtual string Author => "";
        public virtual string Description => "";

        /// <summary>
        /// Gets the plugin's visual representation
        /// </summary>
        /// <returns>Visual representation of the plugin</returns>
        public abstract UserControl GetExtensionControl();
        /// <summary>
        /// These explicit members are seen only through an IPlugin reference, while a PluginBase
        /// reference gets the plain virtual properties. Fallback happens per property, so an
        /// attribute that sets only Name still takes Version, Author and Description from the
        /// overrides.
        /// </summary>
        string IPlugin.Name => GetPluginMetadata("Name") ?? Name;
        string IPlugin.Version => GetPluginMetadata("Version") ?? Version;
        string IPlugin.Author => GetPluginMetadata("Author") ?? Author;
        string IPlugin.Description => GetPluginMetadata("Description") ?? Description;
        /// <summary>
        /// Initializes the base plugin and stores it in the object store
        /// </summary>
        public virtual void Initialize()
        {
            try
            {
                // This uses the same resolution as IPlugin.Name, so the store key matches the
                // reported name. `??` replaces only null, so an attribute with Name = "" yields ""
                // and is rejected just below.
                var objectName = GetPluginMetadata("Name") ?? Name;
                if (string.IsNullOrWhiteSpace(objectName))
                {
                    throw new InvalidOperationException("Plugin name cannot be empty");
                }

                // Success means the name is already taken and the existing entry is kept. Only
                // Missing lets registration go on, and any other status is turned into an
                // exception.
                var existing = ObjectStore.Get(objectName);
                if (existing.Status == ResultStatus.Success)
                {
                    NotificationService.Notifications.Raise($"Plugin '{objectName}' ({GetType().FullName}, '{GetType().Assembly.Location}') is already registered. Base initialization rejected.", NotificationService.AlertLevel.GeneralError);
                    return;
                }
                if (existing.Status != ResultStatus.Missing)
                {
                    throw new InvalidOperationException(existing.Message);
                }

                var storeResult = ObjectStore.Set(objectName, this);
                if (storeResult.Status != ResultStatus.Success)
                {
                    throw new InvalidOperationException(storeResult.Message);
                }

                NotificationService.Notifications.Raise($"Plugin '{objectName}' initialized successfully.");
            }
            catch (Exception ex)
            {
                // Exceptions from the steps above end here as a GeneralError notification, so
                // callers of Initialize get no exception from them.
                NotificationService.Notifications.Raise($"Plugin base initialization failed for '{GetType().FullName}' in '{GetType().Assembly.Location}': {ex}", NotificationService.AlertLevel.GeneralError);
            }
        }

        /// <summary>
        /// Cleans up resources when the plugin is unloaded
        /// </summary>
        public virtual void Cleanup()
        {
            // Base implementation does nothing, can be overridden by derived classes
        }
        /// <summary>
        /// Derived classes should release their resources in Cleanup, which this method runs.
        /// </summary>
        public void Dispose()
        {
            Cleanup();
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// The attribute is read by reflection on every call, with no caching. Names other than the
        /// five listed return null, which sends the caller to its property fallback.
        /// </summary>
        private string? GetPluginMetadata(string propertyName)
        {
            var attribute = GetType().GetCustomAttribute<BELBELIO_PluginAttribute>(inherit: false);
            if (attribute == null) return null;
            return propertyName switch
            {
                "Name" => attribute.Name,
                "Version" => attribute.Version,
                "Author" => attribute.Author,
                "Description" => attribute.Description,
                "TabName" => attribute.TabName,
                _ => null
            };
        }

    }
}
