// Stand-in for the portal (a sign-in and billing service) and the update service, on loopback at
// Product.Origin. Accounts (login, email, password, one-time codes) and servers come from a data file
// (portal.json beside the program, or the path given as the first argument). As a billing stand-in it
// answers unpaid: only Pay, called by a test in its own process, makes an account paid.
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Bratadex.Stubs;

public sealed class Portal : IDisposable
{
    sealed record Account(string Login, string? Email, string Password, List<string> Codes);
    sealed record Site(string Id, string Name, string Country, string Endpoint, bool Online);
    sealed record Data(Account[] Accounts, Site[] Servers);
    sealed record Session(string Login, string Refresh, long ExpiresAt);

    const long Lifetime = 3600;
    readonly Data data;
    readonly HttpListener listener = new();
    readonly Dictionary<string, Session> sessions;
    readonly string saved;
    readonly Dictionary<string, long> paid = [];
    readonly byte[] installer = new byte[150000];
    readonly string installerHash;

    public Portal(string dataPath)
    {
        data = JsonSerializer.Deserialize<Data>(File.ReadAllBytes(dataPath), Product.Json)!;
        // Sessions outlive a restart, as a portal's do, so a client stays signed in.
        saved = dataPath + ".sessions";
        sessions = File.Exists(saved) ? JsonSerializer.Deserialize<Dictionary<string, Session>>(File.ReadAllBytes(saved), Product.Json)! : [];
        using (var random = RandomNumberGenerator.Create()) random.GetBytes(installer);
        installerHash = Convert.ToHexString(SHA256.HashData(installer)).ToLowerInvariant();
        listener.Prefixes.Add(Product.Origin + "/");
    }

    static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    /// <summary>
    /// Gives the account access until the given Unix time; a time already past leaves it expired.
    /// </summary>
    public void Pay(string login, long until) { lock (sessions) paid[login] = until; }

    public void Start()
    {
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); } catch { return; }
                _ = Task.Run(() => Answer(context));
            }
        });
    }

    void Answer(HttpListenerContext context)
    {
        var path = context.Request.Url!.AbsolutePath;
        try
        {
            if (context.Request.HttpMethod == "POST" && path == "/api/desktop")
            {
                using var body = JsonDocument.Parse(context.Request.InputStream);
                var bearer = context.Request.Headers["Authorization"] is { } header && header.StartsWith("Bearer ") ? header.Substring(7) : null;
                object reply;
                lock (sessions)
                {
                    reply = Desktop(body.RootElement, bearer);
                    File.WriteAllBytes(saved, JsonSerializer.SerializeToUtf8Bytes(sessions, Product.Json));
                }
                Send(context, 200, "application/json", JsonSerializer.SerializeToUtf8Bytes(reply, Product.Json));
            }
            else if (path == "/api/updates/windows")
            {
                var release = new UpdateRelease("0.1.0-beta.8", Product.Origin + "/api/download/windows", installer.Length, installerHash);
                Send(context, 200, "application/json", JsonSerializer.SerializeToUtf8Bytes(release, Product.Json));
            }
            else if (path == "/api/download/windows") Send(context, 200, "application/octet-stream", installer);
            else Send(context, 200, "text/html", Encoding.UTF8.GetBytes($"<!doctype html><title>Bratadex</title><h1>Bratadex portal stand-in</h1><p>{WebUtility.HtmlEncode(context.Request.Url.PathAndQuery)}</p>"));
        }
        catch (Exception e) when (e is ClientException or JsonException)
        {
            var code = (e as ClientException)?.Code ?? "INVALID_REQUEST";
            Send(context, code == "AUTH_REQUIRED" ? 401 : 400, "application/json", JsonSerializer.SerializeToUtf8Bytes(new { error = code }));
        }
    }

    object Desktop(JsonElement body, string? bearer)
    {
        string Field(string name) => body.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString()! : "";
        var now = Now;
        switch (Field("action"))
        {
            case "password":
                var account = data.Accounts.FirstOrDefault(a => (a.Login == Field("login") || a.Email == Field("login")) && a.Password == Field("password"));
                return Issue(account?.Login ?? throw new ClientException("INVALID_LOGIN"));
            case "exchange":
                // A code signs in once.
                account = data.Accounts.FirstOrDefault(a => a.Codes.Remove(Field("code")));
                return Issue(account?.Login ?? throw new ClientException("INVALID_CODE"));
            case "refresh":
                var old = sessions.FirstOrDefault(s => s.Value.Refresh == Field("refreshToken"));
                if (old.Value is null) throw new ClientException("AUTH_REQUIRED");
                sessions.Remove(old.Key);
                return Issue(old.Value.Login);
        }
        if (bearer is null || !sessions.TryGetValue(bearer, out var session) || session.ExpiresAt <= now) throw new ClientException("AUTH_REQUIRED");
        switch (Field("action"))
        {
            case "bind": return new { };
            case "logout": sessions.Remove(bearer); return new { };
            case "me":
                paid.TryGetValue(session.Login, out var until);
                var active = until > now;
                var status = until == 0 ? "none" : active ? "active" : "expired";
                var plan = active ? "premium" : null;
                return new Subscription(plan, until, active, new SubscriptionInfo(status, until == 0 ? null : until, active ? (int)((until - now + 86399) / 86400) : 0, until > 0 && !active ? (int)((now - until) / 86400) : 0, now, plan, active));
            case "servers":
                return new ServerList(data.Servers.Select(s => new Server(s.Id, s.Name, s.Country, s.Endpoint, s.Online ? now : now - 3600)).ToArray(), now);
            default: throw new ClientException("INVALID_REQUEST");
        }
    }

    Tokens Issue(string login)
    {
        var access = Guid.NewGuid().ToString("N");
        var session = new Session(login, Guid.NewGuid().ToString("N"), Now + Lifetime);
        sessions[access] = session;
        return new Tokens(access, session.Refresh, session.ExpiresAt);
    }

    static void Send(HttpListenerContext context, int status, string type, byte[] body)
    {
        context.Response.StatusCode = status; context.Response.ContentType = type; context.Response.ContentLength64 = body.Length;
        context.Response.OutputStream.Write(body, 0, body.Length);
        context.Response.Close();
    }

    public void Dispose() => listener.Close();

    static void Main(string[] args)
    {
        using var portal = new Portal(args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "portal.json"));
        portal.Start();
        Console.WriteLine($"Portal and update service stand-in at {Product.Origin}");
        Thread.Sleep(Timeout.Infinite);
    }
}
