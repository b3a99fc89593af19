/*
 * Fills the About dialog's labels from localized strings and the app's version and build info. Its
 * buttons route to app-level bug reporting, log export, the website and the privacy notice, and
 * each result shows in a modal popup owned by this window.
 */
using System.Windows;
using System.Windows.Input;

namespace Lanverix;

public partial class AboutWindow : Window
{
    public AboutWindow()
    {
        InitializeComponent();
        TitleLabel.Text = Loc.AboutTitle;
        VersionText.Text = App.AppVersionLabel;
        BuildText.Text = Loc.AboutBuildLabel + ": " + App.BuildDateLabel;
        ReportBugLabel.Text = Loc.ReportBugBtn;
        ExportLogsLabel.Text = Loc.ExportLogsBtn;
        WebsiteLabel.Text = Loc.WebsiteBtn;
        PrivacyBtn.Content = Loc.PrivacyBtn;
    }

    private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // MouseDown fires for any button, so the drag starts only on a press; this lets the custom
        // title area move the window.
        if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void Website_Click(object sender, RoutedEventArgs e) => App.OpenUrl("https://www.screenshot-tool.example");

    private void ReportBug_Click(object sender, RoutedEventArgs e)
    {
        App.ReportBug();
        // Owner keeps the confirmation above this window, and ShowDialog blocks until it is
        // dismissed.
        new InfoPopup(Loc.ReportBugBtn, Loc.ReportBugSent) { Owner = this }.ShowDialog();
    }

    private void ExportLogs_Click(object sender, RoutedEventArgs e)
    {
        string path = App.ExportBugReport();
        // The file path from ExportBugReport appears on its own line under the confirmation text.
        new InfoPopup(Loc.ExportLogsBtn, Loc.ExportLogsDone + "\n" + path) { Owner = this }.ShowDialog();
    }

    private void Privacy_Click(object sender, RoutedEventArgs e)
    {
        new PrivacyWindow { Owner = this }.ShowDialog();
    }
}
