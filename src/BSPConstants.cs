/*
 * Holds shared string constants and lookup tables: bot role identifiers as compile-time constants,
 * plus static tables of location names, their database keys, convertible and PMC bot types, and
 * open zone names per database key. BSPConfigStore walks LocationNames to find preset folders, so
 * a location left out of that array gets no presets loaded. The dictionaries compare keys ignoring
 * case, while the arrays hold plain strings and leave matching rules to their readers.
 * LocationToPrimaryDbKey holds the first entry of each LocationToDbKeys array; for example,
 * groundzero maps to sandbox, taken from sandbox and sandbox_high.
 */
namespace BetterSpawnsPlus.Server;

/// <summary>
/// Bot type constants used throughout Better Spawns Plus.
/// </summary>
public static class BSPConstants
{
    // PMC
    public const string BotBear = "pmcBEAR";
    /// <summary>
    /// Being const, these values are copied into any assembly that references them when it is
    /// compiled, so changing a value here means rebuilding that code too. PmcBotTypes holds the
    /// same two values in lower case, so only a case-insensitive comparison matches them.
    /// </summary>
    public const string BotUsec = "pmcUSEC";

    // Scav
    public const string BotScav = "assault";
    /// <summary>
    /// Constant names and values differ, so code that searches for a role string has to use the
    /// value, for example marksman, not the constant name.
    /// </summary>
    public const string BotSniperScav = "marksman";
    /// <summary>
    /// ConversionBotTypes spells this value in lower case as crazyassaultevent, and BotScav is the
    /// only member of that array taken from a constant.
    /// </summary>
    public const string BotWeirdScav = "crazyAssaultEvent";

    // Cultists
    public const string BotCultistPriest = "sectantPriest";
    /// <summary>
    /// The five values in this group all start with sectant, while the constant names mix two
    /// prefixes, BotCultist and BotSectant.
    /// </summary>
    public const string BotCultistWarrior = "sectantWarrior";
    public const string BotSectantOni = "sectantOni";
    public const string BotSectantPredvestnik = "sectantPredvestnik";
    public const string BotSectantPrizrak = "sectantPrizrak";

    // Raiders/rogues
    public const string BotRaider = "pmcBot";
    /// <summary>
    /// Both this value and BotRaider's appear in ConversionBotTypes in lower case, as exusec and
    /// pmcbot.
    /// </summary>
    public const string BotRogue = "exUsec";

    // Boss bots
    public const string BotBloodhound = "arenaFighterEvent";
    /// <summary>
    /// BotBloodhound just above holds arenaFighterEvent, which ConversionBotTypes lists in lower
    /// case, so it counts among the convertible types even though it sits in this group.
    /// </summary>
    public const string BotGifter = "gifter";
    public const string BotPeacemaker = "peacemaker";
    public const string BotPartisan = "bossPartisan";
    public const string BotShooterBtr = "shooterBtr";
    /// <summary>
    /// Here the follower value repeats the boss value's suffix with a follower prefix, bossBully
    /// and followerBully; nothing but position in this file ties them together.
    /// </summary>
    public const string BotReshala = "bossBully";
    public const string BotReshalaFollower = "followerBully";
    /// <summary>
    /// The three follower values below add Assault, Scout or Security after followerGluhar, and the
    /// constant names spell the name differently from the values.
    /// </summary>
    public const string BotGlukhar = "bossGluhar";
    public const string BotGlukharAssaultFollower = "followerGluharAssault";
    public const string BotGlukharScoutFollower = "followerGluharScout";
    public const string BotGlukharSecurityFollower = "followerGluharSecurity";
    public const string BotKilla = "bossKilla";
    public const string BotTagilla = "bossTagilla";
    public const string BotSanitar = "bossSanitar";
    public const string BotSanitarFollower = "followerSanitar";
    /// <summary>
    /// The constant name and the value use different words, so string lookups must use bossKojaniy.
    /// </summary>
    public const string BotShturman = "bossKojaniy";
    public const string BotShturmanFollower = "followerKojaniy";
    /// <summary>
    /// Four related values follow, and the two close guards differ only by their trailing digit.
    /// </summary>
    public const string BotKaban = "bossBoar";
    public const string BotKabanGuardFollower = "followerBoar";
    public const string BotKabanGuardClose1 = "followerBoarClose1";
    public const string BotKabanGuardClose2 = "followerBoarClose2";
    public const string BotKabanSniper = "bossBoarSniper";
    /// <summary>
    /// BotBigpipe and BotBirdeye below carry a follower prefix, but nothing in this class pairs
    /// them with a boss other than their position.
    /// </summary>
    public const string BotKnight = "bossKnight";
    public const string BotBigpipe = "followerBigPipe";
    public const string BotBirdeye = "followerBirdEye";
    public const string BotKollontay = "bossKolontay";
    public const string BotKollontayAssault = "followerKolontayAssault";
    public const string BotKollontaySecurity = "followerKolontaySecurity";
    public const string BotZryachiy = "bossZryachiy";
    public const string BotZryachiyFollower = "followerZryachiy";
    /// <summary>
    /// The three Agro values are separate identifiers from bossKilla and bossTagilla, so code
    /// matching exact strings treats them as different types.
    /// </summary>
    public const string BotKillaAgro = "bossKillaAgro";
    public const string BotTagillaAgro = "bossTagillaAgro";
    public const string BotTagillaHelperAgro = "tagillaHelperAgro";

