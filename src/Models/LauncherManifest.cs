using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace TalleLia.Models
{
    /// <summary>
    /// The launcher manifest named by the CDN's gameData.json: one version and its files.
    /// </summary>
    internal sealed class LauncherManifest
    {
        [JsonPropertyName("version")]
        public string Version { get; set; } = "";

        [JsonPropertyName("files")]
        public List<LauncherFile> Files { get; set; } = new();
    }

    /// <summary>
    /// One file of the manifest: its path under app-&lt;version&gt;, its size and SHA-256, and the URL it
    /// is downloaded from.
    /// </summary>
    internal sealed class LauncherFile
    {
        [JsonPropertyName("path")]
        public string Path { get; set; } = "";

        [JsonPropertyName("size")]
        public long Size { get; set; }

        [JsonPropertyName("sha256")]
        public string Sha256 { get; set; } = "";

        [JsonPropertyName("url")]
        public string Url { get; set; } = "";
    }
}
