/*
 * Rewrites the server's bot spawn setup and related raid settings from the mod's JSON settings,
 * changing the live database tables and config objects in place. ApplyPostDbLoad sets PMC
 * hostility, the PMC level offset and extraction rules. ApplyClientItems sets bot caps, raid
 * timers, airdrops and spawn switches, then clears and rebuilds each location's waves. A rebuild
 * first collects every wave as a string-keyed dictionary from a spawn generator preset and/or a
 * main preset, then applies global overrides, sorts, logs and normalizes the waves. Each
 * dictionary is then turned into the database's boss spawn type by reflection and appended. Each
 * step runs inside TryCatch, so a failing step logs an error and the later steps still run.
 */
using System.Collections;
using System.Reflection;
using System.Text.Json;
using SPTarkov.DI.Annotations;
using SPTarkov.Server.Core.Models.Spt.Config;
using SPTarkov.Server.Core.Models.Spt.Server;
using SPTarkov.Server.Core.Models.Utils;
using SPTarkov.Server.Core.Servers;

namespace BetterSpawnsPlus.Server;

/// <summary>
/// Registered as a scoped injectable, and keeps no state between calls except the static debug
/// flag, so every call reads its settings from the config store again.
/// </summary>
[Injectable(InjectionType.Scoped)]
public class BSPSpawnService
{
    private readonly DatabaseServer _databaseServer;
    private readonly ConfigServer _configServer;
    private readonly ISptLogger<BSPSpawnService> _logger;
    /// <summary>
    /// Holds the parsed settings documents, the preset documents and the log folder that every
    /// apply and generate method reads; nothing in this class writes to it.
    /// </summary>
    private readonly BSPConfigStore _configStore;
    /// <summary>
    /// Static, so every instance of this scoped service shares it; once BuildSptObject has dumped
    /// the property and key lists for the first type whose name contains "Boss", no later instance
    /// dumps them again.
    /// </summary>
    private static bool _loggedBossProps = false;

    // Property name mapping: SPT JSON uses BossName/BossDifficult but C# uses BossName/BossDifficulty
    private static readonly Dictionary<string, string> _jsonToCSharpPropertyMap = new(StringComparer.OrdinalIgnoreCase)
    {
        { "BossDifficult", "BossDifficulty" },
        { "BossEscortDifficult", "BossEscortDifficulty" },
        { "BossPlayer", "IsBossPlayer" },
        { "RandomTimeSpawn", "IsRandomTimeSpawn" },
    };

    /// <summary>
    /// The container supplies all four dependencies; the constructor only stores them, so nothing
    /// is read until one of the Apply methods is called.
    /// </summary>
    public BSPSpawnService(
        DatabaseServer databaseServer,
        ConfigServer configServer,
        ISptLogger<BSPSpawnService> logger,
        BSPConfigStore configStore)
    {
        _databaseServer = databaseServer;
        _configServer = configServer;
        _logger = logger;
        _configStore = configStore;
    }

    // =====================
    // APPLY CLIENT ITEMS
    // =====================

    /// <summary>
    /// Called during /client/items request - modifies raid settings, airdrops, location spawns.
    /// </summary>
    public void ApplyClientItems()
    {
        // Both entry points do nothing unless the settings finished loading and the mod switch is
        // on, so a failed load leaves the vanilla database untouched.
        if (!_configStore.IsLoaded || !_configStore.ModEnabled) return;

        try
        {
            // The manager settings are read without a null check, unlike the other three
            // documents; an exception here lands in the outer catch and skips the whole pass.
            var settingsManager = _configStore.SettingsManager.RootElement;
            var settingsBots = _configStore.SettingsBots?.RootElement;
            var settingsLocations = _configStore.SettingsLocations?.RootElement;
            var settingsRaids = _configStore.SettingsRaids?.RootElement;

            // Get config objects
            var tables = _databaseServer.GetTables();
            // The location table is found by property name, trying both casings; the result may be
            // null, which every consumer below tolerates because GetLocationFromLocations returns
            // null for a null table.
            var locations = BSPReflection.GetPropertyValue(tables, "Locations", "locations");
            var botConfig = _configServer.GetConfig<BotConfig>();
            var pmcConfig = _configServer.GetConfig<PmcConfig>();
            var locationConfig = _configServer.GetConfig<LocationConfig>();

            // Bot brain types
            if (settingsBots.HasValue && BSPJsonHelper.GetBool(settingsBots.Value, "enabled"))
            {
                // Each step runs in its own TryCatch, so an exception in one is logged under its
                // label and the next step still runs.
                TryCatch(() => ApplyBotBrainTypes(settingsBots.Value, botConfig, pmcConfig), "bots brain types");
            }

            // Raid settings (max bots, raid timer, airdrops)
            if (settingsRaids.HasValue && BSPJsonHelper.GetBool(settingsRaids.Value, "enabled"))
            {
                // Bot caps and raid timers are written before the location spawns are generated;
                // WriteLocationLogs later reads both back, so the log files show the values chosen
                // in this same pass.
                TryCatch(() => ApplyRaidMaxBots(settingsRaids.Value, botConfig), "raid max bots");
                TryCatch(() => ApplyRaidTimer(settingsRaids.Value, locations), "raid timer");
                TryCatch(() => ApplyRaidAirdrops(settingsRaids.Value, locations), "raid airdrops");
            }

            // Location spawns
            if (settingsLocations.HasValue && BSPJsonHelper.GetBool(settingsLocations.Value, "enabled"))
            {
                // Spawn patches run before generation, so the vanilla wave-processing switches are
                // already off when the new waves are injected.
                TryCatch(() => ApplySpawnPatches(locations, locationConfig), "spawn patches");
                TryCatch(() => ApplyAllOpenZones(locations), "open zones");
                // PMC conversion is zeroed only when location spawns are enabled; otherwise the
                // vanilla conversion chances stay in place.
                TryCatch(() => ApplyBotConversionRates(pmcConfig), "bot conversion rates");
                // Generation also gets the manager document because the global overrides are read
                // from it under globalOverrides, not from the location settings.
                TryCatch(() => GenerateAllLocationSpawns(settingsManager, settingsLocations.Value, locations), "location spawns");
            }

            // Logged even when some of the guarded steps above failed, because TryCatch swallows
            // their exceptions.
            _logger.Info("BSP: /client/items spawn generation complete");
        }
        catch (Exception e)
        {
            // Only exceptions outside the guarded steps reach here, such as a missing manager
            // document or a failing table lookup; only the message is logged, without a stack
            // trace.
            _logger.Error($"BSP: Error in ApplyClientItems: {e.Message}");
        }
    }

    /// <summary>
    /// Called during PostDbLoad - modifies extractions and PMC settings.
    /// </summary>
    public void ApplyPostDbLoad()
    {
        // Same load and mod-switch guard as ApplyClientItems.
        if (!_configStore.IsLoaded || !_configStore.ModEnabled) return;

        try
        {
            // The tables are fetched and their members found by property name through reflection,
            // as in ApplyClientItems.
            var tables = _databaseServer.GetTables();
            var locations = BSPReflection.GetPropertyValue(tables, "Locations", "locations");
            var globals = BSPReflection.GetPropertyValue(tables, "Globals", "globals");
            var bots = BSPReflection.GetPropertyValue(tables, "Bots", "bots");
            var traders = BSPReflection.GetPropertyValue(tables, "Traders", "traders");

            var pmcConfig = _configServer.GetConfig<PmcConfig>();

            // PMC settings (hostility, levels)
            if (_configStore.SettingsBots != null)
            {
                var settingsBots = _configStore.SettingsBots.RootElement;
                if (BSPJsonHelper.GetBool(settingsBots, "enabled"))
                {
                    // Hostility and level offset are applied only when the bots document exists
                    // and its enabled flag is set; each method then checks its own setting for a
                    // negative sentinel.
                    TryCatch(() => ApplyPmcHostility(settingsBots, pmcConfig), "pmc hostility");
                    TryCatch(() => ApplyPmcRelativeLevel(settingsBots, pmcConfig), "pmc relative level");
                }
            }

            // Raid settings (extractions)
            if (_configStore.SettingsRaids != null)
            {
                var settingsRaids = _configStore.SettingsRaids.RootElement;
                if (BSPJsonHelper.GetBool(settingsRaids, "enabled"))
                {
                    // Extraction changes go into the location tables at database load, unlike raid
                    // timers and airdrops, which ApplyClientItems sets.
                    TryCatch(() => ApplyRaidExtractions(settingsRaids, locations), "raid extractions");
                }
            }

            _logger.Success("BSP: Mod BetterSpawnsPlus enabled");
            _logger.Success($"BSP: Loaded settings from \"{_configStore.SettingsFolder}\" folder");
        }
        catch (Exception e)
        {
            // As in ApplyClientItems, only exceptions outside the guarded steps arrive here, and
            // only their message is logged.
            _logger.Error($"BSP: Error in ApplyPostDbLoad: {e.Message}");
        }
    }

    // =====================
    // SPAWN PATCHES
    // =====================

    private void ApplySpawnPatches(object? locations, LocationConfig locationConfig)
    {
        // These patches enable/disable vanilla SPT spawn patching
        // We set properties on LocationConfig to disable vanilla features so our generated waves take effect
        BSPReflection.TrySetNestedPropertyValue(locationConfig, "SplitWaveIntoSingleSpawnsSettings.Enabled", false);
        // Each flag is set by a dotted property path on LocationConfig; the results of these Try
        // calls are not checked, so a path that does not resolve does not stop the others.
        BSPReflection.TrySetNestedPropertyValue(locationConfig, "RogueLighthouseSpawnTimeSettings.Enabled", false);
        BSPReflection.TrySetNestedPropertyValue(locationConfig, "FixEmptyBotWavesSettings.Enabled", false);
        BSPReflection.TrySetNestedPropertyValue(locationConfig, "AddOpenZonesToAllMaps", false);
        BSPReflection.TrySetNestedPropertyValue(locationConfig, "AddCustomBotWavesToMaps", false);
        BSPReflection.TrySetNestedPropertyValue(locationConfig, "EnableBotTypeLimits", false);

        // Alt location spawn patches (new spawn system)
        foreach (var mapKey in BSPConstants.AltLocationNames)
        {
            // Only maps listed in BSPConstants.AltLocationNames get the spawn-mode switch; a map
            // missing from the tables is skipped.
            var location = GetLocationFromLocations(locations, mapKey);
            if (location == null) continue;

            var baseData = BSPReflection.GetPropertyValue(location, "Base", "base");
            if (baseData == null) continue;

            // The new-spawn flags are turned off and the old-spawn flags turned on, for both the
            // online and the offline variants.
            BSPReflection.TrySetPropertyValue(baseData, "NewSpawn", false);
            BSPReflection.TrySetPropertyValue(baseData, "OldSpawn", true);
            BSPReflection.TrySetPropertyValue(baseData, "OfflineNewSpawn", false);
            BSPReflection.TrySetPropertyValue(baseData, "OfflineOldSpawn", true);
        }

        _logger.Info("BSP: Spawn patches applied");
    }

    // =====================
    // OPEN ZONES
    // =====================

    private void ApplyAllOpenZones(object? locations)
    {
        // Each map's zone list replaces the OpenZones the location already had; the zones are not
        // merged.
        foreach (var (mapKey, zones) in BSPConstants.OpenZonesMap)
        {
            var location = GetLocationFromLocations(locations, mapKey);
            if (location == null) continue;

            var baseData = BSPReflection.GetPropertyValue(location, "Base", "base");
            if (baseData == null) continue;

            // The zones are joined with commas and no spaces, e.g. ["ZoneA", "ZoneB"] becomes
            // "ZoneA,ZoneB".
            var zoneString = string.Join(",", zones);
            BSPReflection.TrySetPropertyValue(baseData, "OpenZones", zoneString);
        }
    }

    // =====================
    // BOT CONVERSION RATES
    // =====================

    private void ApplyBotConversionRates(PmcConfig pmcConfig)
    {
        // ConvertIntoPmcChance is walked as a dictionary of dictionaries, and each inner value is
        // an object with Min and Max.
        var convertChance = BSPReflection.GetPropertyValue(pmcConfig, "ConvertIntoPmcChance", "convertIntoPmcChance");
        if (convertChance == null) return;

        // Set all to { min: 0, max: 0 }
        foreach (var (key, value) in BSPReflection.EnumerateDictionary(convertChance))
        {
            if (value == null) continue;
            // Null outer or inner entries are skipped rather than created, so only entries already
            // present are zeroed.
            foreach (var (innerKey, innerChance) in BSPReflection.EnumerateDictionary(value))
            {
                if (innerChance == null) continue;
                BSPReflection.TrySetPropertyValue(innerChance, "Min", 0);
                BSPReflection.TrySetPropertyValue(innerChance, "Max", 0);
            }
        }

        _logger.Info("BSP: PMC conversion rates set to 0");
    }

    // =====================
    // LOCATION SPAWNS - MAIN GENERATION
    // =====================

    private void GenerateAllLocationSpawns(JsonElement settingsManager, JsonElement settingsLocations, object? locations)
    {
        // The names come from BSPConstants.LocationNames, the mod's short names; each one is later
        // mapped to one or more database keys through LocationToDbKeys.
        foreach (var location in BSPConstants.LocationNames)
        {
            // A failure for one location is logged and the loop moves on, so the other locations
            // still get their waves.
            try
            {
                GenerateLocationSpawns(settingsManager, settingsLocations, locations, location);
            }
            catch (Exception e)
            {
                _logger.Error($"BSP: Error generating spawns for {location}: {e.Message}");
            }
        }

        _logger.Success("BSP: Successfully loaded spawn waves for each location");
    }

