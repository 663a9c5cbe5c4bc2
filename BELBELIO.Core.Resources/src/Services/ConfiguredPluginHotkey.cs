/*
 * Reads hotkey preferences stored under a key prefix, falls back to supplied defaults for missing
 * values, and registers the parsed gesture with the shared GlobalHotkeyManager. Load reads the
 * three settings; ApplySaved passes them to Apply, while SaveAndApply writes them, applies them
 * and then persists. Apply keeps _id and _gesture pointing at the live registration, registering a
 * new gesture before removing the old one so a failed swap can leave the old hotkey working. On
 * each press OnHotkey can bring the plugin's tab forward in the main window before running the
 * action. Cleanup releases the current registration and any leftover ones.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Windows.Controls;
using System.Windows.Input;
using BELBELIO.Core.Resources.Models;
using BELBELIO.Core.Resources.Views;

namespace BELBELIO.Core.Resources.Services;

public sealed class ConfiguredPluginHotkey
{
    private readonly PluginSettingsService _settings;
    private readonly string _keyPrefix;
    private readonly Preferences _defaults;
    /// <summary>
    /// Null when built with the four-argument constructor; Apply then rejects any preferences with
    /// SelectTab set.
    /// </summary>
    private readonly UserControl? _pluginControl;
    private readonly Action _action;
    /// <summary>
    /// IDs of replacement hotkeys that could be neither kept as current nor rolled back; Cleanup
    /// retries them.
    /// </summary>
    private readonly List<int> _extraRegistrations = new();
    /// <summary>
    /// Set on the first registration; while null, nothing has been registered and Cleanup returns
    /// early.
    /// </summary>
    private GlobalHotkeyManager? _manager;
    /// <summary>
    /// _id and _gesture describe the live registration and are always set or cleared together.
    /// </summary>
    private int? _id;
    private KeyGesture? _gesture;
    /// <summary>
    /// Read by OnHotkey on every press, so a change takes effect without re-registering.
    /// </summary>
    private bool _selectTab;

    public ConfiguredPluginHotkey(
        PluginSettingsService settings,
        string keyPrefix,
        Preferences defaults,
        Action action)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // The prefix is joined to property names, e.g. prefix "Clip" gives the keys "ClipEnabled",
        // "ClipGesture" and "ClipSelectTab".
        ArgumentException.ThrowIfNullOrWhiteSpace(keyPrefix);
        ArgumentNullException.ThrowIfNull(defaults);
        ArgumentNullException.ThrowIfNull(action);
        _settings = settings;
        _keyPrefix = keyPrefix;
        _defaults = defaults;
        _action = action;
    }

    public ConfiguredPluginHotkey(
        PluginSettingsService settings,
        string keyPrefix,
        Preferences defaults,
        UserControl pluginControl,
        Action action) : this(settings, keyPrefix, defaults, action)
    {
        ArgumentNullException.ThrowIfNull(pluginControl);
        _pluginControl = pluginControl;
    }

    public sealed record Preferences(bool Enabled, string Gesture, bool SelectTab);

    public ServiceResult<Preferences> Load()
    {
        var settingsResult = _settings.GetSettings();
        if (settingsResult.Status != ResultStatus.Success || settingsResult.Data is null)
            return new(settingsResult.Status, null, settingsResult.Message);

        var enabled = _settings.Get<bool>(settingsResult.Data, _keyPrefix + nameof(Preferences.Enabled));
        var gesture = _settings.Get<string>(settingsResult.Data, _keyPrefix + nameof(Preferences.Gesture));
        var selectTab = _settings.Get<bool>(settingsResult.Data, _keyPrefix + nameof(Preferences.SelectTab));
        // Missing is not an error: that field takes its default. All three reads run first, and
        // the first failure in the order Enabled, Gesture, SelectTab sets the returned status.
        if (enabled.Status is not (ResultStatus.Success or ResultStatus.Missing))
            return new(enabled.Status, null, enabled.Message);
        if (gesture.Status is not (ResultStatus.Success or ResultStatus.Missing))
            return new(gesture.Status, null, gesture.Message);
        if (selectTab.Status is not (ResultStatus.Success or ResultStatus.Missing))
            return new(selectTab.Status, null, selectTab.Message);

        return new(
            ResultStatus.Success,
            new(
                enabled.Status == ResultStatus.Missing ? _defaults.Enabled : enabled.Data,
                gesture.Status == ResultStatus.Missing ? _defaults.Gesture : gesture.Data ?? string.Empty,
                selectTab.Status == ResultStatus.Missing ? _defaults.SelectTab : selectTab.Data),
            "Loaded hotkey settings.");
    }

    public ServiceResult<object?> ApplySaved()
    {
        var loaded = Load();
        // Writes nothing to settings; only the registration changes.
        return loaded.Status == ResultStatus.Success && loaded.Data is not null
            ? Apply(loaded.Data)
            : new(loaded.Status, null, loaded.Message);
    }

    public ServiceResult<object?> SaveAndApply(Preferences? preferences)
    {
        if (preferences is null) return new(ResultStatus.Invalid, null, "Hotkey preferences are required.");
        var settingsResult = _settings.GetSettings();
        if (settingsResult.Status != ResultStatus.Success || settingsResult.Data is null)
            return new(settingsResult.Status, null, settingsResult.Message);

        var enabledResult = _settings.Set(
            settingsResult.Data,
            _keyPrefix + nameof(Preferences.Enabled),
            preferences.Enabled);
        // A failed Set returns before Apply, so the registered hotkey is left unchanged.
        if (enabledResult.Status != ResultStatus.Success) return enabledResult;
        var gestureResult = _settings.Set(
            settingsResult.Data,
            _keyPrefix + nameof(Preferences.Gesture),
            preferences.Gesture?.Trim());
        if (gestureResult.Status != ResultStatus.Success) return gestureResult;
        var tabResult = _settings.Set(
            settingsResult.Data,
            _keyPrefix + nameof(Preferences.SelectTab),
            preferences.SelectTab);
        if (tabResult.Status != ResultStatus.Success) return tabResult;
        // Apply runs before Save, so a failed Save still leaves the new hotkey active for this
        // session.
        var applyResult = Apply(preferences);
        if (applyResult.Status != ResultStatus.Success) return applyResult;
        var saveResult = _settings.Save(settingsResult.Data);
        return saveResult.Status == ResultStatus.Success
            ? new(ResultStatus.Success, null, "Hotkey settings saved and applied.")
            : new(saveResult.Status, null, saveResult.Message + " The hotkey changed for this session but was not saved.");
    }

    private ServiceResult<object?> Apply(Preferences preferences)
    {
        KeyGesture? parsed;
        // Parses text such as "Ctrl+Alt+F3"; any of the three listed exception types becomes an
        // Invalid result.
        try { parsed = new KeyGestureConverter().ConvertFromString(preferences.Gesture ?? string.Empty) as KeyGesture; }
        catch (Exception exception) when (exception is FormatException or NotSupportedException or ArgumentException)
        { return new(ResultStatus.Invalid, null, "Enter a valid hotkey with a modifier."); }
        // A bare key such as "F3" may parse but is rejected here because it has no modifier.
        if (parsed is null || parsed.Key == Key.None || parsed.Modifiers == ModifierKeys.None)
            return new(ResultStatus.Invalid, null, "Enter a valid hotkey with a modifier.");
        // Checked even when the hotkey is disabled.
        if (preferences.SelectTab && _pluginControl is null) return new(ResultStatus.Invalid, null, "Tab selection is not available for a standalone hotkey.");
        // Tab attachment is only required when the hotkey will be active.
        if (preferences.Enabled && preferences.SelectTab && !HasHostTab()) return new(ResultStatus.Failed, null, "The plugin tab is not attached to the host.");
        // Compares key and modifiers only; when equal and enabled, the existing ID is kept and
        // only _selectTab is updated.
        var sameGesture = _gesture is not null && _gesture.Key == parsed.Key && _gesture.Modifiers == parsed.Modifiers;
        int? registeredId = null;
        if (preferences.Enabled && !sameGesture)
        {
            // RegisterHotKey needs a real window handle. Initialize does nothing after its first
            // call, so the manager stays bound to the first window it received.
            var mainWindow = Common.Utilities.MainWindow;
            if (mainWindow is null || new System.Windows.Interop.WindowInteropHelper(mainWindow).Handle == nint.Zero)
                return new(ResultStatus.Failed, null, "The host window is not ready for hotkey registration.");
            GlobalHotkeyManagerInstance.Initialize(mainWindow);
            _manager = GlobalHotkeyManagerInstance.Instance;
            // Registering before removing the old ID means a failure here returns with the old
            // hotkey still in place.
            var register = _manager.RegisterGlobalHotKey(parsed, OnHotkey);
            if (register.Status != ResultStatus.Success || register.Data is not int id)
                return new(register.Status, null, register.Message);
            registeredId = id;
        }
        // The old registration is removed when disabling or when the gesture changed.
        if (!preferences.Enabled || !sameGesture)
        {
            if (_id is int registeredOldId && _manager is not null)
            {
                var unregister = _manager.UnregisterGlobalHotKey(registeredOldId);
                // Example: 9000 is live, 9001 has just been registered and removing 9000 fails;
                // 9001 is then removed so 9000 stays current. If that also fails, 9001 is kept in
                // _extraRegistrations for Cleanup.
                if (unregister.Status is not (ResultStatus.Success or ResultStatus.Missing) && registeredId is int replacementId)
                {
                    var rollback = _manager.UnregisterGlobalHotKey(replacementId);
                    if (rollback.Status is ResultStatus.Success or ResultStatus.Missing)
                        return unregister;
                    _extraRegistrations.Add(replacementId);
                    return new(
                        ResultStatus.Failed,
                        null,
                        unregister.Message + " Also failed to remove the new hotkey: " + rollback.Message);
                }
                // Missing counts as already gone; any other failure returns with _id still set.
                if (unregister.Status == ResultStatus.Success || unregister.Status == ResultStatus.Missing)
                {
                    _id = null;
                    _gesture = null;
                }
                else return unregister;
            }
        }
        // When disabling, registeredId is null, so _id and _gesture stay cleared.
        if (registeredId is int newId)
        {
            _id = newId;
            _gesture = parsed;
        }
        // Only reached after every check and registration step has passed.
        _selectTab = preferences.SelectTab;
        return new(ResultStatus.Success, null, "Hotkey applied.");
    }

    /// <summary>
    /// The plugin control's logical parent must be a TabItem that belongs to a TabControl.
    /// </summary>
    private bool HasHostTab() =>
        _pluginControl is not null
        && System.Windows.LogicalTreeHelper.GetParent(_pluginControl) is TabItem item
        && ItemsControl.ItemsControlFromItemContainer(item) is TabControl;

    private void OnHotkey()
    {
        if (_selectTab)
        {
            var mainWindow = Common.Utilities.MainWindow;
            if (mainWindow is null
                || _pluginControl is null
                || System.Windows.LogicalTreeHelper.GetParent(_pluginControl) is not TabItem pluginTab
                || ItemsControl.ItemsControlFromItemContainer(pluginTab) is not TabControl)
            {
                NotificationService.Notifications.Raise("The plugin host tab is not available.", NotificationService.AlertLevel.GeneralError);
            }
            else
            {
                // If the main window's NavFrame is showing a SettingsControl, Load_Initial_Module
                // is called before tabs are selected.
                if (mainWindow.FindName("NavFrame") is System.Windows.Controls.Frame frame && frame.Content is BELBELIO.Core.Resources.Controls.SettingsControl)
                    mainWindow.Load_Initial_Module(null);
                // Walks up nested tab controls selecting each containing tab, e.g. a plugin tab in
                // an inner TabControl hosted by an outer TabItem: first the plugin tab is
                // selected, then the outer tab; the loop stops when a TabControl's parent is not a
                // TabItem.
                TabItem? childTab = pluginTab;
                while (ItemsControl.ItemsControlFromItemContainer(childTab) is TabControl parentTabControl)
                {
                    parentTabControl.SelectedItem = childTab;
                    if (System.Windows.LogicalTreeHelper.GetParent(parentTabControl) is not TabItem parentTab) break;
                    childTab = parentTab;
                }
                // A hidden window is shown and put back in the taskbar, a minimized one is
                // restored, then it is activated.
                if (!mainWindow.IsVisible)
                {
                    mainWindow.ShowInTaskbar = true;
                    mainWindow.Show();
                }
                if (mainWindow.WindowState == System.Windows.WindowState.Minimized)
                    mainWindow.WindowState = System.Windows.WindowState.Normal;
                mainWindow.Activate();
            }
        }
        // Runs on every press, even after the missing-tab notification.
        _action();
    }

    public ServiceResult<object?> Cleanup()
    {
        // No manager means no registration was ever made.
        if (_manager is null) return new(ResultStatus.Success, null, "No hotkey registered.");
        List<string> failures = [];
        if (_id is int configuredId)
        {
            var unregister = _manager.UnregisterGlobalHotKey(configuredId);
            if (unregister.Status is ResultStatus.Success or ResultStatus.Missing)
            {
                _id = null;
                _gesture = null;
            }
            else failures.Add(unregister.Message);
        }
        // Iterates a copy so IDs can be removed during the loop; IDs that fail stay for a later
        // call.
        foreach (var extraId in _extraRegistrations.ToArray())
        {
            var unregister = _manager.UnregisterGlobalHotKey(extraId);
            if (unregister.Status is ResultStatus.Success or ResultStatus.Missing)
                _extraRegistrations.Remove(extraId);
            else failures.Add(unregister.Message);
        }
        // Every failure message is reported, joined with "; ".
        return failures.Count == 0
            ? new(ResultStatus.Success, null, "Hotkey unregistered.")
            : new(ResultStatus.Failed, null, string.Join("; ", failures));
    }
}
