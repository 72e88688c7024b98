using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace Bratadex.Tests;

/// <summary>
/// One test a job of the client, from the window's start.
/// </summary>
public sealed class JobTests : Harness
{
    /// <summary>
    /// These look fields up by name through reflection, so renaming a field breaks the tests only
    /// at run time.
    /// </summary>
    static string Page(MainForm form) => Get<string>(form, "page");
    static string Notice(MainForm form) => Get<string>(form, "notice");
    static Design.View View(MainForm form) => Get<Design.View>(Get<Surface>(form, "surface"), "view");

    [Fact]
    public void StartLoadsTheSavedAccountConnectsAndFindsTheUpdate()
    {
        // Paid access, the running service and the saved tokens and preferences must all exist
        // before Window, because AutoConnect is acted on during the first account load that Window
        // waits for.
        StartBroker(); Portal.Pay("demo", Now + 86400);
        LocalData.SaveTokens(PasswordTokens());
        LocalData.SavePreferences(new Preferences(ServerId: "ams1", AutoConnect: true));
        using var form = Window();
        Assert.Equal("home", Page(form));
        Assert.True(View(form).Confirmed);
        // Preferences default to "ru", so the tray label is compared in Russian.
        Assert.Equal("Подключено", Get<ToolStripMenuItem>(form, "trayStatus").Text);
        Assert.Equal("available", Get<string>(form, "updateState"));
    }

    [Fact]
    public void SidebarLocationsSignInAndLanguageMoveAround()
    {
        using var form = Window();
        Click(form, "locations"); Assert.Equal("servers", Page(form));
        Click(form, "nav:home"); Click(form, "signin"); Assert.Equal("account", Page(form));
        // Switching to English and then back checks that the language is saved on each change, not
        // only shown.
        Click(form, "nav:settings"); Click(form, "lang:en");
        Assert.Contains(Nodes(form), n => n.Text == "Make it yours");
        Click(form, "lang:ru");
        Assert.Contains(Nodes(form), n => n.Text == "Всё под контролем");
        Assert.Equal("ru", LocalData.LoadPreferences().Language);
    }

    [Fact]
    public void PasswordSignInRefusesAWrongPasswordThenTakesTheEmail()
    {
        using var form = Window();
        var surface = Get<Surface>(form, "surface");
        Click(form, "signin");
        surface.Username.Text = "demo"; surface.Password.Text = "wrong";
        Click(form, "passwordlogin");
        Assert.Equal("Неверная почта, логин или пароль.", Notice(form));
        // The portal matches the login field against either the login or the email, so the same
        // password works with the email.
        surface.Username.Text = "demo@bratadex.test"; surface.Password.Text = "demo-password";
        Click(form, "passwordlogin");
        Assert.Equal("home", Page(form));
        Assert.Equal("", surface.Password.Text);
        Assert.NotNull(LocalData.LoadTokens());
    }

    /// <summary>
    /// The portal is static and shared by every test, and exchange removes a code from the account
    /// once it is used. A code accepted here therefore cannot sign in again anywhere in the same
    /// test run.
    /// </summary>
    [Fact]
    public void CodeSignInRefusesAnEmptyCodeThenTakesAGoodOne()
    {
        using var form = Window();
        Click(form, "signin"); Click(form, "authmode");
        Click(form, "login");
        Assert.StartsWith("Код неверный", Notice(form));
        Get<Surface>(form, "surface").Code.Text = "9000-0042";
        Click(form, "login");
        Assert.Equal("home", Page(form));
        Assert.True(View(form).SignedIn);
    }

    [Fact]
    public void AccountShowsTheSubscriptionAndPagesOfOnlineAndOfflineServers()
    {
        // Three days and a minute round up to 4: (259260 + 86399) / 86400 is 4 in integer
        // division.
        Portal.Pay("demo", Now + 3 * 86400 + 60);
        LocalData.SavePreferences(new Preferences(ServerId: "hel1"));
        using var form = SignedIn();
        var view = View(form);
        Assert.Equal(("active", 4, true), (view.SubscriptionStatus, view.RemainingDays, view.Until.EndsWith(" UTC")));
        // Helsinki is offline, so the first online server stands in for it.
        Assert.Equal("fra1", LocalData.LoadPreferences().ServerId);
        Assert.Equal([true, true, false, true, false, true], view.Servers!.Select(s => s.Online));
        Click(form, "nav:servers"); Click(form, "next");
        Assert.Contains(Nodes(form), n => n.Id == "server:rig1");
        // On the last page "next" is disabled, and a click on it does nothing.
        Click(form, "next");
        // The page stays 1, because Surface lets the disabled node take the click and fires no
        // Action.
        Assert.Equal(1, Get<int>(form, "serverPage"));
        Click(form, "previous"); Click(form, "refresh");
        Assert.Contains(Nodes(form), n => n.Id == "server:fra1");
    }

