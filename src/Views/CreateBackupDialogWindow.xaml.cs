using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using BradaRo.Services;

namespace BradaRo.Views;

public partial class CreateBackupDialogWindow : Window
{
    private readonly BackupService _backupService;
    private bool _creating;

    /// <summary>
    /// Set when creating the restore point failed; the dialog then closes with DialogResult false.
    /// </summary>
    public string? ErrorMessage { get; private set; }

    public CreateBackupDialogWindow(BackupService backupService)
    {
        _backupService = backupService;
        InitializeComponent();
        Loaded += (_, _) => DescriptionBox.Focus();
    }

    private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }

    private void Window_Closing(object? sender, CancelEventArgs e)
    {
        // Alt+F4 is refused while the restore point is being made: the result is set on this
        // window when the work returns, which would fail on a closed one.
        if (_creating) e.Cancel = true;
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }

    private async void CreateButton_Click(object sender, RoutedEventArgs e)
    {
        ErrorText.Visibility = Visibility.Collapsed;

        var description = DescriptionBox.Text.Trim();
        if (description.Length == 0)
        {
            ErrorText.Text = "Enter a description so you can recognise this backup later.";
            ErrorText.Visibility = Visibility.Visible;
            return;
        }

        _creating = true;
        DescriptionBox.IsEnabled = false;
        CreateButton.IsEnabled = false;
        CancelButton.IsEnabled = false;
        ProgressText.Visibility = Visibility.Visible;

        BackupOperationResult result;
        try
        {
            // PowerShell's Checkpoint-Computer takes from seconds to minutes.
            result = await Task.Run(() => _backupService.CreateRestorePoint(description));
        }
        catch (Exception ex)
        {
            // CommandRunner throws when PowerShell cannot be started at all.
            result = new BackupOperationResult { Success = false, Error = ex.Message };
        }
        _creating = false;

        if (!result.Success)
            ErrorMessage = string.IsNullOrWhiteSpace(result.Error)
                ? "Windows couldn't create the restore point. Check that System Protection is turned on for drive C:."
                : result.Error;

        // Setting DialogResult closes the window.
        DialogResult = result.Success;
    }
}
