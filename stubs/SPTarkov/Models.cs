// Stand-in for the game server's library: the request, database and config models, with only the
// members that the mod reads or writes. The values come from the JSON files under serverdata/.
using System.Text.Json;

namespace SPTarkov.Server.Core.Models.Utils
{
    public interface IRequestData;
}

namespace SPTarkov.Server.Core.Models.Common
{
    /// <summary>
    /// An empty struct in this stub, so every session id that reaches a route is the same default
    /// value, whereas the server's own MongoId carries an id.
    /// </summary>
    public readonly struct MongoId;
}

namespace SPTarkov.Server.Core.Models.Eft.Common
{
    using SPTarkov.Server.Core.Models.Utils;

    public record EmptyRequestData : IRequestData;

    public class Location
    {
        public LocationBase Base { get; set; } = new();
    }

    public class LocationBase
    {
        public bool NewSpawn { get; set; }
        public bool OldSpawn { get; set; }
        public bool OfflineNewSpawn { get; set; }
        public bool OfflineOldSpawn { get; set; }
        public string OpenZones { get; set; } = "";
        public int EscapeTimeLimit { get; set; }
        // Named as the mod writes it.
        public int exit_access_time { get; set; }
        public List<JsonElement> Waves { get; set; } = [];
        public List<BossLocationSpawn> BossLocationSpawn { get; set; } = [];
        public List<Exit> Exits { get; set; } = [];
    }

    public class BossLocationSpawn
    {
        public string BossName { get; set; } = "";
        public double BossChance { get; set; }
        public string BossZone { get; set; } = "";
        public bool IsBossPlayer { get; set; }
        public string BossDifficulty { get; set; } = "";
        public string BossEscortType { get; set; } = "";
        public string BossEscortDifficulty { get; set; } = "";
        public string BossEscortAmount { get; set; } = "";
        public int Time { get; set; }
        public List<BossSupport> Supports { get; set; } = [];
        public string TriggerId { get; set; } = "";
        public string TriggerName { get; set; } = "";
        public int Delay { get; set; }
        public bool IsRandomTimeSpawn { get; set; }
        public bool ForceSpawn { get; set; }
        public bool IgnoreMaxBots { get; set; }
        public bool DependKarma { get; set; }
        public bool DependKarmaPVE { get; set; }
        public bool ShowOnTarkovMap { get; set; }
        public bool ShowOnTarkovMapPvE { get; set; }
        public List<string> SpawnMode { get; set; } = [];
    }

    public class BossSupport
    {
        public string BossEscortType { get; set; } = "";
        public List<string> BossEscortDifficult { get; set; } = [];
        public string BossEscortAmount { get; set; } = "";
    }

    public class Exit
    {
        public string Name { get; set; } = "";
        public string EntryPoints { get; set; } = "";
        public string PassageRequirement { get; set; } = "";
        public string ExfiltrationType { get; set; } = "";
        public string Id { get; set; } = "";
        public int Count { get; set; }
        public string RequirementTip { get; set; } = "";
        public double Chance { get; set; }
    }
}

namespace SPTarkov.Server.Core.Models.Spt.Server
{
    using SPTarkov.Server.Core.Models.Eft.Common;

    public class DatabaseTables
    {
        public Dictionary<string, Location> Locations { get; } = [];
    }
}

namespace SPTarkov.Server.Core.Models.Spt.Config
{
    public class BotConfig
    {
        public Dictionary<string, int> MaxBotCap { get; set; } = [];
    }

    public class PmcConfig
    {
        // Map, then bot type.
        public Dictionary<string, Dictionary<string, MinMax>> ConvertIntoPmcChance { get; set; } = [];
        public int ChanceSameSideIsHostilePercent { get; set; }
        public int BotRelativeLevelDeltaMax { get; set; }
    }

    public class MinMax
    {
        public double Min { get; set; }
        public double Max { get; set; }
    }

    public class LocationConfig
    {
        public EnabledSetting SplitWaveIntoSingleSpawnsSettings { get; set; } = new();
        public EnabledSetting RogueLighthouseSpawnTimeSettings { get; set; } = new();
        public EnabledSetting FixEmptyBotWavesSettings { get; set; } = new();
        public bool AddOpenZonesToAllMaps { get; set; }
        public bool AddCustomBotWavesToMaps { get; set; }
        public bool EnableBotTypeLimits { get; set; }
    }

    public class EnabledSetting
    {
        public bool Enabled { get; set; }
    }

    public class AirdropConfig
    {
        public Dictionary<string, int> AirdropChancePercent { get; set; } = [];
    }
}
