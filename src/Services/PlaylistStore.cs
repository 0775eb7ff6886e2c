/*
 * Keeps named playlists and their ordered tracks in a SQLite file, and opens a fresh connection
 * for each public call. Every public method first awaits EnsureReadyAsync, which creates the two
 * tables once behind a semaphore. When that schema step fails with a corruption-type error,
 * InitializeSchemaWithRecoveryAsync has SqliteStoreRecovery clear connection pools, move the
 * damaged files aside and recreate the tables. If setup still fails, the store stays flagged
 * unavailable; each later call retries setup and then throws InvalidOperationException carrying
 * the stored reason. Playlists are keyed by an auto-increment id, and tracks within a playlist by
 * video id.
 */
using ZalreLio.Domain.Models;
using Microsoft.Data.Sqlite;

namespace ZalreLio.Desktop.Services;

/// <summary>
/// Row shape returned by GetAllPlaylistsAsync; TrackCount is computed by the query and CreatedAt is
/// the stored ISO 8601 round-trip text, not a parsed date.
/// </summary>
public record PlaylistInfo(long Id, string Name, int TrackCount, string CreatedAt);

public sealed class PlaylistStore
{
    /// <summary>
    /// Store label passed to every log entry written through SqliteStoreRecovery.LogStoreEvent.
    /// </summary>
    private const string StoreName = "playlists";
    private readonly string databasePath;
    private readonly string connectionString;
    /// <summary>
    /// Serializes first-time schema setup so concurrent callers create the tables only once.
    /// </summary>
    private readonly SemaphoreSlim initializationLock = new(1, 1);
    /// <summary>
    /// Set only after a schema attempt succeeds; it is read without the lock as a fast path and
    /// read again inside it.
    /// </summary>
    private bool isInitialized;
    /// <summary>
    /// Cleared together with unavailableReason when setup and recovery both fail; EnsureReadyAsync
    /// then throws with that reason.
    /// </summary>
    private bool isAvailable = true;
    private string? unavailableReason;

    public PlaylistStore()
        : this(AppRuntimePaths.PlaylistsDatabasePath, true)
    {
    }

    /// <summary>
    /// Resolves playlists.db inside the given directory, so the store can be pointed at another
    /// data folder.
    /// </summary>
    internal PlaylistStore(string dataDirectory)
        : this(
            AppRuntimePaths.ResolveWritableFilePath(dataDirectory, "playlists.db", "playlist store"),
            true)
    {
    }

    private PlaylistStore(string resolvedDatabasePath, bool useResolvedPath)
    {
        this.databasePath = resolvedDatabasePath;
        // Building the connection string also creates the runtime directories and checks that the
        // path may be written, so construction can throw before any database work.
        this.connectionString = SqliteStoreRecovery.CreateConnectionString(this.databasePath);
    }

    public string DatabasePath => this.databasePath;

    /// <summary>
    /// Runs schema setup now rather than on the first data call, and throws if the store ends up
    /// unavailable.
    /// </summary>
    public async Task InitializeAsync(CancellationToken ct = default)
    {
        await EnsureReadyAsync(ct);
    }

    public async Task<IReadOnlyList<PlaylistInfo>> GetAllPlaylistsAsync(CancellationToken ct = default)
    {
        var list = new List<PlaylistInfo>();
        await EnsureReadyAsync(ct);
        await using var conn = new SqliteConnection(this.connectionString);
        await conn.OpenAsync(ct);

        await using var cmd = conn.CreateCommand();
        // The LEFT JOIN keeps playlists with no tracks, and COUNT(pt.id) skips the resulting NULL,
        // so those report 0; the newest playlists come first by descending id.
        cmd.CommandText =
            """
            SELECT p.id, p.name, COUNT(pt.id), p.created_at_utc
            FROM playlists p
            LEFT JOIN playlist_tracks pt ON pt.playlist_id = p.id
            GROUP BY p.id
            ORDER BY p.id DESC;
            """;

        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            // SQLite returns COUNT as a 64-bit integer, hence the Convert.ToInt32 on column 2.
            list.Add(new PlaylistInfo(
                reader.GetInt64(0),
                reader.GetString(1),
                Convert.ToInt32(reader.GetValue(2)),
                reader.GetString(3)));
        }

