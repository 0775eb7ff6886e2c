/*
 * Builds the list of selectable background images and copies user-chosen images into the app's
 * imported-backgrounds folder. LoadAsync and ImportAsync both run on a worker thread and both
 * first call MigrateLegacyImportedBackgrounds, which copies decodable images from older folders
 * into the imported folder without overwriting. Candidate files are filtered by extension, then
 * accepted only if WPF can decode at least one frame. The catalog lists the fixed default first,
 * then images from the first bundled folder found, then imported images. On a file-name clash, the
 * imported copy hides the bundled one.
 */
using System.IO;
using System.Linq;
using System.Windows.Media.Imaging;
using ZalreLio.Desktop.Models;

namespace ZalreLio.Desktop.Services;

/// <summary>
/// Options are in display order with the default at index 0; StatusMessage is a user-facing summary
/// of how many options loaded.
/// </summary>
public sealed record BackgroundCatalogResult(
    IReadOnlyList<BackgroundImageOption> Options,
    string StatusMessage);

public sealed class BackgroundCatalogService
{
    public const string DefaultBackgroundFileName = "hinh-nen-chill-78-1024x640.jpg";
    public const string DefaultBackgroundSourcePath = "pack://application:,,,/Assets/hinh-nen-chill-78-1024x640.jpg";

