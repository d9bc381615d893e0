using System.Text.Json.Serialization;

namespace TalleLia.Models
{
    /// <summary>
    /// Launcher fields of the CDN's gameData.json.
    /// </summary>
    internal sealed class CdnGameData
    {
        /// <summary>
        /// Both fields default to empty strings, so a gameData.json without them deserializes
        /// without nulls.
        /// </summary>
        [JsonPropertyName("launcherVersion")]
        public string LauncherVersion { get; set; } = "";

        [JsonPropertyName("launcherManifestURL")]
        public string LauncherManifestURL { get; set; } = "";
    }
}
