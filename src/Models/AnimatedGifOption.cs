/*
 * Immutable value holding an animated GIF's file name, label and path.
 */
namespace ZalreLio.Desktop.Models;

public sealed record AnimatedGifOption(string FileName, string DisplayName, string FilePath);
