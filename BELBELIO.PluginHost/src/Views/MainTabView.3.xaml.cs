/*
 * Hosts the loaded plugin tabs in a TabControl, lets the user reorder them by dragging, and keeps
 * the chosen order in the plugin settings. On the first Loaded event, it loads the plugin tabs and
 * reorders them and their nested tab controls from the saved identity list. It then adds the tabs
 * and hooks the same mouse handlers onto every nested TabControl. The three mouse handlers share
 * draggedTab, dragStartPoint and tabsReordered. A press records the tab, a move relocates it live
 * once it passes the system drag distance, and a release saves the order if anything moved. The
 * saved order is one flat list of TabMetadata identities, collected depth-first across all nesting
 * levels.
 */
using BELBELIO.Core.Resources.Services;
using BELBELIO.PluginHost.Services.PluginLoader;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace BELBELIO.Views
{
    /// <summary>
    /// Standard tab module
    /// </summary>
    [BELBELIO_Plugin(Name = "TabModule", TabName = "TabModule", Description = "Standard Tab Module")]
    public partial class MainTabView : UserControl
    {
        private const string TabOrderSettingKey = "PluginTabOrder";
        private readonly PluginSettingsService settingsService;
        /// <summary>
        /// These three fields hold the state of the drag in progress and are shared by the press,
        /// move and release handlers of every hooked TabControl.
        /// </summary>
        private Point dragStartPoint;
        private TabItem? draggedTab;
        private bool tabsReordered;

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
            settingsService = new PluginSettingsService(System.Reflection.Assembly.GetExecutingAssembly(), Core.Resources.Common.Utilities.ProjectName, Core.Resources.Common.Utilities.exeFilePath);
            this.Loaded += MainTabView_Loaded;
        }

        private async void MainTabView_Loaded(object sender, RoutedEventArgs e)
        {
            // Loaded fires again each time the view re-enters the tree, so the tabs load once.
            Loaded -= MainTabView_Loaded;
            // ConfigureAwait(true) resumes on the UI thread, which the following lines need
            // because they change TabItems and PluginTabs.Items.
            var filteredTabs = await Common.Utilities.LoadPlugins().ConfigureAwait(true);
            // The list is reordered before any tab is added, so the tabs appear in the saved order
            // straight away.
            ApplySavedOrder(filteredTabs);

            foreach (var tab in filteredTabs)
            {
                PluginTabs.Items.Add(tab);
            }

            // Runs after the tabs are added, so every nested TabControl already present in their
            // content gets the drag handlers.
            AttachNestedTabReordering(PluginTabs);
        }

        private void PluginTabs_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is not TabControl tabControl ||
                ItemsControl.ContainerFromElement(tabControl, e.OriginalSource as DependencyObject) is not TabItem tabItem)
            {
                // A press off the tabs drops a drag whose release was missed outside the window.
                draggedTab = null;
                return;
            }

            draggedTab = tabItem;
            dragStartPoint = e.GetPosition(tabControl);
            // Clearing the flag here means a release only saves the order when this press was
            // followed by a real move.
            tabsReordered = false;
        }

        private void PluginTabs_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (sender is not TabControl tabControl ||
                draggedTab == null ||
                e.LeftButton != MouseButtonState.Pressed)
            {
                return;
            }

            // This is null when the pointer is not over one of this control's tabs.
            TabItem? targetTab = ItemsControl.ContainerFromElement(tabControl, e.OriginalSource as DependencyObject) as TabItem;
            Point currentPosition = e.GetPosition(tabControl);

            // Movement below the system drag distance on both axes is ignored, so a plain click to
            // select a tab never reorders anything.
            if (Math.Abs(currentPosition.X - dragStartPoint.X) < SystemParameters.MinimumHorizontalDragDistance &&
                Math.Abs(currentPosition.Y - dragStartPoint.Y) < SystemParameters.MinimumVerticalDragDistance)
            {
                return;
            }

            if (ReferenceEquals(targetTab, draggedTab))
            {
                return;
            }

            int draggedIndex = tabControl.Items.IndexOf(draggedTab);
            // A pointer that is off every tab counts as the end position, so the dragged tab moves
            // to the last place.
            int targetIndex = targetTab == null ? tabControl.Items.Count : tabControl.Items.IndexOf(targetTab);

            // IndexOf returns -1 when the dragged tab is not an item of this control, so move
            // events raised on a control at another nesting level are ignored.
            if (draggedIndex < 0 || targetIndex < 0)
            {
                return;
            }

            // This adjusts for the removal that comes first. With tabs A,B,C,D, dragging B (1)
            // onto D (3) gives an insert index of 2, and after removal the order becomes A,C,B,D.
            // Off every tab, the target is 4 and the insert index is 3, which puts B at the end.
            int insertIndex = targetIndex > draggedIndex ? targetIndex - 1 : targetIndex;
            TabItem tabToMove = draggedTab;
            tabControl.Items.RemoveAt(draggedIndex);
            try
            {
                tabControl.Items.Insert(Math.Min(insertIndex, tabControl.Items.Count), tabToMove);
            }
            catch (InvalidOperationException)
            {
                // If the insert throws, it is retried at Input priority, and only if the tab has
                // not already been put back by then.
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, new Action(() =>
                {
                    if (!tabControl.Items.Contains(tabToMove))
                    {
                        tabControl.Items.Insert(Math.Min(insertIndex, tabControl.Items.Count), tabToMove);
                    }
                }));
            }

            // The moved tab stays selected. Setting the flag here is what makes the release
            // handler save the order.
            tabControl.SelectedItem = tabToMove;
            tabsReordered = true;
        }

        private void PluginTabs_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (tabsReordered)
            {
                SaveTabOrder();
            }

            // The drag ends on every release, whether or not a move happened.
            draggedTab = null;
            tabsReordered = false;
        }

        private void AttachNestedTabReordering(TabControl tabControl)
        {
            foreach (TabItem tab in tabControl.Items.OfType<TabItem>())
            {
                if (tab.Content is TabControl childTabControl)
                {
                    childTabControl.PreviewMouseLeftButtonDown += PluginTabs_PreviewMouseLeftButtonDown;
                    childTabControl.PreviewMouseMove += PluginTabs_PreviewMouseMove;
                    childTabControl.PreviewMouseLeftButtonUp += PluginTabs_PreviewMouseLeftButtonUp;
                    AttachNestedTabReordering(childTabControl);
                }
            }
        }

        /// <summary>
        /// Reorders the list in place. Tabs named in the saved list come first, in saved order; the
        /// rest follow in their existing order. For example, saved [b, a] applied to tabs a, b, c
        /// gives b, a, c. Identities match without regard to case, and names with no matching tab
        /// are skipped. Because the saved list is flat, one list serves every nesting level.
        /// </summary>
        private void ApplySavedOrder(List<TabItem> tabs)
        {
            SettingsResult<JsonObject> settings = settingsService.GetSettings();
            // When the read fails, nested tab controls are left in their loaded order as well.
            if (!settings.IsSuccess)
            {
                return;
            }

            SettingsResult<List<string>> tabOrder = settingsService.Get<List<string>>(settings.Value!, TabOrderSettingKey);
            if (!tabOrder.IsSuccess || tabOrder.Value == null || tabOrder.Value.Count == 0)
            {
                return;
            }

            Dictionary<string, TabItem> orderedTabs = tabs
                .Where(tab => tab.Tag is TabMetadata)
                .ToDictionary(tab => ((TabMetadata)tab.Tag).Identity, StringComparer.OrdinalIgnoreCase);
            List<TabItem> result = new(tabs.Count);
            HashSet<TabItem> addedTabs = new();

            foreach (string identity in tabOrder.Value)
            {
                if (orderedTabs.TryGetValue(identity, out TabItem? tab))
                {
                    result.Add(tab);
                    addedTabs.Add(tab);
                }
            }

            // Tabs not named in the saved list, including those without TabMetadata, keep their
            // relative order after the listed ones.
            result.AddRange(tabs.Where(tab => !addedTabs.Contains(tab)));
            tabs.Clear();
            tabs.AddRange(result);

            foreach (TabItem tab in tabs)
            {
                if (tab.Content is TabControl childTabControl)
                {
                    List<TabItem> childTabs = childTabControl.Items.OfType<TabItem>().ToList();
                    ApplySavedOrder(childTabs);
                    // Each nested control's Items are rebuilt from the reordered list, because
                    // only the copy was sorted.
                    childTabControl.Items.Clear();
                    foreach (TabItem childTab in childTabs)
                    {
                        childTabControl.Items.Add(childTab);
                    }
                }
            }
        }

        /// <summary>
        /// Reads the settings again before writing, so the other keys in the same object are kept.
        /// The result of Save is discarded.
        /// </summary>
        private void SaveTabOrder()
        {
            SettingsResult<JsonObject> settings = settingsService.GetSettings();
            if (!settings.IsSuccess)
            {
                return;
            }

            List<string> order = new();
            AppendTabOrder(PluginTabs, order);

            SettingsResult setResult = settingsService.Set<List<string>>(settings.Value!, TabOrderSettingKey, order);
            if (!setResult.IsSuccess)
            {
                return;
            }

            _ = settingsService.Save(settings.Value!);
        }

        /// <summary>
        /// The traversal is depth-first, so a tab's identity comes before those of its nested tabs.
        /// Tabs without TabMetadata are not recorded, but their nested tabs still are.
        /// </summary>
        private static void AppendTabOrder(TabControl tabControl, List<string> order)
        {
            foreach (TabItem tab in tabControl.Items.OfType<TabItem>())
            {
                if (tab.Tag is TabMetadata metadata)
                {
                    order.Add(metadata.Identity);
                }

                if (tab.Content is TabControl childTabControl)
                {
                    AppendTabOrder(childTabControl, order);
                }
            }
        }
    }
}
