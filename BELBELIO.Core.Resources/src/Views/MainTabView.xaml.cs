/*
 * Hosts a navigation frame inside a user control registered as the "TabModule" plugin; its plugin
 * methods return the control itself and do nothing on initialize or cleanup.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using System.Windows.Threading;
using BELBELIO.Core.Resources.Common;

namespace BELBELIO.Core.Resources.Views;

[BELBELIO_Plugin(Name = "TabModule", TabName = "TabModule", Description = "Standard Tab Module")]
public partial class MainTabView : UserControl
{
    public object GetExtensionControl()
    {
        return this;
    }

    public void Initialize()
    {
    }

    public void Cleanup()
    {
    }

    public MainTabView()
    {
        InitializeComponent();
    }

    private void NavFrame_Navigated(object sender, NavigationEventArgs e)
    {
        // Removing the back entry after every navigation stops the frame's journal from building
        // any back history.
        NavFrame.NavigationService.RemoveBackEntry();
    }
}
