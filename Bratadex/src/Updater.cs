/*
 * Checks for, downloads and verifies a Windows installer update. Check fetches a small JSON
 * release description and returns it only when it is newer than Product.Version, so null means
 * there is no update. Download streams that release's Url into a fresh file while counting bytes
 * and hashing, and keeps the file only if the size and SHA-256 match. Verify reopens such a file
 * and checks it again, returning an open read stream. Both network calls use the shared client
 * unless a transport is passed in.
 */
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace Bratadex;

internal static class Updater
{
    /// <summary>
    /// Redirects and cookies are off, and any request through this client is limited to three
    /// minutes.
    /// </summary>
    private static readonly HttpClient Http = new(new HttpClientHandler
    {
        AllowAutoRedirect = false,
        UseCookies = false,
    }) { Timeout = TimeSpan.FromMinutes(3) };

    public static async Task<UpdateRelease?> Check(HttpClient? transport = null)
    {
        // One 15-second token covers the request, the headers and reading the whole body.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
        // BRATADEX_UPDATES points the check at another update service, such as a stand-in on this
        // machine.
        using var r = await (transport ?? Http).GetAsync(
            (Environment.GetEnvironmentVariable("BRATADEX_UPDATES") ?? "https://service.example") + "/api/updates/windows",
            HttpCompletionOption.ResponseHeadersRead,
            timeout.Token);
        r.EnsureSuccessStatusCode();
        var stream = await r.Content.ReadAsStreamAsync(timeout.Token);
        try {
            using var data = new MemoryStream();
            var bytes = new byte[4096];
            while (true) {
                var n = await stream.ReadAsync(bytes, timeout.Token);
                if (n == 0) break;
                // The body is capped at 4096 bytes in total: reads of 3000 and then 2000 bytes
                // reach 5000 and throw before the second chunk is kept.
                if (data.Length + n > 4096) {
                    throw new InvalidDataException();
                }

                data.Write(bytes, 0, n);
            }

            // A JSON null literal deserializes to null and is turned into InvalidDataException
            // here.
            var release = JsonSerializer.Deserialize<UpdateRelease>(
                data.ToArray(),
                Product.Json) ?? throw new InvalidDataException();
            return UpdatePolicy.Newer(release, Product.Version)
                ? release
                : null;
        } finally {
            // The stream is not in a using statement, so it is disposed here on every path.
            await stream.DisposeAsync();
        }
    }

    public static async Task<string> Download(
        UpdateRelease release,
        HttpClient? transport = null,
        string? directory = null)
    {
        // A release that is not newer is rejected before anything is written to disk.
        if (!UpdatePolicy.Newer(release, Product.Version)) {
            throw new InvalidDataException();
        }

        var dir = directory ?? Path.Combine(
            Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData),
            "Bratadex",
            "Updates");
        Directory.CreateDirectory(dir);
        // Installers last written over a day ago are removed; an IOException on one file skips
        // only that file.
        foreach (var old in Directory.GetFiles(dir, "bratadex-*.exe")) {
            try {
                if (File.GetLastWriteTimeUtc(old) <
                    DateTime.UtcNow.AddDays(-1)) {
                    File.Delete(old);
                }
            } catch (IOException) { }
        }

        // A random GUID name together with FileMode.CreateNew means each download goes to a new
        // file and never overwrites one.
        var path = Path.Combine(
            dir,
            "bratadex-" + Guid.NewGuid().ToString("N") + ".exe");
        try {
            using var timeout = new CancellationTokenSource(
                TimeSpan.FromMinutes(3));
            using var r = await (transport ?? Http).GetAsync(
                release.Url,
                HttpCompletionOption.ResponseHeadersRead,
                timeout.Token);
            r.EnsureSuccessStatusCode();

            var stream = await r.Content.ReadAsStreamAsync(timeout.Token);
            try {
                using var file = new FileStream(
                    path,
                    FileMode.CreateNew,
                    FileAccess.Write,
                    FileShare.None);
                using var digest = IncrementalHash.CreateHash(
                    HashAlgorithmName.SHA256);
                var bytes = new byte[64 * 1024];
                long total = 0;
                while (true) {
                    var n = await stream.ReadAsync(bytes, timeout.Token);
                    if (n == 0) break;
                    total += n;
                    // The size is checked per chunk, so with Size 100 and two 64-byte chunks the
                    // total of 128 aborts at once.
                    if (total > release.Size) {
                        throw new InvalidDataException();
                    }

                    digest.AppendData(bytes, 0, n);
                    await file.WriteAsync(bytes.AsMemory(0, n), timeout.Token);
                }

                // The digest is compared as lowercase hex, so release.Sha256 must be lowercase to
                // match.
                if (total != release.Size ||
                    Convert.ToHexString(digest.GetHashAndReset())
                           .ToLowerInvariant() != release.Sha256) {
                    throw new InvalidDataException(
                        "Installer checksum mismatch");
                }

                return path;
            } finally {
                await stream.DisposeAsync();
            }
        } catch {
            // Any failure, including timeout and mismatch, removes the partial file and rethrows
            // the original exception.
            try { File.Delete(path); } catch (IOException) { }
            throw;
        }
    }

    public static FileStream Verify(string path, UpdateRelease release)
    {
        // FileShare.Read lets others read but not write while the caller holds the returned
        // stream, which the caller must dispose.
        var file = new FileStream(
            path,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read);
        try {
            if (file.Length != release.Size ||
                Convert.ToHexString(SHA256.HashData(file)).ToLowerInvariant()
                    != release.Sha256) {
                throw new InvalidDataException();
            }

            return file;
        } catch {
            // On failure the caller never receives the stream, so it is closed here.
            file.Dispose();
            throw;
        }
    }
}
