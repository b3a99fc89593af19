using System.Windows;

namespace Lanverix;

/// <summary>The privacy statement.</summary>
public partial class PrivacyWindow : Window
{
    public PrivacyWindow()
    {
        InitializeComponent();
        Title = Loc.PrivacyTitle;
        BodyText.Text = Loc.PrivacyBody;
        CloseButton.Content = Loc.TipClose;
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
