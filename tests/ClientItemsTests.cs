/*
 * Starts StandInServer, sends /client/items and checks what the mod then holds in the database and
 * configs: raid timers, bot caps and airdrop chances, spawn flags and open zones, waves built from
 * the spawn generator and main presets, global overrides, force-stop cut-offs, per-map logs and
 * the clearing of map variants. Most tests first edit a preset or settings file through
 * EditedFile, disposed at the end of the test, and trace that edit into the generated waves. Maps
 * named in files, such as customs and labs, are read back under database keys such as bigmap and
 * laboratory.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using SPTarkov.Server;
using SPTarkov.Server.Core.Models.Spt.Config;

namespace BetterSpawnsPlus.Server.Tests;

public class ClientItemsTests
{
    /// <summary>
    /// Spawn generator preset for customs, whose waves are read back from the database location
    /// bigmap.
    /// </summary>
    private const string CustomsGenerator = "db/locations/customs/spawnGenerator/presets/default.json";

    /// <summary>
    /// The response body is discarded, since these tests read the database and configs afterwards;
    /// the caller owns and disposes the returned server.
    /// </summary>
    private static async Task<StandInServer> RequestItemsAsync()
    {
        var server = await TestServer.StartAsync();
        await server.HandleRequest("/client/items");
        return server;
    }

    /// <summary>
    /// Sets both the global override switch and the named section's own switch, then returns the
    /// section node for the test to fill in.
    /// </summary>
    private static JsonNode EnableOverride(JsonNode settings, string section)
    {
        settings["globalOverrides"]!["enabled"] = true;
        var node = settings["globalOverrides"]![section]!;
        node["enabled"] = true;
        return node;
    }

    /// <summary>
    /// Each map's log lies under logs/ beside the test binaries and is named with the file-side map
    /// name, e.g. logs_customs.json.
    /// </summary>
    private static string LogPath(string map) => Path.Combine(AppContext.BaseDirectory, "logs", $"logs_{map}.json");

    private static JsonElement ReadLog(string map) => JsonDocument.Parse(File.ReadAllText(LogPath(map))).RootElement;

    [Fact]
    public async Task AppliesRaidSettings()
    {
        // The chance is set under the file-side key customs and read back under bigmap, while
        // woods is left unedited and expected at 25.
        using var raids = new EditedFile(TestServer.Raids, node => node["airdrops"]!["chance"]!["customs"] = 40);
        using var server = await RequestItemsAsync();

        // The bot cap is only checked against the range 24 to 26, not an exact value.
        Assert.InRange(server.Config<BotConfig>().MaxBotCap["bigmap"], 24, 26);
        // Both factory variants get the same raid time of 20 and exit access time of 40.
        Assert.All(new[] { "factory4_day", "factory4_night" }, key =>
            Assert.Equal((20, 40), (server.Locations()[key].Base.EscapeTimeLimit, server.Locations()[key].Base.exit_access_time)));
        var airdrops = server.Config<AirdropConfig>().AirdropChancePercent;
        Assert.Equal((40, 25), (airdrops["bigmap"], airdrops["woods"]));
    }

    [Fact]
    public async Task PreparesLocations()
    {
        using var server = await RequestItemsAsync();

        var config = server.Config<LocationConfig>();
        // Each of the server's own wave-shaping switches in the location config must be off after
        // the request.
        Assert.False(config.SplitWaveIntoSingleSpawnsSettings.Enabled || config.RogueLighthouseSpawnTimeSettings.Enabled
            || config.FixEmptyBotWavesSettings.Enabled || config.AddOpenZonesToAllMaps || config.AddCustomBotWavesToMaps
            || config.EnableBotTypeLimits);
        // Every map in OpenZonesMap is switched to old spawn both online and offline, and its
        // OpenZones becomes the comma-joined list, e.g. zones a and b give "a,b".
        Assert.All(BSPConstants.OpenZonesMap, zones =>
        {
            var locationBase = server.Locations()[zones.Key].Base;
            Assert.Equal((false, true, false, true),
                (locationBase.NewSpawn, locationBase.OldSpawn, locationBase.OfflineNewSpawn, locationBase.OfflineOldSpawn));
            Assert.Equal(string.Join(",", zones.Value), locationBase.OpenZones);
        });
        // Every bot type on every map must end with a PMC conversion chance of 0 to 0.
        Assert.All(server.Config<PmcConfig>().ConvertIntoPmcChance.Values.SelectMany(byType => byType.Values),
            chance => Assert.Equal((0.0, 0.0), (chance.Min, chance.Max)));
    }

    [Fact]
    public async Task SpawnGeneratorMakesEveryBotKind()
    {
        // Copies the scavs section into six other bot kinds and limits bosses to glukhar, so each
        // copied kind is generated with the scavs' wave settings.
        using var preset = new EditedFile(CustomsGenerator, node =>
        {
            var customs = node["customs"]!;
            foreach (var kind in new[] { "sniperScavs", "cultists", "bloodhounds", "raiders", "rogues", "weirdScavs" })
            {
                customs[kind] = customs["scavs"]!.DeepClone();
            }
            customs["bosses"]!["bossTypes"] = new JsonObject { ["glukhar"] = 1 };
        });
        using var server = await RequestItemsAsync();

        var waves = server.Locations()["bigmap"].Base.BossLocationSpawn;
        // Each copied kind must yield exactly six waves on bigmap.
        Assert.All(new[] { BSPConstants.BotSniperScav, BSPConstants.BotCultistPriest, BSPConstants.BotBloodhound,
            BSPConstants.BotRaider, BSPConstants.BotRogue, BSPConstants.BotWeirdScav },
            kind => Assert.Equal(6, waves.Count(wave => wave.BossName == kind)));
        // Four from the generator's two initial and two interval waves, one from the main preset.
        Assert.Equal(5, waves.Count(wave => wave.BossName == BSPConstants.BotUsec));
        // Cultist priest waves take the cultist warrior as escort, and the single glukhar wave
        // lists its three follower kinds as supports in this exact order.
        Assert.Equal(BSPConstants.BotCultistWarrior, waves.First(wave => wave.BossName == BSPConstants.BotCultistPriest).BossEscortType);
        var glukhar = Assert.Single(waves, wave => wave.BossName == BSPConstants.BotGlukhar);
        Assert.Equal([BSPConstants.BotGlukharAssaultFollower, BSPConstants.BotGlukharSecurityFollower, BSPConstants.BotGlukharScoutFollower],
            glukhar.Supports.Select(support => support.BossEscortType));
    }

    [Fact]
    public async Task GeneratedWavesTakeIntervalTimesThenInitialTime()
    {
        // Two initial waves at 60 seconds and four interval waves, two per 300-second interval; a
        // spawn delay of 0 to 0 keeps the times exact.
        using var preset = new EditedFile(CustomsGenerator, node => node["customs"]!["scavs"]!["spawnWaves"] = JsonNode.Parse("""
            {"initial": {"waves": 2, "time": 60}, "interval": {"waves": 4, "time": 300, "wavesPerInterval": 2},
             "spawnDelay": {"min": 0, "max": 0}}
            """));
        using var server = await RequestItemsAsync();

        // Traced: the initial waves give 60 and 60, and the four interval waves go two per
        // interval at 300 and 600, so the sorted times read 60, 60, 300, 300, 600, 600 and then
        // 1200.
        var times = server.Locations()["bigmap"].Base.BossLocationSpawn.Where(wave => wave.BossName == BSPConstants.BotScav).Select(wave => wave.Time);
        // 1200 is the main preset's scav wave.
        Assert.Equal([60, 60, 300, 300, 600, 600, 1200], times.Order());
    }

    [Fact]
    public async Task MainPresetAddsRandomizedWaves()
    {
        // Gives the randomized PMC section hard difficulty and a delay range of 100 to 100, which
        // has one possible value; the same edit goes to the customs and labs main presets.
        static void Randomize(JsonNode node)
            => node["randomize"]!["pmcs"] = JsonNode.Parse("""{"difficulty": {"hard": 1}, "spawnDelay": {"min": 100, "max": 100}}""");
        using var customs = new EditedFile("db/locations/customs/main/presets/default.json", Randomize);
        using var labs = new EditedFile("db/locations/labs/main/presets/default.json", Randomize);
        using var server = await RequestItemsAsync();

        var bigmap = server.Locations()["bigmap"].Base.BossLocationSpawn;
        // Exactly one bear wave at time 1000 must come out hard.
        Assert.Equal("hard", Assert.Single(bigmap, wave => wave.BossName == BSPConstants.BotBear && wave.Time == 1000).BossDifficulty);
        Assert.Contains(bigmap, wave => wave.BossName == BSPConstants.BotKnight);
        // Labs waves carry their start in Delay.
        Assert.Single(server.Locations()["laboratory"].Base.BossLocationSpawn,
            wave => wave.BossName == BSPConstants.BotBear && wave.Delay == 1000 && wave.Time == -1);
    }

    [Fact]
    public async Task GlobalOverridesChangeChanceAndDifficulty()
    {
        // Doubles boss chances, forces scav difficulty to impossible and forces PMC chance to 100.
        using var settings = new EditedFile(TestServer.SettingsManager, node =>
        {
            EnableOverride(node, "spawnWaveChanceMultiplier")["bosses"] = 2;
            node["globalOverrides"]!["forceBotDifficulty"]!["scavs"] = JsonNode.Parse("""{"enabled": true, "difficulty": "impossible"}""");
            node["globalOverrides"]!["forceBotChance"]!["pmcs"] = JsonNode.Parse("""{"enabled": true, "chance": 100}""");
        });
        using var server = await RequestItemsAsync();

        var waves = server.Locations()["bigmap"].Base.BossLocationSpawn;
        // The knight falls under the bosses multiplier and is expected at 60.
        Assert.Equal(60, waves.Single(wave => wave.BossName == BSPConstants.BotKnight).BossChance);
        Assert.All(waves.Where(wave => wave.BossName == BSPConstants.BotScav), wave => Assert.Equal("impossible", wave.BossDifficulty));
        Assert.All(waves.Where(wave => wave.BossName is BSPConstants.BotBear or BSPConstants.BotUsec), wave => Assert.Equal(100, wave.BossChance));
    }

    [Fact]
    public async Task ForceStopCutsWavesOnlyPastAMapsCutOff()
    {
        // The 5-minute cut-off is set for PMCs and scavs on customs only.
        using var settings = new EditedFile(TestServer.SettingsManager, node =>
        {
            var forceStop = EnableOverride(node, "forceStopSpawnWaves");
            forceStop["pmcs"]!["timeInMinutes"]!["customs"] = 5;
            forceStop["scavs"]!["timeInMinutes"]!["customs"] = 5;
        });
        using var server = await RequestItemsAsync();

        var pmcsAndScavs = server.Locations()["bigmap"].Base.BossLocationSpawn
            .Where(wave => wave.BossName is BSPConstants.BotBear or BSPConstants.BotUsec or BSPConstants.BotScav).ToList();
        // Without this check, the range check below would pass on an empty list.
        Assert.NotEmpty(pmcsAndScavs);
        // Five minutes is 300 seconds, so every remaining PMC or scav wave on bigmap starts
        // between -1 and 300, while streets has no cut-off and keeps waves past 300.
        Assert.All(pmcsAndScavs, wave => Assert.InRange(wave.Time, -1, 300));
        var streets = server.Locations()["tarkovstreets"].Base.BossLocationSpawn;
        Assert.Contains(streets, wave => wave.BossName == BSPConstants.BotBear && wave.Time > 300);
        Assert.Contains(streets, wave => wave.BossName == BSPConstants.BotScav && wave.Time > 300);
    }

    [Fact]
    public async Task WritesALogPerMap()
    {
        var logs = Path.GetDirectoryName(LogPath("customs"))!;
        // Deleting the folder first means any log file found must come from this request.
        if (Directory.Exists(logs)) Directory.Delete(logs, recursive: true);
        using var server = await RequestItemsAsync();

        Assert.All(BSPConstants.LocationNames, map => Assert.True(File.Exists(LogPath(map))));
        var log = ReadLog("customs");
        // The customs log records the default generator and main presets and a raid timer of 40.
        Assert.Equal(("default", "default", 40),
            (log.GetProperty("sgPreset").GetString(), log.GetProperty("mainPreset").GetString(), log.GetProperty("raidTimer").GetInt32()));
        // The total is summed over the per-kind counts in the log and must equal both the number
        // of bigmap waves and the length of the logged wave array.
        var total = log.GetProperty("total").EnumerateObject().Sum(kind => kind.Value.GetInt32());
        Assert.Equal(server.Locations()["bigmap"].Base.BossLocationSpawn.Count, total);
        Assert.Equal(total, log.GetProperty("spawnWaves").GetArrayLength());
        Assert.Equal(server.Config<BotConfig>().MaxBotCap["bigmap"], log.GetProperty("maxBotCap").GetInt32());
        // The shipped customs main preset gives the knight supports.
        var knight = log.GetProperty("spawnWaves").EnumerateArray().Single(wave => wave.GetProperty("BossName").GetString() == BSPConstants.BotKnight);
        Assert.Equal(BSPConstants.BotBigpipe, knight.GetProperty("Supports")[0].GetProperty("BossEscortType").GetString());
    }

    [Fact]
    public async Task ClearsAndReplacesEveryVariantsWaves()
    {
        // Drops the woods entry from the settings' locations file for this test only.
        using var locations = new EditedFile("config/settings_LikeLiveTarkov/locations.json", node => node.AsObject().Remove("woods"));
        using var server = await RequestItemsAsync();

        var sandbox = server.Locations()["sandbox"].Base;
        var sandboxHigh = server.Locations()["sandbox_high"].Base;
        // sandbox_high ends with no plain waves and no Kollontay wave, yet keeps boss waves that
        // match sandbox by name and time in the same order.
        Assert.Empty(sandboxHigh.Waves);
        Assert.DoesNotContain(sandboxHigh.BossLocationSpawn, wave => wave.BossName == BSPConstants.BotKollontay);
        Assert.NotEmpty(sandboxHigh.BossLocationSpawn);
        Assert.Equal(sandbox.BossLocationSpawn.Select(wave => (wave.BossName, wave.Time)), sandboxHigh.BossLocationSpawn.Select(wave => (wave.BossName, wave.Time)));
        var knight = server.Locations()["bigmap"].Base.BossLocationSpawn.Single(wave => wave.BossName == BSPConstants.BotKnight);
        // The knight's first support keeps both escort difficulties, normal then hard.
        Assert.Equal(["normal", "hard"], knight.Supports[0].BossEscortDifficult);
        // A map left out of locations.json loses its waves and gets none.
        Assert.Empty(server.Locations()["woods"].Base.BossLocationSpawn);
    }
}
