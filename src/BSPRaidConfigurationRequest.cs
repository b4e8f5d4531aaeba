/*
 * Holds the optional location, time variant and time strings sent as JSON with a raid
 * configuration request; each stays null when absent.
 */
using System.Text.Json.Serialization;
using SPTarkov.Server.Core.Models.Utils;

namespace BetterSpawnsPlus.Server
{
    public record BSPRaidConfigurationRequest : IRequestData
    {
        [JsonPropertyName("location")]
        public string? Location { get; init; }

        [JsonPropertyName("timeVariant")]
        public string? TimeVariant { get; init; }

        [JsonPropertyName("time")]
        public string? Time { get; init; }
    }
}
