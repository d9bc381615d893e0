/*
 * Fetches two JSON documents with one HttpClient: gameData, which names the launcher version and
 * the manifest URL, and then the launcher manifest from that URL. Both bodies are normalized
 * before parsing and deserialized through the source-generated JsonContext. A missing field, an
 * empty file list, an HTTP error or a null result throws, and the install flow reports any of
 * these as a manifest failure.
 */
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using TalleLia.Helpers;
using TalleLia.Models;

namespace TalleLia.Services;

internal static class ManifestFetcher
{
    public static async Task<(CdnGameData gameData, LauncherManifest manifest)> FetchAsync(CancellationToken ct = default)
    {
        using var http = ConnectivityChecker.CreateHttpClient();

        var gameDataUrl = ConnectivityChecker.GameDataUrl;
        InstallerLogger.Info("Fetching gameData: " + gameDataUrl);

        var gameData = await GetJsonAsync<CdnGameData>(http, gameDataUrl, ct);
        if (string.IsNullOrWhiteSpace(gameData.LauncherVersion))
            throw new InvalidDataException("gameData.json missing launcherVersion");
        if (string.IsNullOrWhiteSpace(gameData.LauncherManifestURL))
            throw new InvalidDataException("gameData.json missing launcherManifestURL");

        InstallerLogger.Info("gameData OK: launcherVersion=" + gameData.LauncherVersion
            + ", manifestURL=" + gameData.LauncherManifestURL);

        InstallerLogger.Info("Fetching launcher manifest: " + gameData.LauncherManifestURL);
        var manifest = await GetJsonAsync<LauncherManifest>(http, gameData.LauncherManifestURL, ct);
        if (manifest.Files == null || manifest.Files.Count == 0)
            throw new InvalidDataException("Launcher manifest is empty");

        // A version mismatch is only logged; the manifest's own version is the one installed and
        // registered.
        if (!string.Equals(manifest.Version, gameData.LauncherVersion, StringComparison.Ordinal))
            InstallerLogger.Warn($"Manifest version ({manifest.Version}) differs from gameData ({gameData.LauncherVersion}). "
                + "Proceeding with manifest version.");

        InstallerLogger.Info($"Manifest OK: version={manifest.Version}, files={manifest.Files.Count}, "
            + $"totalBytes={manifest.Files.Sum(f => f.Size)}");

        return (gameData, manifest);
    }

    private static async Task<T> GetJsonAsync<T>(HttpClient http, string url, CancellationToken ct)
    {
        // ResponseContentRead buffers the whole body before returning, and any non-2xx status
        // throws with its numeric code and the URL.
        using var resp = await http.GetAsync(url, HttpCompletionOption.ResponseContentRead, ct);
        if (!resp.IsSuccessStatusCode)
            throw new HttpRequestException($"HTTP {(int)resp.StatusCode} fetching {url}");

        var bytes = await resp.Content.ReadAsByteArrayAsync(ct);

        // The body is decoded as UTF-8, then loses a leading BOM and all NUL characters, is
        // trimmed, and loses commas placed just before a closing bracket or brace.
        var raw = Encoding.UTF8.GetString(bytes);
        raw = StripBom(raw);
        raw = raw.Replace("\0", "");
        raw = raw.Trim();
        raw = StripTrailingCommas(raw);

        // An unregistered T fails here with the type name instead of inside the serializer.
        var typeInfo = JsonContext.Default.GetTypeInfo(typeof(T))
            ?? throw new InvalidOperationException("Type " + typeof(T).Name + " not registered in JsonContext");
        var result = (T?)JsonSerializer.Deserialize(raw, typeInfo);
        return result ?? throw new InvalidDataException($"Deserializing {typeof(T).Name} from {url} returned null");
    }

    private static string StripBom(string s)
    {
        if (s.Length > 0 && s[0] == '\uFEFF')
            return s[1..];
        return s;
    }

    private static string StripTrailingCommas(string s)
    {
        // Example: "[1, 2 ,\n]" becomes "[1, 2 \n]"; the whitespace after the comma survives
        // through the $1 group.
        return Regex.Replace(s, @",(\s*[\]}])", "$1");
    }
}
