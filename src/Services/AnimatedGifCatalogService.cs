/*
 * Builds a list of GIF files to offer for selection, on a worker thread. LoadAsync finds a GIF
 * folder through ResolveGifDirectory, then passes each file to TryCreateOption, which keeps only
 * files that decode to at least one frame. The result pairs the kept options with a status
 * message; a missing folder and a folder with no usable files give the same message.
 */
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Media.Imaging;
using ZalreLio.Desktop.Models;

namespace ZalreLio.Desktop.Services;

public sealed class AnimatedGifCatalogService
{
    /// <summary>
    /// Tried in this order at each directory level, so "Accest" wins over "Assets" when both hold a
    /// GIF folder.
    /// </summary>
    private static readonly string[] CandidateAssetDirectories = ["Accest", "Assets"];

    public Task<AnimatedGifCatalogResult> LoadAsync(CancellationToken cancellationToken = default)
    {
        return Task.Run(() =>
        {
            var resolvedDirectory = ResolveGifDirectory();
            if (resolvedDirectory is null)
            {
                return new AnimatedGifCatalogResult([], "Chưa có ảnh động trong thư mục GIF.");
            }

            var options = new List<AnimatedGifOption>();
            // Sorted case-insensitively by file name, so "b.gif" comes after "A.gif".
            foreach (var filePath in Directory.EnumerateFiles(resolvedDirectory, "*.gif", SearchOption.TopDirectoryOnly)
                         .OrderBy(Path.GetFileName, StringComparer.OrdinalIgnoreCase))
            {
                // Cancellation is checked once per file and surfaces as an
                // OperationCanceledException from the returned task.
                cancellationToken.ThrowIfCancellationRequested();
                if (TryCreateOption(filePath, out var option) && option is not null)
                {
                    options.Add(option);
                }
            }

            return new AnimatedGifCatalogResult(options, options.Count > 0
                ? $"Đã tải {options.Count} ảnh động hợp lệ."
                : "Chưa có ảnh động trong thư mục GIF.");
        }, cancellationToken);
    }

    private static bool TryCreateOption(string filePath, out AnimatedGifOption? option)
    {
        option = null;
        try
        {
            // FileShare.ReadWrite lets a file still open for writing elsewhere be read.
            using var stream = File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            // OnLoad makes the decoder read everything now, before the stream is disposed.
            var decoder = new GifBitmapDecoder(stream, BitmapCreateOptions.IgnoreColorProfile, BitmapCacheOption.OnLoad);
            if (decoder.Frames.Count == 0)
            {
                return false;
            }

            option = new AnimatedGifOption(
                Path.GetFileName(filePath),
                Path.GetFileNameWithoutExtension(filePath),
                filePath);
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static string? ResolveGifDirectory()
    {
        // Duplicate roots, such as install root equal to current directory, are searched once.
        var searchRoots = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        searchRoots.Add(AppRuntimePaths.InstallRoot);
        searchRoots.Add(Environment.CurrentDirectory);

        foreach (var searchRoot in searchRoots.Where(Directory.Exists))
        {
            var current = new DirectoryInfo(searchRoot);
            // Walks up through each ancestor, so a folder like root/Assets/GIF is found from
            // root/bin/Debug.
            while (current is not null)
            {
                foreach (var assetDirectory in CandidateAssetDirectories)
                {
                    var candidate = Path.Combine(current.FullName, assetDirectory, "GIF");
                    if (Directory.Exists(candidate))
                    {
                        return candidate;
                    }
                }

                current = current.Parent;
            }
        }

        return null;
    }
}

public sealed record AnimatedGifCatalogResult(IReadOnlyList<AnimatedGifOption> Options, string StatusMessage);
