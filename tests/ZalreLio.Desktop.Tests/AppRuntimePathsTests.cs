/*
 * xUnit tests for the static AppRuntimePaths members. They check that every runtime folder sits
 * under the app-data root and that app data placed inside the install root is refused. They also
 * check that legacy install-folder data is copied without overwriting newer files, and that every
 * write helper refuses the install folder and logs the refusal. Each test works inside a
 * disposable TestLayout and compares the static paths against its roots.
 */
using System.Text.RegularExpressions;
using ZalreLio.Desktop.Services;

namespace ZalreLio.Desktop.Tests;

public class AppRuntimePathsTests
{
    [Fact]
    public void EnsureRuntimeDirectories_CreatesTheDescribedFoldersUnderTheAppDataRoot()
    {
        using var layout = new TestLayout();

        AppRuntimePaths.EnsureRuntimeDirectories();

        var folders = new[]
        {
            AppRuntimePaths.DataRoot, AppRuntimePaths.LogRoot, AppRuntimePaths.DesktopLogDirectory,
            AppRuntimePaths.BackendLogDirectory, AppRuntimePaths.UserAssetsRoot, AppRuntimePaths.ImportedBackgroundsDirectory,
            AppRuntimePaths.CacheRoot, AppRuntimePaths.PythonCacheDirectory, AppRuntimePaths.YtDlpCacheDirectory,
            AppRuntimePaths.TempRoot, AppRuntimePaths.BackendWorkingDirectory
        };
        Assert.All(folders, folder =>
        {
            Assert.True(Directory.Exists(folder), folder);
            // The separator is appended so that a sibling folder whose name merely begins with the
            // app-data root's name cannot pass the prefix check.
            Assert.StartsWith(layout.AppDataRoot + Path.DirectorySeparatorChar, folder);
        });
        // Preparing the runtime folders must leave the install root completely empty.
        Assert.Empty(Directory.EnumerateFileSystemEntries(layout.InstallRoot));
        // A test override records no repairs.
        Assert.False(File.Exists(AppRuntimePaths.DesktopRuntimeLogPath));

        var description = AppRuntimePaths.DescribeCurrentLayout();
        // Each key in the description is checked with its trailing ';', so the separator between
        // entries is tested as well.
        Assert.Contains($"DataRoot={layout.DataRoot};", description);
        Assert.Contains($"PlaylistsDb={Path.Combine(layout.DataRoot, "playlists.db")};", description);
    }

    [Fact]
    public void AppDataInsideInstallRoot_IsRefusedAndThePreparedLayoutFallsBackToTheTempFolder()
    {
        using var layout = new TestLayout(appDataInsideInstallRoot: true);
        // TMPDIR is process-wide, so its old value is saved here and restored in the finally
        // block. This stops the fallback folder from leaking into other tests.
        var previousTemp = Environment.GetEnvironmentVariable("TMPDIR");
        var temp = Directory.CreateDirectory(Path.Combine(layout.Root, "temp")).FullName;
        Environment.SetEnvironmentVariable("TMPDIR", temp + Path.DirectorySeparatorChar);
        try
        {
            // Resolving a data file fails while app data sits inside the install root. The lines
            // below show that the layout was still prepared under the temp folder's ZalreLio/data.
            Assert.Throws<InvalidOperationException>(() => AppRuntimePaths.ResolveDataFilePath("settings.json", "test"));

            Assert.Empty(Directory.EnumerateFileSystemEntries(layout.InstallRoot));
            Assert.True(Directory.Exists(Path.Combine(temp, "ZalreLio", "data")));
        }
        finally
        {
            Environment.SetEnvironmentVariable("TMPDIR", previousTemp);
        }
    }

