/*
 * Resolves the mod's config store from StandInServer's container inside a new scope, and checks
 * how it loads the shipped settings and presets, what it writes to the console, and how it behaves
 * when settingsManager.json is edited, emptied or broken, both at creation and on Reload.
 */
using Microsoft.Extensions.DependencyInjection;

namespace BetterSpawnsPlus.Server.Tests;

public class ConfigStoreTests
{
    private static BSPConfigStore CreateStore()
        => TestServer.Create().Services.CreateScope().ServiceProvider.GetRequiredService<BSPConfigStore>();

    [Fact]
    public void LoadsShippedSettingsAndPresets()
    {
        using var console = new ConsoleCapture();
        using var store = CreateStore();

        Assert.True(store.IsLoaded);
        Assert.True(store.ModEnabled);
        Assert.Equal("settings_LikeLiveTarkov", store.SettingsFolder);
        Assert.All(BSPConstants.LocationNames, map =>
        {
            // Preset keys take the form map/default, and each map in LocationNames needs one of
            // each kind.
            Assert.True(store.SpawnGeneratorPresets.ContainsKey($"{map}/default"));
            Assert.True(store.MainPresets.ContainsKey($"{map}/default"));
        });
        Assert.Contains("BSP: IsLoaded = True", console.Text);
        Assert.Contains("BSP: Loaded 11 SG presets, 11 main presets", console.Text);
        Assert.DoesNotContain("Missing config file", console.Text);
    }

    /// <summary>
    /// Both inputs, null and JSON cut off mid-value, must leave the store unloaded and the mod off.
    /// </summary>
    [Theory]
    [InlineData(null)]
    [InlineData("{ \"modEnabled\": tru")]
    public void MissingOrBrokenSettingsManagerLeavesModOff(string? content)
    {
        using var console = new ConsoleCapture();
        using var edit = new EditedFile(TestServer.SettingsManager, content);
        using var store = CreateStore();

        Assert.False(store.IsLoaded);
        Assert.False(store.ModEnabled);
        Assert.Contains("BSP: Failed to load settingsManager.json", console.Text);
    }

    [Fact]
    public void ReloadReadsEditedFiles()
    {
        using var store = CreateStore();
        // The edit is made after the store exists, so only Reload can pick it up.
        using var edit = new EditedFile(TestServer.SettingsManager, node => node["modEnabled"] = false);

        store.Reload();

        Assert.True(store.IsLoaded);
        Assert.False(store.ModEnabled);
    }

    [Fact]
    public void FailedReloadDropsTheOldDocuments()
    {
        using var store = CreateStore();
        using var edit = new EditedFile(TestServer.SettingsManager, (string?)null);

        store.Reload();

        // After a failed reload the documents from the first load are gone too: the bots settings
        // are null and the main presets empty.
        Assert.False(store.IsLoaded);
        Assert.Null(store.SettingsBots);
        Assert.Empty(store.MainPresets);
    }
}