    /// <summary>
    /// Lookups ignore case, so ".JPG" and ".Jpg" both pass. The set is shared by the import check
    /// and by folder enumeration.
    /// </summary>
    private static readonly HashSet<string> SupportedExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".png",
        ".jpg",
        ".jpeg",
        ".webp"
    };

    /// <summary>
    /// Each folder name here is joined with "Backgrounds" and probed in every ancestor of the start
    /// directories.
    /// </summary>
    private static readonly string[] CandidateAssetDirectories =
    {
        "Accest",
        "Assets"
    };

    /// <summary>
    /// These names, plus the default file name, are never copied during migration.
    /// </summary>
    private static readonly HashSet<string> BundledBackgroundFileNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "anh-phong-canh-anime-3.jpg",
        "hinh-nen-chill.jpg"
    };

    /// <summary>
    /// This is one of the folders migration reads from; it is never written to here.
    /// </summary>
    private static string LegacyFallbackBackgroundDirectory => Path.Combine(AppRuntimePaths.AppDataRoot, "backgrounds");

    public BackgroundImageOption CreateDefaultOption()
    {
        return new BackgroundImageOption(
            FileName: DefaultBackgroundFileName,
            DisplayName: "Ảnh nền mặc định",
            SourcePath: DefaultBackgroundSourcePath,
            IsBuiltIn: true);
    }

    /// <summary>
    /// Cancellation is checked before work starts and between files. A cancelled token surfaces as
    /// OperationCanceledException or a cancelled task.
    /// </summary>
    public Task<BackgroundCatalogResult> LoadAsync(CancellationToken cancellationToken = default)
    {
        return Task.Run(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Runs before the imported folder is read, so files migrated on this call already
            // appear in the result.
            MigrateLegacyImportedBackgrounds(cancellationToken);

            var defaultOption = CreateDefaultOption();
            // Only the first bundled folder found is read, even when several exist.
            var bundledOptions = LoadOptions(
                ResolveBundledBackgroundDirectory(),
                isBuiltIn: true,
                cancellationToken);
            var importedOptions = LoadOptions(
                    AppRuntimePaths.ImportedBackgroundsDirectory,
                    isBuiltIn: false,
                    cancellationToken)
                .ToDictionary(option => option.FileName, StringComparer.OrdinalIgnoreCase);

            var options = new List<BackgroundImageOption> { defaultOption };

            // A bundled file that shares the default's file name is skipped so the default is not
            // listed twice. Sorting uses the current culture and ignores case.
            foreach (var option in bundledOptions
                         .Where(option => !string.Equals(option.FileName, defaultOption.FileName, StringComparison.OrdinalIgnoreCase))
                         .OrderBy(option => option.DisplayName, StringComparer.CurrentCultureIgnoreCase))
            {
                if (!importedOptions.ContainsKey(option.FileName))
                {
                    options.Add(option);
                }
            }

            foreach (var option in importedOptions.Values
                         .Where(option => !string.Equals(option.FileName, defaultOption.FileName, StringComparison.OrdinalIgnoreCase))
                         .OrderBy(option => option.DisplayName, StringComparer.CurrentCultureIgnoreCase))
            {
                options.Add(option);
            }

            // A count of 1 means only the default loaded, because the default is always added.
            var statusMessage = options.Count == 1
                ? "Đã tải ảnh nền mặc định."
                : $"Đã tải {options.Count} ảnh nền khả dụng.";

            return new BackgroundCatalogResult(options, statusMessage);
        }, cancellationToken);
    }

    public Task<BackgroundImageOption> ImportAsync(string sourceFilePath, CancellationToken cancellationToken = default)
    {
        return Task.Run(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();

            // A null, blank or missing path is rejected before any file is read.
            if (string.IsNullOrWhiteSpace(sourceFilePath) || !File.Exists(sourceFilePath))
            {
                throw new FileNotFoundException("Không tìm thấy tệp ảnh đã chọn.");
            }

            var extension = Path.GetExtension(sourceFilePath);
            if (!SupportedExtensions.Contains(extension))
            {
                throw new InvalidDataException("Chỉ hỗ trợ ảnh PNG, JPG, JPEG hoặc WEBP.");
            }

            // Decodes the source before anything is copied, so an undecodable file leaves no trace
            // in the imported folder.
            if (!TryCreateOption(sourceFilePath, isBuiltIn: false, out _))
            {
                throw new InvalidDataException("Tệp ảnh không hợp lệ hoặc hệ thống chưa hỗ trợ định dạng này.");
            }

            MigrateLegacyImportedBackgrounds(cancellationToken);
            AppRuntimePaths.EnsureDirectoryExists(AppRuntimePaths.ImportedBackgroundsDirectory, "background import");

            // Bundled and default names are reserved as well. Without this, an import named like a
            // bundled image would hide it in LoadAsync.
            var reservedFileNames = GetReservedFileNames();
            var fileName = CreateUniqueFileName(
                AppRuntimePaths.ImportedBackgroundsDirectory,
                Path.GetFileNameWithoutExtension(sourceFilePath),
                extension,
                reservedFileNames);
            var destinationPath = Path.Combine(AppRuntimePaths.ImportedBackgroundsDirectory, fileName);

            // The overwrite flag is false; CreateUniqueFileName has already picked a name not
            // present in the folder.
            AppRuntimePaths.CopyFile(sourceFilePath, destinationPath, overwrite: false, operationName: "background import");
            AppRuntimePaths.AppendTimestampedLine(
                AppRuntimePaths.DesktopRuntimeLogPath,
                $"Imported background copied to {destinationPath} from {sourceFilePath}.");

            // The copy is decoded again. If that fails, the copy is deleted and the caller gets
            // InvalidDataException.
            if (!TryCreateOption(destinationPath, false, out var option))
            {
                try
                {
                    AppRuntimePaths.DeleteFile(destinationPath, "background import cleanup");
                }
                catch
                {
                    // Preserve the original failure below; cleanup is best-effort.
                }

                throw new InvalidDataException("Không thể đọc ảnh vừa nhập vào thư viện nền.");
            }

            // Non-null here, because TryCreateOption returned true.
            return option!;
        }, cancellationToken);
    }

    /// <summary>
    /// Files are visited in case-insensitive name order. Each decodable one is kept under its file
    /// name, and a later file with an equal name replaces an earlier one. An empty, blank or
    /// missing directory yields an empty list.
    /// </summary>
    private static List<BackgroundImageOption> LoadOptions(
        string? directoryPath,
        bool isBuiltIn,
        CancellationToken cancellationToken)
    {
        var options = new Dictionary<string, BackgroundImageOption>(StringComparer.OrdinalIgnoreCase);

        foreach (var filePath in EnumerateSupportedFiles(directoryPath).OrderBy(Path.GetFileName, StringComparer.OrdinalIgnoreCase))
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (TryCreateOption(filePath, isBuiltIn, out var option))
            {
                options[option!.FileName] = option;
            }
        }

        return options.Values.ToList();
    }

    /// <summary>
    /// Any exception during open or decode is swallowed and reported as false, with option left
    /// null. FileShare.ReadWrite lets the file be read while another process has it open for
    /// writing. OnLoad reads the image fully before the stream is disposed.
    /// </summary>
    private static bool TryCreateOption(string filePath, bool isBuiltIn, out BackgroundImageOption? option)
    {
        option = null;

        try
        {
            using var stream = File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            var decoder = BitmapDecoder.Create(
                stream,
                BitmapCreateOptions.PreservePixelFormat,
                BitmapCacheOption.OnLoad);

            if (decoder.Frames.Count == 0)
            {
                return false;
            }

            option = new BackgroundImageOption(
                FileName: Path.GetFileName(filePath),
                DisplayName: Path.GetFileNameWithoutExtension(filePath),
                SourcePath: filePath,
                IsBuiltIn: isBuiltIn);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Yields nothing for a null, blank or missing directory. Only the top level is scanned, and
    /// files are kept by extension alone, without decoding.
    /// </summary>
    private static IEnumerable<string> EnumerateSupportedFiles(string? directoryPath)
    {
        if (string.IsNullOrWhiteSpace(directoryPath))
        {
            yield break;
        }

        if (!Directory.Exists(directoryPath))
        {
            yield break;
        }

        foreach (var filePath in Directory.EnumerateFiles(directoryPath, "*.*", SearchOption.TopDirectoryOnly))
        {
            if (SupportedExtensions.Contains(Path.GetExtension(filePath)))
            {
                yield return filePath;
            }
        }
    }

    private static string? ResolveBundledBackgroundDirectory()
    {
        return ResolveBundledBackgroundDirectories().FirstOrDefault();
    }

    /// <summary>
    /// For each existing start directory, walks up through every parent to the root. At each level
    /// it tests the folder names in CandidateAssetDirectories order, so nearer folders come first.
    /// The seen set drops a folder reached again from the other start directory.
    /// </summary>
    private static IReadOnlyList<string> ResolveBundledBackgroundDirectories()
    {
        var directories = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var startDirectories = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            AppRuntimePaths.InstallRoot,
            Environment.CurrentDirectory
        };

        foreach (var startDirectory in startDirectories.Where(Directory.Exists))
        {
            for (var current = new DirectoryInfo(startDirectory); current is not null; current = current.Parent)
            {
                foreach (var candidateName in CandidateAssetDirectories)
                {
                    var candidate = Path.Combine(current.FullName, candidateName, "Backgrounds");
                    if (Directory.Exists(candidate) && seen.Add(candidate))
                    {
                        directories.Add(candidate);
                    }
                }
            }
        }

        return directories;
    }

    /// <summary>
    /// Any file skipped here is left in place. Failures in CopyFile are not caught, so they
    /// propagate to LoadAsync or ImportAsync.
    /// </summary>
    private static void MigrateLegacyImportedBackgrounds(CancellationToken cancellationToken)
    {
        AppRuntimePaths.EnsureRuntimeDirectories();

        var bundledFileNames = new HashSet<string>(BundledBackgroundFileNames, StringComparer.OrdinalIgnoreCase)
        {
            DefaultBackgroundFileName
        };

        foreach (var directory in GetLegacyImportedBackgroundDirectories())
        {
            foreach (var sourcePath in EnumerateSupportedFiles(directory))
            {
                cancellationToken.ThrowIfCancellationRequested();

                var fileName = Path.GetFileName(sourcePath);
                // Bundled images named in the fixed set are skipped. Other images found in bundled
                // folders, which this method also scans, are copied into the imported folder.
                if (bundledFileNames.Contains(fileName))
                {
                    continue;
                }

                if (!TryCreateOption(sourcePath, false, out _))
                {
                    continue;
                }

                var destinationPath = Path.Combine(AppRuntimePaths.ImportedBackgroundsDirectory, fileName);
                // An existing destination is never replaced, so repeated runs copy each file at
                // most once.
                if (File.Exists(destinationPath))
                {
                    continue;
                }

                AppRuntimePaths.CopyFile(sourcePath, destinationPath, overwrite: false, operationName: "background migration");
                AppRuntimePaths.AppendTimestampedLine(
                    AppRuntimePaths.DesktopRuntimeLogPath,
                    $"MIGRATION Copied legacy imported background from {sourcePath} to {destinationPath}.");
            }
        }
    }

    /// <summary>
    /// Folders are read in this order: the app-data fallback, then InstallRoot/backgrounds, then
    /// every bundled Backgrounds folder found.
    /// </summary>
    private static IReadOnlyList<string> GetLegacyImportedBackgroundDirectories()
    {
        var directories = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        AddLegacyDirectory(LegacyFallbackBackgroundDirectory, directories, seen);
        AddLegacyDirectory(Path.Combine(AppRuntimePaths.InstallRoot, "backgrounds"), directories, seen);
        foreach (var directory in ResolveBundledBackgroundDirectories())
        {
            AddLegacyDirectory(directory, directories, seen);
        }

        return directories;
    }

    /// <summary>
    /// The imported folder itself is excluded so migration never copies files onto themselves. The
    /// check is a plain case-insensitive string comparison, not a resolved-path comparison.
    /// </summary>
    private static void AddLegacyDirectory(string? directoryPath, List<string> directories, HashSet<string> seen)
    {
        if (string.IsNullOrWhiteSpace(directoryPath) ||
            !Directory.Exists(directoryPath) ||
            string.Equals(directoryPath, AppRuntimePaths.ImportedBackgroundsDirectory, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        if (!seen.Add(directoryPath))
        {
            return;
        }

        directories.Add(directoryPath);
    }

    /// <summary>
    /// Names taken across the default, the first bundled folder and the imported folder, compared
    /// case-insensitively.
    /// </summary>
    private static HashSet<string> GetReservedFileNames()
    {
        var reservedFileNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            DefaultBackgroundFileName
        };

        foreach (var path in EnumerateSupportedFiles(ResolveBundledBackgroundDirectory()))
        {
            reservedFileNames.Add(Path.GetFileName(path));
        }

        foreach (var path in EnumerateSupportedFiles(AppRuntimePaths.ImportedBackgroundsDirectory))
        {
            reservedFileNames.Add(Path.GetFileName(path));
        }

        return reservedFileNames;
    }

    /// <summary>
    /// For example, base "sunset" with extension ".JPG" when "sunset.jpg" is taken becomes "sunset
    /// (1).jpg"; if that is also taken, it becomes "sunset (2).jpg", and so on. A name is used only
    /// if it is neither reserved nor present on disk.
    /// </summary>
    private static string CreateUniqueFileName(
        string directoryPath,
        string baseName,
        string extension,
        IReadOnlySet<string> reservedFileNames)
    {
        var safeBaseName = SanitizeFileName(baseName);
        // A name that was blank, or only whitespace, becomes empty after trimming and falls back
        // to "background".
        if (string.IsNullOrWhiteSpace(safeBaseName))
        {
            safeBaseName = "background";
        }

        var normalizedExtension = extension.ToLowerInvariant();
        var candidate = safeBaseName + normalizedExtension;
        if (!reservedFileNames.Contains(candidate) && !File.Exists(Path.Combine(directoryPath, candidate)))
        {
            return candidate;
        }

        var counter = 1;
        while (true)
        {
            candidate = $"{safeBaseName} ({counter}){normalizedExtension}";
            if (!reservedFileNames.Contains(candidate) && !File.Exists(Path.Combine(directoryPath, candidate)))
            {
                return candidate;
            }

            counter++;
        }
    }

    /// <summary>
    /// Leading and trailing whitespace is trimmed first. Each character that is invalid in a file
    /// name on this platform is then replaced with an underscore, so the length stays the same as
    /// the trimmed text.
    /// </summary>
    private static string SanitizeFileName(string value)
    {
        var invalidCharacters = Path.GetInvalidFileNameChars();
        var builder = new System.Text.StringBuilder(value.Length);
        var trimmed = value.Trim();

        foreach (var character in trimmed)
        {
            builder.Append(invalidCharacters.Contains(character) ? '_' : character);
        }

        return builder.ToString();
    }
}
