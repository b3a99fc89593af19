/*
 * Groups the folder, language, theme, six hotkey bindings, three flags and Left/Top values into
 * one immutable value.
 */
namespace Lanverix;

/// <summary>
/// As a positional record, two drafts are equal when every field is equal by that field's own
/// equality, and "with" makes a changed copy.
/// </summary>
internal sealed record SettingsDraft(
    string Folder,
    string Lang,
    string Theme,
    HotkeyBinding Home,
    HotkeyBinding Fs,
    HotkeyBinding Aw,
    HotkeyBinding Reg,
    HotkeyBinding Rec,
    HotkeyBinding RecArea,
    bool Startup,
    bool RememberTool,
    bool AlwaysWelcome,
    double Left,
    double Top);
