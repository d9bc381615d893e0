using System.Net.Http;
using TalleLia.Config;
using TalleLia.Helpers;

namespace TalleLia.Services;

/// <summary>
/// Builds the HTTP client every download uses and tells whether the game data server answers.
/// </summary>
internal static class ConnectivityChecker
{
    /// <summary>
    /// TALLELIA_GAMEDATA_URL, when set, replaces the regional address, so that a run or a test can
    /// point the installer at a server on its own machine.
    /// </summary>
    public static string GameDataUrl =>
        Environment.GetEnvironmentVariable("TALLELIA_GAMEDATA_URL") is { Length: > 0 } url
            ? url
            : RegionalConstants.GameDataUrl;

    public static HttpClient CreateHttpClient()
    {
        var http = new HttpClient { Timeout = TimeSpan.FromSeconds(Constants.HttpTimeoutSeconds) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd(Constants.UserAgent);
        return http;
    }

    /// <summary>
    /// Any HTTP answer counts as online; a failed or timed-out request counts as offline, while a
    /// cancellation of the flow is passed on.
    /// </summary>
    public static async Task<bool> IsReachableAsync(CancellationToken ct)
    {
        try
        {
            using var http = CreateHttpClient();
            using var resp = await http.GetAsync(GameDataUrl, HttpCompletionOption.ResponseHeadersRead, ct);
            InstallerLogger.Info($"Connectivity: {GameDataUrl} answered HTTP {(int)resp.StatusCode}");
            return true;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception e)
        {
            InstallerLogger.Warn($"Connectivity: {GameDataUrl} unreachable: {e.Message}");
            return false;
        }
    }
}
