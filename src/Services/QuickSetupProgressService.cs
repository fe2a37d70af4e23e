namespace BradaRo.Services;

/// <summary>
/// Which Quick Setup steps on Home the user has visited, kept as one marker file per step under
/// the app's ProgramData folder so the ticks survive restarts.
/// </summary>
public static class QuickSetupProgressService
{
    private static readonly string FolderPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BradaRo");
    private static readonly string ColorPanelMarkerPath = Path.Combine(FolderPath, "quicksetup-colorpanel.done");
    private static readonly string AdvancedMarkerPath = Path.Combine(FolderPath, "quicksetup-advanced.done");

    // File.Exists returns false on any error, so an unreadable marker counts as not completed.
    public static bool ColorPanelCompleted => File.Exists(ColorPanelMarkerPath);
    public static bool AdvancedCompleted => File.Exists(AdvancedMarkerPath);

    public static void MarkColorPanelCompleted() => WriteMarker(ColorPanelMarkerPath);
    public static void MarkAdvancedCompleted() => WriteMarker(AdvancedMarkerPath);

    private static void WriteMarker(string path)
    {
        // Best effort: a failed write only leaves the Home tick unset.
        try
        {
            Directory.CreateDirectory(FolderPath);
            File.WriteAllText(path, DateTime.UtcNow.ToString("o"));
        }
        catch { }
    }
}
