/*
 * Holds the program's fixed settings and the immutable records for tokens, subscription state,
 * authorizations and server lists, all read and written with one shared JSON option set.
 */
using System.Text.Json.Serialization;

namespace Bratadex;

public static class Product
{
    /// <summary>
    /// The portal; BRATADEX_ORIGIN points the program at another one, such as a stand-in on this machine.
    /// </summary>
    public static string Origin => Environment.GetEnvironmentVariable("BRATADEX_ORIGIN") ?? "https://portal.example";
    public const string Version = "0.1.0-beta.7";
    public const string Pipe = "Bratadex.Broker.v1";
    public const string Service = "BratadexBroker";
    public const string Tunnel = "Bratadex";

    /// <summary>
    /// Web defaults use camelCase names and match names case-insensitively when reading, so
    /// AccessToken maps to accessToken.
    /// </summary>
    public static readonly System.Text.Json.JsonSerializerOptions Json = new(System.Text.Json.JsonSerializerDefaults.Web);
}

public sealed record Tokens(string AccessToken, string RefreshToken, long ExpiresAt);

public sealed record SubscriptionInfo(string Status, long? ExpiresAt, int RemainingDays, int ExpiredDays, long ServerTime, string? Plan, bool CanConnect);

public sealed record Subscription(
    string? Plan,
    long AccessUntil,
    bool CanConnect,
    [property: JsonPropertyName("subscription")] SubscriptionInfo? Info = null);

public sealed record Authorization(int DeviceId, string ServerId, long AccessUntil, int LeaseSeconds);

public sealed record Server(string Id, string Name, string Country, string Endpoint, long Heartbeat)
{
    /// <summary>
    /// Renders name and country joined by a middle dot, so Oslo and NO give "Oslo · NO".
    /// </summary>
    public override string ToString() => $"{Name} · {Country}";
}

public sealed record ServerList(Server[] Servers, long ServerTime);
