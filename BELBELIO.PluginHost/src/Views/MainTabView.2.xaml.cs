/*
 * Shows plugin tabs from PluginLoader in a TabControl, where folder tabs hold nested TabControls.
 * On first load it reads the saved tab order and custom names from PluginSettingsService, applies
 * them, adds the tabs and wires drag and rename handlers at every nesting level. The mouse-down,
 * move, up, drag-over and drop handlers share drag state, and a tab can only move within its own
 * TabControl. Renaming swaps the header for a TextBox. Every reorder or rename is written back to
 * settings, and the UI reverts when saving fails.
 */
using BELBELIO.Core.Resources.Common;
using BELBELIO.Core.Resources.Services;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using BELBELIO.PluginHost.Services;

namespace BELBELIO.Views;

[BELBELIO_Plugin(
    Name = "TabModule",
    TabName = "TabModule",
    Description = "Standard Tab Module"
)]
public partial class MainTabView : UserControl
{
    /// <summary>
    /// Saved as one flat list of tab identities across all nesting levels, in display order.
    /// </summary>
    private const string TabOrderSettingKey = "PluginTabOrder";
    /// <summary>
    /// Maps tab identity to a custom header; identities are compared case-insensitively.
    /// </summary>
    private const string TabNamesSettingKey = "PluginTabNames";
    /// <summary>
    /// Built in the constructor, so Utilities.ProjectName and exeFilePath must be set before this
    /// view is created.
    /// </summary>
    private readonly PluginSettingsService settingsService;
    /// <summary>
    /// Drag state is set on a header mouse-down and cleared on double-click, on mouse-up, or when
    /// DoDragDrop returns; dragStartPoint is relative to dragOwner.
    /// </summary>
    private Point dragStartPoint;
    private TabItem? draggedTab;
    private TabControl? dragOwner;

    public object GetExtensionControl() => this;
    public void Initialize() { }
    public void Cleanup() { }
    /// <summary>
    /// Header text each tab had before custom names were applied; rename and save index it
    /// directly, so every renamable tab must first pass through ApplySettings.
    /// </summary>
    private readonly Dictionary<TabItem, string> defaultNames = [];

    public MainTabView()
    {
        InitializeComponent();
        settingsService = new PluginSettingsService(
            Assembly.GetExecutingAssembly(), Utilities.ProjectName, Utilities.exeFilePath);
        Loaded += MainTabView_Loaded;
    }

    /// <summary>
    /// If settings cannot be read, order and names stay null and tabs keep the loader order and
    /// headers. Loaded fires again each time the view re-enters the tree, so the handler removes
    /// itself and the tabs load once.
    /// </summary>
    private async void MainTabView_Loaded(object sender, RoutedEventArgs e)
    {
        Loaded -= MainTabView_Loaded;
        // The continuation resumes on the UI thread, so the tab controls can be modified below.
        var tabs = await PluginLoader.LoadTabPluginsAsync();
        var settings = settingsService.GetSettings();
        SettingsResult<List<string>>? order = null;
        SettingsResult<Dictionary<string, string>>? names = null;
        if (settings.IsSuccess && settings.Value != null)
        {
            order = settingsService.Get<List<string>>(settings.Value, TabOrderSettingKey);
            names = settingsService.Get<Dictionary<string, string>>(settings.Value, TabNamesSettingKey);
        }

        // Order and names are applied to the plain list before the items join the control.
        ApplySettings(tabs, order?.Value, names?.Value);
        foreach (var tab in tabs)
        {
            PluginTabs.Items.Add(tab);
        }
        ConfigureTabs(PluginTabs);
    }

