/*
 * Shared SQLite helpers for the stores: they build a connection string for a checked path, write
 * store-tagged log lines, tell corruption errors apart from others, and move a damaged database
 * aside. BackupSingleFile tries a move, then a copy followed by a delete, then a plain delete, for
 * the main file and each of its -wal and -shm sidecars. It records each outcome in a
 * CorruptDatabaseBackupResult, which callers turn into a log line. Callers clear connection pools
 * before quarantine so open handles do not block the file operations.
 */
using System.IO;
using Microsoft.Data.Sqlite;
using SQLitePCL;

namespace ZalreLio.Desktop.Services;

internal static class SqliteStoreRecovery
{
    /// <summary>
    /// Creates the runtime directories and checks that the path is writable before building the
    /// string; ReadWriteCreate means opening creates the file when it does not exist.
    /// </summary>
    public static string CreateConnectionString(string databasePath)
    {
        AppRuntimePaths.EnsureRuntimeDirectories();
        AppRuntimePaths.EnsureWriteAllowed(databasePath, "sqlite store");

        return new SqliteConnectionStringBuilder
        {
            DataSource = databasePath,
            Mode = SqliteOpenMode.ReadWriteCreate
        }.ToString();
    }

    public static void LogStoreEvent(string storeName, string message, Exception? exception = null)
    {
        AppRuntimePaths.AppendTimestampedLine(
            AppRuntimePaths.DesktopRuntimeLogPath,
            $"Store={storeName}; {message}",
            exception);
    }

    /// <summary>
    /// Matches by error code or, as a fallback, by message text containing "malformed" or "not a
    /// database", so a SqliteException with another code still counts; any other exception type
    /// returns false.
    /// </summary>
    public static bool IsRecoverableDatabaseException(Exception exception)
    {
        return exception is SqliteException sqlite &&
               (sqlite.SqliteErrorCode == raw.SQLITE_CORRUPT ||
                sqlite.SqliteErrorCode == raw.SQLITE_NOTADB ||
                sqlite.Message.Contains("malformed", StringComparison.OrdinalIgnoreCase) ||
                sqlite.Message.Contains("not a database", StringComparison.OrdinalIgnoreCase));
    }

    public static CorruptDatabaseBackupResult BackupCorruptDatabaseFiles(string databasePath)
    {
        // All three files share one second-resolution UTC stamp, so playlists.db-wal becomes
        // playlists.db-wal.<stamp>.corrupt beside the matching main-file backup.
        var timestamp = DateTimeOffset.UtcNow.ToString("yyyyMMddHHmmss");
        var result = new CorruptDatabaseBackupResult();
        BackupSingleFile(databasePath, $"{databasePath}.{timestamp}.corrupt", result);
        BackupSingleFile($"{databasePath}-wal", $"{databasePath}-wal.{timestamp}.corrupt", result);
        BackupSingleFile($"{databasePath}-shm", $"{databasePath}-shm.{timestamp}.corrupt", result);
        return result;
    }

    public static void ClearConnectionPools()
    {
        SqliteConnection.ClearAllPools();
    }

    private static void BackupSingleFile(
        string sourcePath,
        string destinationPath,
        CorruptDatabaseBackupResult result)
    {
        // An absent file is recorded in MissingSourcePaths instead of causing a failure.
        if (!File.Exists(sourcePath))
        {
            result.MissingSourcePaths.Add(sourcePath);
            return;
        }

        AppRuntimePaths.EnsureWriteAllowed(sourcePath, "sqlite quarantine");
        AppRuntimePaths.EnsureWriteAllowed(destinationPath, "sqlite quarantine");

        // Kept so the final error can say why the move failed; only IO and access errors fall
        // through to the copy path, and other exceptions propagate.
        Exception? moveFailure = null;
        try
        {
            AppRuntimePaths.MoveFile(sourcePath, destinationPath, overwrite: true, operationName: "sqlite quarantine");
            result.CreatedBackupPaths.Add(destinationPath);
            return;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            moveFailure = ex;
        }

        try
        {
            // Sharing ReadWrite and Delete lets the copy open a file that another handle still
            // holds open.
            using (var sourceStream = new FileStream(
                       sourcePath,
                       FileMode.Open,
                       FileAccess.Read,
                       FileShare.ReadWrite | FileShare.Delete))
            using (var destinationStream = AppRuntimePaths.CreateWriteFileStream(destinationPath, "sqlite quarantine"))
            {
                sourceStream.CopyTo(destinationStream);
                // Flush(true) pushes the copy to disk before the source is deleted, so the data
                // survives if the process stops between the two steps.
                destinationStream.Flush(true);

                AppRuntimePaths.DeleteFile(sourcePath, "sqlite quarantine");
                result.CreatedBackupPaths.Add(destinationPath);
                return;
            }
        }
        catch (Exception copyEx)
        {
            // As a last resort the file is dropped without a backup so recreation can start from
            // nothing; the method throws only when even this delete fails, and the error lists all
            // three failure messages.
            try
            {
                AppRuntimePaths.DeleteFile(sourcePath, "sqlite quarantine");
                result.DeletedWithoutBackupPaths.Add(sourcePath);
                return;
            }
            catch (Exception deleteEx)
            {
                throw new IOException(
                    $"Failed to quarantine corrupt database file {sourcePath}. Move failed: {moveFailure?.Message ?? "n/a"}; copy failed: {copyEx.Message}; delete failed: {deleteEx.Message}",
                    deleteEx);
            }
        }
    }

    internal sealed class CorruptDatabaseBackupResult
    {
        public List<string> CreatedBackupPaths { get; } = new();
        public List<string> DeletedWithoutBackupPaths { get; } = new();
        public List<string> MissingSourcePaths { get; } = new();
        public bool CreatedAnyBackup => this.CreatedBackupPaths.Count > 0;

        /// <summary>
        /// Lists file names only, with "none" for empty groups, so the log line stays short while
        /// still showing each count.
        /// </summary>
        public string ToLogMessage(string databasePath)
        {
            var created = this.CreatedBackupPaths.Count == 0
                ? "none"
                : string.Join(", ", this.CreatedBackupPaths.Select(Path.GetFileName));
            var removedWithoutBackup = this.DeletedWithoutBackupPaths.Count == 0
                ? "none"
                : string.Join(", ", this.DeletedWithoutBackupPaths.Select(Path.GetFileName));
            var missing = this.MissingSourcePaths.Count == 0
                ? "none"
                : string.Join(", ", this.MissingSourcePaths.Select(Path.GetFileName));

            return $"backup quarantine result for {databasePath}: corruptBackupsCreated={this.CreatedBackupPaths.Count} [{created}]; deletedWithoutBackup={this.DeletedWithoutBackupPaths.Count} [{removedWithoutBackup}]; missingSidecars={this.MissingSourcePaths.Count} [{missing}].";
        }
    }
}
