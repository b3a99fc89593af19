using System.Windows;
using Forms = System.Windows.Forms;

namespace Lanverix;

/// <summary>First-run screen: the main hotkeys, the save folder and where the program lives.</summary>
public partial class WelcomeWindow : Window
{
    private readonly App _app;
    private string _folder;

    public WelcomeWindow(App app)
    {
        InitializeComponent();
        _app = app;
        var s = SettingsManager.Current;
        _folder = s.SaveFolder;

        BodyText.Text = Loc.WelcomeBody;
        HotkeysLabel.Text = Loc.WelcomeHotkeys;
        DescHome.Text = Loc.WelcomeDescHome;
        DescFull.Text = Loc.WelcomeDescFull;
        DescWin.Text = Loc.WelcomeDescWin;
        DescReg.Text = Loc.WelcomeDescReg;
        ClickHint.Text = Loc.HotkeyClickHint;
        SaveLabel.Text = Loc.WelcomeSaveLabel;
        FolderText.Text = _folder;
        ChangeBtn.Content = Loc.ChangeBtn;
        TrayText.Text = Loc.TrayNotice;
        CtaBtn.Content = Loc.WelcomeCta;

        CaptureHome.Binding = s.HomeBinding;
        CaptureFs.Binding = s.FullscreenBinding;
        CaptureAw.Binding = s.ActiveWindowBinding;
        CaptureReg.Binding = s.RegionBinding;
        var boxes = new[] { CaptureHome, CaptureFs, CaptureAw, CaptureReg };
        foreach (var box in boxes) box.ValidateBinding = b => HotkeyRules.Validate(box, b, boxes);
    }

    private void Change_Click(object sender, RoutedEventArgs e)
    {
        using var dialog = new Forms.FolderBrowserDialog { SelectedPath = _folder };
        if (dialog.ShowDialog() != Forms.DialogResult.OK) return;
        _folder = dialog.SelectedPath;
        FolderText.Text = _folder;
    }

    private void Cta_Click(object sender, RoutedEventArgs e)
    {
        var s = SettingsManager.Current;
        s.SaveFolder = _folder;
        s.HotkeyHome = CaptureHome.Binding;
        s.HotkeyFullscreen = CaptureFs.Binding;
        s.HotkeyActiveWindow = CaptureAw.Binding;
        s.HotkeyRegion = CaptureReg.Binding;
        SettingsManager.Save(s);
        _app.ReloadHotkeys();
        Close();
    }
}
