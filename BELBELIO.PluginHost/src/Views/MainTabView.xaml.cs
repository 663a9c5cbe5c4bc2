/*
 * Hosts plugin tabs. On its first Loaded event it loads the tabs asynchronously through
 * PluginLoader, applies the saved order and custom names, and adds the tabs to PluginTabs,
 * recursing into folder tabs whose content is a nested TabControl. Users reorder tabs by dragging
 * a header within the same TabControl, and rename a tab by double-clicking its header. Each change
 * is saved at once and is undone if saving fails. The mouse and drag handlers share the drag state
 * fields. Cleanup, run when the window closes, sets shuttingDown so that plugins whose loading
 * finishes later are still cleaned up.
 */
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Text.Json.Nodes;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using BELBELIO.Core.Resources.Common;
using BELBELIO.Core.Resources.Models;
using BELBELIO.Core.Resources.Services;
using BELBELIO.PluginHost.Services;

namespace BELBELIO.Views
{
    [BELBELIO_Plugin(Name = "TabModule", TabName = "TabModule", Description = "Standard Tab Module")]
    public partial class MainTabView : UserControl
    {
        private const string TabOrderSettingKey = "PluginTabOrder";
        private const string TabNamesSettingKey = "PluginTabNames";
        private readonly PluginSettingsService settingsService;
        /// <summary>
        /// Set by Cleanup; checked after plugin loading finishes so that late-arriving plugins are
        /// cleaned up instead of shown.
        /// </summary>
        private bool shuttingDown;
        /// <summary>
        /// Drag state: set on a header press, read by the move, drag-over and drop handlers, and
        /// cleared on release, double-click or when the drag ends.
        /// </summary>
        private Point dragStartPoint;
        private TabItem? draggedTab;
        private TabControl? dragOwner;

        public MainTabView()
        {
            InitializeComponent();
            settingsService = new PluginSettingsService(
                Assembly.GetExecutingAssembly(),
                Utilities.ProjectName,
                Utilities.exeFilePath);
            Loaded += MainTabView_Loaded;
        }

        /// <summary>
        /// Maps each tab to its header as the plugin supplied it; clearing a custom name restores
        /// this value.
        /// </summary>
        private readonly Dictionary<TabItem, string> defaultNames = [];
        /// <summary>
        /// Passed to the loader and walked by Cleanup; cleared afterwards, so a second Cleanup does
        /// nothing.
        /// </summary>
        private readonly List<PluginMetadata> plugins = [];

        public object GetExtensionControl() => this;
        public void Initialize() { }
        public void Cleanup()
        {
            shuttingDown = true;
            // Each plugin is cleaned up in its own try block, so one failure is reported and the
            // remaining plugins still run.
            foreach (var plugin in plugins)
            {
                try
                {
                    plugin.Instance.Cleanup();
                }
                catch (Exception ex)
                {
                    PluginLoader.ReportPluginFailure(plugin, "cleanup", ex);
                }
            }
            plugins.Clear();
        }