    /// <summary>
    /// Core spawn generation for one location.
    /// Builds the list of generated spawn dictionaries and injects them into the location's BossLocationSpawn.
    /// </summary>
    private void GenerateLocationSpawns(
        JsonElement settingsManager,
        JsonElement settingsLocations,
        object? locations,
        string location)
    {
        // Every wave for this location is first collected here as a plain dictionary; nothing
        // reaches the database until InjectSpawnsToDatabase runs at the end.
        var spawns = new List<Dictionary<string, object>>();

        // Clear existing spawns for this location
        ClearLocationSpawns(locations, location);

        // The database lists are already cleared by this point, so a location with no entry in the
        // location settings ends up with no Waves and no BossLocationSpawn entries at all.
        var locationData = BSPJsonHelper.GetElement(settingsLocations, location);
        if (locationData == null) return;

        var loc = locationData.Value;

        // Spawn generator
        var countRandomChanceToDisableMainPreset = 0;
        // The logs show "disabled" as the generator preset name unless a generator preset actually
        // runs.
        var sgPresetName = "disabled";
        if (BSPJsonHelper.GetBool(loc, "spawnGenerator.enabled"))
        {
            var presets = BSPJsonHelper.GetElement(loc, "spawnGenerator.presets");
            if (presets != null)
            {
                // A preset name is drawn uniformly by index from the weight array built from the
                // presets element; its document is then looked up under "location/presetName",
                // e.g. "customs/default".
                var weightArray = BSPHelpers.GenerateWeightArray(presets.Value);
                if (weightArray.Count > 0)
                {
                    var randomIndex = Random.Shared.Next(weightArray.Count);
                    var presetName = weightArray[randomIndex];
                    var presetKey = $"{location}/{presetName}";

                    // A missing preset document only logs a warning, and the main system below
                    // still runs.
                    if (_configStore.SpawnGeneratorPresets.TryGetValue(presetKey, out var presetDoc))
                    {
                        var preset = presetDoc.RootElement;
                        // enableMainPresets defaults to true when absent; the random choice below
                        // happens only when a preset sets it to false on a location whose main
                        // system is enabled.
                        var enableMain = BSPJsonHelper.GetBool(preset, "enableMainPresets", true);
                        var mainEnabled = BSPJsonHelper.GetBool(loc, "main.enabled");
                        var randomChanceToDisableMainPreset = 0;

                        if (!enableMain && mainEnabled)
                        {
                            // This value picks between the two systems. 1 keeps the main preset
                            // and skips the generator, and 2 runs the generator and suppresses the
                            // main preset. When no choice is made the value stays 0 and both run.
                            randomChanceToDisableMainPreset = BSPHelpers.GenerateRandomInteger(1, 2);
                        }

                        // 1 = use the main preset instead of the generator, 2 = use the generator and disable the main preset
                        if (randomChanceToDisableMainPreset == 1)
                        {
                            // A count of 1 does not stop MainSpawnSystem, which returns early only
                            // when the count is above 1.
                            countRandomChanceToDisableMainPreset++;
                        }
                        else
                        {
                            // Adding 2 pushes the count past MainSpawnSystem's threshold of 1, so
                            // no main preset waves are added.
                            if (randomChanceToDisableMainPreset == 2) countRandomChanceToDisableMainPreset += 2;

                            // The name is recorded before generation, so the logs name this preset
                            // even if every generator step below throws.
                            sgPresetName = presetName;

                            // Generate each bot type from preset
                            TryCatch(() => GeneratePmcs(spawns, location, preset), $"SG pmcs [{presetName}]");
                            // Each bot category is generated separately into the same spawns list;
                            // a category whose section is missing or disabled adds nothing.
                            TryCatch(() => GenerateScavs(spawns, location, preset), $"SG scavs [{presetName}]");
                            TryCatch(() => GenerateSniperScavs(spawns, location, preset), $"SG sniperScavs [{presetName}]");
                            TryCatch(() => GenerateBosses(spawns, location, preset), $"SG bosses [{presetName}]");
                            TryCatch(() => GenerateCultists(spawns, location, preset), $"SG cultists [{presetName}]");
                            TryCatch(() => GenerateBloodhounds(spawns, location, preset), $"SG bloodhounds [{presetName}]");
                            TryCatch(() => GenerateRaiders(spawns, location, preset), $"SG raiders [{presetName}]");
                            TryCatch(() => GenerateRogues(spawns, location, preset), $"SG rogues [{presetName}]");
                            TryCatch(() => GenerateWeirdScavs(spawns, location, preset), $"SG weirdScavs [{presetName}]");
                        }
                    }
                    else
                    {
                        // A missing generator preset leaves sgPresetName as "disabled" and the
                        // count at 0, so the main system runs unaffected.
                        _logger.Warning($"BSP: Spawn generator preset not found: {presetKey}");
                    }
                }
            }
        }

        // Main spawn system (random spawns)
        var mainPresetName = "disabled";
        // main.enabled is read again here, independently of the generator branch above.
        if (BSPJsonHelper.GetBool(loc, "main.enabled"))
        {
            try
            {
                // mainPresetName is passed by ref so MainSpawnSystem can report which preset it
                // used; it stays "disabled" if that method returns before choosing one.
                MainSpawnSystem(spawns, location, settingsLocations, countRandomChanceToDisableMainPreset, ref mainPresetName);
            }
            catch (Exception e)
            {
                _logger.Warning($"BSP: Error in main spawn system: {e.Message}");
            }
        }

        // Global overrides (run before normalization, while the raw values are still in place)
        if (BSPJsonHelper.GetBool(settingsManager, "globalOverrides.enabled"))
        {
            // Order matters. Waves past the cutoff are removed first, the remaining chances are
            // multiplied next, and forced chances are written last, so a forced chance replaces
            // any multiplied value.
            TryCatch(() => ForceStopSpawnWaves(settingsManager, spawns, location), "forceStopSpawnWaves");
            TryCatch(() => SpawnWaveChanceMultiplier(settingsManager, spawns), "spawnWaveChanceMultiplier");
            TryCatch(() => ForceBotChanceDifficultyOverrides(settingsManager, spawns), "forceBotChanceDifficultyOverrides");
        }

        // Sort by time
        spawns.Sort((a, b) =>
        {
            // A wave whose Time is missing or is not a boxed int, such as a double from JSON,
            // sorts as time 0.
            var ta = a.TryGetValue("Time", out var v1) && v1 is int i1 ? i1 : 0;
            var tb = b.TryGetValue("Time", out var v2) && v2 is int i2 ? i2 : 0;
            // List.Sort is not stable, so waves with equal times can come out in any relative
            // order.
            return ta.CompareTo(tb);
        });

        // Logs (runs after Global overrides so the logged Chance reflects the
        // possibly-overridden values, matching what actually gets injected below).
        TryCatch(() => WriteLocationLogs(location, spawns, sgPresetName, mainPresetName, locations), $"writing logs for {location}");

        // Summary log
        var summary = new Dictionary<string, int>();
        // Waves are counted by their raw BossName, e.g. two BEAR waves and one scav wave give
        // "pmcBEAR:2, assault:1"; a wave without a BossName counts under "unknown".
        foreach (var w in spawns)
        {
            var name = w.TryGetValue("BossName", out var n) ? n?.ToString() ?? "unknown" : "unknown";
            summary[name] = summary.GetValueOrDefault(name) + 1;
        }
        var summaryStr = string.Join(", ", summary.Select(kv => $"{kv.Key}:{kv.Value}"));
        // The wave count is taken after the overrides, since ForceStopSpawnWaves may have removed
        // entries.
        _logger.Info($"BSP: [{location}] SG={sgPresetName}, Main={mainPresetName}, Waves={spawns.Count} ({summaryStr})");

        // Normalize: flatten fields that C# properties expect as single strings
        // JSON presets may provide arrays for BossDifficult (weighted selection)
        NormalizeSpawnData(spawns);

        // Inject generated spawns into all variants of the location in the DB (e.g. sandbox + sandbox_high)
        InjectSpawnsToDatabase(locations, location, spawns);
    }

    /// <summary>
    /// Empties Waves and BossLocationSpawn on every database variant of the location by assigning
    /// fresh empty lists of the property's own type, so any code still holding the old list objects
    /// keeps their old contents.
    /// </summary>
    private void ClearLocationSpawns(object? locations, string location)
    {
        // A location missing from LocationToDbKeys is left untouched.
        if (!BSPConstants.LocationToDbKeys.TryGetValue(location, out var variants)) return;

        foreach (var mapKey in variants)
        {
            var loc = GetLocationFromLocations(locations, mapKey);
            if (loc == null) continue;

            var baseData = BSPReflection.GetPropertyValue(loc, "Base", "base");
            if (baseData == null) continue;

            // Clear Waves list
            var waves = BSPReflection.GetListProperty(baseData, "Waves", "waves");
            // A fresh list is assigned only when the current value is non-null; a null list stays
            // null.
            if (waves != null)
            {
                // Create a new empty list and set it
                var prop = baseData.GetType().GetProperty("Waves", BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                if (prop != null)
                {
                    // CreateListInstance gets the declared property type, so the new list matches
                    // what the setter accepts.
                    var emptyList = BSPReflection.CreateListInstance(prop.PropertyType);
                    prop.SetValue(baseData, emptyList);
                }
            }

            // Clear BossLocationSpawn list
            var bossLoc = BSPReflection.GetListProperty(baseData, "BossLocationSpawn", "bossLocationSpawn");
            if (bossLoc != null)
            {
                var prop = baseData.GetType().GetProperty("BossLocationSpawn", BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                if (prop != null)
                {
                    var emptyList = BSPReflection.CreateListInstance(prop.PropertyType);
                    prop.SetValue(baseData, emptyList);
                }
            }
        }
    }

    /// <summary>
    /// Writes one indented JSON file per location. It holds the chosen presets, the raid timer and
    /// bot cap read back from live data, per-category wave counts, and every wave dictionary after
    /// overrides and sorting but before normalization.
    /// </summary>
    private void WriteLocationLogs(
        string location,
        List<Dictionary<string, object>> spawns,
        string sgPresetName,
        string mainPresetName,
        object? locations)
    {
        var root = _configStore.LogsRoot;
        // An empty or missing LogsRoot turns logging off completely.
        if (string.IsNullOrEmpty(root)) return;

        // The folder is created on demand, so logging works even when it does not exist yet.
        if (!Directory.Exists(root)) Directory.CreateDirectory(root);
        // The file is opened with FileMode.Create below, which overwrites the previous file for
        // the same location, so only the latest pass is kept.
        var logPath = Path.Combine(root, $"logs_{location}.json");

        // Counters
        int pmcBEAR = 0, pmcUSEC = 0, scav = 0, sniperScav = 0, boss = 0;
        int cultist = 0, raider = 0, rogue = 0, bloodhound = 0, weirdScav = 0;

        // Tally by BossName
        foreach (var wave in spawns)
        {
            var bossName = wave.TryGetValue("BossName", out var bn) ? bn?.ToString() ?? "" : "";
            // The tally matches BossName exactly; any name not listed, including sectantWarrior
            // and every boss name, counts as boss.
            switch (bossName)
            {
                case "pmcBEAR": pmcBEAR++; break;
                case "pmcUSEC": pmcUSEC++; break;
                case "assault": scav++; break;
                case "marksman": sniperScav++; break;
                case "sectantPriest": cultist++; break;
                case "pmcBot": raider++; break;
                case "exUsec": rogue++; break;
                case "arenaFighterEvent": bloodhound++; break;
                case "crazyAssaultEvent": weirdScav++; break;
                default: boss++; break;
            }
        }

        // Raid timer and max bot cap read back from the live DB and bot config; each stays 0 if it
        // can't be resolved
        int raidTimer = 0;
        int maxBotCap = 0;
        try
        {
            // Variants come from LocationToDbKeys; a location with no mapping leaves both values
            // at 0.
            var variants = BSPConstants.LocationToDbKeys.TryGetValue(location, out var v) ? v : null;
            // Both are read for the first DB variant only.
            if (variants is { Length: > 0 })
            {
                var caps = BSPReflection.GetPropertyValue(_configServer.GetConfig<BotConfig>(), "MaxBotCap", "maxBotCap");
                // The cap is read through the non-generic dictionary indexer; a missing key gives
                // null and leaves maxBotCap at 0, and any exception is swallowed by the catch
                // below.
                if (caps is IDictionary capsByMap && capsByMap[variants[0]] is { } cap) maxBotCap = Convert.ToInt32(cap);
                var locEntry = GetLocationFromLocations(locations, variants[0]);
                if (locEntry != null)
                {
                    var baseObj = BSPReflection.GetPropertyValue(locEntry, "Base", "base");
                    if (baseObj != null)
                    {
                        var escape = BSPReflection.GetPropertyValue(baseObj, "EscapeTimeLimit", "escapeTimeLimit");
                        // Convert.ToInt32 rounds rather than truncates if EscapeTimeLimit holds a
                        // fractional value.
                        if (escape != null) raidTimer = Convert.ToInt32(escape);
                    }
                }
            }
        }
        catch { /* non-fatal */ }

        // Write JSON manually to keep formatting predictable
        using var stream = new FileStream(logPath, FileMode.Create, FileAccess.Write);
        // The using declarations dispose the writer and the stream when the method ends, which
        // flushes the JSON to the file.
        using var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true });

        writer.WriteStartObject();
        writer.WriteString("mod", "CalmeVia-BetterSpawnsPlus-v2.0.5");
        // Only the first letter is upper-cased, e.g. "customs" gives "Logs: Customs"; an empty
        // location name would throw here, inside the caller's TryCatch.
        writer.WriteString("description", $"Logs: {char.ToUpper(location[0])}{location[1..]}");
        writer.WriteNumber("raidTimer", raidTimer);
        writer.WriteNumber("maxBotCap", maxBotCap);
        writer.WriteString("mainPreset", mainPresetName);
        writer.WriteString("sgPreset", sgPresetName);

        writer.WriteStartObject("total");
        writer.WriteNumber("bear", pmcBEAR);
        writer.WriteNumber("usec", pmcUSEC);
        writer.WriteNumber("scav", scav);
        writer.WriteNumber("sniperScav", sniperScav);
        writer.WriteNumber("boss", boss);
        writer.WriteNumber("cultist", cultist);
        writer.WriteNumber("raider", raider);
        writer.WriteNumber("rogue", rogue);
        writer.WriteNumber("bloodhound", bloodhound);
        writer.WriteNumber("weirdScav", weirdScav);
        writer.WriteEndObject();

        writer.WriteStartArray("spawnWaves");
        foreach (var wave in spawns)
        {
            writer.WriteStartObject();
            foreach (var kv in wave)
            {
                // Each wave key is written by WriteJsonValue, which recurses into escort and
                // support dictionaries.
                WriteJsonValue(writer, kv.Key, kv.Value);
            }
            writer.WriteEndObject();
        }
        writer.WriteEndArray();

        writer.WriteEndObject();
    }

