/*
 * Starts StandInServer and sends each route the mod binds, checking that /client/items leaves
 * generated bear and scav waves in every alternate location, that the locations and match-end
 * routes answer with location data holding USEC waves, that the raid configuration route logs the
 * location and answers with a null response, and that with the mod off the items route leaves the
 * database as loaded.
 */
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using SPTarkov.Server.Core.Utils;

namespace BetterSpawnsPlus.Server.Tests;

public class RouteTests
{
    [Fact]
    public async Task ClientItemsGeneratesWavesIntoTheDatabase()
    {
        using var server = await TestServer.StartAsync();

        await server.HandleRequest("/client/items");

        Assert.All(BSPConstants.AltLocationNames, key =>
        {
            var locationBase = server.Locations()[key].Base;
            Assert.Contains(locationBase.BossLocationSpawn, wave => wave.BossName == BSPConstants.BotBear);
            Assert.Contains(locationBase.BossLocationSpawn, wave => wave.BossName == BSPConstants.BotScav);
        });
    }

    [Theory]
    [InlineData("/client/locations")]
    [InlineData("/client/match/local/end")]
    public async Task AnswersWithLocationDataHoldingTheNewWaves(string url)
    {
        using var server = await TestServer.StartAsync();

        using var response = JsonDocument.Parse(await server.HandleRequest(url));

        // Location data sits under data in the response body, keyed by map, with waves under
        // Base.BossLocationSpawn.
        var data = response.RootElement.GetProperty("data");
        Assert.All(BSPConstants.AltLocationNames, key =>
        {
            var waves = data.GetProperty(key).GetProperty("Base").GetProperty("BossLocationSpawn").EnumerateArray();
            Assert.Contains(waves, wave => wave.GetProperty("BossName").GetString() == BSPConstants.BotUsec);
        });
    }

    [Fact]
    public async Task RaidConfigurationIsLoggedAndAnsweredWithNull()
    {
        using var console = new ConsoleCapture();
        using var server = await TestServer.StartAsync();

        var response = await server.HandleRequest("/client/raid/configuration", """{"location":"bigmap"}""");

        Assert.Equal(server.Services.GetRequiredService<HttpResponseUtil>().NullResponse(), response);
        Assert.Contains("BSP: /client/raid/configuration hook - location: bigmap", console.Text);
    }

    [Fact]
    public async Task ModOffPassesOutputThroughAndLeavesTheDatabase()
    {
        using var settings = new EditedFile(TestServer.SettingsManager, node => node["modEnabled"] = false);
        using var server = await TestServer.StartAsync();

        var response = await server.HandleRequest("/client/items");

        Assert.Equal(server.Services.GetRequiredService<HttpResponseUtil>().NullResponse(), response);
        var bigmap = server.Locations()["bigmap"].Base;
        // With the mod off, bigmap keeps its one database boss wave, its one plain wave and
        // NewSpawn on.
        Assert.Equal("bossBully", Assert.Single(bigmap.BossLocationSpawn).BossName);
        Assert.Single(bigmap.Waves);
        Assert.True(bigmap.NewSpawn);
    }
}
