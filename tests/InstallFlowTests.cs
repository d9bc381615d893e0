using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using TalleLia.Helpers;
using TalleLia.Models;
using TalleLia.Services;
using Xunit;

// The tests point process-wide environment variables at their own folder and server.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TalleLia.Tests;

/// <summary>
/// Serves Served[path] from an HttpListener on 127.0.0.1, points the game data address at it and
/// LocalApplicationData (XDG_DATA_HOME) at a temp folder.
/// </summary>
public abstract class InstallerTestBase : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance per test, so every test gets its own folder, server and port,
    /// and Dispose runs after each.
    /// </summary>
    protected readonly string Temp = Directory.CreateTempSubdirectory("tallelia-").FullName;
    protected readonly Dictionary<string, byte[]> Served = new();
    protected readonly string BaseUrl = $"http://127.0.0.1:{FreePort()}/";
    private readonly HttpListener _listener = new();

    protected InstallerTestBase()
    {
        Directory.CreateDirectory(Path.Combine(Temp, "data"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Temp, "data"));
        Environment.SetEnvironmentVariable("TALLELIA_GAMEDATA_URL", BaseUrl + "gameData.json");
        _listener.Prefixes.Add(BaseUrl);
        _listener.Start();
        // Not awaited. The loop ends when Dispose closes the listener, which makes GetContextAsync
        // throw.
        _ = ServeAsync();
    }

    private async Task ServeAsync()
    {
        while (true)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); }
            catch { return; }
            // Keys are relative, such as "resources/app.txt"; a key not served gives a 404 with an
            // empty body.
            var body = Served.GetValueOrDefault(ctx.Request.Url!.AbsolutePath.TrimStart('/'));
            ctx.Response.StatusCode = body is null ? 404 : 200;
            if (body is not null) await ctx.Response.OutputStream.WriteAsync(body);
            ctx.Response.Close();
        }
    }

    protected static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private protected LauncherFile Serve(string path, string text)
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        Served[path] = bytes;
        return new LauncherFile
        {
            Path = path, Size = bytes.Length, Url = BaseUrl + path,
            Sha256 = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant(),
        };
    }

    public void Dispose()
    {
        _listener.Close();
        Environment.SetEnvironmentVariable("TALLELIA_GAMEDATA_URL", null);
        Directory.Delete(Temp, recursive: true);
    }
}

public class ManifestFetcherTests : InstallerTestBase
{
    [Fact]
    public async Task Fetch_reads_hand_edited_game_data_then_the_manifest_it_names()
    {
        // The byte order mark and the trailing commas in both documents are part of what this test
        // covers; FetchAsync has to accept them.
        Served["gameData.json"] = Encoding.UTF8.GetPreamble().Concat(Encoding.UTF8.GetBytes(
            $"{{ \"launcherVersion\": \"1.0.0\", \"launcherManifestURL\": \"{BaseUrl}manifest.json\", }}\n")).ToArray();
        Served["manifest.json"] = Encoding.UTF8.GetBytes(
            "{\"version\":\"1.0.0\",\"files\":[{\"path\":\"Launcher.exe\",\"size\":3,\"sha256\":\"ab\",\"url\":\"u\"},]}");

        var (gameData, manifest) = await ManifestFetcher.FetchAsync();

        Assert.Equal("1.0.0", gameData.LauncherVersion);
        Assert.Equal("1.0.0", manifest.Version);
        var file = Assert.Single(manifest.Files);
        // 3L keeps both tuples the same type; with 3 the tuple would hold an int and not equal the
        // one built from Size.
        Assert.Equal(("Launcher.exe", 3L, "ab", "u"), (file.Path, file.Size, file.Sha256, file.Url));
    }

    [Fact]
    public async Task Fetch_refuses_game_data_without_launcher_version()
    {
        Served["gameData.json"] = Encoding.UTF8.GetBytes($"{{\"launcherManifestURL\":\"{BaseUrl}manifest.json\"}}");

        await Assert.ThrowsAsync<InvalidDataException>(() => ManifestFetcher.FetchAsync());
    }
}

public class InstallPathTests : InstallerTestBase
{
    /// <summary>
    /// Only Path is set, since Validate is checked here on version and paths alone.
    /// </summary>
    private static LauncherManifest Manifest(string version, params string[] paths) =>
        new() { Version = version, Files = paths.Select(p => new LauncherFile { Path = p }).ToList() };

