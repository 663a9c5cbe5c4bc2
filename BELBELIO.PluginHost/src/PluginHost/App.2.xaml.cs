/*
 * Runs the application's startup: it fixes the UI thread's culture and derives a display name from
 * the executable's file name. It resolves each visual asset, preferring a file placed beside the
 * executable over the built-in pack URI. It then registers the main-window settings control under
 * that name, loads the theme and shows the splash screen. Finally it builds and shows the main
 * window, records the current Windows user, and applies saved window settings once the window is
 * visible.
 */
using System;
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
    public partial class App : Application
    {
        // Resolve asset path next to the executable, falls back to embedded resource URI
        internal static string Resource(string resourceName, string embeddedResourceUri)
        {
            // The external file name is the executable's base name joined directly to resourceName
            // with no separator, so for C:\apps\My_Tool.exe and "AppIcon.ico" it checks
            // C:\apps\My_ToolAppIcon.ico. If that file exists, an absolute file URI is returned;
            // if any step yields null, or the file is absent, the embedded pack URI is returned.
            var ex = Environment.ProcessPath; if (ex == null) return embeddedResourceUri;
            var dir = Path.GetDirectoryName(ex); if (dir == null) return embeddedResourceUri;
            var external = Path.Combine(dir, Path.GetFileNameWithoutExtension(ex) + resourceName);
            return File.Exists(external) ? new Uri(external, UriKind.Absolute).AbsoluteUri : embeddedResourceUri;
        }


        private void App_Startup(object sender, StartupEventArgs e)
        {
            // Sets only the startup thread's culture, so formatting on the UI thread uses en-US
            // regardless of the machine's locale.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("EN-US");

            // Initialize
            string proj = (Path.GetFileNameWithoutExtension(Environment.ProcessPath) ?? "Application").Replace('_', ' ').Replace('.', ' ');
            string iconPath = Resource("AppIcon.ico", "pack://application:,,,/BELBELIO.PluginHost;component/Resources/Assets/Icons/AppIcon.ico");
            string backgroundPath = Resource("AppBackground.png", "pack://application:,,,/BELBELIO.PluginHost;component/Resources/Assets/Images/AppBackground.png");
            string splashLogoPath = Resource("AppSplashLogo.png", "pack://application:,,,/BELBELIO.PluginHost;component/Resources/Assets/Images/AppSplashLogo.png");
            string splashImagePath = Resource("SplashBackground.png", "pack://application:,,,/BELBELIO.PluginHost;component/Resources/Assets/Images/SplashBackground.png");

            // The name keeps every word of the executable's base name: My_Tool.v2.exe becomes "My
            // Tool v2". The same string is passed twice as the settings registry key.
            Utilities.ProjectName = proj;

            // Register apply-time logic for this executable's main window settings
            SettingsRegistry.Register(Utilities.ProjectName, Utilities.ProjectName, () => new MainWindowSettingsControl());

            // Load theme
            ThemeService.LoadTheme();

            // Initialize and show splash screen
            var splash = new SplashScreenWindow(splashLogoPath, splashImagePath);
            // Show does not block, so the splash stays up while the main window is constructed.
            splash.Show();

            // Set and show main window
            Utilities.MainWindow = new MainWindow(new MainTabView(), iconPath, backgroundPath);
            // The principal is stored before the main window is shown, so it is already set when
            // the window appears.
            Utilities.WindowsPrincipal = new WindowsPrincipal(WindowsIdentity.GetCurrent());
            Utilities.MainWindow.Show();

            // Apply settings after main window shows
            MainWindowSettingsControl.ApplySettings(Utilities.MainWindow);
        }
    }
}
