// Stand-in for the game server's library: its logger, helpers, servers and callbacks, with only the
// members that the mod calls. The database and configs are read from the JSON files under
// serverdata/, beside this dll.
using System.Reflection;
using System.Text.Json;
using SPTarkov.DI.Annotations;
using SPTarkov.Server.Core.Models.Common;
using SPTarkov.Server.Core.Models.Eft.Common;
using SPTarkov.Server.Core.Models.Spt.Config;
using SPTarkov.Server.Core.Models.Spt.Server;
using SPTarkov.Server.Core.Servers;
using SPTarkov.Server.Core.Utils;

namespace SPTarkov.Server.Core.Models.Utils
{
    public interface ISptLogger<T>
    {
        void Info(string data);
        void Warning(string data);
        void Error(string data);
        void Success(string data);
    }

    public class SptLogger<T> : ISptLogger<T>
    {
        public void Info(string data) => Write("info", data);
        public void Warning(string data) => Write("warning", data);
        public void Error(string data) => Write("error", data);
        public void Success(string data) => Write("success", data);

        private static void Write(string level, string data) => Console.WriteLine($"[{level}] {typeof(T).Name}: {data}");
    }
}

namespace SPTarkov.Server.Core.Helpers
{
    [Injectable(InjectionType.Singleton)]
    public class ModHelper
    {
        public string GetAbsolutePathToModFolder(Assembly modAssembly) => Path.GetDirectoryName(modAssembly.Location)!;
    }
}

namespace SPTarkov.Server.Core.Utils
{
    [Injectable(InjectionType.Singleton)]
    public class HttpResponseUtil
    {
        public string GetBody<T>(T data) => JsonSerializer.Serialize(new { err = 0, errmsg = (string?)null, data });

        public string NullResponse() => GetBody<object?>(null);
    }
}

namespace SPTarkov.Server.Core.Callbacks
{
    [Injectable(InjectionType.Singleton)]
    public class LocationCallbacks(HttpResponseUtil httpResponseUtil, DatabaseServer databaseServer)
    {
        /// <summary>
        /// In this stub the URL and session id are ignored and the answer is the database location
        /// table as it stands, whereas the server's own callback answers with location data
        /// generated for the session.
        /// </summary>
        public string GetLocationData(string url, EmptyRequestData info, MongoId sessionId)
            => httpResponseUtil.GetBody(databaseServer.GetTables().Locations);
    }
}

namespace SPTarkov.Server.Core.Servers
{
    internal static class ServerData
    {
        private static readonly JsonSerializerOptions _options = new() { PropertyNameCaseInsensitive = true };

        public static string PathOf(params string[] parts)
            => Path.Combine([Path.GetDirectoryName(typeof(ServerData).Assembly.Location)!, "serverdata", .. parts]);

        public static object Read(string file, Type type) => JsonSerializer.Deserialize(File.ReadAllText(file), type, _options)!;
    }

    [Injectable(InjectionType.Singleton)]
    public class DatabaseServer
    {
        private readonly DatabaseTables _tables = new();

        public DatabaseServer()
        {
            foreach (var file in Directory.EnumerateFiles(ServerData.PathOf("locations"), "*.json"))
            {
                var locationBase = (LocationBase)ServerData.Read(file, typeof(LocationBase));
                _tables.Locations[Path.GetFileNameWithoutExtension(file)] = new Location { Base = locationBase };
            }
        }

        public DatabaseTables GetTables() => _tables;
    }

    [Injectable(InjectionType.Singleton)]
    public class ConfigServer
    {
        private readonly Dictionary<Type, object> _configs = [];

        public ConfigServer()
        {
            foreach (var type in new[] { typeof(BotConfig), typeof(PmcConfig), typeof(LocationConfig), typeof(AirdropConfig) })
            {
                _configs[type] = ServerData.Read(ServerData.PathOf("configs", type.Name + ".json"), type);
            }
        }

        public T GetConfig<T>() => (T)_configs[typeof(T)];
    }
}
