using System.Reflection;

namespace BradaRo.Services;

/// <summary>
/// The files under src/Tools are built into the app as embedded resources; this writes them out
/// to the Tools folder beside the executable, where the tools run from.
/// </summary>
public static class BundledToolsService
{
    public static readonly string DirectoryPath = Path.Combine(AppContext.BaseDirectory, "Tools");

    // Embedded files are named "<root namespace>.Tools.<file name>".
    private const string ResourcePrefix = "BradaRo.Tools.";

    // App start and the NVIDIA and BIOS pages can call this at the same time.
    private static readonly object ExtractLock = new();

    /// <summary>Writes every bundled file that is not in the Tools folder yet. An I/O failure throws.</summary>
    public static void EnsureExtracted()
    {
        lock (ExtractLock)
        {
            var assembly = Assembly.GetExecutingAssembly();
            Directory.CreateDirectory(DirectoryPath);

            foreach (var resourceName in assembly.GetManifestResourceNames())
            {
                if (!resourceName.StartsWith(ResourcePrefix, StringComparison.Ordinal))
                    continue;

                var targetPath = Path.Combine(DirectoryPath, resourceName[ResourcePrefix.Length..]);
                if (File.Exists(targetPath))
                    continue;

                // Written under a temporary name first, so a failed write leaves no partial file
                // that the next call would take as already extracted.
                var tempPath = targetPath + ".tmp";
                using (var source = assembly.GetManifestResourceStream(resourceName)!)
                using (var target = File.Create(tempPath))
                    source.CopyTo(target);
                File.Move(tempPath, targetPath, overwrite: true);
            }
        }
    }
}
