using System.Text.Json.Serialization;

namespace TalleLia.Models
{
    // NativeAOT/Trimming friendly serialization
    [JsonSourceGenerationOptions(PropertyNameCaseInsensitive = true, WriteIndented = false)]
    [JsonSerializable(typeof(LauncherManifest))]
    [JsonSerializable(typeof(LauncherFile))]
    [JsonSerializable(typeof(CdnGameData))]
    internal partial class JsonContext : JsonSerializerContext
    {
    }
}
