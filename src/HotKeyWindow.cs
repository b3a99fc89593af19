using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows.Interop;

namespace Lanverix;

/// <summary>
/// A hidden message window that owns the global hotkeys (RegisterHotKey, WM_HOTKEY), plus a
/// low-level keyboard hook that hands PrintScreen presses to <see cref="PrtScWhileListening"/>
/// while a hotkey box is recording, since Windows may keep PrintScreen from the app.
/// </summary>
internal sealed class HotKeyWindow : IDisposable
{
    private const int WM_HOTKEY = 0x0312, WH_KEYBOARD_LL = 13, WM_KEYDOWN = 0x0100, WM_SYSKEYDOWN = 0x0104;
    private const uint MOD_NOREPEAT = 0x4000, VK_SNAPSHOT = 0x2C;
    private const int VK_SHIFT = 0x10, VK_CONTROL = 0x11, VK_MENU = 0x12, VK_LWIN = 0x5B, VK_RWIN = 0x5C;

    private delegate IntPtr LowLevelKeyboardProc(int nCode, IntPtr wParam, IntPtr lParam);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint modifiers, uint vk);
    [DllImport("user32.dll")]
    private static extern bool UnregisterHotKey(IntPtr hWnd, int id);
    [DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr SetWindowsHookEx(int idHook, LowLevelKeyboardProc fn, IntPtr hMod, uint threadId);
    [DllImport("user32.dll")]
    private static extern bool UnhookWindowsHookEx(IntPtr hook);
    [DllImport("user32.dll")]
    private static extern IntPtr CallNextHookEx(IntPtr hook, int nCode, IntPtr wParam, IntPtr lParam);
    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int vk);
    [DllImport("kernel32.dll")]
    private static extern IntPtr GetModuleHandle(string? name);

    /// <summary>Set by a recording HotKeyCaptureBox: gets each PrintScreen press (vk, MOD_* held).</summary>
    public static Action<uint, uint>? PrtScWhileListening;

    private readonly HwndSource _source;
    private readonly Dictionary<int, Action> _actions = new();
    private readonly LowLevelKeyboardProc _hookProc; // kept alive for as long as the hook
    private readonly IntPtr _hook;
    private int _nextId = 1;

    public HotKeyWindow()
    {
        _source = new HwndSource(new HwndSourceParameters("AuroShotHotkeys") { WindowStyle = 0, ParentWindow = new IntPtr(-3) }); // HWND_MESSAGE
        _source.AddHook(WndProc);
        _hookProc = KeyboardHook;
        using var module = Process.GetCurrentProcess().MainModule;
        _hook = SetWindowsHookEx(WH_KEYBOARD_LL, _hookProc, GetModuleHandle(module?.ModuleName), 0);
    }

    /// <summary>Registers the binding; false when Windows refuses it (taken by another program).</summary>
    public bool Register(HotkeyBinding binding, Action action)
    {
        int id = _nextId++;
        if (!RegisterHotKey(_source.Handle, id, binding.Modifiers | MOD_NOREPEAT, binding.VirtualKey)) return false;
        _actions[id] = action;
        return true;
    }

    public void UnregisterAll()
    {
        foreach (var id in _actions.Keys) UnregisterHotKey(_source.Handle, id);
        _actions.Clear();
    }

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg == WM_HOTKEY && _actions.TryGetValue(wParam.ToInt32(), out var action))
        {
            handled = true;
            action();
        }
        return IntPtr.Zero;
    }

    private IntPtr KeyboardHook(int nCode, IntPtr wParam, IntPtr lParam)
    {
        var listener = PrtScWhileListening;
        if (nCode >= 0 && listener != null && (wParam == WM_KEYDOWN || wParam == WM_SYSKEYDOWN)
            && (uint)Marshal.ReadInt32(lParam) == VK_SNAPSHOT)
        {
            uint mods = 0;
            if (Down(VK_MENU)) mods |= HotkeyBinding.ModAlt;
            if (Down(VK_CONTROL)) mods |= HotkeyBinding.ModControl;
            if (Down(VK_SHIFT)) mods |= HotkeyBinding.ModShift;
            if (Down(VK_LWIN) || Down(VK_RWIN)) mods |= HotkeyBinding.ModWin;
            // The hook must return quickly, so the box is called after it.
            _source.Dispatcher.BeginInvoke(() => listener(VK_SNAPSHOT, mods));
            return new IntPtr(1); // swallowed
        }
        return CallNextHookEx(_hook, nCode, wParam, lParam);
    }

    private static bool Down(int vk) => (GetAsyncKeyState(vk) & 0x8000) != 0;

    public void Dispose()
    {
        UnregisterAll();
        if (_hook != IntPtr.Zero) UnhookWindowsHookEx(_hook);
        _source.Dispose();
    }
}
