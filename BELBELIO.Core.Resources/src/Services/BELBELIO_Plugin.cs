using System;
using System.Reflection;
using System.Windows.Controls;
using BELBELIO.Core.Resources;
using BELBELIO.Core.Resources.Common;
using BELBELIO.Core.Resources.Services;

namespace BELBELIO.Core.Resources.Services
{
    [System.AttributeUsage(AttributeTargets.Class)]
    public class BELBELIO_PluginAttribute : Attribute
    {
        public string Name { get; set; }
        public string TabName { get; set; }
        public string Version { get; set; }
        public string Author { get; set; }
        public string Description { get; set; }
    }

    public class PluginMetadata
    {
        public IPlugin Instance { get; set; }
        public string FilePath { get; set; }
        public string FileVersion { get; set; }

        public PluginMetadata(IPlugin instance, string filePath, string fileVersion)
        {
            Instance = instance;
            FilePath = filePath;
            FileVersion = fileVersion;
        }
    }

    [BELBELIO_PluginAttribute(Name = "DefaultPlugin", TabName= "DefaultPlugin", Description = "")]
    public abstract class PluginBase : UserControl, IPlugin, IDisposable
    {
        #region Init / Setup
        public abstract UserControl GetExtensionControl();
        #endregion

        #region Events and Callbacks
        // Core plugin properties - can be overridden by subclasses or configured via attributes
        public virtual string Name => "DefaultPlugin";
        public virtual string TabName => "DefaultPlugin";
        public virtual string Version => "1.0.0";
        public virtual string Author => "";
        public virtual string Description => "";

        // Core plugin properties  redirect to attribute metadata if present
        string IPlugin.Name => GetPluginMetadata("Name") ?? Name;
        /// <summary>
        /// Any attribute value that is set wins over the virtual property, even an empty one. Only
        /// unset attribute values fall back to the property.
        /// </summary>
        string IPlugin.Version => GetPluginMetadata("Version") ?? Version;
        string IPlugin.Author => GetPluginMetadata("Author") ?? Author;
        string IPlugin.Description => GetPluginMetadata("Description") ?? Description;

        /// <summary>
        /// Initialization called when plugin is loaded
        /// </summary>
        public virtual void Initialize()
        {
            try
            {
                // Each name is registered once in ObjectStore. A second instance with the same
                // name is reported as a GeneralError and left unregistered.
                string pluginName = GetPluginMetadata("Name") ?? Name;
                
                // An empty or whitespace name throws into the catch below, so it reaches the user
                // as an alert, not the caller as an exception.
                if (string.IsNullOrWhiteSpace(pluginName))
                    throw new System.InvalidOperationException("Plugin name cannot be empty");
                
                // Use unified ObjectStore
                if (ObjectStore.Get(pluginName).Status == BELBELIO.Core.Resources.Models.ResultStatus.Success)
                {
                    BELBELIO.Core.Resources.Services.NotificationService.Notifications.Raise($"Plugin '{pluginName}' already registered. Initialization rejected.", BELBELIO.Core.Resources.Services.NotificationService.AlertLevel.GeneralError, writeLogFile: true);
                    return;
                }
                
                ObjectStore.Set(pluginName, this);
                BELBELIO.Core.Resources.Services.NotificationService.Notifications.Raise($"Plugin '{pluginName}' initialized successfully.", BELBELIO.Core.Resources.Services.NotificationService.AlertLevel.General, writeLogFile: true);
            }
            catch (System.Exception ex)
            {
                // Failures are reported and not rethrown, so a faulty plugin does not stop the
                // caller of Initialize.
                BELBELIO.Core.Resources.Services.NotificationService.Notifications.Raise($"Plugin initialization failed: {ex.Message}", BELBELIO.Core.Resources.Services.NotificationService.AlertLevel.GeneralError, writeLogFile: true);
            }
        }

        /// <summary>
        /// Cleanup called when plugin is unloaded. 
        /// Plugins should override this to release resources.
        /// </summary>
        public virtual void Cleanup() { /* Optional cleanup - default empty implementation intentional */ }

        /// <summary>
        /// Properly implements IDisposable pattern for plugin cleanup
        /// </summary>
        public void Dispose()
        {
            // Cleanup runs again on every Dispose call, so overrides should tolerate being called
            // more than once.
            Cleanup();
            GC.SuppressFinalize(this);
        }

        // Helper method to get plugin metadata from attributes
        private string? GetPluginMetadata(string propertyName)
        {
            var type = GetType();
            // Only the plugin's own attribute counts. A subclass without one falls back to its
            // properties, so its Name override is used.
            var attr = type.GetCustomAttribute<BELBELIO_PluginAttribute>(inherit: false);

            if (attr == null) return null;
            return propertyName switch
            {
                "Name" => attr.Name,
                "Version" => attr.Version,
                "Author" => attr.Author,
                "Description" => attr.Description,
                "TabName" => attr.TabName,
                _ => null
            };
        }
        #endregion
    }
}
