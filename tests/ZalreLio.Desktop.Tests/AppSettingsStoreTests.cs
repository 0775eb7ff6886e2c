/*
 * Tests that AppSettingsStore writes settings to settings.json under the given data root and reads
 * them back. A missing, null, partial or malformed file must yield defaults for whatever it lacks.
 */
using ZalreLio.Desktop.Services;

namespace ZalreLio.Desktop.Tests;

public class AppSettingsStoreTests
{
    [Fact]
    public async Task SavedSettings_AreLoadedByANewStore()
    {
        using var layout = new TestLayout();
        var store = new AppSettingsStore(layout.DataRoot);
        await store.LoadAsync();
        // With no file on disk, loading yields values equal to a new AppSettings.
        Assert.Equal(new AppSettings(), store.Current);

        var saved = new AppSettings { AudioQuality = "128k", HistoryLimit = 5, Language = "en", AnimatedGifFileName = "cat.gif" };
        await store.SaveAsync(saved);
        var reloaded = new AppSettingsStore(layout.DataRoot);
        await reloaded.LoadAsync();

        Assert.Equal(saved, reloaded.Current);
        // The saved file is indented JSON with two-space indentation and unchanged property names.
        Assert.Contains("\n  \"HistoryLimit\": 5", File.ReadAllText(Path.Combine(layout.DataRoot, "settings.json")));
    }

    [Fact]
    public async Task NullCorruptOrPartialFiles_GiveTheDefaultsWhereTheyApply()
    {
        using var layout = new TestLayout();
        var store = new AppSettingsStore(layout.DataRoot);

        // The JSON literal null gives the defaults rather than a null Current.
        File.WriteAllText(store.SettingsPath, "null");
        await store.LoadAsync();
        Assert.Equal(new AppSettings(), store.Current);

        File.WriteAllText(store.SettingsPath, "{\"Language\":\"en\"}");
        await store.LoadAsync();
        // A partial file sets only the properties it names; the rest keep their defaults.
        Assert.Equal(new AppSettings { Language = "en" }, store.Current);

        // Malformed JSON does not throw. It also resets Current to defaults instead of keeping the
        // "en" value from the previous load.
        File.WriteAllText(store.SettingsPath, "{ not json");
        await store.LoadAsync();
        Assert.Equal(new AppSettings(), store.Current);
    }
}