        return list;
    }

    public async Task<long> CreatePlaylistAsync(string name, CancellationToken ct = default)
    {
        await EnsureReadyAsync(ct);
        await using var conn = new SqliteConnection(this.connectionString);
        await conn.OpenAsync(ct);

        await using var cmd = conn.CreateCommand();
        cmd.CommandText =
            """
            INSERT INTO playlists (name, created_at_utc)
            VALUES ($name, $created_at_utc);
            """;
        cmd.Parameters.AddWithValue("$name", name);
        // The creation time is stored as ISO 8601 round-trip text in UTC.
        cmd.Parameters.AddWithValue("$created_at_utc", DateTimeOffset.UtcNow.ToString("O"));
        await cmd.ExecuteNonQueryAsync(ct);

        // last_insert_rowid is tracked per connection, so it must run on this same connection
        // right after the insert to return the new playlist's id.
        await using var idCmd = conn.CreateCommand();
        idCmd.CommandText = "SELECT last_insert_rowid();";
        var result = await idCmd.ExecuteScalarAsync(ct);
        return Convert.ToInt64(result);
    }

    public async Task RenamePlaylistAsync(long playlistId, string newName, CancellationToken ct = default)
    {
        await EnsureReadyAsync(ct);
        await using var conn = new SqliteConnection(this.connectionString);
        await conn.OpenAsync(ct);

        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "UPDATE playlists SET name = $name WHERE id = $id;";
        cmd.Parameters.AddWithValue("$name", newName);
        cmd.Parameters.AddWithValue("$id", playlistId);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    public async Task DeletePlaylistAsync(long playlistId, CancellationToken ct = default)
    {
        await EnsureReadyAsync(ct);
        await using var conn = new SqliteConnection(this.connectionString);
        await conn.OpenAsync(ct);

        // Tracks are deleted before the playlist row so removal does not depend on the foreign-key
        // cascade; an unknown id deletes nothing and does not throw.
        await using var delTracks = conn.CreateCommand();
        delTracks.CommandText = "DELETE FROM playlist_tracks WHERE playlist_id = $id;";
        delTracks.Parameters.AddWithValue("$id", playlistId);
        await delTracks.ExecuteNonQueryAsync(ct);

        await using var delPlaylist = conn.CreateCommand();
        delPlaylist.CommandText = "DELETE FROM playlists WHERE id = $id;";
        delPlaylist.Parameters.AddWithValue("$id", playlistId);
        await delPlaylist.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Returns false without writing when the playlist already holds a track with the same video
    /// id; otherwise appends the track after the current last position and returns true.
    /// </summary>
    public async Task<bool> AddTrackToPlaylistAsync(long playlistId, TrackSummary track, CancellationToken ct = default)
    {
        await EnsureReadyAsync(ct);
        await using var conn = new SqliteConnection(this.connectionString);
        await conn.OpenAsync(ct);

        await using var existsCmd = conn.CreateCommand();
        existsCmd.CommandText =
            """
            SELECT 1
            FROM playlist_tracks
            WHERE playlist_id = $playlist_id AND video_id = $video_id
            LIMIT 1;
            """;
        existsCmd.Parameters.AddWithValue("$playlist_id", playlistId);
        existsCmd.Parameters.AddWithValue("$video_id", track.VideoId);

        var existing = await existsCmd.ExecuteScalarAsync(ct);
        if (existing is not null)
        {
            return false;
        }

        await using var maxCmd = conn.CreateCommand();
        // COALESCE turns an empty playlist's NULL max into 0, so the first track gets sort order
        // 1; a playlist holding orders 1, 2 and 3 gives 4.
        maxCmd.CommandText = "SELECT COALESCE(MAX(sort_order), 0) FROM playlist_tracks WHERE playlist_id = $id;";
        maxCmd.Parameters.AddWithValue("$id", playlistId);
        var maxResult = await maxCmd.ExecuteScalarAsync(ct);
        var nextOrder = Convert.ToInt32(maxResult) + 1;

        await using var cmd = conn.CreateCommand();
        cmd.CommandText =
            """
            INSERT INTO playlist_tracks (playlist_id, video_id, title, channel_name, duration_text, thumbnail_url, source, added_at_utc, sort_order)
            VALUES ($playlist_id, $video_id, $title, $channel_name, $duration_text, $thumbnail_url, $source, $added_at_utc, $sort_order);
            """;
        cmd.Parameters.AddWithValue("$playlist_id", playlistId);
        cmd.Parameters.AddWithValue("$video_id", track.VideoId);
        cmd.Parameters.AddWithValue("$title", track.Title);
        cmd.Parameters.AddWithValue("$channel_name", track.ChannelName);
        cmd.Parameters.AddWithValue("$duration_text", track.DurationText);
        // A null thumbnail is stored as SQL NULL, matching the nullable column and the IsDBNull
        // read in GetPlaylistTracksAsync.
        cmd.Parameters.AddWithValue("$thumbnail_url", (object?)track.ThumbnailUrl ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$source", track.Source);
        cmd.Parameters.AddWithValue("$added_at_utc", DateTimeOffset.UtcNow.ToString("O"));
        cmd.Parameters.AddWithValue("$sort_order", nextOrder);
        await cmd.ExecuteNonQueryAsync(ct);
        return true;
    }

    public async Task RemoveTrackFromPlaylistAsync(long playlistId, string videoId, CancellationToken ct = default)
    {
        await EnsureReadyAsync(ct);
        await using var conn = new SqliteConnection(this.connectionString);
        await conn.OpenAsync(ct);

        await using var cmd = conn.CreateCommand();
        // Removes every row for that video in the playlist; the remaining sort_order values keep
        // their gap, which the ORDER BY in GetPlaylistTracksAsync still handles.
        cmd.CommandText = "DELETE FROM playlist_tracks WHERE playlist_id = $playlist_id AND video_id = $video_id;";
        cmd.Parameters.AddWithValue("$playlist_id", playlistId);
        cmd.Parameters.AddWithValue("$video_id", videoId);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    public async Task<IReadOnlyList<TrackSummary>> GetPlaylistTracksAsync(long playlistId, CancellationToken ct = default)
    {
        var tracks = new List<TrackSummary>();
        await EnsureReadyAsync(ct);
        await using var conn = new SqliteConnection(this.connectionString);
        await conn.OpenAsync(ct);

        await using var cmd = conn.CreateCommand();
        // Because AddTrackToPlaylistAsync assigns increasing sort_order values, ascending order
        // returns tracks in the order they were added.
        cmd.CommandText = """
            SELECT video_id, title, channel_name, duration_text, thumbnail_url, source
            FROM playlist_tracks
            WHERE playlist_id = $playlist_id
            ORDER BY sort_order;
            """;
        cmd.Parameters.AddWithValue("$playlist_id", playlistId);

        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            // Column positions here must match the SELECT list; only thumbnail_url may be NULL.
            tracks.Add(new TrackSummary(
                reader.GetString(0),
                reader.GetString(1),
                reader.GetString(2),
                reader.GetString(3),
                reader.IsDBNull(4) ? null : reader.GetString(4),
                reader.GetString(5)));
        }

        return tracks;
    }

    /// <summary>
    /// The unlocked read skips the semaphore once setup has succeeded, and the locked recheck stops
    /// a waiting caller from repeating setup another caller just finished. A failed setup leaves
    /// isInitialized false, so the next call enters the lock and tries again.
    /// </summary>
    private async Task EnsureReadyAsync(CancellationToken cancellationToken)
    {
        if (this.isInitialized)
        {
            return;
        }

        await this.initializationLock.WaitAsync(cancellationToken);
        try
        {
            if (this.isInitialized)
            {
                return;
            }

            await InitializeSchemaWithRecoveryAsync(cancellationToken);
        }
        finally
        {
            this.initializationLock.Release();
        }

        // Checked after the finally block so the semaphore is released before throwing; reaching
        // here with isAvailable false means this call's own setup attempt failed.
        if (!this.isAvailable)
        {
            throw new InvalidOperationException(this.unavailableReason ?? "Playlist store is unavailable.");
        }
    }

    /// <summary>
    /// Reports failure through isInitialized, isAvailable and unavailableReason instead of
    /// throwing, and logs every outcome under the store name.
    /// </summary>
    private async Task InitializeSchemaWithRecoveryAsync(CancellationToken cancellationToken)
    {
        try
        {
            await InitializeSchemaCoreAsync(cancellationToken);
            this.isInitialized = true;
            this.isAvailable = true;
            this.unavailableReason = null;
            SqliteStoreRecovery.LogStoreEvent(
                StoreName,
                $"database ready at {this.databasePath}.");
        }
        catch (Exception ex) when (SqliteStoreRecovery.IsRecoverableDatabaseException(ex))
        {
            // Only corruption-type SQLite errors reach this quarantine-and-recreate path; other
            // failures fall to the final catch and leave the store unavailable without touching
            // any files.
            SqliteStoreRecovery.LogStoreEvent(
                StoreName,
                $"recoverable database failure detected at {this.databasePath}. Starting quarantine and recreate flow.",
                ex);

            SqliteStoreRecovery.CorruptDatabaseBackupResult? backupResult = null;
            try
            {
                // Pools are cleared first so pooled connections let go of their handles on the
                // damaged file before it is moved or deleted.
                SqliteStoreRecovery.ClearConnectionPools();
                SqliteStoreRecovery.LogStoreEvent(
                    StoreName,
                    $"cleared SQLite connection pools before quarantine at {this.databasePath}.");

                backupResult = SqliteStoreRecovery.BackupCorruptDatabaseFiles(this.databasePath);
                SqliteStoreRecovery.LogStoreEvent(
                    StoreName,
                    backupResult.ToLogMessage(this.databasePath));
            }
            catch (Exception backupEx)
            {
                // A failed backup is logged but not rethrown, so recreation is still attempted on
                // whatever files remain.
                SqliteStoreRecovery.LogStoreEvent(
                    StoreName,
                    $"backup step failed at {this.databasePath}. No .corrupt backup was created. Will attempt recreate in place.",
                    backupEx);
            }

            try
            {
                // Pools are cleared again so no connection from before quarantine is reused; when
                // the files were moved aside, opening in ReadWriteCreate mode yields a new empty
                // database for the schema step.
                SqliteStoreRecovery.ClearConnectionPools();
                SqliteStoreRecovery.LogStoreEvent(
                    StoreName,
                    $"cleared SQLite connection pools before recreate at {this.databasePath}.");
                await InitializeSchemaCoreAsync(cancellationToken);
                this.isInitialized = true;
                this.isAvailable = true;
                this.unavailableReason = null;
                SqliteStoreRecovery.LogStoreEvent(
                    StoreName,
                    $"database recreate succeeded at {this.databasePath}. backupCreated={backupResult?.CreatedAnyBackup ?? false}. Startup continues normally.");
            }
            catch (Exception recreateEx)
            {
                // Recreation failed, so the store stays unavailable, and the reason carries the
                // exception message for the throw in EnsureReadyAsync.
                this.isInitialized = false;
                this.isAvailable = false;
                this.unavailableReason =
                    $"Playlist store is unavailable after recovery: {recreateEx.Message}";
                SqliteStoreRecovery.LogStoreEvent(
                    StoreName,
                    $"database recreate failed at {this.databasePath}. Startup will continue in degraded mode.",
                    recreateEx);
            }
        }
        catch (Exception ex)
        {
            // Non-recoverable errors mark the store unavailable without quarantining any files.
            this.isInitialized = false;
            this.isAvailable = false;
            this.unavailableReason = $"Playlist store is unavailable: {ex.Message}";
            SqliteStoreRecovery.LogStoreEvent(
                StoreName,
                $"{this.unavailableReason} Startup will continue in degraded mode.",
                ex);
        }
    }

    private async Task InitializeSchemaCoreAsync(CancellationToken cancellationToken)
    {
        await using var conn = new SqliteConnection(this.connectionString);
        await conn.OpenAsync(cancellationToken);

        await using var cmd = conn.CreateCommand();
        // IF NOT EXISTS lets this run on every start and again after recreation without error;
        // sort_order defaults to 0, but AddTrackToPlaylistAsync always sets it explicitly.
        cmd.CommandText =
            """
            CREATE TABLE IF NOT EXISTS playlists (
                id INTEGER PRIMARY KEY AUTOINCREMENT,
                name TEXT NOT NULL,
                created_at_utc TEXT NOT NULL
            );
            CREATE TABLE IF NOT EXISTS playlist_tracks (
                id INTEGER PRIMARY KEY AUTOINCREMENT,
                playlist_id INTEGER NOT NULL,
                video_id TEXT NOT NULL,
                title TEXT NOT NULL,
                channel_name TEXT NOT NULL,
                duration_text TEXT NOT NULL,
                thumbnail_url TEXT NULL,
                source TEXT NOT NULL,
                added_at_utc TEXT NOT NULL,
                sort_order INTEGER NOT NULL DEFAULT 0,
                FOREIGN KEY (playlist_id) REFERENCES playlists(id) ON DELETE CASCADE
            );
            """;
        await cmd.ExecuteNonQueryAsync(cancellationToken);
    }
}
