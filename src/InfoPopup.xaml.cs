using System.Windows;

namespace Lanverix;

/// <summary>A short message with an OK button.</summary>
public partial class InfoPopup : Window
{
    public InfoPopup(string title, string body)
    {
        InitializeComponent();
        Title = title;
        BodyText.Text = body;
        OkButton.Content = Loc.OkBtn;
    }

    private void Ok_Click(object sender, RoutedEventArgs e) => Close();
}