    // Serialize a generic dictionary value into the JSON writer.
    // Handles typical spawn dict values: string, int, long, double, bool, null,
    // List<string>, string[], and lists or arrays of Dictionary<string, object> (used by BossEscort).
    private static void WriteJsonValue(Utf8JsonWriter writer, string key, object? value)
    {
        // The order of the cases decides the JSON shape. Exact scalar types come first, then
        // string lists and arrays, then collections of dictionaries, then any other collection as
        // strings, and anything else through ToString.
        switch (value)
        {
            case null:
                writer.WriteNull(key);
                break;
            case string s:
                writer.WriteString(key, s);
                break;
            case bool b:
                writer.WriteBoolean(key, b);
                break;
            case int i:
                writer.WriteNumber(key, i);
                break;
            case long l:
                writer.WriteNumber(key, l);
                break;
            // Floats and doubles are written as JSON numbers; Utf8JsonWriter throws on NaN or
            // infinity.
            case float f:
                writer.WriteNumber(key, f);
                break;
            case double d:
                writer.WriteNumber(key, d);
                break;
            case List<string> ls:
                writer.WriteStartArray(key);
                foreach (var x in ls) writer.WriteStringValue(x);
                writer.WriteEndArray();
                break;
            case string[] arr:
                writer.WriteStartArray(key);
                foreach (var x in arr) writer.WriteStringValue(x);
                writer.WriteEndArray();
                break;
            // This case must stay ahead of IEnumerable<object>, which would write the entries as a
            // list of ToString texts. Generated supports arrive as a List<Dictionary<string, object>>,
            // a main preset's as an object[] of dictionaries.
            case IEnumerable<object> nested when nested.All(x => x is Dictionary<string, object>):
                // BossEscort / Supports entries are lists of dicts
                writer.WriteStartArray(key);
                // This foreach cast cannot fail, because the when clause has already checked every
                // element.
                foreach (Dictionary<string, object> d in nested)
                {
                    writer.WriteStartObject();
                    foreach (var kv in d) WriteJsonValue(writer, kv.Key, kv.Value);
                    writer.WriteEndObject();
                }
                writer.WriteEndArray();
                break;
            // Elements here are turned into strings, so nested numbers become JSON strings, e.g.
            // an object[] {1, 2} is written as ["1","2"].
            case IEnumerable<object> en:
                writer.WriteStartArray(key);
                foreach (var x in en) writer.WriteStringValue(x?.ToString() ?? "");
                writer.WriteEndArray();
                break;
            default:
                // Any other type is written as the string its ToString returns.
                writer.WriteString(key, value.ToString());
                break;
        }
    }

    // =====================
    // NORMALIZE SPAWN DATA
    // Flattens fields in spawn dictionaries that C# properties expect as single strings.
    // Example: BossDifficult may come from JSON presets as a list (["normal", "hard"])
    // but C# BossDifficult is a single string. We pick the first element.
    // =====================

    private static readonly string[] _singleStringFields = { "BossDifficult", "BossEscortDifficult" };

    /// <summary>
    /// Works in place on the same dictionaries the logs were written from, and runs after logging,
    /// so the log files keep the raw arrays.
    /// </summary>
    private static void NormalizeSpawnData(List<Dictionary<string, object>> spawns)
    {
        foreach (var spawn in spawns)
        {
            foreach (var field in _singleStringFields)
            {
                // Only keys already present are rewritten; a wave without BossEscortDifficult
                // gains no key.
                if (spawn.TryGetValue(field, out var val))
                    spawn[field] = FlattenToString(val);
            }

            // Nested support entries carry BossEscortDifficult as a list of strings
            if (spawn.TryGetValue("Supports", out var supports) && supports is IList supportsList)
            {
                // Supports must implement IList; both a generated List of dictionaries and a main
                // preset's object[] qualify.
                foreach (var entry in supportsList)
                {
                    if (entry is IDictionary<string, object> dict)
                    {
                        // Support entries keep a list, e.g. "hard" becomes ["hard"], while an
                        // array ["easy","hard"] keeps both items.
                        if (dict.TryGetValue("BossEscortDifficult", out var supportDiff))
                            dict["BossEscortDifficult"] = WrapAsStringList(supportDiff);
                    }
                }
            }
        }
    }

    /// <summary>Ensures the value is a List&lt;string&gt; so JSON serializes it as a JSON array.</summary>
    private static object WrapAsStringList(object? val)
    {
        // An existing List<string> is returned as the same instance, not a copy.
        if (val is List<string> strList) return strList;
        if (val is IList<string> ilist) return new List<string>(ilist);
        // A bare string becomes a one-item list.
        if (val is string single) return new List<string> { single };
        // An object[] keeps every item, as a JsonElement array does, while a List<object> keeps
        // only its first element. An empty object[] falls to the last line and becomes its type name.
        if (val is object[] arr && arr.Length > 0) return arr.Select(x => x?.ToString() ?? "normal").ToList();
        if (val is List<object> objlist && objlist.Count > 0) return new List<string> { objlist[0]?.ToString() ?? "normal" };
        // An empty JsonElement array becomes ["normal"], and a JSON string becomes a one-item
        // list.
        if (val is JsonElement je)
        {
            if (je.ValueKind == JsonValueKind.Array)
            {
                var items = new List<string>();
                foreach (var el in je.EnumerateArray()) items.Add(el.GetString() ?? "normal");
                return items.Count > 0 ? items : new List<string> { "normal" };
            }
            if (je.ValueKind == JsonValueKind.String) return new List<string> { je.GetString() ?? "normal" };
        }
        // Anything else, such as an int, becomes its text in a one-item list, and null becomes
        // ["normal"].
        return new List<string> { val?.ToString() ?? "normal" };
    }

    /// <summary>
    /// Reduces a difficulty value to one string by taking the first element, e.g. ["hard","normal"]
    /// gives "hard"; a null first element gives "normal".
    /// </summary>
    private static object FlattenToString(object? val)
    {
        if (val is object[] arr && arr.Length > 0) return arr[0]?.ToString() ?? "normal";
        if (val is List<object> list && list.Count > 0) return list[0]?.ToString() ?? "normal";
        if (val is JsonElement el)
        {
            // For a JsonElement array, index 0 is read with GetString.
            if (el.ValueKind == JsonValueKind.Array && el.GetArrayLength() > 0) return el[0].GetString() ?? "normal";
            if (el.ValueKind == JsonValueKind.String) return el.GetString() ?? "normal";
        }
        // Strings, scalars and empty collections pass through unchanged, so an empty object[]
        // stays an array.
        return val; // return as-is if already a string or scalar
    }

    // =====================
    // OBJECT BUILDING FROM DICTIONARIES
    // Converts Dictionary<string, object> into actual SPT model objects
    // using reflection and case-insensitive property matching.
    // =====================

    /// <summary>
    /// Builds a target SPT type from a dictionary. Handles nested objects recursively.
    /// </summary>
    private object? BuildSptObject(Type targetType, IDictionary dict)
    {
        // The target type needs a public parameterless constructor; otherwise Activator throws and
        // the exception reaches the caller, where InjectSpawnsToDatabase logs it for that wave.
        var obj = Activator.CreateInstance(targetType);
        if (obj == null) return null;

        var flags = BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase;

        // DEBUG: Log available properties and dict keys once for the first boss type built
        if (!_loggedBossProps && targetType.Name.Contains("Boss", StringComparison.OrdinalIgnoreCase))
        {
            // The flag is set before the dump, so the property and key lists are logged only once
            // per process.
            _loggedBossProps = true;
            var propNames = targetType.GetProperties(flags)
                .Select(p => $"{p.Name}:{p.PropertyType.Name}")
                .ToList();
            _logger.Info($"BSP DEBUG: {targetType.Name} has {targetType.GetProperties(flags).Length} properties: {string.Join(", ", propNames)}");
            var dictKeys = new List<string>();
            foreach (var k in dict.Keys)
                dictKeys.Add(k?.ToString() ?? "null");
            _logger.Info($"BSP DEBUG: Dict keys: {string.Join(", ", dictKeys)}");
        }

        // Keys are handled in dictionary order; when two keys resolve to the same property, such
        // as "BossDifficult" and "BossDifficulty", the later one wins.
        foreach (var key in dict.Keys)
        {
            var propName = key?.ToString();
            if (propName == null) continue;

            // Try case-insensitive match first, then JSON-to-C# name mapping
            var prop = targetType.GetProperty(propName, flags);
            // A key that matches no property, even ignoring case, is tried through
            // _jsonToCSharpPropertyMap, e.g. "BossDifficult" resolves to BossDifficulty and
            // "RandomTimeSpawn" to IsRandomTimeSpawn.
            if (prop == null && _jsonToCSharpPropertyMap.TryGetValue(propName, out var mappedName))
            {
                prop = targetType.GetProperty(mappedName, flags);
            }
            // A key with no writable property is dropped without a log.
            if (prop == null || !prop.CanWrite) continue;

            var val = dict[key];
            // A null value gets a type-based default from SetSafeDefault instead of being stored
            // as null.
            if (val == null)
            {
                SetSafeDefault(obj, prop);
                continue;
            }

            try
            {
                // A conversion failure for one property is logged, and the rest of the object is
                // still filled.
                var converted = ConvertToPropertyType(prop.PropertyType, val);
                prop.SetValue(obj, converted);
            }
            catch (Exception ex)
            {
                _logger.Warning($"BSP: Could not set property {propName} on {targetType.Name}: {ex.Message}");
            }
        }

        // Final pass: ensure NO settable property is null after construction.
        EnsureAllPropertiesNonNull(obj, targetType, flags);

        return obj;
    }

    /// <summary>Sets a safe default value for a property type if the value couldn't be resolved.</summary>
    private void SetSafeDefault(object obj, PropertyInfo prop)
    {
        // Picks a default from the declared type. List-like generics get empty lists, ListOrT an
        // empty wrapper, arrays an empty array, and known strings a fixed default. Any other
        // reference type gets null, and value types are left alone.
        var pt = prop.PropertyType;

        // Generic types (List<T>, IEnumerable<T>, ListOrT<T>)
        if (pt.IsGenericType)
        {
            var def = pt.GetGenericTypeDefinition();
            // An interface type such as IList<T> is given a List<T>, which implements it.
            if (def == typeof(List<>) || def == typeof(IEnumerable<>) || def == typeof(IList<>) || def == typeof(ICollection<>))
            {
                var listType = typeof(List<>).MakeGenericType(pt.GetGenericArguments());
                prop.SetValue(obj, Activator.CreateInstance(listType));
                return;
            }

            // ListOrT<T>: create an empty List<T>, then pass to ListOrT<T>(List<T>)
            if (pt.Name.StartsWith("ListOrT"))
            {
                try
                {
                    var innerType = pt.GetGenericArguments()[0];
                    var listType = typeof(List<>).MakeGenericType(new[] { innerType });
                    var emptyList = Activator.CreateInstance(listType);
                    // Prefer a (List<T> value, T defaultValue) constructor, then single-list variants
                    var defaultVal = innerType == typeof(string) ? "" : Activator.CreateInstance(innerType);
                    // Here the (List<T>, T) constructor is tried first, whereas CreateListOrT
                    // tries the one-argument list constructor first.
                    var twoArgCtor = pt.GetConstructor(new[] { listType, innerType });
                    if (twoArgCtor != null)
                        prop.SetValue(obj, twoArgCtor.Invoke(new[] { emptyList, defaultVal }));
                    else
                    {
                        var ctor = pt.GetConstructor(new[] { listType })
                            ?? pt.GetConstructor(new[] { typeof(IList<>).MakeGenericType(new[] { innerType }) })
                            ?? pt.GetConstructor(new[] { typeof(IEnumerable<>).MakeGenericType(new[] { innerType }) });
                        if (ctor != null) prop.SetValue(obj, ctor.Invoke(new[] { emptyList }));
                    }
                }
                catch { /* leave unset */ }
                return;
            }
        }

        // Arrays
        if (pt.IsArray)
        {
            // The default is a zero-length array of the element type.
            prop.SetValue(obj, Array.CreateInstance(pt.GetElementType()!, 0));
            return;
        }

        // String — use known per-property defaults
        if (pt == typeof(string))
        {
            // A string gets a default only when GetDefaultStringValue knows the property name.
            // Difficulty fields get "normal", BossName and BossEscortType get "assault",
            // BossEscortAmount gets "0", and zone, trigger and SptId fields get an empty string;
            // any other string falls through to null.
            var defaultString = GetDefaultStringValue(prop.Name);
            if (defaultString != null) { prop.SetValue(obj, defaultString); return; }
        }

        // Reference types fall back to null
        if (!pt.IsValueType)
            prop.SetValue(obj, null);
    }

