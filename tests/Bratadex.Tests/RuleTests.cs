/*
 * Checks with xUnit the rules the client's parts must keep: length limits on IPC frames, the
 * heartbeat window that marks a server online, when a tunnel counts as confirmed, how update
 * releases and downloaded installers are checked, how Api turns HTTP answers into error codes, and
 * how LocalData stores tokens and handles unreadable files. Async calls run through the Harness's
 * Wait, often inside Assert.Throws. One test points BRATADEX_ORIGIN at a local listener and puts
 * the old value back in finally. Another writes to the real LocalApplicationData folder.
 */
using System.Net;
using System.Text;
using Xunit;

namespace Bratadex.Tests;

/// <summary>
/// The rules and error paths that the jobs rest on.
/// </summary>
public sealed class RuleTests : Harness
{
    [Fact]
    public void FramesRefuseBadLengthsOversizedMessagesAndShortStreams()
    {
        // The first four bytes hold the length in the machine's byte order, followed by only 16
        // body bytes.
        static MemoryStream Prefixed(int length) => new([.. BitConverter.GetBytes(length), .. new byte[16]]);
        // Zero, a negative length and 4097 must each be refused with IPC_FRAME. With only 16 body
        // bytes behind the prefix, a reader that accepted 4097 would instead run out of stream.
        foreach (var length in new[] { 0, -1, 4097 })
            Assert.Equal("IPC_FRAME", Assert.Throws<IOException>(() => Wait(() => Frames.Read<Command>(Prefixed(length), default))).Message);
        // A 4100-character command must be refused on write rather than sent as an oversized
        // frame.
        Assert.Equal("IPC_FRAME", Assert.Throws<IOException>(() => Wait(() => Frames.Write(new MemoryStream(), new Command(new string('x', 4100)), default))).Message);
        var frame = new MemoryStream();
        Wait(() => Frames.Write(frame, new Command("status"), default));
        Assert.Equal(new Command("status"), Wait(() => Frames.Read<Command>(new MemoryStream(frame.ToArray()), default)));
        // Cutting the last byte of a valid frame leaves fewer body bytes than the prefix promises,
        // which must end in EndOfStreamException.
        Assert.Throws<EndOfStreamException>(() => Wait(() => Frames.Read<Command>(new MemoryStream(frame.ToArray(), 0, (int)frame.Length - 1), default)));
    }

    [Fact]
    public void ServersAreOnlineOnlyWithinTheirHeartbeatWindow()
    {
        static bool Online(long heartbeat) => ClientPolicy.Online(new Server("fra1", "Frankfurt", "Germany", "fra1:51820", heartbeat), 1000);
        // With now at 1000, heartbeats from 941 through 1005 count as online. So 59 behind or 5
        // ahead passes, while 940 (60 behind) and 1006 (6 ahead) fail.
        Assert.Equal([false, true, true, false], new long[] { 940, 941, 1005, 1006 }.Select(Online));
    }

    [Fact]
    public void ATunnelIsConfirmedOnlyByAFreshHandshakeAfterItsStartAndAFreshReply()
    {
        var reply = new Reply("Connected", Handshake: 1000, Started: 990);
        // At 1150 the handshake at 1000 is 150 old and still passes; at 1151 it fails. A third
        // argument of 15000 passes and 15001 fails.
        Assert.True(ClientPolicy.Confirmed(reply, 1150, 15000));
        Assert.False(ClientPolicy.Confirmed(reply, 1151, 0));
        Assert.False(ClientPolicy.Confirmed(reply, 1100, 15001));
        // A handshake at 1000 that comes before a start at 1001 must not confirm the tunnel.
        Assert.False(ClientPolicy.Confirmed(reply with { Started = 1001 }, 1100, 0));
        Assert.False(ClientPolicy.Confirmed(reply with { State = "Connecting" }, 1100, 0));
    }

    [Fact]
    public void ReleasesAreCheckedBeforeTheirVersionsAreCompared()
    {
        var release = new UpdateRelease("0.1.0-beta.10", Product.Origin + "/api/download/windows", 100000, new string('a', 64));
        Assert.True(UpdatePolicy.Newer(release, Product.Version));
        Assert.False(UpdatePolicy.Newer(release with { Version = "0.1.0-beta.7" }, Product.Version));
        // Each bad release changes one field: a URL off the product origin, a size of 99999, an
        // upper-case hash, or version 0.2.0. Each must throw rather than return false.
        foreach (var bad in new[] { release with { Url = "https://elsewhere.example/api/download/windows" }, release with { Size = 99999 }, release with { Sha256 = new string('A', 64) }, release with { Version = "0.2.0" } })
            Assert.Throws<InvalidDataException>(() => UpdatePolicy.Newer(bad, Product.Version));
    }

