/*
 * Backs the About page. Clicking a text block opens the link held in its Tag with the system
 * shell, and the back button returns the shared main window to its tab module.
 */
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Diagnostics;
using TextBox = System.Windows.Controls.TextBox;
using UserControl = System.Windows.Controls.UserControl;
using Common = BELBELIO.Core.Resources.Common.Utilities;

namespace BELBELIO.Views
{
    public partial class About : UserControl
    {
        public About()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Opens specified link in a web browser
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OpenWebPage(object sender, MouseButtonEventArgs e)
        {
            // The sender is cast to TextBlock, so this handler only suits text blocks; a missing
            // Tag gives null.
            string link = ((TextBlock)sender).Tag?.ToString();
            // A null or empty Tag does nothing instead of launching the shell with no target.
            if (link == "" || link == null) return;

            // Open link in the web browser
            Process.Start(new ProcessStartInfo(link) { UseShellExecute = true });
        }

        private void Back_Button_Click(object sender, RoutedEventArgs e) => Common.MainWindow.Load_Initial_Module(Common.Tab_Module);
    }

}
