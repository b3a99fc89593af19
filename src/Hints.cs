/*
 * Renders the segments as separate runs inside the TextBlock after clearing it, and inserts a
 * separator run tinted with the TextDim brush between each pair of neighbouring segments.
 */
namespace Lanverix;

internal static class Hints
{
    public static void Fill(System.Windows.Controls.TextBlock target, params string[] segments)
    {
        target.Inlines.Clear();
        var dim = System.Windows.Application.Current.TryFindResource("TextDim") as System.Windows.Media.Brush;
        for (int i = 0; i < segments.Length; i++)
        {
            if (i > 0) target.Inlines.Add(new System.Windows.Documents.Run("   |   ") { Foreground = dim });
            target.Inlines.Add(new System.Windows.Documents.Run(segments[i]));
        }
    }
}