    /// <summary>
    /// Applies persisted tab order and names, recursing into folder tabs
    /// (whose content is a nested TabControl).
    /// </summary>
    private void ApplySettings(List<TabItem> tabs, List<string>? order, Dictionary<string, string>? names)
    {
        if (order is { Count: > 0 })
        {
            // Indices are positions in the flat saved list; blank entries are skipped and a
            // duplicate identity keeps its first index, so ["B", "a", "b"] gives B→0 and a→1.
            var positions = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            for (var i = 0; i < order.Count; i++)
            {
                if (!string.IsNullOrWhiteSpace(order[i]))
                {
                    positions.TryAdd(order[i], i);
                }
            }

            // OrderBy is stable: unsaved tabs all get int.MaxValue and keep their loader order
            // after the saved ones. Global indices still sort correctly within each level.
            var ordered = tabs.OrderBy(tab => GetPosition(tab, positions)).ToList();
            // The caller's list is rewritten in place so the caller sees the new order.
            tabs.Clear();
            tabs.AddRange(ordered);
        }

        foreach (var tab in tabs)
        {
            // Recorded before any custom name replaces the header, so this is the loader's default
            // header.
            defaultNames[tab] = tab.Header?.ToString() ?? string.Empty;
            if (tab.Tag is PluginLoader.TabMetadata tabMetadata && names != null)
            {
                // When no entry matches, FirstOrDefault yields a default pair whose Value is null,
                // which the check below skips.
                var customName = names.FirstOrDefault(
                    entry => string.Equals(entry.Key, tabMetadata.Identity, StringComparison.OrdinalIgnoreCase)).Value;
                if (!string.IsNullOrWhiteSpace(customName))
                {
                    tab.Header = customName;
                }
            }
            var folderTabs = GetFolderTabs(tab);
            if (folderTabs != null)
            {
                // Items are copied out, reordered and re-added, because the ItemCollection is not
                // sorted in place.
                var nested = folderTabs.Items.OfType<TabItem>().ToList();
                // The same flat order and name map serve every level, since saving flattens all
                // levels into one list.
                ApplySettings(nested, order, names);
                folderTabs.Items.Clear();
                foreach (var nestedTab in nested)
                {
                    folderTabs.Items.Add(nestedTab);
                }
            }
        }
    }

    private static int GetPosition(TabItem tab, Dictionary<string, int> positions)
    {
        // Tabs absent from settings keep their loader order and go last.
        return tab.Tag is PluginLoader.TabMetadata tabMetadata
            && positions.TryGetValue(tabMetadata.Identity, out var index)
                ? index
                : int.MaxValue;
    }

    private void ConfigureTabs(TabControl tabControl)
    {
        // Each TabControl, nested or not, gets its own subscription; the senders are checked
        // against dragOwner in the handlers.
        tabControl.PreviewMouseMove += Tabs_PreviewMouseMove;
        tabControl.PreviewMouseLeftButtonUp += Tabs_PreviewMouseLeftButtonUp;
        foreach (var tab in tabControl.Items.OfType<TabItem>())
        {
            tab.ToolTip = "Double-click to rename; drag to reorder. Clear the name to restore the default.";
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
        // Ignores tabs whose header is already a rename editor, clicks outside the header, and
        // tabs not hosted in a TabControl.
        if (sender is not TabItem { Header: not TextBox } tab
            || !IsTabHeaderSource(tab, e.OriginalSource as DependencyObject)
            || ItemsControl.ItemsControlFromItemContainer(tab) is not TabControl owner)
        {
            return;
        }

        // A double-click cancels any pending drag and starts a rename. Marking it handled keeps
        // the TabControl from acting on the click.
        if (e.ClickCount == 2)
        {
            draggedTab = null;
            dragOwner = null;
            owner.SelectedItem = tab;
            BeginRename(tab);
            e.Handled = true;
            return;
        }
        draggedTab = tab;
        dragOwner = owner;
        dragStartPoint = e.GetPosition(owner);
    }

    private void Tabs_PreviewMouseMove(object sender, MouseEventArgs e)
    {
        // Preview events tunnel through outer TabControls too, so only the handler on the control
        // that owns the pressed tab may start the drag.
        if (sender != dragOwner || draggedTab == null || e.LeftButton != MouseButtonState.Pressed)
        {
            return;
        }
        var position = e.GetPosition(dragOwner);
        // The drag starts once movement on either axis reaches the system minimum; smaller moves
        // stay a click.
        if (Math.Abs(position.X - dragStartPoint.X) < SystemParameters.MinimumHorizontalDragDistance
            && Math.Abs(position.Y - dragStartPoint.Y) < SystemParameters.MinimumVerticalDragDistance)
        {
            return;
        }

        var tab = draggedTab;
        try
        {
            // DoDragDrop blocks until the drop ends, and Tab_Drop runs inside it. The state is
            // therefore still set during the drop and is cleared only afterwards.
            DragDrop.DoDragDrop(tab, new DataObject(typeof(TabItem), tab), DragDropEffects.Move);
        }
        finally
        {
            draggedTab = null;
            dragOwner = null;
        }
    }

    private void Tabs_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // A release without a drag clears the pending state so a later move cannot start a stale
        // drag.
        if (sender == dragOwner)
        {
            draggedTab = null;
            dragOwner = null;
        }
    }

