using System.Windows;
using System.Windows.Interop;
using FindWise.Platform;

namespace FindWise;

/// <summary>
/// The system-wide hotkey Ctrl+Alt+F, registered on a window's handle; WM_HOTKEY raises Pressed.
/// Register needs the handle, so it is called once the window's source is initialised.
/// </summary>
internal sealed class GlobalHotkey : IDisposable
{
    private const int HotkeyId = 0x4657;
    private const int WM_HOTKEY = 0x0312;
    private const uint MOD_ALT = 0x1, MOD_CONTROL = 0x2, MOD_NOREPEAT = 0x4000;
    private const uint VK_F = 0x46;

    private readonly Window _window;
    private HwndSource? _source;
    private IntPtr _handle;
    private bool _registered;

    public event Action? Pressed;

    public GlobalHotkey(Window window) { _window = window; }

    public void Register()
    {
        _handle = new WindowInteropHelper(_window).Handle;
        _source = HwndSource.FromHwnd(_handle);
        _source?.AddHook(WndProc);
        _registered = NativeMethods.RegisterHotKey(_handle, HotkeyId, MOD_CONTROL | MOD_ALT | MOD_NOREPEAT, VK_F);
        // Another program may already own the combination; the app then runs without the hotkey.
        if (!_registered) Logger.Log("[hotkey] Ctrl+Alt+F could not be registered");
    }

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg == WM_HOTKEY && wParam.ToInt32() == HotkeyId)
        {
            Pressed?.Invoke();
            handled = true;
        }
        return IntPtr.Zero;
    }

    public void Dispose()
    {
        if (_registered) NativeMethods.UnregisterHotKey(_handle, HotkeyId);
        _registered = false;
        _source?.RemoveHook(WndProc);
    }
}
