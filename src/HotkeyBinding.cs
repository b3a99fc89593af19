using System.Text.Json.Serialization;
using System.Windows.Input;

namespace Lanverix;

/// <summary>
/// A global hotkey as Win32 sees it: a virtual-key code and MOD_* flags (MOD_ALT 1,
/// MOD_CONTROL 2, MOD_SHIFT 4, MOD_WIN 8). VirtualKey 0 means unassigned.
/// </summary>
public sealed record HotkeyBinding(uint VirtualKey, uint Modifiers)
{
    public const uint ModAlt = 1, ModControl = 2, ModShift = 4, ModWin = 8;
    private const uint VkHome = 0x24, VkSnapshot = 0x2C;

    public static HotkeyBinding Unassigned { get; } = new(0, 0);
    public static HotkeyBinding DefaultHome { get; } = new(VkHome, 0);
    public static HotkeyBinding DefaultFullscreen { get; } = new(VkSnapshot, 0);
    public static HotkeyBinding DefaultActiveWindow { get; } = new(VkSnapshot, ModAlt);
    public static HotkeyBinding DefaultRegion { get; } = new(VkSnapshot, ModControl);
    public static HotkeyBinding DefaultRecord { get; } = new(VkSnapshot, ModShift);

    /// <summary>"Ctrl+Shift+S", "Alt+PrtSc", "Home"; "" when unassigned.</summary>
    [JsonIgnore]
    public string DisplayString
    {
        get
        {
            if (VirtualKey == 0) return "";
            var s = "";
            if ((Modifiers & ModControl) != 0) s += "Ctrl+";
            if ((Modifiers & ModAlt) != 0) s += "Alt+";
            if ((Modifiers & ModShift) != 0) s += "Shift+";
            if ((Modifiers & ModWin) != 0) s += "Win+";
            var key = KeyInterop.KeyFromVirtualKey((int)VirtualKey);
            return s + key switch
            {
                Key.Snapshot => "PrtSc",
                Key.PageUp => "PgUp",
                Key.PageDown => "PgDn",
                Key.Enter => "Enter",
                >= Key.D0 and <= Key.D9 => ((char)('0' + (key - Key.D0))).ToString(),
                _ => key.ToString(),
            };
        }
    }

    /// <summary>The key pressed with the modifiers held, or null for a bare modifier key.</summary>
    public static HotkeyBinding? FromKeyEvent(KeyEventArgs e)
    {
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        if (key is Key.None or Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt
            or Key.LeftShift or Key.RightShift or Key.LWin or Key.RWin)
            return null;
        uint mods = (uint)Keyboard.Modifiers;
        if (Keyboard.IsKeyDown(Key.LWin) || Keyboard.IsKeyDown(Key.RWin)) mods |= ModWin;
        return FromVk((uint)KeyInterop.VirtualKeyFromKey(key), mods);
    }

    public static HotkeyBinding FromVk(uint vk, uint mods) => new(vk, mods);
}
