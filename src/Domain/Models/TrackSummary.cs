/*
 * Immutable track description; only the thumbnail URL may be null.
 */
namespace ZalreLio.Domain.Models;

public sealed record TrackSummary(
    string VideoId,
    string Title,
    string ChannelName,
    string DurationText,
    string? ThumbnailUrl,
    string Source);
