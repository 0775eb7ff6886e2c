/*
 * Prints the runtime path layout and the loaded settings. If arguments are given, it creates a
 * playlist named by the first one and adds a track for each later "videoId|title|channel|duration"
 * argument. It then lists every stored playlist with its tracks, so a run with no arguments only
 * reports what is already saved.
 */
using ZalreLio.Desktop.Services;
using ZalreLio.Domain.Models;

// Usage: ZalreLio.Example [playlist-name ["videoId|title|channel|duration" ...]]
Console.WriteLine(AppRuntimePaths.DescribeCurrentLayout());

var settingsStore = new AppSettingsStore();
await settingsStore.LoadAsync();
Console.WriteLine($"Settings: {settingsStore.Current}");

var playlistStore = new PlaylistStore();
if (args.Length > 0)
{
    var playlistId = await playlistStore.CreatePlaylistAsync(args[0]);
    foreach (var argument in args.Skip(1))
    {
        // A later argument must split into exactly four fields. A title that itself contains '|'
        // gives five parts and is skipped rather than misread.
        var parts = argument.Split('|');
        if (parts.Length != 4)
        {
            Console.WriteLine($"Skipped '{argument}': expected videoId|title|channel|duration.");
            continue;
        }

        var track = new TrackSummary(parts[0], parts[1], parts[2], parts[3], null, "example");
        // A false result means this video id is already in the playlist; the store keeps at most
        // one entry per id in each playlist.
        if (!await playlistStore.AddTrackToPlaylistAsync(playlistId, track))
        {
            Console.WriteLine($"Track {track.VideoId} is already in playlist '{args[0]}'.");
        }
    }
}

foreach (var playlist in await playlistStore.GetAllPlaylistsAsync())
{
    Console.WriteLine($"Playlist {playlist.Id} '{playlist.Name}': {playlist.TrackCount} track(s)");
    foreach (var track in await playlistStore.GetPlaylistTracksAsync(playlist.Id))
    {
        Console.WriteLine($"  {track.VideoId}  {track.Title} - {track.ChannelName} ({track.DurationText})");
    }
}
