/*
 * Code-behind for the About view. Clicking a TextBlock opens the address stored in its Tag. The
 * back button reloads the tab module into the main window.
 */
using BELBELIO.Core.Resources.Common;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace BELBELIO.Views
{
    /// <summary>
    /// Interaction logic for About.xaml
    /// </summary>
    public partial class About
    {
        public About()
        {
            InitializeComponent();
        }

        private void OpenWebPage(object sender, MouseButtonEventArgs e)
        {
            string Address = ((TextBlock?)sender)!.Tag.ToString()!;
            if (Address is "" or null) return;

            // Shell execution hands the address to the system's default handler, such as a browser
            // for a web URL.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Address) { UseShellExecute = true });
        }

        private void Back_Button_Click(object sender, RoutedEventArgs e)
        {
            Utilities.MainWindow!.Load_Initial_Module(Utilities.Tab_Module!);
        }
    }
}
