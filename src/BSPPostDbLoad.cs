using SPTarkov.DI.Annotations;
using SPTarkov.Server.Core.DI;

namespace BetterSpawnsPlus.Server;

/// <summary>
/// Called by the server once its database has loaded.
/// </summary>
[Injectable(InjectionType.Scoped)]
public class BSPPostDbLoad : IOnLoad
{
    private readonly BSPSpawnService _spawnService;

    public BSPPostDbLoad(BSPSpawnService spawnService)
    {
        _spawnService = spawnService;
    }

    public Task OnLoad()
    {
        _spawnService.ApplyPostDbLoad();
        return Task.CompletedTask;
    }
}
