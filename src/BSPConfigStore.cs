/*
 * Loads the mod's JSON configuration into parsed documents when the store is constructed and holds
 * them for other code to read. The mod folder comes from the executing assembly, and the config,
 * db and logs paths are built from it. settingsManager.json is read first, and its settingsFolder
 * value picks the subfolder for the eight settings files; after that, init.json and each
 * location's preset folders are read. Reload and Dispose both release every held document through
 * DisposeAll, so callers must not keep JsonElements from an earlier load after either call.
 */
using System.Reflection;
using SPTarkov.DI.Annotations;
using SPTarkov.Server.Core.Helpers;
using SPTarkov.Server.Core.Models.Utils;
using System.Text.Json;

namespace BetterSpawnsPlus.Server;

[Injectable(InjectionType.Scoped)]
public class BSPConfigStore : IDisposable
{
    private readonly ISptLogger<BSPConfigStore> _logger;

    public string ModPath { get; private set; } = string.Empty;
    public string ConfigRoot { get; private set; } = string.Empty;
    public string DbRoot { get; private set; } = string.Empty;
    public string LogsRoot { get; private set; } = string.Empty;

    /// <summary>
    /// Each document is null when its file is missing or fails to parse, and again after
    /// DisposeAll, so readers have to check before touching RootElement.
    /// </summary>
    public JsonDocument? SettingsManager { get; private set; }
    public JsonDocument? SettingsBots { get; private set; }
    public JsonDocument? SettingsHideout { get; private set; }
    public JsonDocument? SettingsItems { get; private set; }
    public JsonDocument? SettingsLocations { get; private set; }
    public JsonDocument? SettingsLoot { get; private set; }
    public JsonDocument? SettingsPlayer { get; private set; }
    public JsonDocument? SettingsRaids { get; private set; }
    public JsonDocument? SettingsTraders { get; private set; }
    public JsonDocument? InitJson { get; private set; }

    /// <summary>
    /// A key is the location name, a slash and the file name without extension, for example
    /// customs/default for db/locations/customs/spawnGenerator/presets/default.json, and lookups
    /// ignore case.
    /// </summary>
    public IReadOnlyDictionary<string, JsonDocument> SpawnGeneratorPresets { get; private set; }
        = new Dictionary<string, JsonDocument>(StringComparer.OrdinalIgnoreCase);
    public IReadOnlyDictionary<string, JsonDocument> MainPresets { get; private set; }
        = new Dictionary<string, JsonDocument>(StringComparer.OrdinalIgnoreCase);

    public bool IsLoaded { get; private set; }

    public BSPConfigStore(ISptLogger<BSPConfigStore> logger, ModHelper modHelper)
    {
        _logger = logger;

        // ModPath is whatever ModHelper reports for the assembly holding this constructor, and the
        // three roots below are subfolders of it.
        ModPath = modHelper.GetAbsolutePathToModFolder(Assembly.GetExecutingAssembly());
        ConfigRoot = Path.Combine(ModPath, "config");
        DbRoot = Path.Combine(ModPath, "db");
        LogsRoot = Path.Combine(ModPath, "logs");

        _logger.Info($"BSP: ModPath = {ModPath}");
        _logger.Info($"BSP: ConfigRoot = {ConfigRoot}");
        _logger.Info($"BSP: DbRoot = {DbRoot}");

        // Because loading runs inside the constructor, a missing or unparsable JSON file is logged
        // and left null rather than making construction fail.
        LoadAll();
        IsLoaded = SettingsManager != null;
        _logger.Info($"BSP: IsLoaded = {IsLoaded}");
    }

    /// <summary>
    /// False when there is no manager document or when modEnabled is absent or not a JSON boolean;
    /// the key is matched case-insensitively by BSPJsonHelper.
    /// </summary>
    public bool ModEnabled => SettingsManager != null
        && BSPJsonHelper.GetBool(SettingsManager.RootElement, "modEnabled", false);

    /// <summary>
    /// Falls back to settings_LikeLiveTarkov when there is no manager document or no settingsFolder
    /// key; a non-string value is used as its raw JSON text, since GetString returns ToString for
    /// other kinds.
    /// </summary>
    public string SettingsFolder => SettingsManager != null
        ? (BSPJsonHelper.GetString(SettingsManager.RootElement, "settingsFolder") ?? "settings_LikeLiveTarkov")
        : "settings_LikeLiveTarkov";

    public void Reload()
    {
        // Old documents are disposed and dropped before new ones load, so a failed load leaves
        // every property empty rather than pointing at disposed documents.
        DisposeAll();
        LoadAll();
        // As in the constructor, IsLoaded follows only the manager document, so it turns false if
        // settingsManager.json has gone missing or broken since the last load.
        IsLoaded = SettingsManager != null;
    }

    public void Dispose()
    {
        DisposeAll();
    }

    // ==================== PRIVATE ====================

