/*
 * Startup handler for the plugin host. It forces an en-US culture on the startup thread and
 * derives a display name from the executable's file name. It resolves four image URIs, each
 * preferring a file beside the executable over the embedded pack resource. It then registers the
 * main window settings page, loads the theme, shows the splash screen, and builds and shows the
 * main window. Utilities.ProjectName is assigned before anything that reads it, including the
 * MainTabView constructor.
 */
using System.IO;
using System.Security.Principal;
using System.Threading;
using System.Windows;
using BELBELIO.Core.Resources.Common;
using BELBELIO.Core.Resources.Services;
using BELBELIO.Core.Resources.Views;
using BELBELIO.PluginHost.Views;
using BELBELIO.Views;

namespace BELBELIO.PluginHost
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App
    {
        private void App_Startup(object sender, StartupEventArgs e)
        {
            // Fixes old bug where plugins failed to parse floats
            Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("EN-US");

            var exeFileInfo = Utilities.exeFileInfo;
            var exeName = Path.GetFileNameWithoutExtension(exeFileInfo.Name);
            // Blank names fall back to "Application"; underscores and dots become spaces, so
            // "My_Tool.Host" shows as "My Tool Host".
            var projectName = string.IsNullOrWhiteSpace(exeName) ? "Application" : exeName!;
            projectName = projectName.Replace('_', ' ').Replace('.', ' ');

            // The raw exe name, not the cleaned project name, prefixes the lookup, so an override
            // icon for Tool.exe must be named "ToolAppIcon.ico".
            var wpfIcon = GetWpfResourceUri("AppIcon.ico", "pack://application:,,,/BELBELIO.PluginHost;component/Resources/Assets/Icons/AppIcon.ico",
                ref exeFileInfo, ref exeName);
            var wpfCurrent = GetWpfResourceUri("AppBackground.png", "pack://application:,,,/BELBELIO.PluginHost;component/Resources/Assets/Images/AppBackground.png",
                ref exeFileInfo, ref exeName);
            var wpfSplashLogo = GetWpfResourceUri("AppSplashLogo.png", "pack://application:,,,/BELBELIO.PluginHost;component/Resources/Assets/Images/AppSplashLogo.png",
                ref exeFileInfo, ref exeName);
            var wpfSplashBackground = GetWpfResourceUri("SplashBackground.png", "pack://application:,,,/BELBELIO.PluginHost;component/Resources/Assets/Images/SplashBackground.png",
                ref exeFileInfo, ref exeName);

            // Must precede Register and the MainTabView constructor, which both read
            // Utilities.ProjectName.
            Utilities.ProjectName = projectName;
            SettingsRegistry.Register(Utilities.ProjectName, Utilities.ProjectName, static () => new MainWindowSettingsControl());
            ThemeService.LoadTheme();
            new SplashScreenWindow(wpfSplashLogo, wpfSplashBackground).Show();
            Utilities.MainWindow = new BELBELIO.Core.Resources.Views.MainWindow(new MainTabView(), wpfIcon, wpfCurrent);
            Utilities.WindowsPrincipal = new WindowsPrincipal(WindowsIdentity.GetCurrent());
            Utilities.MainWindow.Show();
            // Saved window settings are applied to the already shown main window.
            MainWindowSettingsControl.ApplySettings(Utilities.MainWindow);
        }

        /// <summary>
        /// Resolves runtime file resources before falling back to embedded resources.
        /// </summary>
        private static string GetWpfResourceUri(string resourceName, string embeddedResourceUri, ref FileInfo exeFileInfo, ref string exeName)
        {
            var directoryPath = exeFileInfo.DirectoryName;
            // When the executable's directory cannot be determined, the embedded resource is used.
            if (directoryPath == null)
            {
                return embeddedResourceUri;
            }

            // Name and resource are concatenated with no separator: "Tool" + "AppBackground.png"
            // gives "ToolAppBackground.png" in the exe's folder.
            var runtimePath = Path.Combine(directoryPath, exeName + resourceName);
            if (!File.Exists(runtimePath))
            {
                return embeddedResourceUri;
            }

            // Returns an absolute file URI string, which WPF accepts wherever the pack URI would
            // be used.
            return new Uri(runtimePath, UriKind.Absolute).AbsoluteUri;
        }

    }
}