    /// <summary>
    /// Sweeps every readable and writable property after construction and replaces nulls with the
    /// same kinds of defaults as SetSafeDefault, plus a zero value for Nullable&lt;T&gt;. Whatever
    /// stays null is listed in a single warning.
    /// </summary>
    private void EnsureAllPropertiesNonNull(object obj, Type targetType, BindingFlags flags)
    {
        var nullProps = new List<string>();
        foreach (var prop in targetType.GetProperties(flags))
        {
            // Read-only and write-only properties are skipped.
            if (!prop.CanRead || !prop.CanWrite) continue;

            try
            {
                var val = prop.GetValue(obj);
                // A non-null value, including one set from the dictionary, is never replaced.
                if (val == null)
                {
                    // Property is still null — set it to a safe default
                    var pt = prop.PropertyType;

                    if (pt.IsGenericType)
                    {
                        var def = pt.GetGenericTypeDefinition();
                        if (def == typeof(List<>) || def == typeof(IEnumerable<>) || def == typeof(IList<>) || def == typeof(ICollection<>))
                        {
                            var listType = typeof(List<>).MakeGenericType(pt.GetGenericArguments());
                            prop.SetValue(obj, Activator.CreateInstance(listType));
                            continue;
                        }
                        if (pt.Name.StartsWith("ListOrT"))
                        {
                            try
                            {
                                var innerType = pt.GetGenericArguments()[0];
                                var listType = typeof(List<>).MakeGenericType(new[] { innerType });
                                var emptyList = Activator.CreateInstance(listType);
                                var defaultVal = innerType == typeof(string) ? "" : Activator.CreateInstance(innerType);

                                // Try 2-arg (List<T> value, T defaultValue) first, then 1-arg variants as last resort.
                                var twoArgCtor = pt.GetConstructor(new[] { listType, innerType });
                                // Unlike SetSafeDefault, a ListOrT with only a single-value
                                // constructor is built here from the default value.
                                if (twoArgCtor != null)
                                {
                                    prop.SetValue(obj, twoArgCtor.Invoke(new[] { emptyList, defaultVal }));
                                }
                                else
                                {
                                    var ctor = pt.GetConstructor(new[] { listType })
                                        ?? pt.GetConstructor(new[] { typeof(IList<>).MakeGenericType(new[] { innerType }) })
                                        ?? pt.GetConstructor(new[] { typeof(IEnumerable<>).MakeGenericType(new[] { innerType }) });
                                    if (ctor != null)
                                        prop.SetValue(obj, ctor.Invoke(new[] { emptyList }));
                                    else
                                    {
                                        // Last resort: try single-arg with just the default value
                                        var singleCtor = pt.GetConstructor(new[] { innerType });
                                        if (singleCtor != null)
                                            prop.SetValue(obj, singleCtor.Invoke(new[] { defaultVal }));
                                    }
                                }
                            }
                            catch { /* leave unset */ }
                            continue;
                        }
                    }
                    if (pt.IsArray && pt.GetElementType() != null)
                    {
                        prop.SetValue(obj, Array.CreateInstance(pt.GetElementType()!, 0));
                        continue;
                    }
                    if (pt == typeof(string))
                    {
                        var defaultString = GetDefaultStringValue(prop.Name);
                        if (defaultString != null) { prop.SetValue(obj, defaultString); continue; }
                    }
                    // A nullable value type left null becomes its underlying zero value, e.g. int?
                    // becomes 0 and bool? becomes false.
                    if (pt.IsGenericType && pt.GetGenericTypeDefinition() == typeof(Nullable<>))
                    {
                        var underlying = Nullable.GetUnderlyingType(pt);
                        if (underlying != null) { prop.SetValue(obj, Activator.CreateInstance(underlying)); continue; }
                    }

                    // Reached for strings with no known default and for any other reference type
                    // without a rule.
                    nullProps.Add($"{prop.Name}({pt.Name})");
                }
            }
            catch { }
        }

        // A property whose read or write threw was swallowed by the catch above and does not
        // appear in this list.
        if (nullProps.Count > 0)
        {
            _logger.Warning($"BSP DEBUG: {targetType.Name} has null properties after build: {string.Join(", ", nullProps)}");
        }
    }

    /// <summary>Returns a safe default string value for known spawn setting properties.</summary>
    private static string? GetDefaultStringValue(string propertyName)
    {
        // Map: C# property name (lower) → safe default
        return propertyName.ToLowerInvariant() switch
        {
            // Spawn settings — C# uses BossDifficulty, but some systems emit BossDifficult
            "bossdifficulty" or "bossescortdifficulty" => "normal",
            "bossdifficult" or "bossescortdifficult" => "normal",
            "bossescorttype" or "bossname" => "assault",
            "bossescortamount" => "0",
            "bosszone" or "triggerid" or "triggername" or "sptid" => "",
            _ => null
        };
    }

    /// <summary>
    /// Converts a loose dictionary value to the declared type. It unwraps Nullable, returns
    /// assignable values as they are, parses primitives and enums from text, builds ListOrT, list
    /// or array values, recurses into dictionaries, and finally tries Convert.ChangeType.
    /// </summary>
    private object? ConvertToPropertyType(Type propType, object value)
    {
        if (value == null) return null;

        var valueType = value.GetType();

        // Direct assignment for primitives - check INNER type for Nullable<T>
        var underlyingType = Nullable.GetUnderlyingType(propType);
        // Nullable targets recurse on the underlying type, so an int? property accepts the same
        // inputs as int.
        if (underlyingType != null) return ConvertToPropertyType(underlyingType, value);

        // Already the right type
        if (propType.IsAssignableFrom(valueType)) return value;

        // Primitive conversions (covers both raw types and Nullable<T>)
        if (propType == typeof(string)) return value.ToString();
        // Primitives go through their text, so the string "2" from BossEscortAmount becomes 2,
        // while a fractional value such as 2.5 fails for an integer property and BuildSptObject
        // logs the failure.
        if (propType == typeof(int) || propType == typeof(int?)) return Convert.ToInt32(value.ToString());
        if (propType == typeof(long) || propType == typeof(long?)) return Convert.ToInt64(value.ToString());
        if (propType == typeof(float) || propType == typeof(float?)) return Convert.ToSingle(value.ToString());
        if (propType == typeof(double) || propType == typeof(double?)) return Convert.ToDouble(value.ToString());
        if (propType == typeof(decimal) || propType == typeof(decimal?)) return Convert.ToDecimal(value.ToString());
        // A non-bool value is parsed from its text, ignoring case, so both "true" and "False"
        // work.
        if (propType == typeof(bool) || propType == typeof(bool?))
        {
            if (value is bool b) return b;
            return bool.Parse(value.ToString()!);
        }

        // Enum names are matched ignoring case; a name not in the enum throws.
        if (propType.IsEnum) return Enum.Parse(propType, value.ToString()!, true);

        // ListOrT<T> wrapper — C# game field is ListOrT<String> etc.
        // JSON gives us a raw list/string; we must wrap it: new ListOrT<T>(new List<T> { items })
        if (propType.IsGenericType && propType.Name.StartsWith("ListOrT"))
        {
            // ListOrT is recognized by its type name and is handled before the general List<T> and
            // interface checks.
            return CreateListOrT(propType, value);
        }

        // Generic lists - create a properly typed list and add items
        if (propType.IsGenericType && propType.GetGenericTypeDefinition() == typeof(List<>))
        {
            return CreateList(propType, value);
        }

        // IEnumerable<T> or IList<T> property → use List<T>
        if (propType.IsGenericType && propType.IsInterface)
        {
            var genDef = propType.GetGenericTypeDefinition();
            if (genDef == typeof(IEnumerable<>) || genDef == typeof(IList<>) || genDef == typeof(ICollection<>))
            {
                // Interface-typed collections get a concrete List<T>.
                var listType = typeof(List<>).MakeGenericType(propType.GetGenericArguments());
                return CreateList(listType, value);
            }
        }

        // Array
        if (propType.IsArray)
        {
            return CreateArray(propType, value);
        }

        // Dictionary -> nested object (e.g., nested spawn config)
        if (value is IDictionary dict)
        {
            // A dictionary becomes a nested object built by BuildSptObject, which also fills nulls
            // in that nested object.
            return BuildSptObject(propType, dict);
        }

        // Last resort: try Convert
        try { return Convert.ChangeType(value, propType); }
        catch { return value; }
    }

    /// <summary>
    /// Creates a ListOrT&lt;T&gt; instance from a raw value (list, string, or scalar).
    /// </summary>
    private object CreateListOrT(Type listOrTType, object value)
    {
        // First turns the input into a list of strings and converts each one to T. It then tries
        // the List<T>, (List<T>, T), IList<T> and IEnumerable<T> constructors, a single-T
        // constructor for one item, and any compatible constructor. Last it tries a parameterless
        // instance filled through Add, IList, or a Value or Items property, and returns null with
        // a warning if none works.
        var innerType = listOrTType.GetGenericArguments()[0];

        // Extract raw items from the source value
        var items = new List<string>();
        // A string is kept whole, not split into characters.
        if (value is string str)
        {
            items.Add(str);
        }
        else if (value is List<string> list)
        {
            items.AddRange(list);
        }
        else if (value is IList<string> ilist)
        {
            foreach (var item in ilist) items.Add(item ?? "");
        }
        else if (value is JsonElement je)
        {
            // JsonElement from the JSON deserializer — extract based on kind
            if (je.ValueKind == JsonValueKind.Array)
            {
                // Array elements are read with GetString, so they need to be JSON strings here.
                foreach (var el in je.EnumerateArray()) items.Add(el.GetString() ?? "");
            }
            else if (je.ValueKind == JsonValueKind.String) items.Add(je.GetString() ?? "");
            else items.Add(je.ToString());
        }
        else if (value is IEnumerable<object> enumerable)
        {
            // Any other sequence of objects is converted element by element with ToString, and
            // null elements become "".
            foreach (var item in enumerable) items.Add(item?.ToString() ?? "");
        }
        else if (value is object[] arr)
        {
            foreach (var item in arr) items.Add(item?.ToString() ?? "");
        }
        else
        {
            items.Add(value.ToString() ?? "");
        }

        // Convert items to the inner type
        var innerItems = new List<object>();
        // Each text is converted to T: kept as is for strings, parsed ignoring case for enums,
        // otherwise passed through Convert.ChangeType, e.g. "3" becomes 3 for ListOrT<int>. A
        // failure here is outside the try blocks below and reaches the caller.
        foreach (var item in items)
        {
            if (innerType == typeof(string))
                innerItems.Add(item);
            else if (innerType.IsEnum)
                innerItems.Add(Enum.Parse(innerType, item, true));
            else
                innerItems.Add(Convert.ChangeType(item, innerType));
        }

        // Build a List<T> of the converted items
        try
        {
            // From here on every failure is swallowed, so the next strategy can be tried.
            var innerListType = typeof(List<>).MakeGenericType(new[] { innerType });
            var innerList = (IList)Activator.CreateInstance(innerListType)!;
            foreach (var item in innerItems) innerList.Add(item);

            // Try ListOrT(List<T>) constructor first
            var ctorOne = listOrTType.GetConstructor(new[] { innerListType });
            // Because the one-list constructor comes first, a ListOrT<string> built from "hard" is
            // constructed from the one-item list ["hard"].
            if (ctorOne != null)
            {
                return ctorOne.Invoke(new object[] { innerList });
            }

            // Try ListOrT(List<T>, T) constructor — needs a default value too
            var ctorTwoArg = listOrTType.GetConstructor(new[] { innerListType, innerType });
            // The default value is "" for strings and the zero value for value types.
            if (ctorTwoArg != null)
            {
                var defaultVal = innerType == typeof(string) ? "" : Activator.CreateInstance(innerType);
                return ctorTwoArg.Invoke(new object[] { innerList, defaultVal });
            }

            // Try ListOrT(IList<T>) constructor
            var ilistType = typeof(IList<>).MakeGenericType(new[] { innerType });
            var ctorIList = listOrTType.GetConstructor(new[] { ilistType });
            if (ctorIList != null)
            {
                return ctorIList.Invoke(new object[] { innerList });
            }

            // Try ListOrT(IEnumerable<T>) constructor
            var enumType = typeof(IEnumerable<>).MakeGenericType(new[] { innerType });
            var ctorEnum = listOrTType.GetConstructor(new[] { enumType });
            if (ctorEnum != null)
            {
                return ctorEnum.Invoke(new object[] { innerList });
            }
        }
        catch { }

        // Fallback: try constructing with the single item
        if (items.Count == 1)
        {
            // Only tried when there is exactly one item.
            try
            {
                var singleCtor = listOrTType.GetConstructor(new[] { innerType });
                if (singleCtor != null)
                {
                    return singleCtor.Invoke(new[] { innerItems[0] });
                }
            }
            catch { }
        }

