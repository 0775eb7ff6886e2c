/*
 * Resolves and guards every file path the desktop app writes to. A RuntimePathLayout record is
 * built once from the install folder and the per-user local application data folder, and each
 * public path property or file helper reads it through CurrentLayout. An AsyncLocal override can
 * replace that layout within one async flow. Every write helper first prepares the runtime
 * directories, then normalizes the target path and refuses any path inside the install root,
 * logging the refusal before throwing. Settings and database files left under the install folder
 * are copied once into the data folder, and database sidecar files follow their main file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ZalreLio.Desktop.Services;

public static partial class AppRuntimePaths
{
    /// <summary>
    /// Folder name appended to the local application data or temp folder to form the app data root.
    /// </summary>
    private const string ApplicationDirectoryName = "ZalreLio";
    /// <summary>
    /// Guards the lazy creation and replacement of productionLayout.
    /// </summary>
    private static readonly object Sync = new();
    /// <summary>
    /// Serializes appends to log files so timestamped lines from different threads in this process
    /// do not interleave.
    /// </summary>
    private static readonly object LogSync = new();
    /// <summary>
    /// Per async flow, so an override pushed in one test does not change the layout another
    /// concurrent flow sees.
    /// </summary>
    private static readonly AsyncLocal<RuntimePathLayout?> OverrideLayout = new();
    /// <summary>
    /// Built on first use and then reused; only read or written under Sync.
    /// </summary>
    private static RuntimePathLayout? productionLayout;

    /// <summary>
    /// Each of these properties reads CurrentLayout on every access, so it follows a pushed
    /// override; none of them creates a directory.
    /// </summary>
    public static string InstallRoot => CurrentLayout.InstallRoot;

    public static string AppDataRoot => CurrentLayout.AppDataRoot;

    public static string DataRoot => CurrentLayout.DataRoot;

    public static string LogRoot => CurrentLayout.LogRoot;

    public static string DesktopLogDirectory => CurrentLayout.DesktopLogDirectory;

    public static string BackendLogDirectory => CurrentLayout.BackendLogDirectory;

    public static string UserAssetsRoot => CurrentLayout.UserAssetsRoot;

    public static string ImportedBackgroundsDirectory => CurrentLayout.ImportedBackgroundsDirectory;

    public static string CacheRoot => CurrentLayout.CacheRoot;

    public static string PythonCacheDirectory => CurrentLayout.PythonCacheDirectory;

    public static string YtDlpCacheDirectory => CurrentLayout.YtDlpCacheDirectory;

    public static string TempRoot => CurrentLayout.TempRoot;

    public static string BackendWorkingDirectory => CurrentLayout.BackendWorkingDirectory;

    public static string DesktopRuntimeLogPath => CurrentLayout.DesktopRuntimeLogPath;

    public static string DesktopErrorLogPath => CurrentLayout.DesktopErrorLogPath;

    public static string BackendStdoutLogPath => CurrentLayout.BackendStdoutLogPath;

    public static string BackendStderrLogPath => CurrentLayout.BackendStderrLogPath;

    /// <summary>
    /// Unlike the plain path properties, the four data file paths run ResolveDataFilePath, which
    /// prepares the directories and applies the install-root check each time they are read.
    /// </summary>
    public static string SettingsFilePath => ResolveDataFilePath("settings.json", "settings store");

    public static string FavoritesDatabasePath => ResolveDataFilePath("favorites.db", "favorites store");

    public static string HistoryDatabasePath => ResolveDataFilePath("history.db", "history store");

    public static string PlaylistsDatabasePath => ResolveDataFilePath("playlists.db", "playlist store");

    /// <summary>
    /// An override set in the current async flow wins; otherwise the shared production layout is
    /// used.
    /// </summary>
    private static RuntimePathLayout CurrentLayout => OverrideLayout.Value ?? GetProductionLayout();

    /// <summary>
    /// Every public file helper calls this first, so it runs often and must be cheap to repeat.
    /// </summary>
    public static void EnsureRuntimeDirectories()
    {
        // An override layout is prepared without locking and with recordRepairs false, and the
        // stored override is not replaced by the returned value.
        var overrideLayout = OverrideLayout.Value;
        if (overrideLayout is not null)
        {
            EnsureLayoutReady(overrideLayout, recordRepairs: false);
            return;
        }

        // The production layout is created if needed and then swapped for whatever layout
        // EnsureLayoutReady returns, all inside Sync, so concurrent callers never see a
        // half-updated value.
        lock (Sync)
        {
            productionLayout ??= CreatePrimaryLayout();
            productionLayout = EnsureLayoutReady(productionLayout, recordRepairs: true);
        }
    }

    /// <summary>
    /// The operation name is only used in the diagnostic written if the resulting path is refused.
    /// </summary>
    public static string ResolveDataFilePath(string fileName, string operationName)
    {
        EnsureRuntimeDirectories();
        return ResolveWritableFilePath(CurrentLayout.DataRoot, fileName, operationName);
    }

    /// <summary>
    /// Both arguments must be non-blank. The parent directory is created first, then the combined
    /// file path is checked; a file name with its own folders still passes through the same check
    /// after normalization.
    /// </summary>
    public static string ResolveWritableFilePath(string parentDirectory, string fileName, string operationName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(parentDirectory);
        ArgumentException.ThrowIfNullOrWhiteSpace(fileName);

        EnsureRuntimeDirectories();

        // Normalizing before the checks makes relative segments, alternate separators and trailing
        // slashes compare the same way as the layout paths.
        var normalizedDirectory = NormalizePath(parentDirectory);
        EnsureDirectoryExists(normalizedDirectory, operationName);

        var normalizedFilePath = NormalizePath(Path.Combine(normalizedDirectory, fileName));
        EnsureWriteAllowed(normalizedFilePath, operationName);
        return normalizedFilePath;
    }

    /// <summary>
    /// Creating the directory itself counts as a write, so a directory equal to or under the
    /// install root is refused.
    /// </summary>
    public static void EnsureDirectoryExists(string directoryPath, string operationName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(directoryPath);
        EnsureRuntimeDirectories();
        EnsureDirectoryExistsCore(directoryPath, operationName);
    }

    /// <summary>
    /// The parent folder is created and checked before the text is written; a path whose
    /// GetDirectoryName is null, such as a bare root, throws InvalidOperationException.
    /// </summary>
    public static async Task WriteAllTextAsync(string filePath, string contents, string operationName, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);

        EnsureRuntimeDirectories();
        var normalizedFilePath = NormalizePath(filePath);
        EnsureDirectoryExistsCore(
            Path.GetDirectoryName(normalizedFilePath)
            ?? throw new InvalidOperationException($"Path {normalizedFilePath} does not include a parent directory."),
            operationName);
        EnsureWriteAllowed(normalizedFilePath, operationName);
        await File.WriteAllTextAsync(normalizedFilePath, contents, Encoding.UTF8, cancellationToken);
    }

    /// <summary>
    /// Same preparation as WriteAllTextAsync, but appends and creates the file when it is missing.
    /// </summary>
    public static void AppendAllText(string filePath, string contents, string operationName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);

        EnsureRuntimeDirectories();
        var normalizedFilePath = NormalizePath(filePath);
        EnsureDirectoryExistsCore(
            Path.GetDirectoryName(normalizedFilePath)
            ?? throw new InvalidOperationException($"Path {normalizedFilePath} does not include a parent directory."),
            operationName);
        EnsureWriteAllowed(normalizedFilePath, operationName);
        File.AppendAllText(normalizedFilePath, contents, Encoding.UTF8);
    }

    /// <summary>
    /// Only the destination is checked against the install root; reading from inside it is allowed.
    /// </summary>
    public static void CopyFile(string sourcePath, string destinationPath, bool overwrite, string operationName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sourcePath);
        ArgumentException.ThrowIfNullOrWhiteSpace(destinationPath);

        EnsureRuntimeDirectories();
        CopyFileCore(sourcePath, destinationPath, overwrite, operationName);
    }

    /// <summary>
    /// The source is checked as well as the destination, because a move removes the file from its
    /// old location.
    /// </summary>
    public static void MoveFile(string sourcePath, string destinationPath, bool overwrite, string operationName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sourcePath);
        ArgumentException.ThrowIfNullOrWhiteSpace(destinationPath);

        EnsureRuntimeDirectories();
        var normalizedSourcePath = NormalizePath(sourcePath);
        var normalizedDestinationPath = NormalizePath(destinationPath);
        var destinationDirectory = Path.GetDirectoryName(normalizedDestinationPath)
                                  ?? throw new InvalidOperationException($"Path {normalizedDestinationPath} does not include a parent directory.");
        // Refusing the source before creating the destination folder means a blocked move leaves
        // no new empty folder behind.
        EnsureWriteAllowed(normalizedSourcePath, operationName);
        EnsureDirectoryExistsCore(destinationDirectory, operationName);
        EnsureWriteAllowed(normalizedDestinationPath, operationName);
        File.Move(normalizedSourcePath, normalizedDestinationPath, overwrite);
    }

    /// <summary>
    /// A missing file is not an error, but the install-root check still runs first, so deleting a
    /// nonexistent file inside the install root still throws.
    /// </summary>
    public static void DeleteFile(string filePath, string operationName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);

        EnsureRuntimeDirectories();
        var normalizedPath = NormalizePath(filePath);
        EnsureWriteAllowed(normalizedPath, operationName);
        if (File.Exists(normalizedPath))
        {
            File.Delete(normalizedPath);
        }
    }

    /// <summary>
    /// FileMode.Create truncates an existing file and FileShare.None keeps other opens out while
    /// the stream lives; the caller owns and must dispose the returned stream.
    /// </summary>
    public static FileStream CreateWriteFileStream(string filePath, string operationName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);

        EnsureRuntimeDirectories();
        var normalizedPath = NormalizePath(filePath);
        EnsureDirectoryExistsCore(
            Path.GetDirectoryName(normalizedPath)
            ?? throw new InvalidOperationException($"Path {normalizedPath} does not include a parent directory."),
            operationName);
        EnsureWriteAllowed(normalizedPath, operationName);
        return new FileStream(normalizedPath, FileMode.Create, FileAccess.Write, FileShare.None);
    }

    /// <summary>
    /// Logging here never surfaces IO, access or InvalidOperation failures to the caller, including
    /// an invalid layout during EnsureRuntimeDirectories; the line goes through the core append
    /// directly.
    /// </summary>
    public static void AppendTimestampedLine(string logPath, string message, Exception? exception = null)
    {
        try
        {
            EnsureRuntimeDirectories();
            AppendTimestampedLineCore(NormalizePath(logPath), message, exception);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
        }
    }

    /// <summary>
    /// Builds one line naming the main roots and files, prefixed with RUNTIME-PATHS, after making
    /// sure the directories exist.
    /// </summary>
    public static string DescribeCurrentLayout()
    {
        EnsureRuntimeDirectories();
        var layout = CurrentLayout;
        return $"RUNTIME-PATHS InstallRoot={layout.InstallRoot}; AppDataRoot={layout.AppDataRoot}; DataRoot={layout.DataRoot}; TempRoot={layout.TempRoot}; " +
               $"SettingsPath={layout.SettingsFilePath}; FavoritesDb={layout.FavoritesDatabasePath}; HistoryDb={layout.HistoryDatabasePath}; PlaylistsDb={layout.PlaylistsDatabasePath}; " +
               $"BackgroundAssetsPath={layout.ImportedBackgroundsDirectory}; DesktopLogPath={layout.DesktopRuntimeLogPath}; BackendLogDirectory={layout.BackendLogDirectory}; " +
               $"BackendWorkingDirectory={layout.BackendWorkingDirectory}; PythonCacheDirectory={layout.PythonCacheDirectory}; YtDlpCacheDirectory={layout.YtDlpCacheDirectory}.";
    }

    /// <summary>
    /// True when the path equals the install root or lies beneath it, using the same prefix rule as
    /// the write check.
    /// </summary>
    internal static bool IsPathInInstallRoot(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        return IsPathWithinDirectory(path, CurrentLayout.InstallRoot);
    }

    /// <summary>
    /// The new override applies to the current async flow and any flows it starts afterwards;
    /// disposing the returned object restores the layout that was active before, so nested pushes
    /// unwind in reverse order.
    /// </summary>
    internal static IDisposable PushTestOverride(string installRoot, string appDataRoot, string? tempRoot = null)
    {
        var previous = OverrideLayout.Value;
        OverrideLayout.Value = CreateLayout(installRoot, appDataRoot, tempRoot, isFallback: false);
        return new RestoreOverrideDisposable(previous);
    }

    /// <summary>
    /// Double-checked creation is avoided by doing the null test inside the lock every time.
    /// </summary>
    private static RuntimePathLayout GetProductionLayout()
    {
        lock (Sync)
        {
            return productionLayout ??= CreatePrimaryLayout();
        }
    }

    /// <summary>
    /// Throws on the first mutable root found inside the install root. TempRoot is listed
    /// separately because a caller can place it outside the app data root.
    /// </summary>
    private static void ValidateLayout(RuntimePathLayout layout)
    {
        var mutablePaths = new[]
        {
            layout.AppDataRoot,
            layout.DataRoot,
            layout.LogRoot,
            layout.UserAssetsRoot,
            layout.CacheRoot,
            layout.TempRoot,
            layout.BackendWorkingDirectory
        };

        foreach (var path in mutablePaths)
        {
            if (IsPathWithinDirectory(path, layout.InstallRoot))
            {
                throw new InvalidOperationException($"ERROR InstallRootWriteBlocked Operation=ValidateLayout; Path={path}; InstallRoot={layout.InstallRoot}.");
            }
        }
    }

    /// <summary>
    /// Directory.CreateDirectory does nothing for folders that already exist, so this can be
    /// repeated safely on every preparation.
    /// </summary>
    private static void EnsureLayoutDirectoriesCore(RuntimePathLayout layout)
    {
        foreach (var managedDirectory in layout.ManagedDirectories)
        {
            Directory.CreateDirectory(managedDirectory);
        }
    }

    /// <summary>
    /// Settings are looked for first in the install folder's data subfolder and then directly in
    /// the install root; each database is handled by MigrateLegacyDatabase with the same two roots.
    /// </summary>
    private static void RunLegacyMigrationsIfNeeded(RuntimePathLayout layout)
    {
        MigrateLegacyFile(
            layout,
            itemName: "settings",
            destinationPath: layout.SettingsFilePath,
            sourceCandidates:
            [
                Path.Combine(layout.LegacyInstallDataRoot, "settings.json"),
                Path.Combine(layout.InstallRoot, "settings.json")
            ]);

        MigrateLegacyDatabase(layout, layout.FavoritesDatabasePath, "favorites.db");
        MigrateLegacyDatabase(layout, layout.HistoryDatabasePath, "history.db");
        MigrateLegacyDatabase(layout, layout.PlaylistsDatabasePath, "playlists.db");
    }

    /// <summary>
    /// Tries the legacy roots in order and stops after the first one whose database copy succeeds.
    /// The -wal and -shm sidecars are copied only after the main file, so a sidecar never arrives
    /// without its database.
    /// </summary>
    private static void MigrateLegacyDatabase(RuntimePathLayout layout, string destinationPath, string databaseFileName)
    {
        foreach (var sourceRoot in GetLegacyDataRoots(layout))
        {
            var sourcePath = Path.Combine(sourceRoot, databaseFileName);
            // A root whose file is missing, or which resolves to the destination itself, is
            // skipped.
            if (!File.Exists(sourcePath) || PathsEqual(sourcePath, destinationPath))
            {
                continue;
            }

            // A false result here also covers a destination that already exists, in which case the
            // sidecars are left alone.
            if (MigrateLegacyFile(layout, $"database {databaseFileName}", destinationPath, sourcePath))
            {
                MigrateLegacyFile(
                    layout,
                    $"database sidecar {databaseFileName}-wal",
                    destinationPath + "-wal",
                    sourcePath + "-wal");
                MigrateLegacyFile(
                    layout,
                    $"database sidecar {databaseFileName}-shm",
                    destinationPath + "-shm",
                    sourcePath + "-shm");
                // Returning here keeps an older copy in the second root from being considered once
                // one has been migrated.
                return;
            }
        }
    }

    /// <summary>
    /// Order matters: the install data subfolder is preferred over the install root.
    /// </summary>
    private static IReadOnlyList<string> GetLegacyDataRoots(RuntimePathLayout layout)
    {
        return [layout.LegacyInstallDataRoot, layout.InstallRoot];
    }

    /// <summary>
    /// Returns true only when a copy was made and verified. An existing destination is never
    /// overwritten, so migration runs at most once per file.
    /// </summary>
    private static bool MigrateLegacyFile(RuntimePathLayout layout, string itemName, string destinationPath, params string[] sourceCandidates)
    {
        if (File.Exists(destinationPath))
        {
            return false;
        }

        // Blank candidates are dropped and duplicates are removed case-insensitively after
        // normalization, so the same file is not tried twice under different spellings.
        foreach (var sourcePath in sourceCandidates
                     .Where(path => !string.IsNullOrWhiteSpace(path))
                     .Select(NormalizePath)
                     .Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (!File.Exists(sourcePath) || PathsEqual(sourcePath, destinationPath))
            {
                continue;
            }

            // A failure is logged and the next candidate is tried; only IO, access and
            // InvalidOperation exceptions are caught, others propagate.
            try
            {
                CopyFileCore(sourcePath, destinationPath, overwrite: false, $"migrate {itemName}");
                VerifyCopiedFile(sourcePath, destinationPath);
                AppendTimestampedLineCore(
                    layout.DesktopRuntimeLogPath,
                    $"MIGRATION Copied legacy {itemName} from {sourcePath} to {destinationPath}.");
                return true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
            {
                AppendTimestampedLineCore(
                    layout.DesktopRuntimeLogPath,
                    $"ERROR MigrationFailed Item={itemName}; Source={sourcePath}; Destination={destinationPath}.",
                    ex);
            }
        }

        return false;
    }

    /// <summary>
    /// Verification compares only existence and byte length, not content.
    /// </summary>
    private static void VerifyCopiedFile(string sourcePath, string destinationPath)
    {
        var sourceInfo = new FileInfo(sourcePath);
        var destinationInfo = new FileInfo(destinationPath);
        // For example, a 4096-byte source with a 0-byte destination throws an IOException, which
        // the caller in MigrateLegacyFile catches and logs.
        if (!destinationInfo.Exists || destinationInfo.Length != sourceInfo.Length)
        {
            throw new IOException(
                $"Migrated file verification failed. Source={sourcePath}; Destination={destinationPath}; SourceLength={sourceInfo.Length}; DestinationLength={destinationInfo.Length}.");
        }
    }

    /// <summary>
    /// Paths outside the install root return at once. A path equal to or below it gets a diagnostic
    /// written to the runtime log and then an InvalidOperationException with the same text.
    /// </summary>
    internal static void EnsureWriteAllowed(string path, string operationName)
    {
        var normalizedPath = NormalizePath(path);
        var installRoot = CurrentLayout.InstallRoot;
        if (!IsPathWithinDirectory(normalizedPath, installRoot))
        {
            return;
        }

        // The message carries the operation name and both paths so the log line alone shows which
        // caller was refused.
        var diagnostic = $"ERROR InstallRootWriteBlocked Operation={operationName}; Path={normalizedPath}; InstallRoot={installRoot}.";
        TryWriteDiagnostic(diagnostic);
        throw new InvalidOperationException(diagnostic);
    }

    /// <summary>
    /// Any failure while logging is swallowed so the caller always sees the original refusal rather
    /// than a logging error.
    /// </summary>
    private static void TryWriteDiagnostic(string message, Exception? exception = null)
    {
        try
        {
            var layout = CurrentLayout;
            // Directories are created first because a blocked write can happen before the layout
            // has been prepared. The core append does no install-root check, so logging here
            // cannot loop back into EnsureWriteAllowed. A layout whose folders lie inside the
            // install root is refused first, so the diagnostic never lands there.
            ValidateLayout(layout);
            EnsureLayoutDirectoriesCore(layout);
            AppendTimestampedLineCore(layout.DesktopRuntimeLogPath, message, exception);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Each entry is the local time in round-trip "O" format in brackets, the message, and, when
    /// given, the full exception text on the following lines.
    /// </summary>
    private static void AppendTimestampedLineCore(string logPath, string message, Exception? exception = null)
    {
        var builder = new StringBuilder();
        builder.Append('[');
        builder.Append(DateTimeOffset.Now.ToString("O"));
        builder.Append("] ");
        builder.AppendLine(message);
        if (exception is not null)
        {
            builder.AppendLine(exception.ToString());
        }

        // The text is built outside the lock so only the file append is serialized.
        lock (LogSync)
        {
            File.AppendAllText(logPath, builder.ToString(), Encoding.UTF8);
        }
    }

    /// <summary>
    /// The destination folder is created and checked before the copy; with overwrite false an
    /// existing destination makes File.Copy throw.
    /// </summary>
    private static void CopyFileCore(string sourcePath, string destinationPath, bool overwrite, string operationName)
    {
        var normalizedDestinationPath = NormalizePath(destinationPath);
        EnsureDirectoryExistsCore(
            Path.GetDirectoryName(normalizedDestinationPath)
            ?? throw new InvalidOperationException($"Path {normalizedDestinationPath} does not include a parent directory."),
            operationName);
        EnsureWriteAllowed(normalizedDestinationPath, operationName);
        File.Copy(sourcePath, normalizedDestinationPath, overwrite);
    }

    private static void EnsureDirectoryExistsCore(string directoryPath, string operationName)
    {
        var normalizedDirectory = NormalizePath(directoryPath);
        // The check runs before creation so a refused directory is never created.
        EnsureWriteAllowed(normalizedDirectory, operationName);
        Directory.CreateDirectory(normalizedDirectory);
    }

    /// <summary>
    /// The install root is the folder the app runs from, and app data goes under the user's local
    /// application data folder.
    /// </summary>
    private static RuntimePathLayout CreatePrimaryLayout()
    {
        var installRoot = NormalizePath(AppContext.BaseDirectory);
        var appDataRoot = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            ApplicationDirectoryName);
        return CreateLayout(installRoot, appDataRoot, tempRoot: null, isFallback: false);
    }

    /// <summary>
    /// Places app data under the system temp folder instead and marks the layout as a fallback.
    /// </summary>
    private static RuntimePathLayout CreateFallbackLayout(string installRoot)
    {
        var appDataRoot = Path.Combine(Path.GetTempPath(), ApplicationDirectoryName);
        return CreateLayout(installRoot, appDataRoot, tempRoot: null, isFallback: true);
    }

    private static RuntimePathLayout CreateLayout(string installRoot, string appDataRoot, string? tempRoot, bool isFallback)
    {
        var normalizedInstallRoot = NormalizePath(installRoot);
        var normalizedAppDataRoot = NormalizePath(appDataRoot);
        // A caller-supplied temp root replaces the default temp subfolder, and the backend working
        // directory then moves with it.
        var normalizedTempRoot = NormalizePath(tempRoot ?? Path.Combine(normalizedAppDataRoot, "temp"));
        var dataRoot = NormalizePath(Path.Combine(normalizedAppDataRoot, "data"));
        var logRoot = NormalizePath(Path.Combine(normalizedAppDataRoot, "logs"));
        var desktopLogDirectory = NormalizePath(Path.Combine(logRoot, "desktop"));
        var backendLogDirectory = NormalizePath(Path.Combine(logRoot, "backend"));
        var userAssetsRoot = NormalizePath(Path.Combine(normalizedAppDataRoot, "assets"));
        var importedBackgroundsDirectory = NormalizePath(Path.Combine(userAssetsRoot, "backgrounds"));
        var cacheRoot = NormalizePath(Path.Combine(normalizedAppDataRoot, "cache"));
        var pythonCacheDirectory = NormalizePath(Path.Combine(cacheRoot, "python"));
        var ytDlpCacheDirectory = NormalizePath(Path.Combine(cacheRoot, "yt-dlp"));
        var backendWorkingDirectory = NormalizePath(Path.Combine(normalizedTempRoot, "backend"));

        return new RuntimePathLayout(
            InstallRoot: normalizedInstallRoot,
            AppDataRoot: normalizedAppDataRoot,
            DataRoot: dataRoot,
            LogRoot: logRoot,
            DesktopLogDirectory: desktopLogDirectory,
            BackendLogDirectory: backendLogDirectory,
            UserAssetsRoot: userAssetsRoot,
            ImportedBackgroundsDirectory: importedBackgroundsDirectory,
            CacheRoot: cacheRoot,
            PythonCacheDirectory: pythonCacheDirectory,
            YtDlpCacheDirectory: ytDlpCacheDirectory,
            TempRoot: normalizedTempRoot,
            BackendWorkingDirectory: backendWorkingDirectory,
            DesktopRuntimeLogPath: NormalizePath(Path.Combine(desktopLogDirectory, "runtime.log")),
            DesktopErrorLogPath: NormalizePath(Path.Combine(desktopLogDirectory, "desktop-errors.log")),
            BackendStdoutLogPath: NormalizePath(Path.Combine(backendLogDirectory, "backend-stdout.log")),
            BackendStderrLogPath: NormalizePath(Path.Combine(backendLogDirectory, "backend-stderr.log")),
            SettingsFilePath: NormalizePath(Path.Combine(dataRoot, "settings.json")),
            FavoritesDatabasePath: NormalizePath(Path.Combine(dataRoot, "favorites.db")),
            HistoryDatabasePath: NormalizePath(Path.Combine(dataRoot, "history.db")),
            PlaylistsDatabasePath: NormalizePath(Path.Combine(dataRoot, "playlists.db")),
            LegacyInstallDataRoot: NormalizePath(Path.Combine(normalizedInstallRoot, "data")),
            IsFallback: isFallback);
    }

    /// <summary>
    /// Comparison is case-insensitive after normalization, so C:\X\a.db and c:\x\A.DB count as the
    /// same file.
    /// </summary>
    private static bool PathsEqual(string left, string right)
    {
        return string.Equals(NormalizePath(left), NormalizePath(right), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Matches the directory itself or anything under it. The separator is added before the prefix
    /// test so that with install root C:\App, the path C:\AppData\x does not match, because it does
    /// not start with C:\App\.
    /// </summary>
    private static bool IsPathWithinDirectory(string path, string directoryPath)
    {
        var normalizedPath = NormalizePath(path);
        var normalizedDirectoryPath = NormalizePath(directoryPath);
        if (string.Equals(normalizedPath, normalizedDirectoryPath, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        var directoryPrefix = EnsureTrailingDirectorySeparator(normalizedDirectoryPath);
        return normalizedPath.StartsWith(directoryPrefix, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Expands to a full path and strips trailing separators, except for a bare root such as C:\,
    /// which keeps its separator so it stays a valid root.
    /// </summary>
    private static string NormalizePath(string path)
    {
        var fullPath = Path.GetFullPath(path);
        var rootPath = Path.GetPathRoot(fullPath);
        if (!string.IsNullOrWhiteSpace(rootPath) &&
            string.Equals(fullPath, rootPath, StringComparison.OrdinalIgnoreCase))
        {
            return fullPath;
        }

        // For example, C:\Data\logs\ becomes C:\Data\logs, so equal folders compare equal whether
        // or not a caller added a trailing slash.
        return fullPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
    }

    /// <summary>
    /// Receives already normalized paths, where only a root can still end with a separator; C:\ is
    /// returned unchanged while C:\App becomes C:\App\.
    /// </summary>
    private static string EnsureTrailingDirectorySeparator(string path)
    {
        return path[^1] == Path.DirectorySeparatorChar || path[^1] == Path.AltDirectorySeparatorChar
            ? path
            : path + Path.DirectorySeparatorChar;
    }

    /// <summary>
    /// Holds one fully resolved, normalized set of paths; the record is immutable, so changing the
    /// layout means replacing the instance.
    /// </summary>
    private sealed record RuntimePathLayout(
        string InstallRoot,
        string AppDataRoot,
        string DataRoot,
        string LogRoot,
        string DesktopLogDirectory,
        string BackendLogDirectory,
        string UserAssetsRoot,
        string ImportedBackgroundsDirectory,
        string CacheRoot,
        string PythonCacheDirectory,
        string YtDlpCacheDirectory,
        string TempRoot,
        string BackendWorkingDirectory,
        string DesktopRuntimeLogPath,
        string DesktopErrorLogPath,
        string BackendStdoutLogPath,
        string BackendStderrLogPath,
        string SettingsFilePath,
        string FavoritesDatabasePath,
        string HistoryDatabasePath,
        string PlaylistsDatabasePath,
        string LegacyInstallDataRoot,
        bool IsFallback)
    {
        /// <summary>
        /// A new list on each access naming the twelve folders to create, parents before children;
        /// the install root and the legacy data folder are not in it.
        /// </summary>
        public IReadOnlyList<string> ManagedDirectories =>
        [
            AppDataRoot,
            DataRoot,
            LogRoot,
            DesktopLogDirectory,
            BackendLogDirectory,
            UserAssetsRoot,
            ImportedBackgroundsDirectory,
            CacheRoot,
            PythonCacheDirectory,
            YtDlpCacheDirectory,
            TempRoot,
            BackendWorkingDirectory
        ];
    }

    /// <summary>
    /// Captures the layout that was active when the override was pushed.
    /// </summary>
    private sealed class RestoreOverrideDisposable : IDisposable
    {
        private readonly RuntimePathLayout? previousLayout;

        public RestoreOverrideDisposable(RuntimePathLayout? previousLayout)
        {
            this.previousLayout = previousLayout;
        }

        public void Dispose()
        {
            // Restores the captured value rather than clearing it, so disposing an inner override
            // brings back the outer one.
            OverrideLayout.Value = previousLayout;
        }
    }
}
