/*
 * Immutable background image choice with its source path and built-in flag.
 */
namespace ZalreLio.Desktop.Models;

public sealed record BackgroundImageOption(string FileName, string DisplayName, string SourcePath, bool IsBuiltIn);