        // Last resort: scan all constructors for a compatible signature
        try
        {
            // Scans the public constructors in the order reflection returns them and uses the
            // first that accepts a List<T>, with or without a T second argument, or a T when there
            // is one item.
            foreach (var ctor in listOrTType.GetConstructors())
            {
                var ctorParams = ctor.GetParameters();
                if (ctorParams.Length == 2)
                {
                    // Constructor taking (List<T>, T)
                    var p1 = ctorParams[0].ParameterType;
                    var p2 = ctorParams[1].ParameterType;
                    var innerListTypeCheck = typeof(List<>).MakeGenericType(new[] { innerType });
                    if (p1.IsAssignableFrom(innerListTypeCheck) && p2.IsAssignableFrom(innerType))
                    {
                        var innerList = (IList)Activator.CreateInstance(innerListTypeCheck)!;
                        foreach (var item in innerItems) innerList.Add(item);
                        var defaultVal = innerType == typeof(string) ? "" : Activator.CreateInstance(innerType);
                        return ctor.Invoke(new[] { innerList, defaultVal });
                    }
                }
                if (ctorParams.Length == 1)
                {
                    var paramType = ctorParams[0].ParameterType;
                    if (paramType.IsAssignableFrom(typeof(List<>).MakeGenericType(new[] { innerType })))
                    {
                        var innerListType = typeof(List<>).MakeGenericType(new[] { innerType });
                        var innerList = (IList)Activator.CreateInstance(innerListType)!;
                        foreach (var item in innerItems) innerList.Add(item);
                        return ctor.Invoke(new[] { innerList });
                    }
                    if (innerItems.Count == 1 && paramType.IsAssignableFrom(innerType))
                    {
                        return ctor.Invoke(new[] { innerItems[0] });
                    }
                }
            }
        }
        catch { }

        // Try property-based approach: create empty ListOrT, set values via methods/properties
        try
        {
            // Needs a parameterless constructor; otherwise Activator throws, and the catch moves
            // on to the warning.
            var listOrTInstance = Activator.CreateInstance(listOrTType);
            if (listOrTInstance != null)
            {
                // Try an Add method
                var addMethod = listOrTType.GetMethod("Add");
                if (addMethod != null)
                {
                    foreach (var item in innerItems) addMethod.Invoke(listOrTInstance, new[] { item });
                    return listOrTInstance;
                }

                // Try adding through IList
                if (listOrTInstance is IList iList)
                {
                    foreach (var item in innerItems) iList.Add(item);
                    return listOrTInstance;
                }

                // Try setting a "Value" or "Items" property
                var valueProp = listOrTType.GetProperty("Value") ?? listOrTType.GetProperty("Items");
                if (valueProp != null && valueProp.CanWrite)
                {
                    // A single item is assigned directly when Value or Items has type T; otherwise
                    // a List<T> of all items is assigned.
                    if (innerItems.Count == 1 && valueProp.PropertyType == innerType)
                        valueProp.SetValue(listOrTInstance, innerItems[0]);
                    else
                    {
                        var innerListType = typeof(List<>).MakeGenericType(new[] { innerType });
                        var innerList = (IList)Activator.CreateInstance(innerListType)!;
                        foreach (var item in innerItems) innerList.Add(item);
                        valueProp.SetValue(listOrTInstance, innerList);
                    }
                    return listOrTInstance;
                }
            }
        }
        catch { }

        // Before giving up, log what constructor options are available for diagnostics
        _logger.Warning($"BSP: Could not create ListOrT<{innerType.Name}> - no suitable constructor found. Available constructors:");
        // The warning lists every public constructor, so the server log shows which signatures
        // exist.
        foreach (var ctor in listOrTType.GetConstructors())
        {
            var paramDesc = string.Join(", ", ctor.GetParameters().Select(p => $"{p.ParameterType.Name} {p.Name}"));
            _logger.Warning($"  ctor({paramDesc})");
        }

        // A null result makes BuildSptObject set the property to null, which
        // EnsureAllPropertiesNonNull then tries to fill.
        return null;
    }

    /// <summary>
    /// Creates a List&lt;T&gt; and populates it from a source value.
    /// </summary>
    private object CreateList(Type listType, object value)
    {
        // Builds a List<T> of the property's element type and fills it from a sequence, building
        // nested objects from dictionaries and converting other items.
        var innerType = listType.GetGenericArguments()[0];
        var list = (IList)Activator.CreateInstance(listType)!;

        // Get the items to add
        IEnumerable<object> items;
        // A string or other scalar matches none of these checks and gives an empty list, not a
        // one-item list.
        if (value is IEnumerable<object> oList) items = oList;
        else if (value is object[] arr) items = arr;
        else if (value is IList iList) items = iList.Cast<object>();
        else return list; // empty

        foreach (var item in items)
        {
            // Null items are dropped.
            if (item == null) continue;

            // Direct match - item is already the right type
            if (innerType.IsAssignableFrom(item.GetType()))
            {
                list.Add(item);
            }
            // Item is a dictionary - build nested SPT type
            else if (item is IDictionary dict)
            {
                // A dictionary item, such as one support entry, becomes a nested SPT object.
                var built = BuildSptObject(innerType, dict);
                if (built != null) list.Add(built);
            }
            // Try simple type conversion
            else
            {
                try
                {
                    // Items that fail to convert, or convert to null, are dropped without a log.
                    var converted = ConvertToPropertyType(innerType, item);
                    if (converted != null) list.Add(converted);
                }
                catch { }
            }
        }

        return list;
    }

    /// <summary>
    /// Creates an array from a source value.
    /// </summary>
    private object CreateArray(Type arrayType, object value)
    {
        // Each element is converted with ConvertToPropertyType, nulls in a sequence are skipped,
        // and the results are copied into an array of the element type.
        var elementType = arrayType.GetElementType()!;
        var items = new List<object>();

        if (value is IEnumerable<object> oList)
        {
            foreach (var item in oList)
                if (item != null) items.Add(ConvertToPropertyType(elementType, item)!);
        }
        else if (value is object[] oArr)
        {
            foreach (var item in oArr)
                if (item != null) items.Add(ConvertToPropertyType(elementType, item)!);
        }
        else
        {
            // A non-sequence value becomes a one-element array, e.g. 5 for an int[] gives [5]; a
            // string counts as a non-sequence here.
            items.Add(ConvertToPropertyType(elementType, value)!);
        }

        // Create a typed array
        var typedArr = Array.CreateInstance(elementType, items.Count);
        // Copying one element at a time lets Array.SetValue unbox each item into a value-type
        // array.
        for (var i = 0; i < items.Count; i++)
            typedArr.SetValue(items[i], i);

        return typedArr;
    }

    // =====================
    // INJECT SPAWNS INTO DATABASE
    // =====================