    // Zombie/creature bots
    public const string BotInfectedAssault = "infectedAssault";
    /// <summary>
    /// All five infected values share the infected prefix, and BotInfectedTagilla is distinct from
    /// both bossTagilla and bossTagillaAgro.
    /// </summary>
    public const string BotInfectedCivil = "infectedCivil";
    public const string BotInfectedLaborant = "infectedLaborant";
    public const string BotInfectedPmc = "infectedPmc";
    public const string BotInfectedTagilla = "infectedTagilla";
    /// <summary>
    /// BotRavangeZryachiy holds ravangeZryachiyEvent, a separate value from both bossZryachiy and
    /// followerZryachiy.
    /// </summary>
    public const string BotSpiritSpring = "spiritSpring";
    public const string BotSpiritWinter = "spiritWinter";
    public const string BotRavangeZryachiy = "ravangeZryachiyEvent";

    /// <summary>All location names BSP tracks.</summary>
    public static readonly string[] LocationNames =
    {
        "customs", "factory", "groundzero", "interchange", "labs",
        "labyrinth", "lighthouse", "reserve", "shoreline", "streets", "woods"
    };

    /// <summary>
    /// DB keys for each location name.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string[]> LocationToDbKeys
        = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
    {
        ["customs"] = new[] { "bigmap" },
        ["factory"] = new[] { "factory4_day", "factory4_night" },
        ["groundzero"] = new[] { "sandbox", "sandbox_high" },
        ["interchange"] = new[] { "interchange" },
        ["labs"] = new[] { "laboratory" },
        ["labyrinth"] = new[] { "labyrinth" },
        ["lighthouse"] = new[] { "lighthouse" },
        ["reserve"] = new[] { "rezervbase" },
        ["shoreline"] = new[] { "shoreline" },
        ["streets"] = new[] { "tarkovstreets" },
        ["woods"] = new[] { "woods" }
    };

    /// <summary>All DB keys across all locations.</summary>
    public static readonly string[] AltLocationNames =
    {
        "bigmap", "factory4_day", "factory4_night", "sandbox", "sandbox_high",
        "interchange", "laboratory", "labyrinth", "lighthouse", "rezervbase",
        "shoreline", "tarkovstreets", "woods"
    };

