// Stand-in for the game server's start-up: it builds the dependency-injection container from every
// [Injectable] class of this library and of the mods, loads the database and configs, calls each
// mod's on-load classes, and answers requests through the static routers.
using System.Reflection;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using SPTarkov.DI.Annotations;
using SPTarkov.Server.Core.DI;
using SPTarkov.Server.Core.Models.Utils;
using SPTarkov.Server.Core.Servers;

namespace SPTarkov.Server;

public class StandInServer : IDisposable
{
    private readonly ServiceProvider _provider;

    public IServiceProvider Services => _provider;

    public StandInServer(params Assembly[] modAssemblies)
    {
        IServiceCollection services = new ServiceCollection();
        services.AddSingleton(typeof(ISptLogger<>), typeof(SptLogger<>));
        foreach (var type in modAssemblies.Prepend(typeof(StandInServer).Assembly).SelectMany(assembly => assembly.GetTypes()))
        {
            if (type.GetCustomAttribute<InjectableAttribute>() is not { } injectable) continue;
            var lifetime = injectable.InjectionType switch
            {
                InjectionType.Singleton => ServiceLifetime.Singleton,
                InjectionType.Scoped => ServiceLifetime.Scoped,
                _ => ServiceLifetime.Transient
            };
            services.Add(new ServiceDescriptor(type, type, lifetime));
            foreach (var hook in new[] { typeof(IOnLoad), typeof(StaticRouter) }.Where(hook => hook.IsAssignableFrom(type)))
            {
                services.Add(new ServiceDescriptor(hook, provider => provider.GetRequiredService(type), lifetime));
            }
        }

        _provider = services.BuildServiceProvider();
    }

    public async Task StartAsync()
    {
        // Both load their files when created, and must be ready before any mod runs.
        _provider.GetRequiredService<DatabaseServer>();
        _provider.GetRequiredService<ConfigServer>();

        using var scope = _provider.CreateScope();
        foreach (var onLoad in scope.ServiceProvider.GetServices<IOnLoad>())
        {
            await onLoad.OnLoad();
        }
    }

    /// <summary>
    /// Each route bound to the URL gets the body as its own type and the previous route's output;
    /// the last output is the response.
    /// </summary>
    public async Task<string> HandleRequest(string url, string? body = null)
    {
        using var scope = _provider.CreateScope();
        var output = "";
        foreach (var router in scope.ServiceProvider.GetServices<StaticRouter>())
        {
            foreach (var route in router.Routes.Where(route => route.Url == url))
            {
                var info = (IRequestData)JsonSerializer.Deserialize(body ?? "{}", route.BodyType)!;
                output = await route.Action(url, info, default, output);
            }
        }

        return output;
    }

    public void Dispose() => _provider.Dispose();
}
