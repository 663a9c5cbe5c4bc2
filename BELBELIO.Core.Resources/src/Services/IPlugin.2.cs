using System.Windows.Controls;

namespace BELBELIO.Core.Resources.Services;

public interface IPlugin
{
    string Name { get; }     // Plugin name
    string Version { get; }  // Plugin version
    string Author { get; }   // Plugin author
    string Description { get; }  // Plugin description

    void Initialize();    // Function to initialize the plugin
    void Cleanup();       // Function to clean up the plugin

    /// <summary>
    /// Returns the WPF control that a host can place in its user interface.
    /// </summary>
    UserControl GetExtensionControl();
}
