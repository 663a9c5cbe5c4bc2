/*
 * Code-behind for an about panel: clicking a text block opens the address held in its Tag through
 * the shell, and the back button asks the stored main window to reload its initial module.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BELBELIO.Core.Resources.Common;
using Media = System.Windows.Media;

namespace BELBELIO.Core.Resources.Views
{
    /// <summary>
    /// Interaction logic for About.xaml
    /// </summary>
    public partial class About : UserControl
    {
        public About()
        {
            InitializeComponent();
        }

        private void OpenWebPage(object sender, MouseButtonEventArgs e)
        {
            string? url = ((TextBlock)sender).Tag.ToString();

            // An empty or null link ends the handler without starting a process.
            if (url == null || url == "")
                return;

            // Open the hyperlink
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }

        private void Back_Button_Click(object sender, RoutedEventArgs e)
        {
            Utilities.MainWindow.Load_Initial_Module();
        }

    }
}
