/*
 * Splash window that can replace its logo and background with images from the given URIs, shows
 * the application title, and closes itself once Utilities.Application_Loading turns false. A
 * DispatcherTimer polls that flag on the UI thread.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using BELBELIO.Core.Resources.Common;

namespace BELBELIO.Core.Resources.Views
{
    /// <summary>
    /// Interaction logic for SplashScreenWindow.xaml
    /// </summary>
    public partial class SplashScreenWindow : Window
    {
        public ImageSource? AppSplashLogoSource { get; set; }
        public ImageSource? SplashBackgroundSource { get; set; }

        System.Windows.Threading.DispatcherTimer TMR_Splash_Close = new System.Windows.Threading.DispatcherTimer();

        public SplashScreenWindow(string? appSplashLogoUri = null, string? splashBackgroundUri = null)
        {
            if (!string.IsNullOrWhiteSpace(appSplashLogoUri))
                AppSplashLogoSource = new BitmapImage(new System.Uri(appSplashLogoUri));

            if (!string.IsNullOrWhiteSpace(splashBackgroundUri))
                SplashBackgroundSource = new BitmapImage(new System.Uri(splashBackgroundUri));

            InitializeComponent();

            if (AppSplashLogoSource != null)
                image.Source = AppSplashLogoSource;

            if (SplashBackgroundSource != null)
            {
                // The background is changed through the ApplicationBackground ImageBrush resource;
                // if that resource is another type, the default background stays.
                if (FindResource("ApplicationBackground") is ImageBrush imgBrush)
                    imgBrush.ImageSource = SplashBackgroundSource;
            }

            AppNameLabel.Content = Utilities.Get_Title();
                
            TMR_Splash_Close.Tick += TMR_Splash_Close_Tick;
            // The first check comes after 1.5 seconds.
            TMR_Splash_Close.Interval = new TimeSpan(0, 0, 0, 1, 500);
            TMR_Splash_Close.Start();
        }

        private void TMR_Splash_Close_Tick(object? sender, EventArgs e)
        {
            // After the first tick the interval drops to 0.5 seconds, so checks run at 1.5, 2.0,
            // 2.5 seconds and so on. If loading ends at 2.2 seconds, the window closes on the
            // 2.5-second tick.
            TMR_Splash_Close.Interval = new TimeSpan(0, 0, 0, 0, 500);

            if (!Utilities.Application_Loading)
            {
                TMR_Splash_Close.Stop();
                Close();
            }
        }
    }
}