        /// <summary>
        /// This is an async void event handler, so every failure must be caught here or it escapes
        /// to the dispatcher. The main window navigates back to this same instance after the
        /// settings screen, so Loaded fires again; unsubscribing on entry loads the plugins and
        /// their tabs only once.
        /// </summary>
        private async void MainTabView_Loaded(object sender, RoutedEventArgs e)
        {
            Loaded -= MainTabView_Loaded;
            try
            {
                var tabs = await PluginLoader.LoadTabsAsync(Dispatcher, plugins);
                // The window may have closed while the plugins loaded. Those are cleaned up now,
                // since the window's Cleanup ran before they were in the list.
                if (shuttingDown)
                {
                    Cleanup();
                    return;
                }
                // Order and names are applied only when the settings read succeeds with data;
                // otherwise the tabs keep the loader's order and headers.
                var settingsResult = settingsService.GetSettings();
                if (settingsResult.Status == ResultStatus.Success && settingsResult.Data != null)
                {
                    var orderResult = settingsService.Get<List<string>>(settingsResult.Data, TabOrderSettingKey);
                    var namesResult = settingsService.Get<Dictionary<string, string>>(settingsResult.Data, TabNamesSettingKey);
                    // A missing key leaves Data null, which ApplySettings treats as no saved order
                    // or no names.
                    ApplySettings(tabs, orderResult.Data, namesResult.Data);
                }
                foreach (var tab in tabs)
                {
                    // TryAdd keeps any default already recorded by ApplySettings, which ran before
                    // custom names replaced the headers.
                    defaultNames.TryAdd(tab, tab.Header?.ToString() ?? string.Empty);
                    // Items, not ItemsSource, so drag-and-drop can reorder them in place.
                    PluginTabs.Items.Add(tab);
                }
                // This runs after the tabs are in Items because ConfigureTabs walks Items. It runs
                // only once, since Loaded is unsubscribed, so handlers are never attached twice.
                ConfigureTabs(PluginTabs);
            }
            catch (Exception ex)
            {
                // Any load failure replaces the whole view with the loader's error message.
                PluginTabs.Visibility = Visibility.Collapsed;
                PluginTabs.ItemsSource = null;
                Content = new TextBlock
                {
                    Text = PluginLoader.ErrorMessage,
                    Foreground = System.Windows.Media.Brushes.Black,
                    TextAlignment = System.Windows.TextAlignment.Center,
                    TextWrapping = TextWrapping.Wrap,
                    VerticalAlignment = VerticalAlignment.Center
                };
            }
        }

        /// <summary>
        /// The saved order is one flat list covering every nesting level, and the same position map
        /// is reused at each level, so only relative order matters. For example, with order
        /// ["b","a"] the tabs a, b become b, a. Identities not in the list sort last at
        /// int.MaxValue, and OrderBy is stable, so they keep their loaded order.
        /// </summary>
        private void ApplySettings(List<TabItem> tabs, List<string>? order, Dictionary<string, string>? names)
        {
            if (order != null && order.Count > 0)
            {
                var positions = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                for (var index = 0; index < order.Count; index++)
                {
                    if (!string.IsNullOrWhiteSpace(order[index]))
                    {
                        // Matching ignores case; for a duplicate identity the first index wins,
                        // and blank entries are skipped.
                        positions.TryAdd(order[index], index);
                    }
                }
                var orderedTabs = tabs
                    .OrderBy(tab => GetPosition(tab, positions))
                    .ToList();
                tabs.Clear();
                tabs.AddRange(orderedTabs);
            }

            foreach (var tab in tabs)
            {
                // This records the header before any custom name replaces it, so the default is
                // the plugin's own name.
                defaultNames[tab] = tab.Header?.ToString() ?? string.Empty;
                if (tab.Tag is PluginLoader.TabMetadata metadata &&
                    names != null)
                {
                    // The identity is matched case-insensitively by scanning the entries. A blank
                    // custom name is ignored.
                    var customName = names.FirstOrDefault(entry =>
                        string.Equals(entry.Key, metadata.Identity, StringComparison.OrdinalIgnoreCase)).Value;
                    if (!string.IsNullOrWhiteSpace(customName))
                    {
                        tab.Header = customName;
                    }
                }
                // Folder contents are reordered by clearing the nested Items and adding the sorted
                // tabs back.
                var folderTabs = GetFolderTabs(tab);
                if (folderTabs != null)
                {
                    var nestedTabs = folderTabs.Items.OfType<TabItem>().ToList();
                    ApplySettings(nestedTabs, order, names);
                    folderTabs.Items.Clear();
                    foreach (var nestedTab in nestedTabs)
                    {
                        folderTabs.Items.Add(nestedTab);
                    }
                }
            }
        }
        /// <summary>
        /// Tabs without metadata, or whose identity is not listed, get int.MaxValue and sort to the
        /// end.
        /// </summary>
        private static int GetPosition(TabItem tab, Dictionary<string, int> positions)
            => tab.Tag is PluginLoader.TabMetadata metadata && positions.TryGetValue(metadata.Identity, out var position)
                ? position
                : int.MaxValue;

