using System.Globalization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace Lanverix;

/// <summary>A #RRGGBB field with a live swatch; <see cref="Result"/> stays null unless OK is pressed.</summary>
public partial class ColorPickerPopup : Window
{
    public Color? Result { get; private set; }

    public ColorPickerPopup(Color initial)
    {
        InitializeComponent();
        Title = Loc.CustomColorTitle;
        OkButton.Content = Loc.OkBtn;
        CancelButton.Content = Loc.CancelBtn;
        HexBox.Text = $"#{initial.R:X2}{initial.G:X2}{initial.B:X2}";
        Loaded += (_, _) => { HexBox.Focus(); HexBox.SelectAll(); };
    }

    /// <summary>The colour typed, or null while the text is not #RRGGBB.</summary>
    private Color? Typed
    {
        get
        {
            var t = HexBox.Text.Trim().TrimStart('#');
            if (t.Length != 6 || !uint.TryParse(t, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var rgb))
                return null;
            return Color.FromRgb((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);
        }
    }

    private void HexBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        var c = Typed;
        Swatch.Background = c is { } color ? new SolidColorBrush(color) : Brushes.Transparent;
        OkButton.IsEnabled = c is not null;
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        Result = Typed;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => Close();

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape) { Close(); e.Handled = true; }
    }
}
