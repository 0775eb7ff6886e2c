using Microsoft.Data.Sqlite;
using ZalreLio.Desktop.Services;

// One test redirects the process-wide temp folder, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZalreLio.Desktop.Tests;

/// <summary>
/// Temporary install and app-data folders, pushed as the runtime layout override until disposed.
/// </summary>
internal sealed class TestLayout : IDisposable
{
    private readonly IDisposable layoutOverride;

    public TestLayout(bool appDataInsideInstallRoot = false)
    {
        Root = Directory.CreateTempSubdirectory("zalrelio-tests-").FullName;
        InstallRoot = Directory.CreateDirectory(Path.Combine(Root, "install")).FullName;
        AppDataRoot = Path.Combine(appDataInsideInstallRoot ? InstallRoot : Root, "appdata");
        layoutOverride = AppRuntimePaths.PushTestOverride(InstallRoot, AppDataRoot);
    }

    public string Root { get; }

    public string InstallRoot { get; }

    public string AppDataRoot { get; }

    public string DataRoot => Path.Combine(AppDataRoot, "data");

    public void Dispose()
    {
        layoutOverride.Dispose();
        SqliteConnection.ClearAllPools();
        Directory.Delete(Root, recursive: true);
    }
}
