using System;
using System.Windows.Controls;

namespace BELBELIO.Core.Resources.Services
{
    /// <summary>
    /// Carries the information needed to add a plugin's settings tab.
    /// </summary>
    public sealed record PluginSettingsRegistration(
        string PluginName,
        string TabName,
        Func<UserControl> CreateControl);
}