    private bool IsValidDrop(TabItem target, DragEventArgs e)
    {
        // The drop must land on the header of a different tab in the same TabControl, and the
        // payload must be the very tab being dragged.
        return draggedTab != null
            && dragOwner != null
            && target != draggedTab
            && IsTabHeaderSource(target, e.OriginalSource as DependencyObject)
            && ItemsControl.ItemsControlFromItemContainer(target) == dragOwner
            && e.Data.GetDataPresent(typeof(TabItem))
            && e.Data.GetData(typeof(TabItem)) == draggedTab;
    }

    /// <summary>
    /// A tab is draggable by its header only; clicks on its content reach the
    /// content unchanged. The walk up from the source stops at the tab's content,
    /// at a content presenter, or at any other TabItem or TabControl (nested folders).
    /// </summary>
    private static bool IsTabHeaderSource(TabItem tab, DependencyObject? source)
    {
        while (source != null && source != tab)
        {
            if (source is TabItem or TabControl
                || source is ContentPresenter { ContentSource: "Content" }
                || source == tab.Content)
            {
                return false;
            }
            if (source is Visual or Visual3D)
            {
                source = VisualTreeHelper.GetParent(source);
            }
            else if (source is ContentElement element)
            {
                source = ContentOperations.GetParent(element) ?? (element as FrameworkContentElement)?.Parent;
            }
            else
            {
                source = null;
            }
        }
        return source == tab;
    }

    private void Tab_DragOver(object sender, DragEventArgs e)
    {
        if (sender is TabItem tab && IsValidDrop(tab, e))
        {
            e.Effects = DragDropEffects.Move;
            e.Handled = true;
        }
    }

    private void Tab_Drop(object sender, DragEventArgs e)
    {
        if (sender is not TabItem tab
            || !IsValidDrop(tab, e)
            || dragOwner == null
            || draggedTab == null)
        {
            return;
        }

        // Example: items [A,B,C,D]. Dragging A (0) onto C's right half gives 3, reduced to 2
        // because A's removal shifts the rest left, resulting in [B,C,A,D]. Dragging D (3) onto
        // B's left half gives 1, resulting in [A,D,B,C].
        var owner = dragOwner;
        var moved = draggedTab;
        var oldIndex = owner.Items.IndexOf(moved);
        var hoverIndex = owner.Items.IndexOf(tab);
        // Dropping on the right half of a tab inserts the dragged item after it.
        var insertPastHover = e.GetPosition(tab).X >= tab.ActualWidth / 2;
        var newIndex = hoverIndex + (insertPastHover ? 1 : 0);
        if (oldIndex < newIndex)
        {
            newIndex--;
        }
        if (oldIndex != newIndex)
        {
            owner.Items.RemoveAt(oldIndex);
            owner.Items.Insert(newIndex, moved);
            owner.SelectedItem = moved;
            // If the order cannot be saved, the tab goes back to its old index so the display
            // matches what is stored.
            if (!SaveTabOrder())
            {
                owner.Items.Remove(moved);
                owner.Items.Insert(oldIndex, moved);
                owner.SelectedItem = moved;
            }
        }
        // The drop is reported as a handled move even when the position did not change.
        e.Effects = DragDropEffects.Move;
        e.Handled = true;
    }

