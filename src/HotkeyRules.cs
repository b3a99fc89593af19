using System;

namespace Lanverix;

/// <summary>
/// Collision rules for hotkey assignment: a combination may not be used twice across the capture
/// boxes, and the standard Windows editing shortcuts (Ctrl+C, Ctrl+V, etc.) are reserved.
/// </summary>
internal static class HotkeyRules
{
    public static string Validate(HotKeyCaptureBox self, HotkeyBinding b, HotKeyCaptureBox[] all)
    {
        // VirtualKey 0 means unassigned. Several boxes may be unassigned at once without counting
        // as duplicates.
        if (b.VirtualKey == 0) return null;

        foreach (var other in all)
            if (!ReferenceEquals(other, self)
                && other.Binding.VirtualKey == b.VirtualKey
                && other.Binding.Modifiers == b.Modifiers)
                return Loc.HotkeyDuplicate;

        // Ctrl alone plus one of the standard editing keys.
        uint[] reservedVks = { 67, 86, 88, 90, 89, 65, 83 }; // C,V,X,Z,Y,A,S
        // The check is an exact match on Ctrl with no other modifier, so Ctrl+Shift+C, for
        // example, is still allowed.
        if (b.Modifiers == HotkeyBinding.ModControl && System.Array.IndexOf(reservedVks, b.VirtualKey) >= 0)
            return Loc.HotkeyReserved;

        return null;
    }
}
