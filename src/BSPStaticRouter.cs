/*
 * Registers four routes that hand the client's items, locations, local match end and raid
 * configuration requests to the mod's callbacks; only the raid configuration route reads its body,
 * as a raid configuration request.
 */
using SPTarkov.DI.Annotations;
using SPTarkov.Server.Core.DI;
using SPTarkov.Server.Core.Models.Eft.Common;

namespace BetterSpawnsPlus.Server;

[Injectable(InjectionType.Scoped)]
public class BSPStaticRouter : StaticRouter
{
    public BSPStaticRouter(BSPRouterCallbacks callbacks) : base(
    [
        new RouteAction<EmptyRequestData>("/client/items", callbacks.HandleClientItems),
        new RouteAction<EmptyRequestData>("/client/locations", callbacks.HandleClientLocations),
        new RouteAction<EmptyRequestData>("/client/match/local/end", callbacks.HandleClientMatchLocalEnd),
        new RouteAction<BSPRaidConfigurationRequest>("/client/raid/configuration", callbacks.HandleClientRaidConfiguration)
    ])
    {
    }
}