    [Fact]
    public void ChoosingALocationKeepsItAndAnOfflineOneIsRefused()
    {
        using var form = SignedIn();
        Click(form, "nav:servers"); Click(form, "server:ams1");
        // Choosing an online server saves it and returns to home.
        Assert.Equal(("home", "ams1"), (Page(form), LocalData.LoadPreferences().ServerId));
        Click(form, "nav:servers"); Click(form, "server:hel1");
        // The refused choice keeps the servers page and leaves the saved ServerId unchanged.
        Assert.Equal(("servers", "ams1"), (Page(form), LocalData.LoadPreferences().ServerId));
    }

    [Fact]
    public void PowerConnectsAndDisconnectsThroughTheServiceWhileAccessLasts()
    {
        StartBroker(); Portal.Pay("demo", Now + 86400);
        using var form = SignedIn();
        Click(form, "power");
        Assert.True(View(form).Confirmed);
        // Right after connecting, the duration reads hours:minutes:seconds with fewer than ten
        // seconds.
        Assert.Matches(@"^00:00:0\d$", View(form).Duration);
        // The five-second poll renews the session with the service.
        var polled = Get<long>(form, "lastBroker");
        // Until gives up after 20 seconds, well past several five-second polls.
        Until(() => Get<long>(form, "lastBroker") != polled);
        Assert.True(Get<bool>(form, "Confirmed"));
        Click(form, "power");
        Assert.Equal("Disconnected", Get<Reply>(form, "tunnel").State);
        // Access ends at the portal while the window still shows it.
        Portal.Pay("demo", Now - 60);
        Click(form, "power");
        Assert.StartsWith("Доступ закончился", Notice(form));
        Assert.Equal("Disconnected", Wait(() => BrokerClient.Send(new Command("status"))).State);
        // A tunnel that is up but not yet confirmed never reads as disconnected.
        Assert.DoesNotContain(Design.Scene.Build(new Design.View(State: "Connected")), n => n.Text == "Отключено");
    }

    [Fact]
    public void SettingsWriteTheRunValueAndKeepTheWindowInTheTray()
    {
        using var form = Window();
        Click(form, "nav:settings");
        // The Run value is read just as SavePreferences writes it: the quoted program path, or no
        // value at all.
        static object? Run() => Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run")?.GetValue("Bratadex");
        Click(form, "startup");
        Assert.Equal("\"" + Application.ExecutablePath + "\"", Run());
        Click(form, "startup");
        Assert.Null(Run());
        form.Close();
        // With Tray on by default, Close hides the window instead of disposing it, so clicks still
        // reach it.
        Assert.False(form.Visible || form.IsDisposed);
        Click(form, "tray");
        Assert.False(LocalData.LoadPreferences().Tray);
    }

    [Fact]
    public void UpdateIsDownloadedCheckedAndInstalledOnlyWhenTheServiceIsDisconnected()
    {
        StartBroker(); Portal.Pay("demo", Now + 86400);
        using var form = SignedIn();
        Click(form, "later");
        Assert.Equal("", Get<string>(form, "updateState"));
        Click(form, "nav:settings"); Click(form, "checkupdate"); Click(form, "downloadupdate");
        Assert.Equal("ready", Get<string>(form, "updateState"));
        Assert.Equal(150000, new FileInfo(Get<string>(form, "updatePath")).Length);
        Click(form, "nav:home"); Click(form, "power"); Click(form, "installupdate");
        // While the tunnel is up, the install is refused with a notice.
        Assert.StartsWith("Сначала отключите VPN", Notice(form));
        Click(form, "power"); Click(form, "installupdate");
        // Once the tunnel is down, installing closes and disposes the window.
        Assert.True(form.IsDisposed);
    }

