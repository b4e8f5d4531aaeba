/*
 * Answers four client routes, each first checking that the configuration store is loaded and the
 * mod is enabled. When both hold, the items, locations and local match end handlers call the spawn
 * service's ApplyClientItems before answering, and the raid configuration handler only logs the
 * requested location. The items handler passes the incoming output through. The two location
 * handlers answer with the location callbacks' data, and the raid configuration handler answers
 * with the null response. The class is registered as a scoped injectable.
 */
using SPTarkov.DI.Annotations;
using SPTarkov.Server.Core.Callbacks;
using SPTarkov.Server.Core.Models.Common;
using SPTarkov.Server.Core.Models.Eft.Common;
using SPTarkov.Server.Core.Models.Utils;
using SPTarkov.Server.Core.Utils;

namespace BetterSpawnsPlus.Server
{
    [Injectable(InjectionType.Scoped)]
    public class BSPRouterCallbacks
    {
        private readonly ISptLogger<BSPRouterCallbacks> _logger;
        private readonly HttpResponseUtil _httpResponseUtil;
        private readonly BSPConfigStore _configStore;
        private readonly BSPSpawnService _spawnService;
        private readonly LocationCallbacks _locationCallbacks;

        public BSPRouterCallbacks(
            ISptLogger<BSPRouterCallbacks> logger,
            HttpResponseUtil httpResponseUtil,
            BSPConfigStore configStore,
            BSPSpawnService spawnService,
            LocationCallbacks locationCallbacks)
        {
            _logger = logger;
            _httpResponseUtil = httpResponseUtil;
            _configStore = configStore;
            _spawnService = spawnService;
            _locationCallbacks = locationCallbacks;
        }

        public ValueTask<string> HandleClientItems(
            string url,
            EmptyRequestData info,
            MongoId sessionId,
            string output)
        {
            // When either check fails, the route still answers, just without applying client
            // items.
            if (_configStore.IsLoaded && _configStore.ModEnabled)
            {
                _spawnService.ApplyClientItems();
                _logger.Info("BSP: /client/items hook executed");
            }

            // Blank or whitespace output is replaced by the null response so this route does not
            // return an empty body.
            return new ValueTask<string>(PassThroughOrNull(output));
        }

        public async ValueTask<string> HandleClientLocations(
            string url,
            EmptyRequestData info,
            MongoId sessionId,
            string output)
        {
            if (_configStore.IsLoaded && _configStore.ModEnabled)
            {
                _spawnService.ApplyClientItems();
                _logger.Info("BSP: /client/locations hook executed");
            }

            // The incoming output is used only if the location callbacks return a shape not
            // handled below.
            return await GetLocationDataResponse(url, info, sessionId, output);
        }

        public async ValueTask<string> HandleClientMatchLocalEnd(
            string url,
            EmptyRequestData info,
            MongoId sessionId,
            string output)
        {
            if (_configStore.IsLoaded && _configStore.ModEnabled)
            {
                _spawnService.ApplyClientItems();
                _logger.Info("BSP: /client/match/local/end hook executed");
            }

            // Match end is answered with location data, the same as the locations route.
            return await GetLocationDataResponse(url, info, sessionId, output);
        }

        public ValueTask<string> HandleClientRaidConfiguration(
            string url,
            BSPRaidConfigurationRequest info,
            MongoId sessionId,
            string output)
        {
            if (_configStore.IsLoaded && _configStore.ModEnabled)
            {
                _logger.Info($"BSP: /client/raid/configuration hook - location: {info.Location}");
            }

            // The answer is the null response whether or not the mod is enabled; the request body
            // is read only for logging.
            return new ValueTask<string>(_httpResponseUtil.NullResponse());
        }

        private string PassThroughOrNull(string output)
        {
            return string.IsNullOrWhiteSpace(output) ? _httpResponseUtil.NullResponse() : output;
        }

        private async ValueTask<string> GetLocationDataResponse(
            string url,
            EmptyRequestData info,
            MongoId sessionId,
            string output)
        {
            // The result is held as object and matched by type, so a plain string, a ValueTask or
            // a Task from GetLocationData is accepted. Any other shape falls back to the passed-in
            // output, or to the null response when that is blank.
            object result = _locationCallbacks.GetLocationData(url, info, sessionId);
            return result switch
            {
                string responseText => responseText,
                ValueTask<string> responseTask => await responseTask,
                Task<string> responseTaskLegacy => await responseTaskLegacy,
                _ => PassThroughOrNull(output)
            };
        }
    }
}
