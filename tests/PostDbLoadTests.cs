/*
 * Starts StandInServer, which runs the mod's on-load step, and checks what that step does to the
 * PMC config and to map exits after bots.json or the raid settings are edited.
 */
using SPTarkov.Server.Core.Models.Spt.Config;

namespace BetterSpawnsPlus.Server.Tests;

public class PostDbLoadTests
{
    private const string Bots = "config/settings_LikeLiveTarkov/bots.json";

    [Theory]
    [InlineData(30, 5, 30, 5)]
    [InlineData(-1, -1, 50, 10)]
    public async Task OnLoadAppliesPmcSettings(int hostileChance, int levelOffset, int expectedChance, int expectedDelta)
    {
        using var console = new ConsoleCapture();
        using var bots = new EditedFile(Bots, node =>
        {
            node["pmc"]!["hostileFactionChance"] = hostileChance;
            node["pmc"]!["botLevelOffset"] = levelOffset;
        });
        using var server = await TestServer.StartAsync();

        var pmcConfig = server.Config<PmcConfig>();
        Assert.Equal(expectedChance, pmcConfig.ChanceSameSideIsHostilePercent);
        Assert.Equal(expectedDelta, pmcConfig.BotRelativeLevelDeltaMax);
        Assert.Contains("BSP: Mod BetterSpawnsPlus enabled", console.Text);
    }

    [Fact]
    public async Task OnLoadChangesExtractions()
    {
        // Opens every extract regardless of spawn side, removes restrictions and makes all
        // extracts always available.
        using var raids = new EditedFile(TestServer.Raids, node =>
        {
            node["extractions"]!["openAllRegardlessOfSpawnSide"] = true;
            node["extractions"]!["removeRestrictions"] = true;
            node["extractions"]!["allAlwaysAvailable"] = true;
        });
        using var server = await TestServer.StartAsync();

        var locations = server.Locations();
        // Every customs exit then lists both spawn sides, needs nothing, is individual and has a
        // chance of 100.
        Assert.All(locations["bigmap"].Base.Exits, exit =>
        {
            Assert.Equal("Customs,Boiler Tanks", exit.EntryPoints);
            Assert.Equal("None", exit.PassageRequirement);
            Assert.Equal("Individual", exit.ExfiltrationType);
            Assert.Equal(100, exit.Chance);
        });
        // Some exits are still expected to keep a requirement: the reserve train stays a train
        // extract with chance 80, and the labs medical elevator keeps its world event, while the
        // labs vent loses its requirement.
        var train = locations["rezervbase"].Base.Exits.Single(exit => exit.Name == "EXFIL_Train");
        Assert.Equal(("Train", 80.0), (train.PassageRequirement, train.Chance));
        var labs = locations["laboratory"].Base.Exits;
        Assert.Equal("WorldEvent", labs.Single(exit => exit.Name == "lab_Elevator_Med").PassageRequirement);
        Assert.Equal("None", labs.Single(exit => exit.Name == "lab_Vent").PassageRequirement);
    }
}