    [Fact]
    public void AnInstallerOfTheWrongSizeOrHashIsDeletedAndATamperedOneFailsVerify()
    {
        var release = Wait(() => Updater.Check())!;
        var folder = Path.Combine(Path.GetTempPath(), "bratadex-updates-" + Guid.NewGuid().ToString("N"));
        Assert.Throws<InvalidDataException>(() => Wait(() => Updater.Download(release with { Sha256 = new string('0', 64) }, null, folder)));
        Assert.Throws<InvalidDataException>(() => Wait(() => Updater.Download(release with { Size = release.Size - 1 }, null, folder)));
        // Directory.GetFiles throws if the folder is missing, so this also requires the folder to
        // exist after both failed downloads, with no files left in it.
        Assert.Empty(Directory.GetFiles(folder));
        var path = Wait(() => Updater.Download(release, null, folder));
        using (Updater.Verify(path, release)) { }
        // One appended byte after a passing Verify must make the next Verify fail.
        File.AppendAllText(path, "x");
        Assert.Throws<InvalidDataException>(() => Updater.Verify(path, release));
        Directory.Delete(folder, true);
    }

    [Theory]
    [InlineData(302, "application/json", "{}", "SITE_ACCESS_RESTRICTED")]
    [InlineData(200, "text/html", "<p>blocked</p>", "SITE_ACCESS_RESTRICTED")]
    [InlineData(500, "application/json", "{\"error\":\"not a code\"}", "BACKEND_UNAVAILABLE")]
    [InlineData(200, "application/json", null, "INVALID_RESPONSE")]
    public void ApiTurnsWhatAServerAnswersIntoACode(int status, string type, string? body, string code)
    {
        var port = FreePort();
        using var server = new HttpListener();
        server.Prefixes.Add($"http://localhost:{port}/");
        server.Start();
        // Answers exactly one request, with the status, content type and body of the case.
        _ = Task.Run(async () =>
        {
            var context = await server.GetContextAsync();
            // No body given: one over the 128 KiB that Api reads.
            var bytes = Encoding.UTF8.GetBytes(body ?? "\"" + new string('x', 140000) + "\"");
            context.Response.StatusCode = status; context.Response.ContentType = type;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length); context.Response.Close();
        });
        var portal = Product.Origin;
        // The original origin is put back in finally, so later tests see it even if the assertion
        // fails.
        Environment.SetEnvironmentVariable("BRATADEX_ORIGIN", $"http://localhost:{port}");
        try
        {
            using var api = new Api();
            // A 302 or an HTML page maps to SITE_ACCESS_RESTRICTED, a 500 with an unknown error
            // maps to BACKEND_UNAVAILABLE, and the oversized body maps to INVALID_RESPONSE.
            Assert.Equal(code, Assert.Throws<ClientException>(() => Wait(() => api.Call<Subscription>(new { action = "me" }))).Code);
        }
        finally { Environment.SetEnvironmentVariable("BRATADEX_ORIGIN", portal); }
    }

    [Fact]
    public void TokensAreKeptProtectedAndUnreadableDataMeansSignedOutWithDefaults()
    {
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Bratadex");
        LocalData.SaveTokens(new Tokens("access-secret", "refresh-secret", Now + 3600));
        // The refresh token must not appear as plain text in the stored file.
        Assert.DoesNotContain("refresh-secret", File.ReadAllText(Path.Combine(folder, "tokens.bin")));
        Assert.Equal("refresh-secret", LocalData.LoadTokens()!.RefreshToken);
        // Corrupting both files must give signed-out tokens (null) and default preferences rather
        // than an exception.
        File.WriteAllText(Path.Combine(folder, "tokens.bin"), "garbage");
        File.WriteAllText(Path.Combine(folder, "preferences.json"), "{garbage");
        Assert.Null(LocalData.LoadTokens());
        Assert.Equal(new Preferences(), LocalData.LoadPreferences());
    }
}
