/*
 * Tests a package downloader against a loopback ASP.NET Core server that serves one random payload
 * on two routes: one honours Range headers and one ignores them. A middleware logs every request's
 * path and Range header into a shared queue, and the tests assert on that log. The first test
 * expects a one-byte probe and then more than one ranged request. The second expects a single
 * plain request after the probe. InitializeAsync must run before each test, and DisposeAsync
 * removes the server and the temp directory.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Xunit;

namespace Installer;

/// <summary>
/// Runs the package download job against a loopback server that plays the launcher server.
/// </summary>
public sealed class ParallelPackageDownloaderTests : IAsyncLifetime
{
    /// <summary>
    /// 4 * 1024 * 1024 + 12345 = 4,206,649 random bytes, which every test compares against the
    /// downloaded file byte for byte.
    /// </summary>
    private readonly byte[] payload = RandomNumberGenerator.GetBytes(4 * 1024 * 1024 + 12345);
    /// <summary>
    /// Filled by the middleware from request threads, so it needs a concurrent queue; assertions
    /// read it in arrival order.
    /// </summary>
    private readonly ConcurrentQueue<string> requests = new();
    private readonly string tempDir = Path.Combine(Path.GetTempPath(), "InstallerTests-" + Guid.NewGuid().ToString("N"));
    private readonly HttpClient http = new();
    private WebApplication server = null!;
    private string baseUrl = "";

    public async Task InitializeAsync()
    {
        Directory.CreateDirectory(tempDir);
        var builder = WebApplication.CreateSlimBuilder();
        // Port 0 lets the OS choose a free port; the bound address is read back from server.Urls
        // once the server has started.
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        server = builder.Build();
        server.Use(async (context, next) =>
        {
            // With no Range header the interpolation leaves a trailing space, and TrimEnd removes
            // it so a plain request logs as just its path.
            requests.Enqueue($"{context.Request.Path} {context.Request.Headers.Range}".TrimEnd());
            await next(context);
        });
        server.MapGet("/Games/Ranged.zip", () => Results.File(payload, "application/zip", enableRangeProcessing: true));
        // With range processing off, the whole file is sent even when a Range is asked for.
        server.MapGet("/Games/Plain.zip", () => Results.File(payload, "application/zip", enableRangeProcessing: false));
        await server.StartAsync();
        baseUrl = server.Urls.First();
    }

    public async Task DisposeAsync()
    {
        http.Dispose();
        await server.DisposeAsync();
        Directory.Delete(tempDir, recursive: true);
    }

    [Fact]
    public async Task Downloads_the_package_in_parallel_ranges_and_verifies_it()
    {
        var destination = Path.Combine(tempDir, "Launcher.zip");
        var progress = new ProgressLog();

        await ParallelPackageDownloader.DownloadAsync(http, Manifest("/Games/Ranged.zip", Sha256Hex(payload)), baseUrl + "/missing", destination, "Could not download Launcher.zip.", progress);

        Assert.Equal(payload, await File.ReadAllBytesAsync(destination));
        Assert.Equal("/Games/Ranged.zip bytes=0-0", requests.First());
        Assert.All(requests, request => Assert.StartsWith("/Games/Ranged.zip bytes=", request));
        Assert.True(requests.Count > 2);
        Assert.Equal(1d, progress.Values.Last());
        Assert.Empty(Directory.GetDirectories(tempDir, "Launcher.zip.parts-*"));
    }

    [Fact]
    public async Task Falls_back_to_one_plain_request_when_the_server_ignores_ranges()
    {
        var destination = Path.Combine(tempDir, "Updater.zip");

        await ParallelPackageDownloader.DownloadAsync(http, Manifest("/Games/Plain.zip", Sha256Hex(payload)), baseUrl + "/missing", destination, "Could not download Updater.zip.", null);

        Assert.Equal(payload, await File.ReadAllBytesAsync(destination));
        Assert.Equal(new[] { "/Games/Plain.zip bytes=0-0", "/Games/Plain.zip" }, requests);
    }

    [Fact]
    public async Task Refuses_a_wrong_hash_and_reports_a_failed_request()
    {
        var destination = Path.Combine(tempDir, "Launcher.zip");

        await Assert.ThrowsAsync<InvalidDataException>(() => ParallelPackageDownloader.DownloadAsync(http, Manifest("/Games/Ranged.zip", new string('0', 64)), baseUrl + "/missing", destination, "Could not download Launcher.zip.", null));
        // With no manifest, only the unmapped /missing URL is left, and the test expects its 404
        // in the error message.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => ParallelPackageDownloader.DownloadAsync(http, null, baseUrl + "/missing", destination, "Could not download Launcher.zip.", null));
        Assert.StartsWith("Could not download Launcher.zip.", error.Message);
        Assert.Contains("HTTP 404", error.Message);
    }

    private DownloadManifestResult Manifest(string path, string sha256)
    {
        return new DownloadManifestResult(true, "launcher", "Launcher", "1.0.0", "Launcher.zip", "Launcher.zip", baseUrl + path, payload.Length, sha256, true, 4);
    }

    private static string Sha256Hex(byte[] data)
    {
        return Convert.ToHexString(SHA256.HashData(data));
    }

    private sealed class ProgressLog : IProgress<double>
    {
        public List<double> Values { get; } = new();

        public void Report(double value)
        {
            // Locks the list so that concurrent Report calls cannot corrupt it.
            lock (Values)
            {
                Values.Add(value);
            }
        }
    }
}
