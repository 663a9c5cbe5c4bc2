/*
 * Starts the application. It derives a display title from the executable's file name, picks the
 * icon and image assets, registers settings and loads the theme, shows a splash screen, then
 * builds and shows the main window around a MainTabView. Each asset comes from a file named after
 * the executable in its folder when one exists, and from the embedded pack resource otherwise.
 * Utilities.ProjectName is set before the tab view is constructed because that constructor reads
 * it. The window's Closed event runs the tab view's Cleanup.
 */
using System.Globalization;
using System.IO;
using System.Security.Principal;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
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
    public partial class App : Application
    {
        private void App_Startup(object sender, StartupEventArgs e)
        {
            // Only the startup thread's formatting culture is fixed to US English; the UI culture
            // is left unchanged.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("EN-US");

            /* Executable Properties */
            var exeFileInfo = Utilities.exeFileInfo;
            var exeName = Path.GetFileNameWithoutExtension(exeFileInfo.Name);

            // An empty or whitespace name falls back to "Application"; otherwise underscores and
            // dots become spaces, so "My_App.v2.exe" gives the title "My App v2".
            string appTitle = (string.IsNullOrWhiteSpace(exeName) ? "Application" : exeName)
                             .Replace('_', ' ').Replace('.', ' ');

            // If present, use the executable-specific asset files next to the executable
            // in preference to the generic embedded ones.
            string AssetUri(string resourceName, string embeddedResourceUri)
            {
                var directory = exeFileInfo.DirectoryName;
                if (directory == null) return embeddedResourceUri;

                // The resource name is appended with no separator, so for "Tool.exe" the icon
                // looked for is "ToolAppIcon.ico" in the executable's folder. A file that is found
                // is returned as an absolute file URI.
                var assetPath = Path.Combine(directory, exeName + resourceName);
                return File.Exists(assetPath) ? new Uri(assetPath, UriKind.Absolute).AbsoluteUri : embeddedResourceUri;
            }
            string logoIcon = AssetUri("AppIcon.ico",
                "pack://application:,,,/BELBELIO.PluginHost;component/Resources/Assets/Icons/AppIcon.ico");
            string backgroundImage = AssetUri("AppBackground.png",
                "pack://application:,,,/BELBELIO.PluginHost;component/Resources/Assets/Images/AppBackground.png");
            string splashLogo = AssetUri("AppSplashLogo.png",
                "pack://application:,,,/BELBELIO.PluginHost;component/Resources/Assets/Images/AppSplashLogo.png");
            string splashBackground = AssetUri("SplashBackground.png",
                "pack://application:,,,/BELBELIO.PluginHost;component/Resources/Assets/Images/SplashBackground.png");

            Utilities.ProjectName = appTitle; // Title of this project
            SettingsRegistry.RegisterHotkeys(Utilities.ProjectName, Utilities.ProjectName,
                () => new MainWindowSettingsControl());

            ThemeService.LoadTheme();

            /* Splash Screen Window */
            SplashScreenWindow splashWindow = new SplashScreenWindow(splashLogo, splashBackground);
            splashWindow.Show();

            var tabModule = new BELBELIO.Views.MainTabView();
            Utilities.MainWindow = new BELBELIO.Core.Resources.Views.MainWindow(tabModule, logoIcon, backgroundImage);
            Utilities.MainWindow.Closed += (_, _) => tabModule.Cleanup();
            Utilities.WindowsPrincipal = new WindowsPrincipal(WindowsIdentity.GetCurrent());
            Utilities.MainWindow.Show();
            MainWindowSettingsControl.ApplySettings(Utilities.MainWindow);
        }
    }
}
