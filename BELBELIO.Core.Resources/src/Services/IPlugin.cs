namespace BELBELIO.Core.Resources.Services;

/// <summary>
/// Defines the interface for plugins.
/// </summary>
public interface IPlugin
{
    /// <summary>
    /// These are descriptive metadata strings. The interface sets no format for Version or the
    /// others.
    /// </summary>
    string Name { get; }
    string Version { get; }
    string Author { get; }
    string Description { get; }

    /// <summary>
    /// Initialize the plugin.
    /// </summary>
    void Initialize();

    /// <summary>
    /// Cleanup the plugin resources.
    /// </summary>
    void Cleanup();

    /// <summary>
    /// A primary Extension method. Always returns a UserControl to use as nav starting point.
    /// </summary>
    System.Windows.Controls.UserControl GetExtensionControl();
}
