/*
 * Tests that PlaylistStore creates, renames, fills and deletes playlists in a database under the
 * given data root. A file that is not a valid database is renamed aside and replaced, while any
 * other opening failure throws and changes nothing on disk.
 */
using ZalreLio.Desktop.Services;
using ZalreLio.Domain.Models;

namespace ZalreLio.Desktop.Tests;

public class PlaylistStoreTests
{
    /// <summary>
    /// Fields are fixed per video id, so two calls with the same id and thumbnail produce equal
    /// records for Assert.Equal.
    /// </summary>
    private static TrackSummary Track(string videoId, string? thumbnailUrl = "https://img/x.jpg") =>
        new(videoId, $"Title {videoId}", "Channel", "3:30", thumbnailUrl, "youtube");

    [Fact]
    public async Task Playlists_AreCreatedListedRenamedFilledAndDeleted()
    {
        using var layout = new TestLayout();
        var store = new PlaylistStore(layout.DataRoot);

        var chill = await store.CreatePlaylistAsync("Chill");
        var focus = await store.CreatePlaylistAsync("Focus");
        await store.RenamePlaylistAsync(focus, "Deep focus");
        Assert.True(await store.AddTrackToPlaylistAsync(chill, Track("b")));
        Assert.True(await store.AddTrackToPlaylistAsync(chill, Track("a", thumbnailUrl: null)));
        Assert.True(await store.AddTrackToPlaylistAsync(chill, Track("c")));
        // Adding "a" to chill a second time returns false. The next line shows the same id is
        // still accepted in a different playlist.
        Assert.False(await store.AddTrackToPlaylistAsync(chill, Track("a")));
        Assert.True(await store.AddTrackToPlaylistAsync(focus, Track("a")));
        await store.RemoveTrackFromPlaylistAsync(chill, "c");

        var playlists = await store.GetAllPlaylistsAsync();
        // Counts reflect the removal of "c". The later-created playlist, "Deep focus", is expected
        // before "Chill".
        Assert.Equal([(focus, "Deep focus", 1), (chill, "Chill", 2)], playlists.Select(p => (p.Id, p.Name, p.TrackCount)));
        // Tracks come back in insertion order, b then a, and the null thumbnail is preserved.
        Assert.Equal([Track("b"), Track("a", thumbnailUrl: null)], await store.GetPlaylistTracksAsync(chill));

        await store.DeletePlaylistAsync(chill);
        Assert.Equal([focus], (await store.GetAllPlaylistsAsync()).Select(p => p.Id));
        // Asking for the tracks of a deleted playlist returns an empty list instead of throwing.
        Assert.Empty(await store.GetPlaylistTracksAsync(chill));
    }

    [Fact]
    public async Task CorruptDatabase_IsQuarantinedAndRecreated()
    {
        using var layout = new TestLayout();
        Directory.CreateDirectory(layout.DataRoot);
        // 4096 'x' characters are written where the database should be, so opening it fails as a
        // corrupt database.
        File.WriteAllText(Path.Combine(layout.DataRoot, "playlists.db"), new string('x', 4096));
        var store = new PlaylistStore(layout.DataRoot);

        // The first operation triggers recovery. The bad file is renamed to playlists.db.*.corrupt
        // with its content intact, and a fresh database receives the new playlist.
        var id = await store.CreatePlaylistAsync("After recovery");

        var quarantined = Directory.GetFiles(layout.DataRoot, "playlists.db.*.corrupt").Single();
        Assert.Equal(new string('x', 4096), File.ReadAllText(quarantined));
        Assert.Equal([id], (await store.GetAllPlaylistsAsync()).Select(p => p.Id));
    }

    [Fact]
    public async Task FailureOtherThanCorruption_LeavesTheStoreUnavailableAndThePathAsItWas()
    {
        using var layout = new TestLayout();
        // A directory occupying the database path causes a failure that is not corruption.
        var blocker = Directory.CreateDirectory(Path.Combine(layout.DataRoot, "playlists.db")).FullName;
        File.WriteAllText(Path.Combine(blocker, "inside.txt"), "kept");
        var store = new PlaylistStore(layout.DataRoot);

        await Assert.ThrowsAsync<InvalidOperationException>(() => store.GetAllPlaylistsAsync());
        // Both reads and writes throw InvalidOperationException. The directory and its file are
        // left in place, and no .corrupt file is created.
        await Assert.ThrowsAsync<InvalidOperationException>(() => store.CreatePlaylistAsync("x"));

        Assert.Equal("kept", File.ReadAllText(Path.Combine(blocker, "inside.txt")));
        Assert.Empty(Directory.GetFiles(layout.DataRoot, "*.corrupt"));
    }
}