    private void LoadAll()
    {
        SettingsManager = LoadJson(Path.Combine(ConfigRoot, "settingsManager.json"));
        // Without the manager file the settings folder is unknown, so nothing else is loaded and
        // the other documents stay empty.
        if (SettingsManager == null)
        {
            _logger.Error("BSP: Failed to load settingsManager.json");
            return;
        }

        // SettingsFolder reads the SettingsManager that was just assigned, so for example
        // settingsFolder "myProfile" makes the files below come from config/myProfile/.
        var folder = SettingsFolder;
        var settingsPath = Path.Combine(ConfigRoot, folder);
        _logger.Info($"BSP: Loading settings from folder: {folder}");

        SettingsBots = LoadJson(Path.Combine(settingsPath, "bots.json"));
        SettingsHideout = LoadJson(Path.Combine(settingsPath, "hideout.json"));
        SettingsItems = LoadJson(Path.Combine(settingsPath, "items.json"));
        SettingsLocations = LoadJson(Path.Combine(settingsPath, "locations.json"));
        SettingsLoot = LoadJson(Path.Combine(settingsPath, "loot.json"));
        SettingsPlayer = LoadJson(Path.Combine(settingsPath, "player.json"));
        SettingsRaids = LoadJson(Path.Combine(settingsPath, "raids.json"));
        SettingsTraders = LoadJson(Path.Combine(settingsPath, "traders.json"));
        InitJson = LoadJson(Path.Combine(DbRoot, "locations", "init.json"));

        LoadAllPresets();
    }

    /// <summary>
    /// Scans a spawnGenerator and a main preset folder for each name in BSPConstants.LocationNames
    /// and parses every .json file found; absent folders are skipped, and a file that fails to
    /// parse is logged and left out while the rest still load.
    /// </summary>
    private void LoadAllPresets()
    {
        var sgPresets = new Dictionary<string, JsonDocument>(StringComparer.OrdinalIgnoreCase);
        var mainPresets = new Dictionary<string, JsonDocument>(StringComparer.OrdinalIgnoreCase);

        foreach (var locationName in BSPConstants.LocationNames)
        {
            var sgPath = Path.Combine(DbRoot, "locations", locationName, "spawnGenerator", "presets");
            if (Directory.Exists(sgPath))
            {
                foreach (var file in Directory.EnumerateFiles(sgPath, "*.json"))
                {
                    try
                    {
                        // The location prefix keeps same-named files in different locations apart,
                        // for example customs/x and woods/x.
                        var key = locationName + "/" + Path.GetFileNameWithoutExtension(file);
                        sgPresets[key] = JsonDocument.Parse(File.ReadAllText(file));
                    }
                    catch (Exception ex)
                    {
                        _logger.Error($"BSP: Failed to parse SG preset {file}: {ex.Message}");
                    }
                }
            }

            var mainPath = Path.Combine(DbRoot, "locations", locationName, "main", "presets");
            if (Directory.Exists(mainPath))
            {
                foreach (var file in Directory.EnumerateFiles(mainPath, "*.json"))
                {
                    try
                    {
                        var key = locationName + "/" + Path.GetFileNameWithoutExtension(file);
                        mainPresets[key] = JsonDocument.Parse(File.ReadAllText(file));
                    }
                    catch (Exception ex)
                    {
                        _logger.Error($"BSP: Failed to parse main preset {file}: {ex.Message}");
                    }
                }
            }
        }

        SpawnGeneratorPresets = sgPresets;
        MainPresets = mainPresets;
        _logger.Info($"BSP: Loaded {sgPresets.Count} SG presets, {mainPresets.Count} main presets");
    }

    /// <summary>
    /// Returns null instead of throwing, logging a warning for a missing file and an error for a
    /// read or parse failure, which lets LoadAll carry on past bad files.
    /// </summary>
    private JsonDocument? LoadJson(string path)
    {
        if (!File.Exists(path))
        {
            _logger.Warning($"BSP: Missing config file: {path}");
            return null;
        }

        try
        {
            return JsonDocument.Parse(File.ReadAllText(path));
        }
        catch (Exception ex)
        {
            _logger.Error($"BSP: Failed to parse config file: {path}. Error: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Each document is disposed before its reference is cleared, so a second call finds only nulls
    /// and empty tables and disposes nothing twice.
    /// </summary>
    private void DisposeAll()
    {
        SettingsManager?.Dispose();
        SettingsBots?.Dispose();
        SettingsHideout?.Dispose();
        SettingsItems?.Dispose();
        SettingsLocations?.Dispose();
        SettingsLoot?.Dispose();
        SettingsPlayer?.Dispose();
        SettingsRaids?.Dispose();
        SettingsTraders?.Dispose();
        InitJson?.Dispose();
        SettingsManager = SettingsBots = SettingsHideout = SettingsItems = SettingsLocations = SettingsLoot
            = SettingsPlayer = SettingsRaids = SettingsTraders = InitJson = null;

        // Disposes presets from the previous load and leaves empty tables until the next load.
        foreach (var doc in SpawnGeneratorPresets.Values) doc?.Dispose();
        foreach (var doc in MainPresets.Values) doc?.Dispose();
        SpawnGeneratorPresets = MainPresets = new Dictionary<string, JsonDocument>(StringComparer.OrdinalIgnoreCase);
    }
}
