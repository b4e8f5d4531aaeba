using System.Text.Json.Nodes;
using Microsoft.Extensions.DependencyInjection;
using SPTarkov.Server;
using SPTarkov.Server.Core.Models.Eft.Common;
using SPTarkov.Server.Core.Servers;

// Tests edit the files beside the mod's dll and read the console, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BetterSpawnsPlus.Server.Tests;

/// <summary>Replaces, or with null content deletes, a file beside the mod's dll until disposed.</summary>
public sealed class EditedFile : IDisposable
{
    private readonly string _path;
    private readonly string _original;

    public EditedFile(string relativePath, string? content)
    {
        _path = Path.Combine(AppContext.BaseDirectory, relativePath);
        _original = File.ReadAllText(_path);
        if (content == null) File.Delete(_path);
        else File.WriteAllText(_path, content);
    }

    public EditedFile(string relativePath, Action<JsonNode> edit) : this(relativePath, Edited(relativePath, edit))
    {
    }

    public void Dispose() => File.WriteAllText(_path, _original);

    private static string Edited(string relativePath, Action<JsonNode> edit)
    {
        var node = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, relativePath)))!;
        edit(node);
        return node.ToJsonString();
    }
}

/// <summary>Collects what the stand-in's logger writes to the console until disposed.</summary>
public sealed class ConsoleCapture : IDisposable
{
    private readonly TextWriter _original = Console.Out;
    private readonly StringWriter _writer = new();

    public ConsoleCapture() => Console.SetOut(_writer);

    public string Text => _writer.ToString();

    public void Dispose() => Console.SetOut(_original);
}

/// <summary>Starts the stand-in server with the mod, as its program does, and reads its state.</summary>
public static class TestServer
{
    public const string SettingsManager = "config/settingsManager.json";
    public const string Raids = "config/settings_LikeLiveTarkov/raids.json";

    public static StandInServer Create() => new(typeof(BSPConfigStore).Assembly);

    public static async Task<StandInServer> StartAsync()
    {
        var server = Create();
        await server.StartAsync();
        return server;
    }

    public static Dictionary<string, Location> Locations(this StandInServer server)
        => server.Services.GetRequiredService<DatabaseServer>().GetTables().Locations;

    public static T Config<T>(this StandInServer server)
        => server.Services.GetRequiredService<ConfigServer>().GetConfig<T>();
}
