using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using BELBELIO.Core.Resources.Models;
using BELBELIO.Core.Resources.Views;

namespace BELBELIO.Core.Resources.Services;

public class GlobalHotkeyManager
{
    // Win32 API constants for hotkey registration
    private const int WM_HOTKEY = 0x0312;
    private const int MOD_CONTROL = 0x0002;
    private const int MOD_SHIFT = 0x0004;
    private const int MOD_ALT = 0x0001;
    private const int MOD_WIN = 0x0008;

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool RegisterHotKey(IntPtr hWnd, int id, int fsModifiers, int vk);

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool UnregisterHotKey(IntPtr hWnd, int id);

    // Dictionary to store hotkey IDs and their associated callback actions
    private readonly Dictionary<int, Action> _globalHotKeyCallbacks = new();
    /// <summary>
    /// IDs are never reused. With the 0xBFFF cap, one manager can hand out 40152 IDs in total (9000
    /// to 49151).
    /// </summary>
    private int _nextHotKeyId = 9000; // Unique ID range for WPF application
    private readonly Window _window;
    private IntPtr _windowHandle; // Stores the window handle for Win32 API calls
    private HwndSource? _hwndSource;
    /// <summary>
    /// Set once the window closes. After that, new registrations are refused.
    /// </summary>
    private bool _closed;

    /// <summary>
    /// Initializes a new instance of the GlobalHotkeyManager class.
    /// </summary>
    /// <param name="window">The WPF window that will receive the hotkey messages.</param>
    public GlobalHotkeyManager(Window window)
    {
        // One manager serves one window. All hotkeys are bound to that window's handle.
        _window = window ?? throw new ArgumentNullException(nameof(window), "Window reference is required for global hotkey management");
        
        // Subscribe to window closed event to ensure proper cleanup of all hotkey registrations
        _window.Closed += OnWindowClosed;
    }

    /// <summary>
    /// Registers a global hotkey driven by callback and stores the callback.
    /// </summary>
    /// <param name="hotkey">The keyboard gesture to register (e.g., Ctrl+Alt+F3, Win+R).</param>
    /// <param name="callback">An action to execute when the hotkey is pressed.</param>
    /// <returns>A ServiceResult with the hotkey ID when successful, or failure information otherwise.</returns>
    public ServiceResult<int?> RegisterGlobalHotKey(KeyGesture hotkey, Action callback)
    {
        if (hotkey is null || callback is null) return new(ResultStatus.Invalid, null, "A hotkey and callback are required.");
        if (_closed) return new(ResultStatus.Failed, null, "Cannot register a hotkey after the window has closed.");
        // The handle and hook are attached on first registration rather than in the constructor,
        // because the window may not have a handle yet at construction.
        if (_hwndSource is null)
        {
            _windowHandle = new WindowInteropHelper(_window).Handle;
            _hwndSource = HwndSource.FromHwnd(_windowHandle);
            if (_hwndSource is null) return new(ResultStatus.Failed, null, "The window handle is not ready for hotkey registration.");
            _hwndSource.AddHook(HwndHook);
        }

        int key = KeyInterop.VirtualKeyFromKey(hotkey.Key);
        // VirtualKeyFromKey returns 0 for keys that have no virtual-key code.
        if (key == 0) return new(ResultStatus.Invalid, null, "The hotkey does not have a valid key.");
        // Application hotkey IDs for RegisterHotKey must lie in 0x0000 to 0xBFFF.
        if (_nextHotKeyId > 0xBFFF) return new(ResultStatus.Failed, null, "No hotkey IDs remain available for this manager.");
        int id = _nextHotKeyId++;
        if (!RegisterHotKey(_windowHandle, id, ConvertModifiers(hotkey.Modifiers), key))
        {
            var error = new Win32Exception(Marshal.GetLastWin32Error()).Message;
            return new(ResultStatus.Failed, null, $"Could not register hotkey '{hotkey}': {error}");
        }
        // The callback is stored only after the OS accepts the hotkey, so the dictionary never
        // holds an ID that failed to register.
        _globalHotKeyCallbacks.Add(id, callback);
        return new(ResultStatus.Success, id, $"Registered hotkey '{hotkey}' with ID {id}.");
    }

    /// <summary>
    /// Unregisters a specific global hotkey by ID.
    /// </summary>
    /// <param name="hotKeyId">The ID of the hotkey to unregister.</param>
    /// <returns>A ServiceResult indicating success or failure.</returns>
    public ServiceResult<object?> UnregisterGlobalHotKey(int hotKeyId)
    {
        // Missing means this manager never registered the ID, or it was already released. Callers
        // treat it as released.
        if (!_globalHotKeyCallbacks.ContainsKey(hotKeyId)) return new(ResultStatus.Missing, null, $"Hotkey ID {hotKeyId} is not registered.");
        // If the OS call fails, the entry is kept, so the callback still fires and the ID can be
        // unregistered again later.
        if (!UnregisterHotKey(_windowHandle, hotKeyId))
        {
            var error = new Win32Exception(Marshal.GetLastWin32Error()).Message;
            return new(ResultStatus.Failed, null, $"Could not unregister hotkey ID {hotKeyId}: {error}");
        }
        // Remove from dictionary
        _globalHotKeyCallbacks.Remove(hotKeyId);
        return new(ResultStatus.Success, null, $"Unregistered hotkey ID {hotKeyId}.");
    }