    [Fact]
    public void Validate_places_files_under_the_version_folder()
    {
        var paths = ManifestInstallPaths.Validate(Manifest("1.2.3", "Launcher.exe", "resources/app.txt"), Temp);

        Assert.Equal(Path.Combine(Temp, "app-1.2.3"), paths.VersionDirectory);
        // The manifest's "/" becomes the platform's separator.
        Assert.Equal(Path.Combine(Temp, "app-1.2.3", "resources", "app.txt"), paths.Files[1].TargetPath);
    }

    /// <summary>
    /// Each row must throw: a two-part version, a path leaving the version folder, an empty segment
    /// and a reserved Windows device name.
    /// </summary>
    [Theory]
    [InlineData("1.2", "Launcher.exe")]
    [InlineData("1.0.0", "../Launcher.exe")]
    [InlineData("1.0.0", "resources//app.txt")]
    [InlineData("1.0.0", "CON.txt")]
    public void Validate_refuses_bad_versions_and_paths(string version, string path)
    {
        Assert.Throws<InvalidDataException>(() => ManifestInstallPaths.Validate(Manifest(version, path), Temp));
    }
}

public class FilesDownloaderTests : InstallerTestBase
{
    /// <summary>
    /// AppVersionDir resolves under LocalApplicationData, which the base points at the temp folder.
    /// </summary>
    private ValidatedLauncherFile Target(LauncherFile file) =>
        new(file, Path.Combine(PathResolver.AppVersionDir("1.0.0"), file.Path));

    [Fact]
    public async Task Download_places_each_file_and_reports_full_progress()
    {
        var files = new[] { Target(Serve("Launcher.exe", "launcher")), Target(Serve("resources/app.txt", "resource")) };
        var snapshots = new List<FilesDownloader.Snapshot>();

        await new FilesDownloader(files.Sum(f => f.File.Size), snapshots.Add).DownloadAllAsync(files, default);

        Assert.Equal("launcher", File.ReadAllText(files[0].TargetPath));
        Assert.Equal("resource", File.ReadAllText(files[1].TargetPath));
        // 16 is 8 bytes of "launcher" plus 8 of "resource"; the last snapshot is the forced one.
        Assert.Equal((100, 16L), (snapshots[^1].Percent, snapshots[^1].DownloadedBytes));
    }

    [Fact]
    public async Task Download_refuses_a_file_that_does_not_match_its_hash()
    {
        var file = Target(Serve("Launcher.exe", "launcher"));
        // The entry keeps the size and hash of "launcher". "tampered" has the same 8 bytes, so
        // only the hash check can refuse it.
        Served["Launcher.exe"] = Encoding.UTF8.GetBytes("tampered");

        await Assert.ThrowsAsync<InvalidDataException>(
            () => new FilesDownloader(file.File.Size, _ => { }).DownloadAllAsync(new[] { file }, default));
        // A refused file never reaches its target.
        Assert.False(File.Exists(file.TargetPath));
    }
}

public class ConnectivityCheckerTests : InstallerTestBase
{
    [Fact]
    public async Task Reachable_when_the_server_answers_with_any_status_and_not_when_nothing_listens()
    {
        // Nothing is served, so the listener answers 404.
        Assert.True(await ConnectivityChecker.IsReachableAsync(default));

        // A fresh free port has nothing listening, so the request fails and counts as offline.
        Environment.SetEnvironmentVariable("TALLELIA_GAMEDATA_URL", $"http://127.0.0.1:{FreePort()}/gameData.json");
        Assert.False(await ConnectivityChecker.IsReachableAsync(default));
    }
}

public class LegacyCleanerTests : InstallerTestBase
{
    [Fact]
    public void Clean_removes_the_electron_folder_unless_it_holds_game_files()
    {
        Directory.CreateDirectory(Path.Combine(PathResolver.LegacyElectronDir, "resources"));
        File.WriteAllText(Path.Combine(PathResolver.LegacyElectronDir, "resources", "app.asar"), "old");
        LegacyCleaner.Clean();
        Assert.False(Directory.Exists(PathResolver.LegacyElectronDir));

        // The first Clean removed the folder, so this time the folder holds only the mo2 file.
        Directory.CreateDirectory(Path.Combine(PathResolver.LegacyElectronDir, "mo2"));
        File.WriteAllText(Path.Combine(PathResolver.LegacyElectronDir, "mo2", "ModOrganizer.ini"), "[General]");
        LegacyCleaner.Clean();
        Assert.True(File.Exists(Path.Combine(PathResolver.LegacyElectronDir, "mo2", "ModOrganizer.ini")));
    }
}