    [Fact]
    public void DiagnosticsHoldTheLogAndNoSecret()
    {
        using var form = SignedIn();
        var tokens = LocalData.LoadTokens()!;
        var text = LocalData.SafeDiagnostics();
        // The sign-in wrote its code to the log, and diagnostics carry the log whole. The token
        // values and the password must not appear in it.
        Assert.Contains("LOGIN_OK", text);
        Assert.DoesNotContain(tokens.AccessToken, text);
        Assert.DoesNotContain(tokens.RefreshToken, text);
        Assert.DoesNotContain("demo-password", text);
    }

    [Fact]
    public void WebsiteButtonsOpenThePortalPages()
    {
        using var form = Window();
        Click(form, "signin"); Click(form, "forgot");
        // Harness points BROWSER at a script that appends each URL to Opened. The file is shared
        // by the whole run, so the check looks for the URL anywhere in it.
        Until(() => File.Exists(Opened) && File.ReadAllText(Opened).Contains(Product.Origin + "/forgot-password"));
        Assert.Equal("", Notice(form));
    }

    [Fact]
    public void SignOutForgetsTheSessionTokensAndInstallation()
    {
        StartBroker();
        using var form = SignedIn();
        var tokens = LocalData.LoadTokens()!;
        var installation = LocalData.Installation();
        Click(form, "nav:account"); Click(form, "logout");
        Assert.Null(LocalData.LoadTokens());
        // Sign-out deletes the installation file, so this call creates a fresh id.
        Assert.NotEqual(installation, LocalData.Installation());
        using var api = new Api();
        // Logout removed the session at the portal, so the old access token is refused.
        Assert.Equal("AUTH_REQUIRED", Assert.Throws<ClientException>(() => Wait(() => api.Call<Subscription>(new { action = "me" }, tokens.AccessToken))).Code);
    }

    [Fact]
    public void TrayExitDisconnectsFirst()
    {
        StartBroker(); Portal.Pay("demo", Now + 86400);
        using var form = SignedIn();
        Click(form, "power");
        // Exit from the tray while connected must leave the service disconnected before the window
        // goes.
        Get<ToolStripMenuItem>(form, "trayExit").PerformClick();
        Until(() => form.IsDisposed);
        Assert.Equal("Disconnected", Wait(() => BrokerClient.Send(new Command("status"))).State);
    }

    [Fact]
    public void TrayExitAsksBeforeClosingWhenTheServiceIsUnreachable()
    {
        using var form = Window();
        var asked = false;
        // The question is answered by closing it, which is not a yes.
        using var answer = new System.Windows.Forms.Timer { Interval = 100 };
        // Closing every other open form dismisses the question dialog, and asked records that it
        // appeared.
        answer.Tick += (_, _) => { foreach (var other in Application.OpenForms.Cast<Form>().Where(f => f != form).ToList()) { asked = true; other.Close(); } };
        answer.Start();
        Get<ToolStripMenuItem>(form, "trayExit").PerformClick();
        // The dialog closed without a yes, so the exit request is dropped and the window survives.
        Until(() => asked && !Get<bool>(form, "exitRequested"));
        Assert.False(form.IsDisposed);
    }

    [Fact]
    public void SessionIsRefreshedNearExpiryAndEndsWhenThePortalRefusesIt()
    {
        var tokens = PasswordTokens();
        // Expiring in 60 seconds counts as near expiry, so the first window refreshes the session
        // and holds a new access token.
        LocalData.SaveTokens(tokens with { ExpiresAt = Now + 60 });
        using (var form = Window())
            Assert.NotEqual(tokens.AccessToken, Get<Tokens>(form, "tokens").AccessToken);
        // The refresh above replaced the portal session, so this same refresh token is now refused
        // with AUTH_REQUIRED, which signs the client out.
        LocalData.SaveTokens(tokens with { ExpiresAt = Now + 60 });
        using (var form = Window())
        {
            Assert.Equal("account", Page(form));
            Assert.StartsWith("Сессия истекла", Notice(form));
            Assert.Null(LocalData.LoadTokens());
        }
    }
}
