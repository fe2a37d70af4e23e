/*
 * Runs startup in a fixed order: it clears leftovers of a previous update, starts stale-session
 * recovery in the background, then shows an error and shuts down unless the process has
 * Administrator rights. Once elevated, it reapplies the saved timer resolution, runs auto-login
 * and tool extraction at the same time, and waits for both before opening the welcome window or
 * the login window. On exit it shuts down screen color effects and restores the process boost.
 * Unhandled UI-thread exceptions are shown in a dialog and marked handled, so the app keeps
 * running.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using BradaRo.Controls;
using BradaRo.Services;
using BradaRo.Views;

namespace BradaRo;

public partial class App : Application
{
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        DispatcherUnhandledException += OnDispatcherUnhandledException;

        AppUpdateService.CleanUpPreviousUpdate();

        _ = Task.Run(BoostSessionExtrasService.RecoverStaleSessionIfAny);

        if (!IsRunningAsAdministrator())
        {
            AppDialogWindow.ShowError(null, "Administrator rights required",
                "BradaRo needs to run as Administrator to apply system tweaks.\nRight-click the app and choose \"Run as administrator\".");
            Shutdown();
            return;
        }

        // A timer resolution request lasts only while the process lives, so the saved one is renewed.
        _ = Task.Run(TimerResolutionService.ReapplySaved);

        // Login is started before the extraction is awaited, so the two overlap. TryAutoLoginAsync
        // catches every exception, so awaiting it later yields a Result rather than throwing.
        Task<AutoLoginService.Result> authTask = TryAutoLoginAsync();

        try
        {
            await Task.Run(BundledToolsService.EnsureExtracted);
        }
        catch (Exception ex)
        {
            AppDialogWindow.ShowError(null, "Could not prepare bundled tools", ex.Message);
            Shutdown();
            return;
        }

        AutoLoginService.Result authResult = await authTask;

        Window firstWindow;
        if (authResult.Success)
        {
            firstWindow = new WelcomeWindow();
        }
        else
        {
            firstWindow = new LoginWindow(authResult.FailureReason);
        }

        MainWindow = firstWindow;
        firstWindow.Show();
    }

    private static async Task<AutoLoginService.Result> TryAutoLoginAsync()
    {
        // Any exception from the restore becomes a failed Result with a null reason, and that null
        // is what LoginWindow then receives.
        try { return await AutoLoginService.TryRestoreAsync(); }
        catch { return new AutoLoginService.Result(false, null); }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        ScreenColorEffectService.Shutdown();
        GameOptimizationService.RestoreProcessBoostOnExit();
        base.OnExit(e);
    }

    private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        AppDialogWindow.ShowError(MainWindow, "Something went wrong", e.Exception.Message);
        e.Handled = true;
    }

    private static bool IsRunningAsAdministrator()
    {
        using var identity = System.Security.Principal.WindowsIdentity.GetCurrent();
        var principal = new System.Security.Principal.WindowsPrincipal(identity);
        return principal.IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
    }
}
