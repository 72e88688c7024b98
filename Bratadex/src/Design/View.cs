/*
 * Immutable record of display state (page, language, connection, sign-in, servers, update and
 * subscription details), where every property has a default.
 */
namespace Bratadex.Design;

/// <summary>
/// As a record, it compares by value and is changed by copying with a with expression; Servers
/// defaults to null, not an empty array.
/// </summary>
public sealed record View(
    string Page = "home",
    string Language = "ru",
    string State = "Disconnected",
    bool SignedIn = false,
    bool Access = false,
    string Until = "",
    string ServerId = "",
    Location[]? Servers = null,
    bool Busy = false,
    string Notice = "",
    string Duration = "",
    bool Startup = false,
    bool Tray = true,
    string Version = Product.Version,
    int ServerPage = 0,
    string Device = "Windows",
    bool Confirmed = false,
    bool CodeLogin = false,
    string SubscriptionStatus = "unknown",
    int RemainingDays = 0,
    string UpdateState = "",
    string UpdateVersion = "");