    /// <summary>
    /// Primary DB key per location name (used when a single key is needed).
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> LocationToPrimaryDbKey
        = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["customs"] = "bigmap",
        ["factory"] = "factory4_day",
        ["groundzero"] = "sandbox",
        ["interchange"] = "interchange",
        ["labs"] = "laboratory",
        ["labyrinth"] = "labyrinth",
        ["lighthouse"] = "lighthouse",
        ["reserve"] = "rezervbase",
        ["shoreline"] = "shoreline",
        ["streets"] = "tarkovstreets",
        ["woods"] = "woods"
    };

    /// <summary>
    /// Bot types that can be converted to other types by the bot conversion feature.
    /// </summary>
    public static readonly string[] ConversionBotTypes =
    {
        "arenafighterevent", "arenafighter", "cursedassault", "pmcbot",
        "exusec", BotScav, "crazyassaultevent"
    };

    /// <summary>
    /// PMC bot types that need special handling.
    /// </summary>
    public static readonly string[] PmcBotTypes =
    {
        "pmcbear", "pmcusec"
    };

    /// <summary>
    /// Open zone mappings per location DB key.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string[]> OpenZonesMap
        = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
    {
        ["bigmap"] = new[]
        {
            "ZoneBlockPost", "ZoneBlockPostSniper", "ZoneBlockPostSniper3",
            "ZoneBrige", "ZoneCrossRoad", "ZoneCustoms", "ZoneDormitory",
            "ZoneFactoryCenter", "ZoneFactorySide", "ZoneGasStation",
            "ZoneOldAZS", "ZoneSnipeBrige", "ZoneSnipeFactory",
            "ZoneSnipeTower", "ZoneTankSquare", "ZoneWade"
        },
        ["factory4_day"] = new[] { "BotZone" },
        ["factory4_night"] = new[] { "BotZone" },
        ["interchange"] = new[]
        {
            "ZoneCenter", "ZoneCenterBot", "ZoneGoshan", "ZoneIDEA",
            "ZoneIDEAPark", "ZoneOLI", "ZoneOLIPark", "ZonePowerStation",
            "ZoneRoad", "ZoneTrucks"
        },
        ["laboratory"] = new[] { "BotZoneFloor1", "BotZoneFloor2" },
        ["labyrinth"] = new[] { "BotZone" },
        ["lighthouse"] = new[]
        {
            "Zone_Bridge", "Zone_Chalet", "Zone_Containers",
            "Zone_DestroyedHouse", "Zone_Island", "Zone_LongRoad",
            "Zone_OldHouse", "Zone_Rocks", "Zone_SniperPeak", "Zone_Village"
        },
        ["rezervbase"] = new[]
        {
            "ZoneBarrack", "ZoneBunkerStorage", "ZonePTOR1",
            "ZonePTOR2", "ZoneRailStrorage", "ZoneSubStorage"
        },
        ["sandbox"] = new[] { "ZoneSandbox", "ZoneSandSnipeCenter" },
        ["sandbox_high"] = new[] { "ZoneSandbox", "ZoneSandSnipeCenter" },
        ["shoreline"] = new[]
        {
            "ZoneBunkeSniper", "ZoneBusStation", "ZoneForestSpawn",
            "ZoneForestTruck", "ZoneGasStation", "ZoneIsland",
            "ZoneMeteoStation", "ZonePort", "ZonePowerStation",
            "ZonePowerStationSniper", "ZoneRailWays", "ZoneSanatorium1",
            "ZoneSanatorium2", "ZoneSmuglers"
        },
        ["tarkovstreets"] = new[]
        {
            "ZoneCarShowroom", "ZoneCinema", "ZoneConcordia_1",
            "ZoneConcordiaParking", "ZoneConstruction", "ZoneFactory",
            "ZoneHotel_1", "ZoneHotel_2", "ZoneSnipeBuilding",
            "ZoneSnipeCarShowroom", "ZoneSnipeCinema", "ZoneSnipeSW01",
            "ZoneSW01"
        },
        ["woods"] = new[]
        {
            "ZoneBigRocks", "ZoneBrokenVill", "ZoneClearVill",
            "ZoneHighRocks", "ZoneHouse", "ZoneMiniHouse",
            "ZoneRedHouse", "ZoneRoad", "ZoneScavBase2", "ZoneWoodCutter"
        }
    };
}
