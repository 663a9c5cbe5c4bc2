/*
 * Tab view marked as a plugin whose extension control is the view itself, with Initialize and
 * Cleanup hooks that do nothing. After each navigation of its frame it drops the newest back-stack
 * entry, so the frame keeps no back history.
 */
using System.Windows.Controls;
using System.Windows.Navigation;
using BELBELIO.Core.Resources.Common;

namespace BELBELIO.Core.Resources.Views
{
    [BELBELIO_Plugin(Name = "TabModule", TabName = "TabModule", Description = "Standard Tab Module")]
    public partial class MainTabView : UserControl
    {
        #region Plugin System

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

        #endregion

        public MainTabView()
        {
            InitializeComponent();
        }

        private void NavFrame_Navigated(object sender, NavigationEventArgs e)
        {
            NavFrame.NavigationService.RemoveBackEntry();
        }

    }
}
