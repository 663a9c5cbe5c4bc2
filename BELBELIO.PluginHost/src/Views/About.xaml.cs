/*
 * Code-behind for an about view: its text blocks open the URL stored in their Tag, and its back
 * button reloads Utilities.Tab_Module into the main window.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BELBELIO.Core.Resources.Common;

namespace BELBELIO.Views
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
            var linkUrl = ((TextBlock)sender).Tag.ToString();
            if (linkUrl == "" || linkUrl == null)
            {
                return;
            }

            // UseShellExecute lets the shell open the URL with its default handler instead of
            // starting it as a program.
            Process.Start(new ProcessStartInfo(linkUrl) { UseShellExecute = true });
        }

        private void Back_Button_Click(object sender, RoutedEventArgs e)
        {
            Utilities.MainWindow.Load_Initial_Module(Utilities.Tab_Module);
        }
    }
}
