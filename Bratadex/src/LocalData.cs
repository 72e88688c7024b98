using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Bratadex;

/// <summary>
/// The choices kept between runs; the defaults are what a first start shows.
/// </summary>
internal sealed record Preferences(string Language = "ru", string? ServerId = null, bool AutoConnect = false, bool StartWithWindows = false, bool Tray = true);

/// <summary>
/// Everything the client keeps on this PC, under LocalApplicationData\Bratadex beside Updater's
/// installers.
/// </summary>
internal static class LocalData
{
    static string PathOf(string name)
    {
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Bratadex");
        Directory.CreateDirectory(folder);
        return Path.Combine(folder, name);
    }

    /// <summary>
    /// The refresh token is a credential, so the tokens are kept protected for the current user.
    /// Missing or unreadable tokens mean signed out.
    /// </summary>
    public static Tokens? LoadTokens()
    {
        try { return JsonSerializer.Deserialize<Tokens>(ProtectedData.Unprotect(File.ReadAllBytes(PathOf("tokens.bin")), null, DataProtectionScope.CurrentUser), Product.Json); }
        catch { return null; }
    }

    public static void SaveTokens(Tokens? tokens)
    {
        if (tokens is null) File.Delete(PathOf("tokens.bin"));
        else File.WriteAllBytes(PathOf("tokens.bin"), ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(tokens, Product.Json), null, DataProtectionScope.CurrentUser));
    }

    public static Preferences LoadPreferences()
    {
        try { return JsonSerializer.Deserialize<Preferences>(File.ReadAllBytes(PathOf("preferences.json")), Product.Json) ?? new(); }
        catch { return new(); }
    }

    /// <summary>
    /// Also keeps the Start with Windows promise: the Run value is set to the quoted program path,
    /// or removed.
    /// </summary>
    public static void SavePreferences(Preferences value)
    {
        File.WriteAllBytes(PathOf("preferences.json"), JsonSerializer.SerializeToUtf8Bytes(value, Product.Json));
        using var run = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run");
        if (value.StartWithWindows) run.SetValue("Bratadex", "\"" + Application.ExecutablePath + "\"");
        else run.DeleteValue("Bratadex", false);
    }

    public static void Log(string code) => File.AppendAllText(PathOf("bratadex.log"), $"{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss} UTC {code}{Environment.NewLine}");

    /// <summary>
    /// A random id, made on first use and kept until sign-out forgets it.
    /// </summary>
    public static string Installation()
    {
        var path = PathOf("installation");
        if (!File.Exists(path)) File.WriteAllText(path, Guid.NewGuid().ToString("N"));
        return File.ReadAllText(path).Trim();
    }

    public static void ForgetInstallation() => File.Delete(PathOf("installation"));

    /// <summary>
    /// The log holds only codes, so it goes out whole; tokens and passwords are never part of it.
    /// </summary>
    public static string SafeDiagnostics()
    {
        var log = PathOf("bratadex.log");
        var text = new StringBuilder($"Bratadex {Product.Version}{Environment.NewLine}OS: {Environment.OSVersion}{Environment.NewLine}Runtime: {Environment.Version}{Environment.NewLine}{Environment.NewLine}");
        if (File.Exists(log)) text.Append(File.ReadAllText(log));
        return text.ToString();
    }
}