        /// <summary>
        /// The TabControl handles mouse moves and releases, while each tab handles presses and
        /// drops. Recursing gives every nested folder control its own handlers.
        /// </summary>
        private void ConfigureTabs(TabControl tabControl)
        {
            tabControl.PreviewMouseMove += Tabs_PreviewMouseMove;
            tabControl.PreviewMouseLeftButtonUp += Tabs_PreviewMouseLeftButtonUp;
            foreach (var tab in tabControl.Items.OfType<TabItem>())
            {
                tab.AllowDrop = true;
                tab.PreviewMouseLeftButtonDown += Tab_PreviewMouseLeftButtonDown;
                tab.DragOver += Tab_DragOver;
                tab.Drop += Tab_Drop;
                var folderTabs = GetFolderTabs(tab);
                if (folderTabs != null)
                {
                    ConfigureTabs(folderTabs);
                }
            }
        }

        private void Tab_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Presses are ignored while the header holds the rename TextBox, when the press is not
            // on this tab's own header, or when the tab is not inside a TabControl. Because
            // preview events tunnel, an outer folder tab sees presses meant for a nested tab, and
            // IsTabHeaderSource rejects them.
            if (sender is not TabItem tab ||
                tab.Header is TextBox ||
                !IsTabHeaderSource(tab, e.OriginalSource as DependencyObject) ||
                ItemsControl.ItemsControlFromItemContainer(tab) is not TabControl tabControl)
            {
                return;
            }
            // On a double-click the drag is dropped and a rename starts; marking the event handled
            // keeps it from reaching the TabControl.
            if (e.ClickCount == 2)
            {
                draggedTab = null;
                dragOwner = null;
                tabControl.SelectedItem = tab;
                BeginRename(tab);
                e.Handled = true;
                return;
            }
            draggedTab = tab;
            dragOwner = tabControl;
            // The start point is relative to the TabControl, matching the coordinates measured in
            // Tabs_PreviewMouseMove.
            dragStartPoint = e.GetPosition(tabControl);
        }