    /// <summary>
    /// Unregisters all global hotkeys that have been registered.
    /// </summary>
    /// <returns>A ServiceResult indicating success or the number of hotkeys that could not be unregistered.</returns>
    public ServiceResult<object?> UnregisterAllHotKeys()
    {
        int registrationCount = _globalHotKeyCallbacks.Count;
        var failures = new List<string>();
        // The keys are copied because UnregisterGlobalHotKey removes entries while the loop runs.
        foreach (var hotKeyId in _globalHotKeyCallbacks.Keys.ToArray())
        {
            var result = UnregisterGlobalHotKey(hotKeyId);
            if (result.Status != ResultStatus.Success) failures.Add(result.Message!);
        }
        // The result is Failed only when every ID failed. With zero registrations, it is Success.
        return failures.Count == 0
            ? new(ResultStatus.Success, null, $"Unregistered {registrationCount} hotkey(s).")
            : new(
                failures.Count == registrationCount ? ResultStatus.Failed : ResultStatus.PartialSuccess,
                null,
                $"Unregistered {registrationCount - failures.Count} of {registrationCount} hotkey(s). {string.Join("; ", failures)}");
    }

    /// <summary>
    /// Handles the window closed event to unregister all hotkeys and clean up resources.
    /// </summary>
    /// <param name="sender">The event sender.</param>
    /// <param name="e">Event arguments.</param>
    private void OnWindowClosed(object? sender, EventArgs e)
    {
        // Set before cleanup so that callbacks running during teardown cannot register new
        // hotkeys.
        _closed = true;
        var cleanup = UnregisterAllHotKeys();
        if (cleanup.Status != ResultStatus.Success)
            System.Diagnostics.Trace.TraceError(cleanup.Message);
        _hwndSource?.RemoveHook(HwndHook);
        _window.Closed -= OnWindowClosed;
    }

    /// <summary>
    /// Converts WPF ModifierKeys to Win32 modifier flags.
    /// </summary>
    /// <param name="modifierKeys">WPF modifier keys (Control, Shift, Alt, Win).</param>
    /// <returns>Win32 modifier flag value suitable for RegisterHotKey API.</returns>
    private int ConvertModifiers(ModifierKeys modifierKeys)
    {
        // Maps WPF flags to Win32 flags. For example, Control plus Shift gives 0x0002 | 0x0004 =
        // 0x0006.
        int result = 0;
        if ((modifierKeys & ModifierKeys.Control) == ModifierKeys.Control)
            result |= MOD_CONTROL;
        if ((modifierKeys & ModifierKeys.Shift) == ModifierKeys.Shift)
            result |= MOD_SHIFT;
        if ((modifierKeys & ModifierKeys.Alt) == ModifierKeys.Alt)
            result |= MOD_ALT;
        if ((modifierKeys & ModifierKeys.Windows) == ModifierKeys.Windows)
            result |= MOD_WIN;
        return result;
    }

    /// <summary>
    /// Window procedure hook that processes WM_HOTKEY messages and dispatches them to registered callbacks.
    /// </summary>
    /// <param name="hwnd">Window handle.</param>
    /// <param name="msg">Message identifier.</param>
    /// <param name="wParam">Message-specific parameter (contains hotkey ID for WM_HOTKEY).</param>
    /// <param name="lParam">Message-specific parameter.</param>
    /// <param name="handled">Set to true if the message has been handled.</param>
    /// <returns>Zero to indicate that the message was processed.</returns>
    private nint HwndHook(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        if (msg == WM_HOTKEY)
        {
            int id = wParam.ToInt32();
            
            // Check if we have a callback registered for this hotkey ID
            if (_globalHotKeyCallbacks.TryGetValue(id, out Action? callback))
            {
                if (callback is not null)
                    callback();
                handled = true; // Mark message as processed
            }
        }
        return IntPtr.Zero;
    }
}

/// <summary>
/// A process-wide manager shared by every ConfiguredPluginHotkey.
/// </summary>
public static class GlobalHotkeyManagerInstance
{
    private static GlobalHotkeyManager? _instance;

    /// <summary>
    /// Initializes the singleton GlobalHotkeyManager with a window reference.
    /// </summary>
    /// <param name="mainWindow">The main window to use for hotkey registration.</param>
    public static void Initialize(Window mainWindow) {
        // The first window wins. Later calls with a different window are ignored.
        if (_instance is not null) return;
        _instance = new GlobalHotkeyManager(mainWindow);
    }

    /// <summary>
    /// Gets the singleton GlobalHotkeyManager instance.
    /// </summary>
    /// <returns>The GlobalHotkeyManager instance.</returns>
    public static GlobalHotkeyManager Instance => _instance ?? throw new InvalidOperationException("GlobalHotkeyManager not initialized. Call Initialize() first.");
}
