using Forms = System.Windows.Forms;

namespace Lanverix;

internal static class ScreenHelper
{
    /// <summary>The screen under the mouse pointer.</summary>
    public static Forms.Screen ActiveScreen() => Forms.Screen.FromPoint(Forms.Cursor.Position);
}