        private void Tabs_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            // A move with the button up drops a drag whose release was missed outside the
            // window, so a later press in the content cannot start it.
            if (e.LeftButton != MouseButtonState.Pressed)
            {
                draggedTab = null;
                dragOwner = null;
                return;
            }
            // Outer and inner TabControls both receive the preview move, so only the control where
            // the drag started acts on it.
            if (sender != dragOwner ||
                draggedTab == null)
            {
                return;
            }
            var position = e.GetPosition(dragOwner);
            // A drag starts only once the pointer passes the system minimum in either axis. For
            // example, if both minimums were 4, a move of (3, 2) would stay a click.
            if (Math.Abs(position.X - dragStartPoint.X) < SystemParameters.MinimumHorizontalDragDistance &&
                Math.Abs(position.Y - dragStartPoint.Y) < SystemParameters.MinimumVerticalDragDistance)
            {
                return;
            }
            // DoDragDrop blocks until the drop finishes, and Tab_Drop reads draggedTab and
            // dragOwner during that time. The fields are therefore cleared only in the finally
            // block, and the local copy is passed to the call.
            var draggingTab = draggedTab;
            try
            {
                DragDrop.DoDragDrop(
                    draggingTab,
                    new DataObject(typeof(TabItem), draggingTab),
                    DragDropEffects.Move);
            }
            finally
            {
                draggedTab = null;
                dragOwner = null;
            }
        }

        private void Tabs_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Only the owning control clears the state, because a nested control's release also
            // tunnels through the outer one.
            if (sender == dragOwner)
            {
                draggedTab = null;
                dragOwner = null;
            }
        }

        /// <summary>
        /// A drop is valid only during an active drag, onto a different tab's header in the same
        /// TabControl, carrying the same TabItem that was pressed.
        /// </summary>
        private bool IsValidDrop(TabItem target, DragEventArgs e)
            => draggedTab != null
                && dragOwner != null
                && target != draggedTab
                && IsTabHeaderSource(target, e.OriginalSource as DependencyObject)
                && ItemsControl.ItemsControlFromItemContainer(target) == dragOwner
                && e.Data.GetDataPresent(typeof(TabItem))
                && e.Data.GetData(typeof(TabItem)) == draggedTab;

        /// <summary>
        /// Walks up from the event source and returns true only if it reaches the tab before any
        /// boundary. Boundaries are the tab's content, a nested TabItem or TabControl, and a
        /// ContentPresenter whose ContentSource is "Content". Visual elements are walked through
        /// the visual tree, and content elements such as text runs through their content or logical
        /// parent. Any other element, or a null source, gives false.
        /// </summary>
        private static bool IsTabHeaderSource(TabItem tab, DependencyObject? source)
        {
            while (source != null && source != tab)
            {
                var isInnerLayerBoundary = source is TabItem or TabControl or
                    ContentPresenter
                    {
                        ContentSource: "Content"
                    };
                if (isInnerLayerBoundary || source == tab.Content)
                {
                    return false;
                }

                source = source switch
                {
                    Visual or Visual3D => VisualTreeHelper.GetParent(source),
                    ContentElement contentElement =>
                        ContentOperations.GetParent(contentElement)
                        ?? (contentElement as FrameworkContentElement)?.Parent,
                    _ => null
                };
            }
            return source == tab;
        }

        private void Tab_DragOver(object sender, DragEventArgs e)
        {
            // Only valid targets set Move and mark the event handled.
            if (sender is TabItem target && IsValidDrop(target, e))
            {
                e.Effects = DragDropEffects.Move;
                e.Handled = true;
            }
        }

        private void Tab_Drop(object sender, DragEventArgs e)
        {
            if (sender is not TabItem target || !IsValidDrop(target, e) || dragOwner == null || draggedTab == null)
            {
                return;
            }
            var owner = dragOwner;
            var source = draggedTab;
            var sourceIndex = owner.Items.IndexOf(source);
            var targetIndex = owner.Items.IndexOf(target);
            // A drop on the right half of the target places the tab after it.
            var placeAfter = e.GetPosition(target).X >= target.ActualWidth / 2;
            var destinationIndex = targetIndex + (placeAfter ? 1 : 0);
            // Removing the source first shifts later items left. For example, dropping A on the
            // right half of C in [A,B,C,D] gives 3, then 2, and the result is [B,C,A,D]. Dropping
            // A on the left half of B gives 0, the same index, so nothing moves.
            if (sourceIndex < destinationIndex)
            {
                destinationIndex--;
            }
            if (sourceIndex != destinationIndex)
            {
                owner.Items.RemoveAt(sourceIndex);
                owner.Items.Insert(destinationIndex, source);
                owner.SelectedItem = source;
                // If saving fails, the tab goes back to its original index, so the screen never
                // shows an order that was not saved.
                if (!SaveTabOrder())
                {
                    owner.Items.Remove(source);
                    owner.Items.Insert(sourceIndex, source);
                    owner.SelectedItem = source;
                }
            }
            e.Effects = DragDropEffects.Move;
            e.Handled = true;
        }

        /// <summary>
        /// The header is replaced by a TextBox. Enter saves, Escape cancels, and losing focus also
        /// saves.
        /// </summary>
        private void BeginRename(TabItem tab)
        {
            var oldName = tab.Header?.ToString() ?? string.Empty;
            var editor = new TextBox
            {
                Text = oldName,
                MinWidth = 80
            };
            tab.Header = editor;
            editor.KeyDown += (_, e) =>
            {
                if (e.Key is Key.Enter or Key.Escape)
                {
                    Commit(e.Key == Key.Enter);
                    e.Handled = true;
                }
            };
            editor.LostKeyboardFocus += (_, _) => Commit(true);
            editor.Loaded += (_, _) =>
            {
                editor.Focus();
                editor.SelectAll();
            };

            void Commit(bool save)
            {
                // Once the header is no longer the editor, the edit has already ended, so any
                // later Enter, Escape or focus loss does nothing.
                if (tab.Header != editor)
                {
                    return;
                }
                var name = editor.Text.Trim();
                if (save && SaveTabName(tab, name))
                {
                    // A trimmed empty name restores the plugin's default header; a cancel or a
                    // failed save puts back the name shown before editing.
                    tab.Header = name.Length == 0 ? defaultNames[tab] : name;
                }
                else
                {
                    tab.Header = oldName;
                }
            }
        }

        /// <summary>
        /// Returns false, which makes the rename revert, for tabs without metadata, for unreadable
        /// settings, or for a names value that is neither readable nor missing.
        /// </summary>
        private bool SaveTabName(TabItem tab, string name)
        {
            if (tab.Tag is not PluginLoader.TabMetadata metadata)
            {
                return false;
            }
            var current = settingsService.GetSettings();
            if (current.Status != ResultStatus.Success || current.Data == null)
            {
                return false;
            }
            var currentNames = settingsService.Get<Dictionary<string, string>>(current.Data, TabNamesSettingKey);
            if (currentNames.Status != ResultStatus.Success &&
                currentNames.Status != ResultStatus.Missing)
            {
                return false;
            }
            // A missing entry starts an empty map; existing entries are copied into a
            // case-insensitive dictionary.
            var names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (currentNames.Data != null)
            {
                foreach (var entry in currentNames.Data)
                {
                    names[entry.Key] = entry.Value;
                }
            }
            // An empty name, or one equal to the default, removes the entry so the plugin's own
            // name is used.
            if (name.Length == 0 || string.Equals(name, defaultNames[tab], StringComparison.Ordinal))
            {
                names.Remove(metadata.Identity);
            }
            else
            {
                names[metadata.Identity] = name;
            }
            // Save runs only if Set succeeded, and true is returned only when both succeed.
            return settingsService.Set(current.Data, TabNamesSettingKey, names).Status ==
                    ResultStatus.Success &&
                settingsService.Save(current.Data).Status == ResultStatus.Success;
        }

        /// <summary>
        /// Rewrites the whole saved order from the current UI across all levels; for example, tabs
        /// A, folder F holding X and Y, then B are saved as ["A","F","X","Y","B"].
        /// </summary>
        private bool SaveTabOrder()
        {
            var current = settingsService.GetSettings();
            if (current.Status != ResultStatus.Success || current.Data == null)
            {
                return false;
            }
            var order = new List<string>();
            AppendTabOrder(PluginTabs, order);
            return settingsService.Set(current.Data, TabOrderSettingKey, order).Status ==
                    ResultStatus.Success &&
                settingsService.Save(current.Data).Status == ResultStatus.Success;
        }

        private static void AppendTabOrder(TabControl tabControl, List<string> order)
        {
            foreach (var tab in tabControl.Items.OfType<TabItem>())
            {
                // Tabs without metadata are skipped, and since GetFolderTabs also needs metadata,
                // their contents are never visited.
                if (tab.Tag is PluginLoader.TabMetadata metadata)
                {
                    order.Add(metadata.Identity);
                }
                var folderTabs = GetFolderTabs(tab);
                if (folderTabs != null)
                {
                    AppendTabOrder(folderTabs, order);
                }
            }
        }

        /// <summary>
        /// Only tabs whose metadata marks them as folders and whose Content is a TabControl count
        /// as folders; all others give null.
        /// </summary>
        private static TabControl? GetFolderTabs(TabItem tab)
            => tab.Tag is PluginLoader.TabMetadata metadata && metadata.IsFolder
                ? tab.Content as TabControl
                : null;
    }
}
