/*
 * A WPF control for recording a hotkey. A left click enters listening mode, which suspends the
 * app's registered hotkeys and points the static PrtSc hook callback at this control. While
 * listening, keys reach TryCapture from three routes: PreviewKeyDown, PreviewKeyUp for PrintScreen
 * only, and the hook callback. TryCapture asks the injected validator; a rejected binding shows a
 * timed hint and keeps listening, while an accepted one is stored, ends listening and raises
 * BindingChanged. Esc or losing focus cancels, and Delete or Backspace with no modifiers clears
 * the binding.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace Lanverix;

/// <summary>
/// 快捷键录制控件（参考 ShareX / Snipaste 的输入框设计）：
///   - 空闲态：显示当前快捷键 + 右侧编辑图标
///   - 录制态：边框高亮 + 提示"请按下快捷键…"，按 Esc 取消
/// 快捷键冲突的相关逻辑都委托给宿主注入的验证器。
/// </summary>
public partial class HotKeyCaptureBox : System.Windows.Controls.UserControl
{
    /// <summary>
    /// Raised only after a capture or a clear, never on cancel or when the Binding setter is used.
    /// </summary>
    public event Action<HotkeyBinding>? BindingChanged;

    /// <summary>
    /// 由使用方注入的验证函数：返回 null 表示合法，否则返回要展示给用户的提示文本。
    /// </summary>
    public Func<HotkeyBinding, string?>? ValidateBinding;

    /// <summary>
    /// Every input handler checks this flag, so keys are ignored while the control is idle.
    /// </summary>
    private bool _listening;
    private System.Windows.Threading.DispatcherTimer? _hintTimer;

    // 使用应用内 DynamicResource 画刷（跟随主题自动变化）
    private static Brush Res(string key)
        => System.Windows.Application.Current?.TryFindResource(key) as Brush ?? Brushes.Gray;

    private static Brush BrushBorderIdle      => Res("GlassBorderHi");
    private static Brush BrushBorderListening => Res("GlassViolet");
    private static Brush BrushBgHover         => Res("GlassHover");
    private static Brush BrushTextNormal      => Res("TextPrimary");
    private static Brush BrushTextListening   => Res("GlassViolet");
    private static Brush BrushBgNormal        => Res("GlassSurfaceHi");

    public HotkeyBinding Binding
    {
        get => _binding;
        // Refreshes the label but does not raise BindingChanged.
        set { _binding = value; UpdateLabel(); }
    }

    private HotkeyBinding _binding = HotkeyBinding.DefaultFullscreen;

    public HotKeyCaptureBox()
    {
        InitializeComponent();
        UpdateLabel();

        MouseLeftButtonDown += (_, _) => EnterListening();
        MouseEnter          += (_, _) => { if (!_listening) { Bd.Background = BrushBgHover; EditIcon.Opacity = 1; } };
        MouseLeave          += (_, _) => { if (!_listening) { Bd.Background = BrushBgNormal; EditIcon.Opacity = 0.35; } };

        PreviewKeyDown += OnPreviewKeyDown;
        PreviewKeyUp   += OnPreviewKeyUp;
        LostFocus      += (_, _) => { if (_listening) ExitListening(cancel: true); };
    }

    // ── 录制态 ──
    private void EnterListening()
    {
        // Prevents suspending hotkeys twice for a second click.
        if (_listening) return;
        HideHint();
        _listening = true;
        Focus();
        // 暂停 RegisterHotKey：否则当前已注册的组合键会被系统吞掉，WPF 收不到 KeyDown
        (System.Windows.Application.Current as App)?.SuspendHotkeys();
        // This callback is static, so only one control at a time receives hook PrtSc events;
        // ExitListening clears it.
        HotKeyWindow.PrtScWhileListening = OnPrtScFromHook;
        Label.Text = Loc.HotkeyPressKey;
        Label.Foreground = BrushTextListening;
        Bd.BorderBrush = BrushBorderListening;
        Bd.Background = BrushBgNormal;
    }

    private void ExitListening(bool cancel)
    {
        _listening = false;
        HideHint();
        HotKeyWindow.PrtScWhileListening = null;
        (System.Windows.Application.Current as App)?.ResumeHotkeys();
        Bd.BorderBrush = BrushBorderIdle;
        Bd.Background = BrushBgNormal;
        // On success the callers refresh the label themselves after storing the new binding.
        if (cancel) UpdateLabel();
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (!_listening) return;
        // Every key is swallowed while listening, so it never reaches other controls.
        e.Handled = true;

        // Esc 单独按下 = 取消（不改动）
        if (e.Key == Key.Escape)
        {
            ExitListening(cancel: true);
            return;
        }

        // Delete / BackSpace 单独按下 = 清除绑定
        if ((e.Key == Key.Delete || e.Key == Key.Back) && Keyboard.Modifiers == ModifierKeys.None)
        {
            _binding = HotkeyBinding.Unassigned;
            ExitListening(cancel: false);
            UpdateLabel();
            BindingChanged?.Invoke(_binding);
            return;
        }

        TryCapture(e);
    }

    private void OnPreviewKeyUp(object sender, KeyEventArgs e)
    {
        if (!_listening) return;
        // PrintScreen 的 KeyDown 可能被禁掉/吞掉，这里用 KeyUp 兜底捕获
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        if (key != Key.PrintScreen) return;
        e.Handled = true;
        TryCapture(HotkeyBinding.FromKeyEvent(e));
    }

    /// <summary>低层键盘钩子捕获到的 PrtSc 事件（录制期间绕过 OS 的 PrintScreen 层）</summary>
    private void OnPrtScFromHook(uint vk, uint mods)
    {
        if (!_listening) return;
        TryCapture(HotkeyBinding.FromVk(vk, mods));
    }

    private void TryCapture(KeyEventArgs e) => TryCapture(HotkeyBinding.FromKeyEvent(e));

    private void TryCapture(HotkeyBinding? binding)
    {
        // A null result from the factories is ignored, and listening continues.
        if (binding is null || !_listening) return;

        var error = ValidateBinding?.Invoke(binding);
        // On a rejection, listening stays on so the user can try another combination.
        if (error is not null)
        {
            ShowHint(error);
            return;
        }

        _binding = binding;
        ExitListening(cancel: false);
        UpdateLabel();
        BindingChanged?.Invoke(_binding);
    }

    private void UpdateLabel()
    {
        // A VirtualKey of 0 marks an unassigned binding, such as the cleared state.
        bool set = _binding.VirtualKey != 0;
        Label.Text = set ? _binding.DisplayString : Loc.HotkeyNotSet;
        Label.Foreground = set ? BrushTextNormal : Res("TextTertiary");
    }

    /// <summary>弹出提示气泡，几秒后自动消失</summary>
    private void ShowHint(string message)
    {
        HintText.Text = message;
        HintPopup.IsOpen = true;
        // The timer is created once. Removing HintTick and adding it again keeps a single handler,
        // and Stop then Start restarts the 3.5-second countdown for each new error.
        _hintTimer ??= new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(3.5) };
        _hintTimer.Tick -= HintTick;
        _hintTimer.Tick += HintTick;
        _hintTimer.Stop();
        _hintTimer.Start();
    }

    private void HintTick(object? s, EventArgs e)
    {
        // Safe to dereference because only ShowHint, after creating the timer, subscribes this
        // handler.
        _hintTimer!.Stop();
        HintPopup.IsOpen = false;
    }

    private void HideHint()
    {
        _hintTimer?.Stop();
        HintPopup.IsOpen = false;
    }
}
