/*
 * Turns a system-wide key combination into the Pressed event for one WPF window. The constructor
 * makes sure the window handle exists and hooks its message loop. Rebind then registers the
 * combination against that handle. WndProc raises Pressed when a hotkey message carrying this
 * class's id arrives. Dispose unregisters the combination and removes the hook.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace JalroVex.Client.Services;

/// <summary>
/// System-wide hotkey via the RegisterHotKey API.
/// Registered with MOD_NOREPEAT to suppress auto-repeat while the combo is held.
/// Uses the Window's HWND and listens via HwndSource.AddHook.
/// </summary>
public sealed class GlobalHotkey : IDisposable
{
    private const int WM_HOTKEY = 0x0312;
    private const int HotkeyId = 0xB001;
    private const uint MOD_NOREPEAT = 0x4000;

    private readonly nint _hwnd;
    private readonly HwndSource _source;
    private bool _registered;

    public event Action? Pressed;

    [DllImport("user32.dll")]
    private static extern bool RegisterHotKey(nint hWnd, int id, uint fsModifiers, uint vk);

    [DllImport("user32.dll")]
    private static extern bool UnregisterHotKey(nint hWnd, int id);

    public GlobalHotkey(Window window)
    {
        // EnsureHandle creates the HWND even if the window has not been shown yet, so a hotkey can
        // be bound before Show.
        _hwnd = new WindowInteropHelper(window).EnsureHandle();
        _source = HwndSource.FromHwnd(_hwnd) ?? throw new InvalidOperationException("Window has no HwndSource.");
        _source.AddHook(WndProc);
    }

    /// <summary>
    /// Re-register with new modifiers + virtual-key.
    /// </summary>
    public bool Rebind(uint modifiers, uint vk)
    {
        Unregister();
        // A virtual-key of 0 leaves the hotkey unbound, because the previous combination was
        // already released above.
        if (vk == 0) return false;

        // Registration fails if the combination is already taken; _registered records the outcome
        // so Unregister only releases what was actually registered.
        _registered = RegisterHotKey(_hwnd, HotkeyId, modifiers | MOD_NOREPEAT, vk);
        return _registered;
    }

    private nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        if (msg == WM_HOTKEY && wParam.ToInt32() == HotkeyId)
        {
            Pressed?.Invoke();
            handled = true;
        }

        return nint.Zero;
    }

    private void Unregister()
    {
        if (!_registered) return;
        UnregisterHotKey(_hwnd, HotkeyId);
        _registered = false;
    }

    public void Dispose()
    {
        Unregister();
        _source.RemoveHook(WndProc);
    }
}