    private void InjectSpawnsToDatabase(object? locations, string location, List<Dictionary<string, object>> spawns)
    {
        // Builds one model object per wave dictionary for each database variant of the location
        // and appends it to BossLocationSpawn; the dictionaries are rebuilt for each variant, so
        // variants never share objects.
        if (!BSPConstants.LocationToDbKeys.TryGetValue(location, out var variants)) return;
        // With no waves nothing is appended, leaving the lists that ClearLocationSpawns emptied.
        if (spawns.Count == 0) return;

        foreach (var mapKey in variants)
        {
            var locObj = GetLocationFromLocations(locations, mapKey);
            if (locObj == null) continue;

            var baseData = BSPReflection.GetPropertyValue(locObj, "Base", "base");
            if (baseData == null) continue;

            // Get the BossLocationSpawn list
            var bossLocSpawnProp = baseData.GetType()
                .GetProperty("BossLocationSpawn", BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            // A base type without a BossLocationSpawn property is skipped.
            if (bossLocSpawnProp == null) continue;

            var bossLocSpawn = BSPReflection.GetListProperty(baseData, "BossLocationSpawn", "bossLocationSpawn");
            // bossLocSpawn may be null if the JSON didn't create a list — we'll handle it below

            // Get the element type of the list
            var propType = bossLocSpawnProp.PropertyType;
            // The element type is the first generic argument of the declared property type; a
            // non-generic property leaves it null and leads to the warning below.
            Type? elementType = null;
            if (propType.IsGenericType)
                elementType = propType.GetGenericArguments().FirstOrDefault(); // List<Tgt> or ListOrT<Tgt> -> Tgt

            if (elementType != null && bossLocSpawn != null)
            {
                int spawnIndex = 0;
                foreach (var spawnDict in spawns)
                {
                    try
                    {
                        // A conversion failure for one wave is logged and the remaining waves are
                        // still added; the spawn index counts every dictionary, including the ones
                        // that failed.
                        var wave = BuildSptObject(elementType, spawnDict);
                        if (wave != null)
                        {
                            // DIAGNOSTIC: Check for null props on the wave AND its supports BEFORE adding
                            var nullProps = new List<string>();
                            // This check only reports: properties still null are logged, but the
                            // wave is added anyway.
                            foreach (var prop in elementType.GetProperties(BindingFlags.Public | BindingFlags.Instance))
                            {
                                var val = prop.GetValue(wave);
                                if (val == null) nullProps.Add($"{prop.Name}:{prop.PropertyType.Name}");
                            }
                            if (nullProps.Count > 0)
                            {
                                var bossN = spawnDict.TryGetValue("BossName", out var bn) ? bn?.ToString() : "?";
                                _logger.Warning($"BSP DIAG: [{mapKey}] spawn#{spawnIndex} ({bossN}) has null props: {string.Join(", ", nullProps)}");
                            }

                            // Also check Supports entries if this wave has them (Zryachiy etc.)
                            var supportsProp = elementType.GetProperty("Supports", BindingFlags.IgnoreCase | BindingFlags.Public | BindingFlags.Instance);
                            // Supports entries are checked the same way, with one warning per
                            // support that has null properties.
                            if (supportsProp != null)
                            {
                                // Iterate the supports if they are enumerable
                                if (supportsProp.GetValue(wave) is IEnumerable supportsList)
                                {
                                    int suppIdx = 0;
                                    foreach (var sup in supportsList)
                                    {
                                        if (sup == null) continue;
                                        var supNull = new List<string>();
                                        foreach (var sp in sup.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
                                        {
                                            var val = sp.GetValue(sup);
                                            if (val == null)
                                                supNull.Add($"{sp.Name}:{sp.PropertyType.Name}");
                                        }
                                        if (supNull.Count > 0)
                                        {
                                            var bossN = spawnDict.TryGetValue("BossName", out var bn) ? bn?.ToString() : "?";
                                            _logger.Warning($"BSP DIAG: [{mapKey}] spawn#{spawnIndex} ({bossN}) Support#{suppIdx} has null props: {string.Join(", ", supNull)}");
                                        }
                                        suppIdx++;
                                    }
                                }
                            }

                            // Waves are appended in the sorted order of the spawns list.
                            bossLocSpawn.Add(wave);
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.Warning($"BSP: Failed to convert spawn wave for {mapKey}: {ex.Message}");
                    }
                    spawnIndex++;
                }
            }
            else
            {
                // Reached when the list is null or the element type is unknown; that variant gets
                // no waves.
                _logger.Warning($"BSP: Could not inject spawns into {mapKey} - list type issue");
            }
        }
    }

    // =======================================================
    // SPAWN GENERATION
    // Each reads preset directly from JsonElement (preset.RootElement).
    // The preset passed by the caller is the full preset root (includes
    // the 'enableMainPresets' key at root level + a location sub-key).
    // =======================================================

    private void GenerateGenericBots(
        List<Dictionary<string, object>> spawns,
        string location,
        JsonElement preset,
        string botCategory,
        string bossNameType,
        string? escortType = null)
    {
        // Reads the category section at location.category of the preset root, e.g.
        // "customs.pmcs.bear", and appends one dictionary per wave, built by
        // BSPHelpers.GenerateBot.
        var botData = BSPJsonHelper.GetElement(preset, $"{location}.{botCategory}");
        if (botData == null) return;
        var bd = botData.Value;

        // A category without enabled set to true adds nothing.
        if (!BSPJsonHelper.GetBool(bd, "enabled")) return;

        var botDiff = BSPJsonHelper.GetElement(bd, "botDifficulty");
        var botChance = BSPJsonHelper.GetElement(bd, "botChance");
        var botAmount = BSPJsonHelper.GetElement(bd, "botAmountPerSpawnWave");
        var spawnWaves = BSPJsonHelper.GetElement(bd, "spawnWaves");
        var openZones = BSPJsonHelper.GetElement(bd, "openZones");
        // Difficulty, chance, spawnWaves and openZones are required; botAmountPerSpawnWave is
        // optional.
        if (botDiff == null || botChance == null || spawnWaves == null || openZones == null) return;
        if (!BSPHelpers.CheckProperties(botDiff.Value) || !BSPHelpers.CheckProperties(botChance.Value)) return;

        var waveInitialCount = BSPJsonHelper.GetInt(spawnWaves.Value, "initial.waves");
        var waveIntervalCount = BSPJsonHelper.GetInt(spawnWaves.Value, "interval.waves");
        // Zero waves in both phases means there is nothing to generate.
        if (waveInitialCount == 0 && waveIntervalCount == 0) return;

        var waveIntervalMs = BSPJsonHelper.GetInt(spawnWaves.Value, "interval.time");
        var wavesPerInterval = BSPJsonHelper.GetInt(spawnWaves.Value, "interval.wavesPerInterval", 1);
        var initialMs = BSPJsonHelper.GetInt(spawnWaves.Value, "initial.time");
        var spawnDelayMin = BSPJsonHelper.GetInt(spawnWaves.Value, "spawnDelay.min");
        var spawnDelayMax = BSPJsonHelper.GetInt(spawnWaves.Value, "spawnDelay.max");
        // Chance bounds are clamped into 0..100, with defaults of 0 and 100 when absent.
        var percentMin = Math.Clamp(BSPJsonHelper.GetInt(botChance.Value, "min", 0), 0, 100);
        var percentMax = Math.Clamp(BSPJsonHelper.GetInt(botChance.Value, "max", 100), 0, 100);

        // Interval waves are generated first, starting at one interval step. For example, with
        // interval time 300 and two waves per interval, the times run 300, 300, 600, 600 and so
        // on, each plus a random delay.
        var currentMs = waveIntervalMs;
        var interval = 0;
        var diffArray = BSPHelpers.GenerateWeightArray(botDiff.Value);
        var openZonesArray = BSPHelpers.GenerateWeightArray(openZones.Value);
        // The loop runs through the interval waves first and the initial waves after them.
        var totalWaves = waveInitialCount + waveIntervalCount;

        for (var i = 1; i <= totalWaves; i++)
        {
            var randomChance = BSPHelpers.GenerateRandomInteger(percentMin, percentMax);
            // When the amount section is missing, every wave gets "0" as its amount.
            var amount = botAmount.HasValue ? BSPHelpers.GenerateRandomNumberFromSequence(botAmount.Value) : "0";
            // Once i passes the interval count, every remaining wave uses the initial time and the
            // interval counter stops advancing. For example, with 3 interval waves and 2 initial
            // waves at time -1, waves 4 and 5 get -1 plus their delay.
            if (i > waveIntervalCount) currentMs = initialMs;
            else interval++;

            var spawnDelay = BSPHelpers.GenerateRandomInteger(spawnDelayMin, spawnDelayMax);
            // A delay that would make the time negative is dropped to 0, e.g. time 0 with delay -5
            // gives 0; with a negative initial time the wave keeps that time.
            if (spawnDelay + currentMs < 0) spawnDelay = 0;

            // The difficulty pool is rebuilt from the preset whenever it is empty.
            if (diffArray.Count == 0) diffArray = BSPHelpers.GenerateWeightArray(botDiff.Value);
            // The zone pool is also rebuilt at the first initial wave, so the initial waves draw
            // from a full pool rather than from what the interval waves left.
            if (openZonesArray.Count == 0 || (i - 1 == waveIntervalCount && waveIntervalCount != 0)) openZonesArray = BSPHelpers.GenerateWeightArray(openZones.Value);

            var diff = BSPHelpers.RemoveElementFromWeightArray(diffArray) ?? "normal";
            var zone = BSPHelpers.RemoveElementFromWeightArray(openZonesArray) ?? "";
            // The escort type defaults to the bot type itself; only cultists pass a different one.
            var supportType = escortType ?? bossNameType;

            // The wave time is the phase time plus the random delay.
            spawns.Add(BSPHelpers.GenerateBot(bossNameType, randomChance, zone, diff, supportType, amount, spawnDelay + currentMs, null));

            // After wavesPerInterval waves the interval time moves up one step; with
            // wavesPerInterval set to 0 it never moves.
            if (interval == wavesPerInterval)
            {
                currentMs += waveIntervalMs;
                interval = 0;
            }
        }
    }

    /// <summary>
    /// Two separate calls, one per faction, read pmcs.bear and pmcs.usec, so each side can be
    /// enabled on its own.
    /// </summary>
    private void GeneratePmcs(List<Dictionary<string, object>> spawns, string location, JsonElement preset)
    {
        GenerateGenericBots(spawns, location, preset, "pmcs.bear", "pmcBEAR");
        GenerateGenericBots(spawns, location, preset, "pmcs.usec", "pmcUSEC");
    }

    /// <summary>
    /// Each of these wrappers only binds a preset section to the BossName its waves carry, e.g.
    /// scavs to assault and sniperScavs to marksman.
    /// </summary>
    private void GenerateScavs(List<Dictionary<string, object>> spawns, string location, JsonElement preset)
    {
        GenerateGenericBots(spawns, location, preset, "scavs", "assault");
    }

    private void GenerateSniperScavs(List<Dictionary<string, object>> spawns, string location, JsonElement preset)
    {
        GenerateGenericBots(spawns, location, preset, "sniperScavs", "marksman");
    }

    /// <summary>
    /// Raider waves carry BossName pmcBot, which the logs and overrides count as raiders.
    /// </summary>
    private void GenerateRaiders(List<Dictionary<string, object>> spawns, string location, JsonElement preset)
    {
        GenerateGenericBots(spawns, location, preset, "raiders", "pmcBot");
    }

    /// <summary>
    /// Rogue waves carry BossName exUsec.
    /// </summary>
    private void GenerateRogues(List<Dictionary<string, object>> spawns, string location, JsonElement preset)
    {
        GenerateGenericBots(spawns, location, preset, "rogues", "exUsec");
    }

    private void GenerateBloodhounds(List<Dictionary<string, object>> spawns, string location, JsonElement preset)
    {
        GenerateGenericBots(spawns, location, preset, "bloodhounds", "arenaFighterEvent");
    }

    private void GenerateWeirdScavs(List<Dictionary<string, object>> spawns, string location, JsonElement preset)
    {
        GenerateGenericBots(spawns, location, preset, "weirdScavs", "crazyAssaultEvent");
    }

    private void GenerateCultists(List<Dictionary<string, object>> spawns, string location, JsonElement preset)
    {
        // Cultist waves are led by sectantPriest and escorted by sectantWarrior.
        GenerateGenericBots(spawns, location, preset, "cultists", "sectantPriest", "sectantWarrior");
    }

    /// <summary>
    /// Uses the same timing and pool logic as GenerateGenericBots, with a third pool of boss types;
    /// each drawn type is resolved into a BossName, escort settings and optional zone or chance
    /// overrides.
    /// </summary>
    private void GenerateBosses(List<Dictionary<string, object>> spawns, string location, JsonElement preset)
    {
        var bossData = BSPJsonHelper.GetElement(preset, $"{location}.bosses");
        if (bossData == null) return;
        var bd = bossData.Value;

        if (!BSPJsonHelper.GetBool(bd, "enabled")) return;

        var botDiff = BSPJsonHelper.GetElement(bd, "botDifficulty");
        var botChance = BSPJsonHelper.GetElement(bd, "botChance");
        var spawnWaves = BSPJsonHelper.GetElement(bd, "spawnWaves");
        var openZones = BSPJsonHelper.GetElement(bd, "openZones");
        var bossTypes = BSPJsonHelper.GetElement(bd, "bossTypes");
        // bossTypes is required here and there is no amount section; escort amounts come from
        // ResolveBossTypeAndSupports.
        if (botDiff == null || botChance == null || spawnWaves == null || openZones == null || bossTypes == null) return;

        var waveInitialCount = BSPJsonHelper.GetInt(spawnWaves.Value, "initial.waves");
        var waveIntervalCount = BSPJsonHelper.GetInt(spawnWaves.Value, "interval.waves");
        if (waveInitialCount == 0 && waveIntervalCount == 0) return;

        var waveIntervalMs = BSPJsonHelper.GetInt(spawnWaves.Value, "interval.time");
        var wavesPerInterval = BSPJsonHelper.GetInt(spawnWaves.Value, "interval.wavesPerInterval", 1);
        var initialMs = BSPJsonHelper.GetInt(spawnWaves.Value, "initial.time");
        var spawnDelayMin = BSPJsonHelper.GetInt(spawnWaves.Value, "spawnDelay.min");
        var spawnDelayMax = BSPJsonHelper.GetInt(spawnWaves.Value, "spawnDelay.max");
        var percentMin = Math.Clamp(BSPJsonHelper.GetInt(botChance.Value, "min", 0), 0, 100);
        var percentMax = Math.Clamp(BSPJsonHelper.GetInt(botChance.Value, "max", 100), 0, 100);
        // onlyVanillaOpenZones lets some bosses replace the drawn zone with fixed zones on their
        // usual maps.
        var onlyVanillaZones = BSPJsonHelper.GetBool(bd, "onlyVanillaOpenZones");

        var currentMs = waveIntervalMs;
        var interval = 0;
        var diffArray = BSPHelpers.GenerateWeightArray(botDiff.Value);
        var openZonesArray = BSPHelpers.GenerateWeightArray(openZones.Value);
        var bossTypesArray = BSPHelpers.GenerateWeightArray(bossTypes.Value);
        var totalWaves = waveInitialCount + waveIntervalCount;

        for (var i = 1; i <= totalWaves; i++)
        {
            var randomChance = BSPHelpers.GenerateRandomInteger(percentMin, percentMax);
            if (i > waveIntervalCount) currentMs = initialMs;
            else interval++;

            var spawnDelay = BSPHelpers.GenerateRandomInteger(spawnDelayMin, spawnDelayMax);
            if (spawnDelay + currentMs < 0) spawnDelay = 0;

            if (diffArray.Count == 0) diffArray = BSPHelpers.GenerateWeightArray(botDiff.Value);
            if (openZonesArray.Count == 0 || (i - 1 == waveIntervalCount && waveIntervalCount != 0)) openZonesArray = BSPHelpers.GenerateWeightArray(openZones.Value);
            // The boss type pool is rebuilt whenever it is empty, like the other two pools.
            if (bossTypesArray.Count == 0) bossTypesArray = BSPHelpers.GenerateWeightArray(bossTypes.Value);

            var diff = BSPHelpers.RemoveElementFromWeightArray(diffArray) ?? "normal";
            var zone = BSPHelpers.RemoveElementFromWeightArray(openZonesArray) ?? "";
            // An empty boss type falls to the resolver's default case and becomes an empty
            // BossName.
            var bossType = BSPHelpers.RemoveElementFromWeightArray(bossTypesArray) ?? "";

            // zone and randomChance are passed by ref because the resolver can replace both.
            ResolveBossTypeAndSupports(bossType, location, onlyVanillaZones, ref zone, ref randomChance,
                out var bossName, out var supportType, out var supportAmount, out var supports);

            spawns.Add(BSPHelpers.GenerateBot(bossName, randomChance, zone, diff, supportType, supportAmount, spawnDelay + currentMs, supports));

            if (interval == wavesPerInterval)
            {
                currentMs += waveIntervalMs;
                interval = 0;
            }
        }
    }

    /// <summary>
    /// Maps a boss type name, ignoring case, to a BossName, an escort type and an escort amount,
    /// plus a Supports list for bosses with mixed escorts; an unknown name is used as both boss and
    /// escort type.
    /// </summary>
    private void ResolveBossTypeAndSupports(string bossType, string location, bool onlyVanilla,
        ref string zone, ref int chance,
        out string bossName, out string supportType, out string supportAmount,
        out List<Dictionary<string, object>>? supports)
    {
        // Unless a case sets them, there is no Supports list and the escort amount is "0".
        supports = null;
        supportAmount = "0";

        switch (bossType.ToLowerInvariant())
        {
            case "glukhar":
                bossName = "bossGluhar";
                supportType = "followerGluharAssault";
                supportAmount = "0";
                // With a Supports list the main escort amount stays "0" and the escorts come from
                // the entries; here Glukhar gets two each of three follower types.
                supports = new List<Dictionary<string, object>>
                {
                    new() { ["BossEscortType"] = "followerGluharAssault", ["BossEscortDifficult"] = new List<string> { "normal" }, ["BossEscortAmount"] = "2" },
                    new() { ["BossEscortType"] = "followerGluharSecurity", ["BossEscortDifficult"] = new List<string> { "normal" }, ["BossEscortAmount"] = "2" },
                    new() { ["BossEscortType"] = "followerGluharScout", ["BossEscortDifficult"] = new List<string> { "normal" }, ["BossEscortAmount"] = "2" }
                };
                break;
            case "kaban":
                bossName = "bossBoar";
                supportType = "followerBoar";
                supportAmount = "0";
                supports = new List<Dictionary<string, object>>
                {
                    new() { ["BossEscortType"] = "bossBoarSniper", ["BossEscortDifficult"] = new List<string> { "normal" }, ["BossEscortAmount"] = "1" },
                    new() { ["BossEscortType"] = "followerBoarClose1", ["BossEscortDifficult"] = new List<string> { "normal" }, ["BossEscortAmount"] = "1" },
                    new() { ["BossEscortType"] = "followerBoarClose2", ["BossEscortDifficult"] = new List<string> { "normal" }, ["BossEscortAmount"] = "1" },
                    new() { ["BossEscortType"] = "followerBoar", ["BossEscortDifficult"] = new List<string> { "normal" }, ["BossEscortAmount"] = "3" }
                };
                // Vanilla zone overrides apply only on the named location; elsewhere the drawn
                // zone stays.
                if (onlyVanilla && location == "streets") zone = "ZoneConcordia_1";
                break;
            // Killa and Tagilla get an escort type but keep the amount "0".
            case "killa":
                bossName = "bossKilla";
                supportType = "followerBully";
                break;
            case "knight":
                bossName = "bossKnight";
                supportType = "followerBigPipe";
                supportAmount = "0";
                supports = new List<Dictionary<string, object>>
                {
                    new() { ["BossEscortType"] = "followerBigPipe", ["BossEscortDifficult"] = new List<string> { "normal" }, ["BossEscortAmount"] = "1" },
                    new() { ["BossEscortType"] = "followerBirdEye", ["BossEscortDifficult"] = new List<string> { "normal" }, ["BossEscortAmount"] = "1" }
                };
                break;
            case "kollontay":
                bossName = "bossKolontay";
                supportType = "followerKolontayAssault";
                supportAmount = "0";
                supports = new List<Dictionary<string, object>>
                {
                    new() { ["BossEscortType"] = "followerKolontayAssault", ["BossEscortDifficult"] = new List<string> { "normal" }, ["BossEscortAmount"] = "2" },
                    new() { ["BossEscortType"] = "followerKolontaySecurity", ["BossEscortDifficult"] = new List<string> { "normal" }, ["BossEscortAmount"] = "2" }
                };
                // Kollontay on streets takes one of two fixed zones, drawn uniformly.
                if (onlyVanilla && location == "streets")
                {
                    string[] vanilla = { "ZoneClimova", "ZoneMvd" };
                    zone = vanilla[Random.Shared.Next(vanilla.Length)];
                }
                break;
            case "reshala":
                bossName = "bossBully";
                supportType = "followerBully";
                supportAmount = "4";
                // The zone is drawn uniformly from a fixed list.
                if (onlyVanilla && location == "customs")
                {
                    string[] vanilla = { "ZoneDormitory", "ZoneGasStation", "ZoneScavBase" };
                    zone = vanilla[Random.Shared.Next(vanilla.Length)];
                }
                break;
            case "sanitar":
                bossName = "bossSanitar";
                supportType = "followerSanitar";
                supportAmount = "2";
                if (onlyVanilla && location == "shoreline")
                {
                    string[] vanilla = { "ZonePort", "ZoneGreenHouses", "ZoneSanatorium1", "ZoneGreenHouses", "ZoneSanatorium2" };
                    zone = vanilla[Random.Shared.Next(vanilla.Length)];
                    // On this branch the escort amount is drawn again and replaces the "2" set
                    // above.
                    supportAmount = BSPHelpers.GenerateRandomInteger(2, 3).ToString();
                }
                break;
            case "shturman":
                bossName = "bossKojaniy";
                supportType = "followerKojaniy";
                supportAmount = "2";
                if (onlyVanilla && location == "woods") zone = "ZoneWoodCutter";
                break;
            case "tagilla":
                bossName = "bossTagilla";
                supportType = "followerBully";
                break;
            case "zryachiy":
                bossName = "bossZryachiy";
                supportType = "followerZryachiy";
                supportAmount = "2";
                // On lighthouse with vanilla zones the chance is forced to 100, overriding the
                // drawn chance.
                if (onlyVanilla && location == "lighthouse")
                {
                    zone = "Zone_Island";
                    chance = 100;
                }
                break;
            default:
                // Custom boss name - use directly
                bossName = bossType;
                // A custom boss name escorts with its own type, with amount "0".
                supportType = bossType;
                break;
        }
    }

    /// <summary>
    /// Adds waves copied from one main preset document chosen from the location's main.presets.
    /// Each JSON wave object is converted into a dictionary, difficulty and time are optionally
    /// randomized, and missing flag keys are filled.
    /// </summary>
    private void MainSpawnSystem(
        List<Dictionary<string, object>> spawns,
        string location,
        JsonElement settingsLocations,
        int countRandomChanceToDisableMainPreset,
        ref string mainPresetName)
    {
        // The presets path is read under the location's key in the location settings, e.g.
        // "customs.main.presets".
        var presetsElement = BSPJsonHelper.GetElement(settingsLocations, $"{location}.main.presets");
        if (presetsElement == null) return;

        var weightArray = BSPHelpers.GenerateWeightArray(presetsElement.Value);
        if (weightArray.Count == 0) return;

        // The preset is chosen uniformly by index, as with the generator preset.
        var randomPreset = weightArray[Random.Shared.Next(weightArray.Count)];
        var presetKey = $"{location}/{randomPreset}";

        // The preset is looked up before the suppression check below, so a missing preset still
        // logs a warning even when the main system would have been skipped.
        if (!_configStore.MainPresets.TryGetValue(presetKey, out var presetDoc))
        {
            _logger.Warning($"BSP: Main preset not found: {presetKey}");
            return;
        }

        // A count above 1 means the generator branch disabled the main preset; mainPresetName then
        // stays "disabled".
        if (countRandomChanceToDisableMainPreset > 1) return;

        mainPresetName = randomPreset;
        var preset = presetDoc.RootElement;
        var enableBosses = BSPJsonHelper.GetBool(settingsLocations, $"{location}.main.enableBosses", true);
        // Labs presets keep wave times under Delay, so randomized offsets are applied to that key
        // there.
        var timeKey = location == "labs" ? "Delay" : "Time";

        // Process each boss type from main presets
        var randomizeEl = BSPJsonHelper.GetElement(preset, "randomize");
        var randomizeEnabled = randomizeEl != null && BSPJsonHelper.GetBool(randomizeEl.Value, "enabled");
        // Sections are read in this fixed order, so waves are appended by category before the
        // caller sorts them.
        var bossTypes = new[] { "pmcs", "scavs", "sniperScavs", "bosses", "cultists", "raiders", "rogues", "bloodhounds", "weirdScavs" };

        foreach (var bossType in bossTypes)
        {
            var bosses = BSPJsonHelper.GetElement(preset, bossType);
            if (bosses == null || bosses.Value.ValueKind != JsonValueKind.Array) continue;

            foreach (var bossEl in bosses.Value.EnumerateArray())
            {
                // With enableBosses false, only the bosses section is skipped.
                if (bossType == "bosses" && !enableBosses) continue;

                // Values come from ConvertJsonElement, so numbers are int when they fit and nested
                // arrays are object[].
                var waveDict = new Dictionary<string, object>();
                foreach (var prop in bossEl.EnumerateObject())
                {
                    waveDict[prop.Name] = ConvertJsonElement(prop.Value);
                }

                // Apply randomize overrides
                if (randomizeEnabled && randomizeEl != null)
                {
                    // Randomization is per category; a category missing under randomize keeps its
                    // preset values.
                    var randBoss = BSPJsonHelper.GetElement(randomizeEl.Value, bossType);
                    if (randBoss != null)
                    {
                        var diffEl = BSPJsonHelper.GetElement(randBoss.Value, "difficulty");
                        if (diffEl != null)
                        {
                            var diffs = BSPHelpers.GenerateWeightArray(diffEl.Value);
                            if (diffs.Count > 0)
                            {
                                // Boss and escort difficulty are drawn separately, so they can
                                // differ.
                                waveDict["BossDifficult"] = diffs[Random.Shared.Next(diffs.Count)];
                                waveDict["BossEscortDifficult"] = diffs[Random.Shared.Next(diffs.Count)];
                            }
                        }

                        var spawnMin = BSPJsonHelper.GetInt(randBoss.Value, "spawnDelay.min");
                        var spawnMax = BSPJsonHelper.GetInt(randBoss.Value, "spawnDelay.max");
                        // A fresh offset is drawn for each wave.
                        var delayOffset = BSPHelpers.GenerateRandomInteger(spawnMin, spawnMax);

                        // Apply delay offset to Time or Delay key
                        if (waveDict.TryGetValue(timeKey, out var timeVal) && timeVal is int time)
                        {
                            // Only int times are shifted; a missing or fractional time is left as
                            // it is.
                            var newTime = time + delayOffset;
                            // Bosses, cultists and rogues are floored at -1 and all others at 0.
                            // For example, time 10 with offset -30 gives -20, which becomes -1 for
                            // a boss and 0 for a scav.
                            if (newTime < -1 && (bossType == "bosses" || bossType == "cultists" || bossType == "rogues"))
                                newTime = -1;
                            else if (newTime < 0 && bossType != "bosses" && bossType != "cultists" && bossType != "rogues")
                                newTime = 0;
                            waveDict[timeKey] = newTime;
                        }
                    }
                }

                // Missing flags get defaults: both spawn modes, karma dependence off and map
                // markers off; values given in the preset are kept.
                if (!waveDict.ContainsKey("SpawnMode")) waveDict["SpawnMode"] = new List<string> { "regular", "pve" };
                if (!waveDict.ContainsKey("DependKarma")) waveDict["DependKarma"] = false;
                if (!waveDict.ContainsKey("DependKarmaPVE")) waveDict["DependKarmaPVE"] = false;
                if (!waveDict.ContainsKey("ShowOnTarkovMap")) waveDict["ShowOnTarkovMap"] = false;
                if (!waveDict.ContainsKey("ShowOnTarkovMapPvE")) waveDict["ShowOnTarkovMapPvE"] = false;

                spawns.Add(waveDict);
            }
        }
    }

    /// <summary>
    /// Scales each wave's BossChance by a per-category multiplier, rounds up and clamps into
    /// 0..100. A missing multiplier counts as 1.0, and any BossName not listed, including every
    /// boss, uses the bosses multiplier.
    /// </summary>
    private void SpawnWaveChanceMultiplier(JsonElement settingsManager, List<Dictionary<string, object>> spawns)
    {
        if (!BSPJsonHelper.GetBool(settingsManager, "globalOverrides.spawnWaveChanceMultiplier.enabled")) return;

        foreach (var wave in spawns)
        {
            // Waves without a string BossName or without a BossChance are left alone.
            if (!wave.TryGetValue("BossName", out var bn) || bn is not string bossName) continue;
            if (!wave.TryGetValue("BossChance", out var bcVal)) continue;

            // Convert.ToInt32 accepts the boxed int from generation or main presets and rounds a
            // double.
            var currentChance = Convert.ToInt32(bcVal);
            double multiplier = bossName switch
            {
                "pmcBEAR" => BSPJsonHelper.GetDouble(settingsManager, "globalOverrides.spawnWaveChanceMultiplier.pmcs.bear", 1.0),
                "pmcUSEC" => BSPJsonHelper.GetDouble(settingsManager, "globalOverrides.spawnWaveChanceMultiplier.pmcs.usec", 1.0),
                "assault" => BSPJsonHelper.GetDouble(settingsManager, "globalOverrides.spawnWaveChanceMultiplier.scavs", 1.0),
                "marksman" => BSPJsonHelper.GetDouble(settingsManager, "globalOverrides.spawnWaveChanceMultiplier.sniperScavs", 1.0),
                "sectantPriest" or "sectantWarrior" => BSPJsonHelper.GetDouble(settingsManager, "globalOverrides.spawnWaveChanceMultiplier.cultists", 1.0),
                "exUsec" => BSPJsonHelper.GetDouble(settingsManager, "globalOverrides.spawnWaveChanceMultiplier.rogues", 1.0),
                "pmcBot" => BSPJsonHelper.GetDouble(settingsManager, "globalOverrides.spawnWaveChanceMultiplier.raiders", 1.0),
                "arenaFighterEvent" => BSPJsonHelper.GetDouble(settingsManager, "globalOverrides.spawnWaveChanceMultiplier.bloodhounds", 1.0),
                "crazyAssaultEvent" => BSPJsonHelper.GetDouble(settingsManager, "globalOverrides.spawnWaveChanceMultiplier.weirdScavs", 1.0),
                _ => BSPJsonHelper.GetDouble(settingsManager, "globalOverrides.spawnWaveChanceMultiplier.bosses", 1.0),
            };

            // Example: chance 35 with multiplier 1.5 gives 52.5, rounded up to 53; chance 80 with
            // 2.0 gives 160, clamped to 100.
            var newChance = (int)Math.Ceiling(currentChance * multiplier);
            wave["BossChance"] = Math.Clamp(newChance, 0, 100);
        }
    }

    /// <summary>
    /// Removes PMC waves and scav or marksman waves whose Time is past a per-location cutoff given
    /// in minutes; waves of other bot types are never removed here.
    /// </summary>
    private void ForceStopSpawnWaves(JsonElement settingsManager, List<Dictionary<string, object>> spawns, string location)
    {
        if (!BSPJsonHelper.GetBool(settingsManager, "globalOverrides.forceStopSpawnWaves.enabled")) return;

        // Walking backwards lets RemoveAt drop an entry without shifting the entries still to be
        // visited.
        for (var i = spawns.Count - 1; i >= 0; i--)
        {
            var wave = spawns[i];
            if (!wave.TryGetValue("BossName", out var bn) || bn is not string bossName) continue;
            if (!wave.TryGetValue("Time", out var timeVal)) continue;

            // Waves without a Time key were skipped above, so only Time is compared.
            var time = Convert.ToInt32(timeVal);

            if (bossName is "pmcBEAR" or "pmcUSEC")
            {
                // A missing cutoff defaults to int.MaxValue, which keeps every wave; the long cast
                // keeps the multiplication by 60 from overflowing.
                var cutoff = BSPJsonHelper.GetInt(settingsManager, $"globalOverrides.forceStopSpawnWaves.pmcs.timeInMinutes.{location}", int.MaxValue);
                // Example: a cutoff of 20 minutes is 1200, so a wave at 1250 is removed and one at
                // exactly 1200 stays.
                if (time > (long)cutoff * 60) spawns.RemoveAt(i);
            }
            else if (bossName is "assault" or "marksman")
            {
                var cutoff = BSPJsonHelper.GetInt(settingsManager, $"globalOverrides.forceStopSpawnWaves.scavs.timeInMinutes.{location}", int.MaxValue);
                if (time > (long)cutoff * 60) spawns.RemoveAt(i);
            }
        }
    }

    /// <summary>
    /// Replaces difficulty and chance per bot category when the matching override is enabled;
    /// bosses and any other names have no path and keep their values.
    /// </summary>
    private void ForceBotChanceDifficultyOverrides(JsonElement settingsManager, List<Dictionary<string, object>> spawns)
    {
        foreach (var wave in spawns)
        {
            if (!wave.TryGetValue("BossName", out var bn) || bn is not string bossName) continue;

            string? diffPath = null;
            string? chancePath = null;

            switch (bossName)
            {
                case "pmcBEAR" or "pmcUSEC":
                    diffPath = "globalOverrides.forceBotDifficulty.pmcs";
                    chancePath = "globalOverrides.forceBotChance.pmcs";
                    break;
                case "assault":
                    diffPath = "globalOverrides.forceBotDifficulty.scavs";
                    chancePath = "globalOverrides.forceBotChance.scavs";
                    break;
                case "marksman":
                    diffPath = "globalOverrides.forceBotDifficulty.sniperScavs";
                    chancePath = "globalOverrides.forceBotChance.sniperScavs";
                    break;
                case "sectantPriest" or "sectantWarrior":
                    diffPath = "globalOverrides.forceBotDifficulty.cultists";
                    chancePath = "globalOverrides.forceBotChance.cultists";
                    break;
                case "pmcBot":
                    diffPath = "globalOverrides.forceBotDifficulty.raiders";
                    chancePath = "globalOverrides.forceBotChance.raiders";
                    break;
                case "exUsec":
                    diffPath = "globalOverrides.forceBotDifficulty.rogues";
                    chancePath = "globalOverrides.forceBotChance.rogues";
                    break;
                case "arenaFighterEvent":
                    diffPath = "globalOverrides.forceBotDifficulty.bloodhounds";
                    chancePath = "globalOverrides.forceBotChance.bloodhounds";
                    break;
                case "crazyAssaultEvent":
                    diffPath = "globalOverrides.forceBotDifficulty.weirdScavs";
                    chancePath = "globalOverrides.forceBotChance.weirdScavs";
                    break;
            }

            // The caller checks the globalOverrides.enabled gate; each category also needs its own
            // enabled flag.
            if (diffPath != null && BSPJsonHelper.GetBool(settingsManager, $"{diffPath}.enabled"))
            {
                var diff = BSPJsonHelper.GetString(settingsManager, $"{diffPath}.difficulty");
                // Only the four listed difficulty names are accepted; any other string leaves the
                // wave unchanged.
                if (diff is "easy" or "normal" or "hard" or "impossible")
                {
                    wave["BossDifficult"] = diff;
                    wave["BossEscortDifficult"] = diff;
                }
            }

            if (chancePath != null && BSPJsonHelper.GetBool(settingsManager, $"{chancePath}.enabled"))
            {
                // The -1 default and the range check mean an absent or out-of-range chance changes
                // nothing, while 0 is accepted.
                var chance = BSPJsonHelper.GetInt(settingsManager, $"{chancePath}.chance", -1);
                if (chance >= 0 && chance <= 100) wave["BossChance"] = chance;
            }
        }
    }

    // =======================================================
    // RAID SETTINGS
    // =======================================================

    private void ApplyRaidMaxBots(JsonElement settingsRaids, BotConfig botConfig)
    {
        // Draws one cap per location between the configured min and max and writes it under every
        // database key of that location.
        if (!BSPJsonHelper.GetBool(settingsRaids, "maxBotCap.enabled")) return;

        var maxBotCap = BSPReflection.GetPropertyValue(botConfig, "MaxBotCap", "maxBotCap");
        if (maxBotCap == null) return;

        foreach (var loc in BSPConstants.LocationNames)
        {
            var min = BSPJsonHelper.GetInt(settingsRaids, $"maxBotCap.{loc}.min");
            var max = BSPJsonHelper.GetInt(settingsRaids, $"maxBotCap.{loc}.max");
            // One draw per location is shared by all its variants, so sandbox and sandbox_high get
            // the same cap.
            var newValue = BSPHelpers.GenerateRandomInteger(min, max);

            // Set for all variants of this location
            if (BSPConstants.LocationToDbKeys.TryGetValue(loc, out var variants))
            {
                foreach (var mapKey in variants)
                {
                    // A dictionary cap table is written by key; otherwise the key is used as a
                    // property name.
                    if (maxBotCap is IDictionary dict)
                        dict[mapKey] = newValue;
                    else
                        BSPReflection.TrySetPropertyValue(maxBotCap, mapKey, newValue);
                }
            }
        }
    }

    /// <summary>
    /// Draws a timer per location and writes it to EscapeTimeLimit on each database variant.
    /// </summary>
    private void ApplyRaidTimer(JsonElement settingsRaids, object? locations)
    {
        if (!BSPJsonHelper.GetBool(settingsRaids, "raidTimer.enabled")) return;

        foreach (var loc in BSPConstants.LocationNames)
        {
            var min = BSPJsonHelper.GetInt(settingsRaids, $"raidTimer.{loc}.min");
            var max = BSPJsonHelper.GetInt(settingsRaids, $"raidTimer.{loc}.max");
            // The same draw is used for every variant of the location.
            var timerMinutes = BSPHelpers.GenerateRandomInteger(min, max);

            if (BSPConstants.LocationToDbKeys.TryGetValue(loc, out var variants))
            {
                foreach (var mapKey in variants)
                {
                    var locObj = GetLocationFromLocations(locations, mapKey);
                    if (locObj == null) continue;

                    var baseData = BSPReflection.GetPropertyValue(locObj, "Base", "base");
                    if (baseData == null) continue;

                    BSPReflection.TrySetPropertyValue(baseData, "EscapeTimeLimit", timerMinutes);
                    // exit_access_time is set 20 above the timer, e.g. a timer of 45 gives 65.
                    BSPReflection.TrySetPropertyValue(baseData, "exit_access_time", timerMinutes + 20);
                }
            }
        }
    }

    /// <summary>
    /// Sets the airdrop chance per location under every database key; -1 or an absent value leaves
    /// the vanilla chance.
    /// </summary>
    private void ApplyRaidAirdrops(JsonElement settingsRaids, object? locations)
    {
        if (!BSPJsonHelper.GetBool(settingsRaids, "airdrops.enabled")) return;

        var airdropConfig = _configServer.GetConfig<AirdropConfig>();
        if (airdropConfig == null) return;

        foreach (var loc in BSPConstants.LocationNames)
        {
            var chance = BSPJsonHelper.GetInt(settingsRaids, $"airdrops.chance.{loc}", -1);
            if (chance < 0) continue; // -1 = vanilla (skip)

            // AirdropChancePercent is Dictionary<backendMapName, chance> in AirdropConfig
            var airdropChances = BSPReflection.GetPropertyValue(airdropConfig, "AirdropChancePercent", "airdropChancePercent");
            if (airdropChances == null) continue;

            if (BSPConstants.LocationToDbKeys.TryGetValue(loc, out var variants))
            {
                foreach (var mapKey in variants)
                {
                    // As with the bot caps, a dictionary is written by key and any other object
                    // through a property of that name.
                    if (airdropChances is IDictionary dict)
                        dict[mapKey] = chance;
                    else
                        BSPReflection.TrySetPropertyValue(airdropChances, mapKey, chance);
                }
            }
        }
    }

    // =======================================================
    // BOTS SETTINGS
    // =======================================================

    private void ApplyBotBrainTypes(JsonElement settingsBots, BotConfig botConfig, PmcConfig pmcConfig)
    {
        // Only logs when enabled; neither config passed in is changed.
        if (!BSPJsonHelper.GetBool(settingsBots, "brainTypes.enabled")) return;

        // Brain types are only noted here; nothing is changed
        _logger.Info("BSP: Bot brain types setting noted (may require SPT 4.0 API verification)");
    }

    private void ApplyPmcHostility(JsonElement settingsBots, PmcConfig pmcConfig)
    {
        // -1 is the sentinel for an absent value; 0 is written as a real value.
        var chance = BSPJsonHelper.GetInt(settingsBots, "pmc.hostileFactionChance", -1);
        if (chance < 0) return;

        BSPReflection.TrySetPropertyValue(pmcConfig, "ChanceSameSideIsHostilePercent", chance);
    }

    private void ApplyPmcRelativeLevel(JsonElement settingsBots, PmcConfig pmcConfig)
    {
        // As with hostility, -1 means unset and 0 is a real value.
        var delta = BSPJsonHelper.GetInt(settingsBots, "pmc.botLevelOffset", -1);
        if (delta < 0) return;

        // Max level delta between player and generated bot
        BSPReflection.TrySetPropertyValue(pmcConfig, "BotRelativeLevelDeltaMax", delta);
    }

    // =======================================================
    // RAID SETTINGS - EXTRACTIONS
    // =======================================================

    private void ApplyRaidExtractions(JsonElement settingsRaids, object? locations)
    {
        // The three switches are independent; any one of them being on makes the loop below walk
        // every exit of every location.
        var openAll = BSPJsonHelper.GetBool(settingsRaids, "extractions.openAllRegardlessOfSpawnSide");
        var removeRestrictions = BSPJsonHelper.GetBool(settingsRaids, "extractions.removeRestrictions");
        var allAlways = BSPJsonHelper.GetBool(settingsRaids, "extractions.allAlwaysAvailable");
        if (!openAll && !removeRestrictions && !allAlways) return;

        // Unlike the other methods, this walks every key of the locations table instead of a
        // BSPConstants list, skipping the "base" entry.
        foreach (var (mapKey, _) in BSPReflection.EnumerateDictionary(locations))
        {
            if (string.Equals(mapKey, "base", StringComparison.OrdinalIgnoreCase)) continue;

            var location = GetLocationFromLocations(locations, mapKey);
            if (location == null) continue;

            var baseData = BSPReflection.GetPropertyValue(location, "Base", "base");
            if (baseData == null) continue;

            var exits = BSPReflection.GetListProperty(baseData, "Exits", "exits");
            if (exits == null) continue;

            // The exit objects are changed in place.
            foreach (var extract in exits)
            {
                if (extract == null) continue;
                var exitName = BSPReflection.GetPropertyValue(extract, "Name", "name")?.ToString() ?? "";

                // Open all regardless of spawn side
                if (openAll)
                {
                    // Entry point strings are fixed per map key; maps not listed keep their entry
                    // points.
                    string? entryPoints = mapKey.ToLowerInvariant() switch
                    {
                        "bigmap" => "Customs,Boiler Tanks",
                        "interchange" => "MallSE,MallNW",
                        "lighthouse" => "Tunnel,North",
                        "sandbox" or "sandbox_high" => "west,east",
                        "shoreline" => "Village,Riverside",
                        "tarkovstreets" => "E1_2,E2_3,E3_4,E4_5,E5_6,E6_1",
                        "woods" => "House,Old Station",
                        _ => null
                    };
                    if (entryPoints != null)
                        BSPReflection.TrySetPropertyValue(extract, "EntryPoints", entryPoints);
                }

                // Remove restrictions (lab_Vent is the one lab exit included)
                if (removeRestrictions && ((exitName != "EXFIL_Train" && !exitName.Contains("lab")) || exitName == "lab_Vent"))
                {
                    // The test is case-sensitive: "EXFIL_Train" and any name containing "lab" keep
                    // their requirements, except "lab_Vent", which is opened like the others.
                    BSPReflection.TrySetPropertyValue(extract, "PassageRequirement", "None");
                    BSPReflection.TrySetPropertyValue(extract, "ExfiltrationType", "Individual");
                    BSPReflection.TrySetPropertyValue(extract, "Id", "");
                    BSPReflection.TrySetPropertyValue(extract, "Count", 0);
                    BSPReflection.TrySetPropertyValue(extract, "RequirementTip", "");
                }

                // All always available
                if (allAlways && exitName != "EXFIL_Train")
                {
                    // Every exit except the train gets chance 100, independently of the other two
                    // switches.
                    BSPReflection.TrySetPropertyValue(extract, "Chance", 100);
                }
            }
        }
    }

    // =======================================================
    // SHARED HELPERS
    // =======================================================

    private object? GetLocationFromLocations(object? locations, string mapKey)
    {
        // A null table gives null, so callers treat it like a missing map.
        if (locations == null) return null;

        // A linear scan ignoring case, so "Bigmap" matches "bigmap"; the first match wins.
        foreach (var (key, value) in BSPReflection.EnumerateDictionary(locations))
        {
            if (string.Equals(key, mapKey, StringComparison.OrdinalIgnoreCase))
                return value;
        }

        return null;
    }

    /// <summary>
    /// Converts a JSON value into the plain .NET values the later steps work with: strings, int or
    /// double, bool, null, object[] for arrays and a Dictionary for objects.
    /// </summary>
    private static object? ConvertJsonElement(JsonElement element)
    {
        // Numbers prefer int, e.g. 5 gives int 5 and 2.5 gives double 2.5, while 3000000000 does
        // not fit an int and becomes a double; the int preference lets the Time sort and the
        // offset check see int values.
        return element.ValueKind switch
        {
            JsonValueKind.String => element.GetString(),
            JsonValueKind.Number => element.TryGetInt32(out var i) ? i : element.TryGetDouble(out var d) ? d : (object?)element.ToString(),
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.Null => null,
            JsonValueKind.Array => ConvertJsonArray(element),
            JsonValueKind.Object => ConvertJsonObject(element),
            _ => element.ToString()
        };
    }

    /// <summary>
    /// Element order is kept.
    /// </summary>
    private static object[] ConvertJsonArray(JsonElement element)
    {
        return element.EnumerateArray().Select(ConvertJsonElement).ToArray();
    }

    /// <summary>
    /// If a property name appears twice, the last value wins.
    /// </summary>
    private static Dictionary<string, object?> ConvertJsonObject(JsonElement element)
    {
        var dict = new Dictionary<string, object?>();
        foreach (var prop in element.EnumerateObject())
        {
            dict[prop.Name] = ConvertJsonElement(prop.Value);
        }
        return dict;
    }

    /// <summary>
    /// Runs one step and, on failure, logs the message and stack trace under the given label and
    /// swallows the exception, so the caller goes on with its next step.
    /// </summary>
    private void TryCatch(Action action, string context)
    {
        try { action(); }
        catch (Exception e) { _logger.Error($"BSP: Error in {context}: {e.Message}\n{e.StackTrace}"); }
    }
}
