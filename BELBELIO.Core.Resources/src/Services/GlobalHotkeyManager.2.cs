/*
 * Registers system-wide key combinations for one WPF window through the Win32 RegisterHotKey API
 * and runs a callback when one is pressed. The constructor reads the window's handle once. The
 * first RegisterGlobalHotKey call hooks that window's message loop, and each call reserves a new
 * id, registers it, and records the id and its callback. HwndHook maps incoming WM_HOTKEY ids back
 * to callbacks, and unregistering removes ids from the OS and from both collections.
 * GlobalHotkeyManagerInstance holds one shared manager for the first window it is given.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using BELBELIO.Core.Resources.Services;

namespace BELBELIO.Core.Resources.Services
{
    public class GlobalHotkeyManager
    {
        #region Windows API Imports
        
        /// <summary>
        /// WM_HOTKEY is the message the OS posts to the window when a registered combination is
        /// pressed, and the MOD_ values are the flags RegisterHotKey expects in fsModifiers.
        /// </summary>
        private const int WM_HOTKEY = 0x0312;
        private const int MOD_CONTROL = 0x0002;
        private const int MOD_SHIFT = 0x0004;
        private const int MOD_ALT = 0x0001;
        private const int MOD_WIN = 0x0008;

        [DllImport("user32.dll")]
        private static extern bool RegisterHotKey(IntPtr hWnd, int id, int fsModifiers, int vk);

        [DllImport("user32.dll")]
        private static extern bool UnregisterHotKey(IntPtr hWnd, int id);

        #endregion


        #region Properties and Fields
        
        private Window _window;
        private IntPtr _windowHandle;
        private HwndSource _hwndSource;
        /// <summary>
        /// Callbacks are keyed by the id passed to RegisterHotKey, and an id is stored here and in
        /// _registeredGlobalIds only after the OS accepted it.
        /// </summary>
        private Dictionary<int, Action> _globalHotKeyCallbacks = new Dictionary<int, Action>();
        /// <summary>
        /// Ids are handed out in increasing order from 9000, and a failed registration still uses
        /// up its id, so no id is reused within one manager.
        /// </summary>
        private int _nextHotKeyId = 9000;
        private List<int> _registeredGlobalIds = new List<int>();
        
        #endregion


        #region Init / Setup

        public GlobalHotkeyManager(Window window)
        {
            _window = window ?? throw new ArgumentNullException(nameof(window), "Window reference is required for global hotkey management");
            // The handle is read only here, and WindowInteropHelper gives IntPtr.Zero if the
            // window has not yet created its native window, in which case the unregister methods
            // return at once.
            _windowHandle = new WindowInteropHelper(_window).Handle;
        }

        #endregion


        #region Events and Callbacks

        /// <summary>
        /// Returns the id for UnregisterGlobalHotKey, or 0 when the hotkey was not registered.
        /// </summary>
        public int RegisterGlobalHotKey(KeyGesture hotkey, Action callback)
        {
            int hotKeyId = 0;
            if (_window == null) return hotKeyId;

            // The message hook is added once, on the first registration that gets a source for the
            // handle.
            if (_hwndSource == null)
            {
                _hwndSource = HwndSource.FromHwnd(_windowHandle);
                if (_hwndSource != null)
                {
                    _hwndSource.AddHook(HwndHook);
                }
            }

            if (_hwndSource != null)
            {
                // Example: Ctrl+Shift+K gives modifier flags 0x0002 | 0x0004 = 0x0006 and the
                // Win32 virtual-key code of K.
                int modifierFlags = ConvertModifiers(hotkey.Modifiers);
                int virtualKey = KeyInterop.VirtualKeyFromKey(hotkey.Key);
                hotKeyId = _nextHotKeyId++;

                // A combination that another application holds is not registered, and 0 is
                // returned.
                if (!RegisterHotKey(_windowHandle, hotKeyId, modifierFlags, virtualKey))
                    return 0;
                
                _globalHotKeyCallbacks[hotKeyId] = callback;
                _registeredGlobalIds.Add(hotKeyId);
            }

            // Every call, whether or not it registered anything, adds another Closed handler, and
            // after the first one runs the collections are empty, so the rest unregister nothing.
            _window.Closed += (s, e) => 
            {
                UnregisterAllHotKeys();
            };
            return hotKeyId;
        }

        public void UnregisterGlobalHotKey(int hotKeyId)
        {
            if (_windowHandle == IntPtr.Zero) return;
            
            // Ids that are unknown or already removed are skipped, so a second call with the same
            // id has no further effect.
            if (_registeredGlobalIds.Contains(hotKeyId))
            {
                UnregisterHotKey(_windowHandle, hotKeyId);
                _registeredGlobalIds.Remove(hotKeyId);
                _globalHotKeyCallbacks.Remove(hotKeyId);
            }
        }

        public void UnregisterAllHotKeys()
        {
            if (_windowHandle == IntPtr.Zero) return;

            // The result of UnregisterHotKey is not checked, and both collections are cleared
            // either way.
            foreach (int hotKeyId in _registeredGlobalIds)
            {
                UnregisterHotKey(_windowHandle, hotKeyId);
            }
            
            _registeredGlobalIds.Clear();
            _globalHotKeyCallbacks.Clear();
        }

        /// <summary>
        /// Each WPF modifier set in the input adds the matching Win32 flag, and with none set the
        /// result is 0, a bare key.
        /// </summary>
        private int ConvertModifiers(ModifierKeys modifierKeys)
        {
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

        private IntPtr HwndHook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // For WM_HOTKEY, wParam carries the id that was given at registration.
            if (msg == WM_HOTKEY)
            {
                int hotKeyId = wParam.ToInt32();
                
                if (_globalHotKeyCallbacks.TryGetValue(hotKeyId, out var callback))
                {
                    callback?.Invoke();
                    // The message is marked handled only for ids this manager owns, so other hooks
                    // still see the rest, and the hook returns zero in every case.
                    handled = true;
                }
            }
            
            return IntPtr.Zero;
        }
        #endregion
    }

    public static class GlobalHotkeyManagerInstance
    {
        private static GlobalHotkeyManager _instance;

        public static void Initialize(Window mainWindow)
        {
            // Only the first call creates the manager, and later calls, even with another window,
            // keep the first one.
            if (_instance != null) return; // Already initialized
            
            _instance = new GlobalHotkeyManager(mainWindow);
        }

        /// <summary>
        /// Reading Instance before Initialize throws instead of returning null.
        /// </summary>
        public static GlobalHotkeyManager Instance => _instance ?? throw new InvalidOperationException("GlobalHotkeyManager not initialized. Call Initialize() first.");
    }
}
