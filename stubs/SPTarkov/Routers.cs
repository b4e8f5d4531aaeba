// Stand-in for the game server's library: how a mod hooks into the server, by a class called once
// after the database has loaded and by static routers that bind request URLs to handlers.
using SPTarkov.Server.Core.Models.Common;
using SPTarkov.Server.Core.Models.Utils;

namespace SPTarkov.Server.Core.DI;

public interface IOnLoad
{
    Task OnLoad();
}

public abstract class StaticRouter(IEnumerable<RouteAction> routes)
{
    public IReadOnlyList<RouteAction> Routes { get; } = [.. routes];
}

public class RouteAction(string url, Type bodyType, Func<string, IRequestData, MongoId, string, ValueTask<string>> action)
{
    public string Url { get; } = url;
    public Type BodyType { get; } = bodyType;
    public Func<string, IRequestData, MongoId, string, ValueTask<string>> Action { get; } = action;
}

public class RouteAction<T>(string url, Func<string, T, MongoId, string, ValueTask<string>> action)
    : RouteAction(url, typeof(T), (requestUrl, info, sessionId, output) => action(requestUrl, (T)info, sessionId, output))
    where T : IRequestData;
