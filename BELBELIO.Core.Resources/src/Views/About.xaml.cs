/*
 * Code-behind for an about view: clicking a text block opens the address stored in its Tag, and
 * the back button returns the main window to its starting module.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BELBELIO.Core.Resources.Common;


namespace BELBELIO.Core.Resources.Views;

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
        var navigateUri = ((TextBlock)sender).Tag?.ToString();
        if (navigateUri == "" || navigateUri == null)
            return;
        // Shell execution lets the operating system open the address with its registered handler,
        // such as a browser.
        _ = Process.Start(new ProcessStartInfo(navigateUri)
        {
            UseShellExecute = true
        });
    }

    private void Back_Button_Click(object sender, RoutedEventArgs e)
    {
        Utilities.MainWindow.Load_Initial_Module();
    }
}
