/*
 * Downloads a package file to disk, splitting large downloads into concurrent HTTP byte-range
 * requests when the server proves it supports them, and otherwise streaming the file in one
 * request. DownloadAsync probes with SupportsRangesAsync. DownloadParallelAsync then writes each
 * range to its own part file in a temporary directory, CombineChunks joins them in name order, and
 * VerifyPackage checks the size and the optional SHA-256. Any exception on the parallel path is
 * swallowed, leftover part directories and the partial file are deleted, and DownloadSingleAsync
 * fetches the whole file again. Progress is reported as a fraction from 0 to 1, ending with 1 on
 * success.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Threading;

namespace Installer;

internal static class ParallelPackageDownloader
{
    /// <summary>
    /// Upper bound on concurrent range requests; it also keeps part indices to one digit, so the D2
    /// names sort in chunk order.
    /// </summary>
    private const int MaxConnections = 10;
    /// <summary>
    /// Each connection must cover at least 2 MiB, so smaller manifests never attempt a parallel
    /// download.
    /// </summary>
    private const long MinParallelBytes = 2L * 1024 * 1024;

    public static async Task DownloadAsync(
        HttpClient http,
        DownloadManifestResult? manifest,
        string fallbackUrl,
        string destinationPath,
        string failureMessage,
        IProgress<double>? progress)
    {
        // The manifest URL wins when present; the fallback is used only when the manifest or its
        // Url is null.
        var source = manifest?.Url ?? fallbackUrl;
        var expectedSha256 = manifest?.Sha256;

        try
        {
            // Parallel download needs a size of at least 2 MiB, a non-blank URL and a successful
            // range probe; a probe that throws is caught below like any other parallel failure.
            if (manifest is { Size: >= MinParallelBytes } && !string.IsNullOrWhiteSpace(manifest.Url) && await SupportsRangesAsync(http, manifest.Url, manifest.Size))
            {
                await DownloadParallelAsync(http, manifest, destinationPath, progress);
                return;
            }
        }
        catch
        {
            // Removes every sibling part directory for this destination and any partly combined
            // file, so the single-stream retry starts from nothing.
            CleanupParallelParts(destinationPath);
            DeleteIfExists(destinationPath);
        }

        // Reached when the parallel path is skipped or has failed; the manifest hash, if any, is
        // still enforced.
        await DownloadSingleAsync(http, source, destinationPath, failureMessage, progress, expectedSha256);
    }

    /// <summary>
    /// Requests only byte 0 and accepts ranges only on a 206 response whose Content-Range total
    /// equals the manifest size, so a server that ignores Range or serves a different file falls
    /// back to one stream.
    /// </summary>
    private static async Task<bool> SupportsRangesAsync(HttpClient http, string url, long expectedSize)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.Range = new RangeHeaderValue(0, 0);
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
        return response.StatusCode == HttpStatusCode.PartialContent &&
               response.Content.Headers.ContentRange?.Length == expectedSize;
    }

    private static async Task DownloadParallelAsync(HttpClient http, DownloadManifestResult manifest, string destinationPath, IProgress<double>? progress)
    {
        // Example: a 5 MiB package with no recommendation starts at 10, then 5,242,880 / 2,097,152
        // = 2 caps it at 2 connections; any size under 4 MiB yields 1.
        var connectionCount = Math.Clamp(manifest.RecommendedConnections ?? MaxConnections, 1, MaxConnections);
        connectionCount = (int)Math.Min(connectionCount, Math.Max(1L, manifest.Size / MinParallelBytes));
        if (connectionCount <= 1)
        {
            // One connection gains nothing from ranges, so the file is streamed normally and
            // checked against the manifest hash.
            await DownloadSingleAsync(http, manifest.Url!, destinationPath, "Could not download package.", progress, manifest.Sha256);
            return;
        }

        // A unique suffix keeps attempts apart, and CleanupParallelParts finds these directories
        // by their .parts- prefix.
        var tempRoot = destinationPath + ".parts-" + Guid.NewGuid().ToString("N");
        Directory.CreateDirectory(tempRoot);
        // Shared by all chunk tasks and updated with Interlocked, so progress counts bytes from
        // every connection.
        long totalDownloaded = 0;
        // Ceiling division: 5,242,880 bytes over 2 connections gives chunks of 2,621,440, covering
        // 0-2,621,439 and 2,621,440-5,242,879.
        long chunkSize = (manifest.Size + connectionCount - 1L) / connectionCount;
        var tasks = new List<Task>(connectionCount);

        try
        {
            for (var index = 0; index < connectionCount; index++)
            {
                long start = index * chunkSize;
                // Stops early when ceiling rounding means fewer chunks than connections already
                // cover the file.
                if (start >= manifest.Size)
                {
                    break;
                }

                // Range ends are inclusive and clamped, so the final chunk stops at the last byte.
                long end = Math.Min(manifest.Size - 1, start + chunkSize - 1);
                var chunkPath = Path.Combine(tempRoot, index.ToString("D2") + ".part");
                tasks.Add(DownloadChunkAsync(
                    http,
                    manifest.Url!,
                    chunkPath,
                    start,
                    end,
                    manifest.Size,
                    progress,
                    bytes => Interlocked.Add(ref totalDownloaded, bytes)));
            }

            // Every chunk must finish before combining; any task's exception reaches
            // DownloadAsync, which falls back to a single download.
            await Task.WhenAll(tasks);
            CombineChunks(tempRoot, destinationPath);
            VerifyPackage(destinationPath, manifest.Size, manifest.Sha256);
            progress?.Report(1d);
        }
        finally
        {
            // Part files are removed whether combining succeeded or not.
            TryDeleteDirectory(tempRoot);
        }
    }

    private static async Task DownloadChunkAsync(
        HttpClient http,
        string url,
        string chunkPath,
        long start,
        long end,
        long totalSize,
        IProgress<double>? progress,
        Func<int, long> addDownloadedBytes)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.Range = new RangeHeaderValue(start, end);
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
        // A 200 would carry the full body and corrupt the chunk, so anything other than 206
        // aborts.
        if (response.StatusCode != HttpStatusCode.PartialContent)
        {
            throw new InvalidOperationException("Server did not honor ranged package download.");
        }

        await using var source = await response.Content.ReadAsStreamAsync();
        await using var destination = File.Create(chunkPath);
        var buffer = new byte[128 * 1024];
        long chunkBytes = 0;

        while (true)
        {
            var read = await source.ReadAsync(buffer);
            if (read == 0)
            {
                break;
            }

            await destination.WriteAsync(buffer.AsMemory(0, read));
            chunkBytes += read;
            // Returns the running total across all chunks, so each report shows overall progress
            // rather than this chunk's.
            var downloaded = addDownloadedBytes(read);
            progress?.Report(Math.Clamp(downloaded / (double)totalSize, 0, 1));
        }

        // Ranges are inclusive, so 0 to 2,621,439 must be 2,621,440 bytes; a short or long body
        // fails the whole parallel download.
        var expectedChunkBytes = end - start + 1;
        if (chunkBytes != expectedChunkBytes)
        {
            throw new InvalidDataException("A package chunk downloaded with the wrong size.");
        }
    }

    private static void CombineChunks(string tempRoot, string destinationPath)
    {
        DeleteIfExists(destinationPath);
        using var destination = File.Create(destinationPath);
        // Zero-padded index names make this name order match byte order.
        foreach (var path in Directory.GetFiles(tempRoot, "*.part").OrderBy(path => path, StringComparer.OrdinalIgnoreCase))
        {
            using var source = File.OpenRead(path);
            source.CopyTo(destination);
        }
    }

    private static async Task DownloadSingleAsync(HttpClient http, string url, string destinationPath, string failureMessage, IProgress<double>? progress, string? expectedSha256)
    {
        using var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException($"{failureMessage} HTTP {(int)response.StatusCode} {response.ReasonPhrase}");
        }

        var contentLength = response.Content.Headers.ContentLength;
        await using var source = await response.Content.ReadAsStreamAsync();
        await using var destination = File.Create(destinationPath);
        var buffer = new byte[128 * 1024];
        long totalRead = 0;

        while (true)
        {
            var read = await source.ReadAsync(buffer);
            if (read == 0)
            {
                break;
            }

            await destination.WriteAsync(buffer.AsMemory(0, read));
            totalRead += read;
            // Without a positive Content-Length no intermediate progress is reported, only the
            // final 1.
            if (contentLength is > 0)
            {
                progress?.Report(Math.Clamp(totalRead / (double)contentLength.Value, 0, 1));
            }
        }

        // Closes and flushes the file before VerifySha256 reopens it for reading.
        await destination.DisposeAsync();
        if (!string.IsNullOrWhiteSpace(expectedSha256))
        {
            VerifySha256(destinationPath, expectedSha256);
        }
        progress?.Report(1d);
    }

    private static void VerifyPackage(string destinationPath, long expectedSize, string? expectedSha256)
    {
        if (new FileInfo(destinationPath).Length != expectedSize)
        {
            throw new InvalidDataException("Downloaded package size did not match the manifest.");
        }

        if (!string.IsNullOrWhiteSpace(expectedSha256))
        {
            VerifySha256(destinationPath, expectedSha256);
        }
    }

    private static void VerifySha256(string destinationPath, string expectedSha256)
    {
        using var stream = File.OpenRead(destinationPath);
        // Both sides are compared as lowercase hex, and the expected value is trimmed, so its
        // casing or surrounding whitespace causes no mismatch.
        var actual = Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
        if (!string.Equals(actual, expectedSha256.Trim().ToLowerInvariant(), StringComparison.Ordinal))
        {
            throw new InvalidDataException("Downloaded package hash did not match the manifest.");
        }
    }

    private static void CleanupParallelParts(string destinationPath)
    {
        var directory = Path.GetDirectoryName(destinationPath) ?? ".";
        var prefix = Path.GetFileName(destinationPath) + ".parts-";
        // Matches every directory named after this destination with the .parts- prefix, including
        // those left by earlier attempts.
        foreach (var path in Directory.GetDirectories(directory, prefix + "*"))
        {
            TryDeleteDirectory(path);
        }
    }

    private static void DeleteIfExists(string path)
    {
        if (File.Exists(path))
        {
            File.Delete(path);
        }
    }

    private static void TryDeleteDirectory(string path)
    {
        // Deletion errors are ignored, so cleanup never replaces the outcome of the download.
        try
        {
            if (Directory.Exists(path))
            {
                Directory.Delete(path, recursive: true);
            }
        }
        catch
        {
        }
    }
}

/// <summary>
/// Manifest bound to camelCase JSON keys; of its fields, the downloader above reads Url, Size,
/// Sha256 and RecommendedConnections.
/// </summary>
internal sealed record DownloadManifestResult(
    [property: System.Text.Json.Serialization.JsonPropertyName("ok")] bool Ok,
    [property: System.Text.Json.Serialization.JsonPropertyName("package")] string? Package,
    [property: System.Text.Json.Serialization.JsonPropertyName("name")] string? Name,
    [property: System.Text.Json.Serialization.JsonPropertyName("version")] string? Version,
    [property: System.Text.Json.Serialization.JsonPropertyName("fileName")] string? FileName,
    [property: System.Text.Json.Serialization.JsonPropertyName("file")] string? File,
    [property: System.Text.Json.Serialization.JsonPropertyName("url")] string? Url,
    [property: System.Text.Json.Serialization.JsonPropertyName("size")] long Size,
    [property: System.Text.Json.Serialization.JsonPropertyName("sha256")] string? Sha256,
    [property: System.Text.Json.Serialization.JsonPropertyName("supportsRanges")] bool SupportsRanges,
    [property: System.Text.Json.Serialization.JsonPropertyName("recommendedConnections")] int? RecommendedConnections
);