    [Fact]
    public void LegacyData_IsCopiedFromTheInstallFolderWithoutOverwriting()
    {
        using var layout = new TestLayout();
        // Settings exist both in install/data ("en") and directly in install ("fr"). The test
        // expects "en", so the copy from the data subfolder wins.
        var legacyData = Directory.CreateDirectory(Path.Combine(layout.InstallRoot, "data")).FullName;
        File.WriteAllText(Path.Combine(legacyData, "settings.json"), "{\"Language\":\"en\"}");
        File.WriteAllText(Path.Combine(layout.InstallRoot, "settings.json"), "{\"Language\":\"fr\"}");
        File.WriteAllText(Path.Combine(layout.InstallRoot, "playlists.db"), "db");
        File.WriteAllText(Path.Combine(layout.InstallRoot, "playlists.db-wal"), "wal");
        File.WriteAllText(Path.Combine(layout.InstallRoot, "history.db"), "old");
        Directory.CreateDirectory(layout.DataRoot);
        // history.db already exists at the new location with "new". The old "old" copy must not
        // replace it.
        File.WriteAllText(Path.Combine(layout.DataRoot, "history.db"), "new");

        AppRuntimePaths.EnsureRuntimeDirectories();

        Assert.Equal("{\"Language\":\"en\"}", File.ReadAllText(Path.Combine(layout.DataRoot, "settings.json")));
        Assert.Equal("db", File.ReadAllText(Path.Combine(layout.DataRoot, "playlists.db")));
        Assert.Equal("wal", File.ReadAllText(Path.Combine(layout.DataRoot, "playlists.db-wal")));
        // Only the database files that exist are copied. The -wal file comes along, but no -shm
        // file is made up.
        Assert.False(File.Exists(Path.Combine(layout.DataRoot, "playlists.db-shm")));
        Assert.Equal("new", File.ReadAllText(Path.Combine(layout.DataRoot, "history.db")));
        // Both sources are still present, so legacy files are copied and never moved.
        Assert.True(File.Exists(Path.Combine(legacyData, "settings.json")));
        Assert.True(File.Exists(Path.Combine(layout.InstallRoot, "playlists.db")));
    }

    [Fact]
    public async Task WriteHelpers_RefuseTheInstallFolderAndLogEachRefusal()
    {
        using var layout = new TestLayout();
        var install = layout.InstallRoot;
        var kept = Path.Combine(install, "kept.txt");
        File.WriteAllText(kept, "kept");
        var outside = Directory.CreateDirectory(Path.Combine(layout.Root, "outside")).FullName;
        var source = Path.Combine(outside, "source.txt");
        File.WriteAllText(source, "source");

        // Every attempt targets the install folder. The last one reaches it through ".." segments
        // from DataRoot, so the guard must see through those segments and still refuse.
        var attempts = new List<Func<Task>>
        {
            () => AppRuntimePaths.WriteAllTextAsync(Path.Combine(install, "a.txt"), "x", "test"),
            () => Task.Run(() => AppRuntimePaths.AppendAllText(Path.Combine(install, "b.txt"), "x", "test")),
            () => Task.Run(() => AppRuntimePaths.CopyFile(source, Path.Combine(install, "c.txt"), false, "test")),
            () => Task.Run(() => AppRuntimePaths.MoveFile(source, Path.Combine(install, "d.txt"), false, "test")),
            () => Task.Run(() => AppRuntimePaths.DeleteFile(kept, "test")),
            () => Task.Run(() => AppRuntimePaths.CreateWriteFileStream(Path.Combine(install, "e.txt"), "test").Dispose()),
            () => Task.Run(() => AppRuntimePaths.EnsureDirectoryExists(Path.Combine(install, "sub"), "test")),
            () => Task.Run(() => AppRuntimePaths.ResolveWritableFilePath(install, "f.txt", "test")),
            () => AppRuntimePaths.WriteAllTextAsync(Path.Combine(layout.DataRoot, "..", "..", "install", "g.txt"), "x", "test")
        };
        foreach (var attempt in attempts)
        {
            await Assert.ThrowsAsync<InvalidOperationException>(attempt);
        }

        // Only the pre-existing kept.txt remains. No refused call left a partial file behind, and
        // the delete of kept.txt was blocked.
        Assert.Equal([kept], Directory.EnumerateFileSystemEntries(install));
        Assert.True(File.Exists(source));
        // Each refusal must add exactly one ERROR InstallRootWriteBlocked line carrying its
        // operation label to the desktop runtime log.
        var blocked = File.ReadAllLines(AppRuntimePaths.DesktopRuntimeLogPath)
            .Where(line => line.Contains("ERROR InstallRootWriteBlocked Operation=test"));
        Assert.Equal(attempts.Count, blocked.Count());

        var written = Path.Combine(outside, "nested", "written.txt");
        // A write outside the install folder succeeds, and the missing "nested" directory is
        // created along the way.
        await AppRuntimePaths.WriteAllTextAsync(written, "ok", "test");
        Assert.Equal("ok", File.ReadAllText(written));
        var logPath = Path.Combine(outside, "custom.log");
        AppRuntimePaths.AppendTimestampedLine(logPath, "hello");
        // The line is prefixed with a bracketed local timestamp: date, time with fractional
        // seconds, and a ±hh:mm offset.
        Assert.Matches(new Regex(@"^\[\d{4}-\d{2}-\d{2}T\d{2}:\d{2}:\d{2}\.\d+[+-]\d{2}:\d{2}\] hello$"), File.ReadAllLines(logPath).Single());
    }
}
