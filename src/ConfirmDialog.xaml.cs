/*
 * Asks whether unsaved changes should be saved, discarded or kept open, with text from Loc. Ask
 * shows the dialog modally over its owner and returns the Choice that a button click or Escape
 * recorded before closing.
 */
using System.Windows;
using System.Windows.Input;

namespace Lanverix;

public partial class ConfirmDialog : Window
{
    /// <summary>
    /// If the window closes another way, Choice keeps the enum's default value.
    /// </summary>
    public UnsavedChoice Choice { get; private set; }

    public ConfirmDialog()
    {
        InitializeComponent();
        TitleText.Text = Loc.UnsavedTitle;
        BodyText.Text = Loc.UnsavedBody;
        SaveBtn.Content = Loc.UnsavedSave;
        DiscardBtn.Content = Loc.UnsavedDiscard;
        CancelBtn.Content = Loc.CancelBtn;
        // Focus waits for Loaded, when the button is in the visual tree and can take it.
        Loaded += (_, _) => SaveBtn.Focus();
    }

    public static UnsavedChoice Ask(Window owner)
    {
        var d = new ConfirmDialog { Owner = owner };
        // Blocks until Finish closes the window.
        d.ShowDialog();
        return d.Choice;
    }

    private void Finish(UnsavedChoice c) { Choice = c; Close(); }
    private void Save_Click(object sender, RoutedEventArgs e) => Finish(UnsavedChoice.Save);
    private void Discard_Click(object sender, RoutedEventArgs e) => Finish(UnsavedChoice.Discard);
    private void Cancel_Click(object sender, RoutedEventArgs e) => Finish(UnsavedChoice.Cancel);

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Preview runs before the focused button sees the key.
        if (e.Key == Key.Escape) { Finish(UnsavedChoice.Cancel); e.Handled = true; }
    }

    private void Card_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Clicks that land inside a button's template are left to the button;
        // anywhere else on the card drags the window.
        if (e.OriginalSource is FrameworkElement fe && fe.TemplatedParent is System.Windows.Controls.Button) return;
        // DragMove throws when the left button is no longer down, so that failure is ignored.
        try { DragMove(); } catch { }
    }
}