    private void BeginRename(TabItem tab)
    {
        // The current header may already be a custom name; Escape or a failed save restores it.
        var oldName = tab.Header?.ToString() ?? string.Empty;
        var editor = new TextBox { Text = oldName, MinWidth = 80 };

        void Finish(bool save)
        {
            // Finish can run twice, for example on Enter and then on focus loss once the editor
            // leaves the header; after the first call the header is no longer the editor, so later
            // calls return.
            if (tab.Header != editor)
            {
                return;
            }
            var newName = editor.Text.Trim();
            if (save && SaveTabName(tab, newName))
            {
                // An empty name shows the default header again, matching the removal done in
                // SaveTabName.
                tab.Header = newName.Length == 0 ? defaultNames[tab] : newName;
            }
            else
            {
                tab.Header = oldName;
            }
        }

        editor.KeyDown += (_, e) =>
        {
            if (e.Key is Key.Enter or Key.Escape)
            {
                Finish(e.Key == Key.Enter);
                e.Handled = true;
            }
        };
        // Losing focus commits the edit, just like Enter.
        editor.LostKeyboardFocus += (_, _) => Finish(true);
        // Focusing at Loaded lands after the second click's mouse sequence,
        // so the click can't reclaim focus from the editor.
        editor.Loaded += (_, _) =>
        {
            editor.Focus();
            editor.SelectAll();
        };
        // While the editor is the header, the mouse-down handler ignores this tab, so it cannot be
        // dragged or renamed again.
        tab.Header = editor;
    }

    private bool SaveTabName(TabItem tab, string name)
    {
        // A tab without metadata has no identity to save under, so the rename is reverted.
        if (tab.Tag is not PluginLoader.TabMetadata tabMetadata)
        {
            return false;
        }

        var settings = settingsService.GetSettings();
        if (!settings.IsSuccess || settings.Value == null)
        {
            return false;
        }
        var names = settingsService.Get<Dictionary<string, string>>(settings.Value, TabNamesSettingKey);
        // NoData means no names were saved yet, so editing starts from an empty map; any other
        // failure aborts the save.
        if (!names.IsSuccess && names.Status != SettingsResultStatus.NoData)
        {
            return false;
        }

        // Copied into a case-insensitive map so stored keys differing only in case merge into one.
        var customNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (names.Value != null)
        {
            foreach (var entry in names.Value)
            {
                customNames[entry.Key] = entry.Value;
            }
        }
        // A name equal to the default is compared case-sensitively, so "Tools" for default "Tools"
        // drops the entry while "tools" is stored.
        if (name.Length == 0 || string.Equals(name, defaultNames[tab], StringComparison.Ordinal))
        {
            customNames.Remove(tabMetadata.Identity);
        }
        else
        {
            customNames[tabMetadata.Identity] = name;
        }

        var setResult = settingsService.Set(settings.Value, TabNamesSettingKey, customNames);
        // Save runs only when Set succeeded.
        return setResult.IsSuccess && settingsService.Save(settings.Value).IsSuccess;
    }

    private bool SaveTabOrder()
    {
        var settings = settingsService.GetSettings();
        if (!settings.IsSuccess || settings.Value == null)
        {
            return false;
        }

        var order = new List<string>();
        // The full tree is serialized, not just the control that changed, because the stored order
        // is one flat list.
        AppendTabOrder(PluginTabs, order);
        var setResult = settingsService.Set(settings.Value, TabOrderSettingKey, order);
        return setResult.IsSuccess && settingsService.Save(settings.Value).IsSuccess;
    }

    /// <summary>
    /// Serializes the tree in display order; folder children go inline, right
    /// after their folder entry.
    /// </summary>
    private static void AppendTabOrder(TabControl tabControl, List<string> order)
    {
        // Example: [Folder F containing X and Y, then Z] serializes as [F, X, Y, Z].
        foreach (var tab in tabControl.Items.OfType<TabItem>())
        {
            if (tab.Tag is PluginLoader.TabMetadata tabMetadata)
            {
                order.Add(tabMetadata.Identity);
            }
            var folderTabs = GetFolderTabs(tab);
            if (folderTabs != null)
            {
                AppendTabOrder(folderTabs, order);
            }
        }
    }

    /// <summary>
    /// The nested TabControl of a folder tab, or null for an ordinary plugin
    /// tab. Folders are the only tabs whose content is a TabControl.
    /// </summary>
    private static TabControl? GetFolderTabs(TabItem tab)
    {
        // A folder whose content is not a TabControl also yields null.
        return tab.Tag is PluginLoader.TabMetadata tabMetadata && tabMetadata.IsFolder
            ? tab.Content as TabControl
            : null;
    }
}
