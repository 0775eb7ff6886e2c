using System;
using System.IO;
using System.Linq;

namespace ZalreLio.Desktop.Services;

public static partial class AppRuntimePaths
{
    /// <summary>
    /// Validates the layout, creates its managed folders and runs the legacy migrations. When that
    /// fails for a layout that is not already the fallback, the fallback under the temp folder is
    /// prepared the same way and returned instead; a failure of the fallback reaches the caller.
    /// </summary>
    private static RuntimePathLayout EnsureLayoutReady(RuntimePathLayout layout, bool recordRepairs)
    {
        try
        {
            PrepareLayout(layout, recordRepairs);
            return layout;
        }
        catch (Exception ex) when (!layout.IsFallback &&
                                   ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            var fallbackLayout = CreateFallbackLayout(layout.InstallRoot);
            PrepareLayout(fallbackLayout, recordRepairs);
            if (recordRepairs)
            {
                AppendTimestampedLineCore(
                    fallbackLayout.DesktopRuntimeLogPath,
                    $"FALLBACK AppDataRoot {layout.AppDataRoot} could not be used, switched to {fallbackLayout.AppDataRoot}. Reason: {ex.Message}");
            }

            return fallbackLayout;
        }
    }

    private static void PrepareLayout(RuntimePathLayout layout, bool recordRepairs)
    {
        ValidateLayout(layout);
        var missingDirectories = layout.ManagedDirectories.Where(directory => !Directory.Exists(directory)).ToList();
        EnsureLayoutDirectoriesCore(layout);
        RunLegacyMigrationsIfNeeded(layout);
        if (recordRepairs && missingDirectories.Count > 0)
        {
            AppendTimestampedLineCore(
                layout.DesktopRuntimeLogPath,
                $"REPAIR Created missing runtime directories: {string.Join(", ", missingDirectories)}.");
        }
    }
}
