using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;

namespace BradaRo.Controls;

/// <summary>
/// The app's own message box: errors, notices and yes/no questions in the dark theme.
/// </summary>
public partial class AppDialogWindow : Window
{
    private AppDialogWindow(AppDialogKind kind, string title, string message, string ok, string? cancel)
    {
        InitializeComponent();
        Title = title;
        TitleText.Text = title;
        MessageText.Text = message;
        OkButton.Content = ok;

        if (cancel is null)
        {
            // A single-button notice: Esc closes it through the OK button.
            CancelButton.Visibility = Visibility.Collapsed;
            OkButton.IsCancel = true;
        }
        else
        {
            CancelButton.Content = cancel;
        }

        var (glyph, foregroundKey, backgroundKey) = kind switch
        {
            AppDialogKind.Error => ("✕", "Brush.Risk.Advanced", "Brush.Risk.AdvancedMuted"),
            AppDialogKind.Info => ("i", "Brush.Accent.Base", "Brush.Accent.Muted"),
            _ => ("!", "Brush.Risk.Caution", "Brush.Risk.CautionMuted")
        };
        KindGlyph.Text = glyph;
        KindGlyph.SetResourceReference(TextBlock.ForegroundProperty, foregroundKey);
        KindBadge.SetResourceReference(Border.BackgroundProperty, backgroundKey);
    }

    public static void ShowError(Window? owner, string title, string message) =>
        Show(owner, AppDialogKind.Error, title, message, "OK", null);

    public static void ShowInfo(Window? owner, string title, string message) =>
        Show(owner, AppDialogKind.Info, title, message, "OK", null);

    /// <summary>Asks before something risky; true only when the user picks <paramref name="ok"/>.</summary>
    public static bool Confirm(Window? owner, string title, string message, string ok = "Continue", string cancel = "Cancel") =>
        Show(owner, AppDialogKind.Warning, title, message, ok, cancel);

    /// <summary>Like <see cref="Confirm"/> but with the neutral look, for harmless questions.</summary>
    public static bool ConfirmInfo(Window? owner, string title, string message, string ok = "OK", string cancel = "Cancel") =>
        Show(owner, AppDialogKind.Info, title, message, ok, cancel);

    private static bool Show(Window? owner, AppDialogKind kind, string title, string message, string ok, string? cancel)
    {
        var dialog = new AppDialogWindow(kind, title, message, ok, cancel);

        // Owner can only be a window that already has a handle; at startup there is none, and
        // the dialog then stands alone in the taskbar.
        if (owner is not null && new WindowInteropHelper(owner).Handle != IntPtr.Zero)
        {
            dialog.Owner = owner;
            dialog.ShowInTaskbar = false;
        }
        else
        {
            dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }

        return dialog.ShowDialog() == true;
    }

    private void OkButton_Click(object sender, RoutedEventArgs e) => DialogResult = true;

    private void CancelButton_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove throws unless the left button is pressed.
        if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }
}
