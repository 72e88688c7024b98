/*
 * Runs the main window and tray icon of a desktop VPN client. UI actions arrive from the Surface
 * as strings in Dispatch, which handles navigation itself and sends everything else through Run.
 * Run's one-slot semaphore lets one operation proceed at a time, and Run turns failures into
 * notices. Account data comes from Api calls (exchange, password, refresh, bind, me, servers,
 * logout), and tunnel state comes from BrokerClient commands (connect, disconnect, renew, forget,
 * status). A five-second timer polls, a one-second timer repaints, and resume or network-change
 * events force a poll; every change ends in Render, which rebuilds a View and mirrors state into
 * the tray menu.
 */
using System;
using System.IO;
using System.Text.Json;
using Microsoft.Win32;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Bratadex.Design;
namespace Bratadex;
/// <summary>
/// All state lives in fields and is changed on the UI thread; system power and network callbacks
/// reach it only through BeginInvoke in Recheck.
/// </summary>
internal sealed class MainForm : Form
{
    [DllImport("dwmapi.dll")] static extern int DwmSetWindowAttribute(IntPtr window, int attribute, ref int value, int size);
    [DllImport("user32.dll")] static extern bool SetForegroundWindow(IntPtr hwnd);
    /// <summary>
    /// Any Language value other than exactly "en", including an unset one, selects the Russian
    /// text.
    /// </summary>
    string T(string ru, string en) => prefs.Language == "en" ? en : ru;
    long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    /// <summary>
    /// Transitional states count as active, so server changes and a second connect are refused
    /// while a connect or disconnect is still in flight.
    /// </summary>
    bool Active => tunnel.State is "Connected" or "Connecting" or "Disconnecting";
    /// <summary>
    /// Takes the broker reply, current Unix seconds and milliseconds since the last broker reply;
    /// Recheck zeroes lastBroker, so that age becomes the whole tick count.
    /// </summary>
    bool Confirmed => ClientPolicy.Confirmed(tunnel, Now, Environment.TickCount64 - lastBroker);
    /// <summary>
    /// Extrapolates the server clock from the list timestamp plus whole seconds elapsed on the
    /// monotonic tick counter: ServerTime 1000 received 2500 ms ago gives 1002.
    /// </summary>
    long ServerNow => list.ServerTime + Math.Max(0, Environment.TickCount64 - listReceived) / 1000;
    bool Online(Server server) => ClientPolicy.Online(server, ServerNow);
    /// <summary>
    /// Null when no server is chosen or the chosen id is absent from the current list.
    /// </summary>
    Server? Selected => list.Servers.FirstOrDefault(s => s.Id == prefs.ServerId);

    readonly Api api = new();
    /// <summary>
    /// Gate taken by Run with a zero timeout, so a second operation is dropped rather than queued.
    /// </summary>
    readonly SemaphoreSlim serial = new(1, 1);
    /// <summary>
    /// Null means signed out; Run, Logout and LoadAccount's callers rely on that check.
    /// </summary>
    Tokens? tokens = LocalData.LoadTokens();
    Preferences prefs = LocalData.LoadPreferences();
    Subscription? subscription;
    Reply tunnel = new("Disconnected");
    ServerList list = new([], 0);
    /// <summary>
    /// Tick-count milliseconds, paired with list.ServerTime in ServerNow.
    /// </summary>
    long listReceived;
    long lastBroker;
    /// <summary>
    /// Unix seconds of the last full account load, used by Poll's 30-second throttle.
    /// </summary>
    long lastAccountCheck;
    readonly Surface surface = new();
    readonly NotifyIcon tray = new();
    readonly System.Windows.Forms.Timer poll = new() { Interval = 5000 };
    readonly System.Windows.Forms.Timer clock = new() { Interval = 1000 };
    readonly ToolStripMenuItem trayStatus = new() { Enabled = false }, trayConnect = new(), trayDisconnect = new(), trayOpen = new(), trayExit = new();
    UpdateRelease? update;
    string updateState = "", updatePath = "";
    /// <summary>
    /// busy is true while Run holds the semaphore; Dispatch and the tray use it to drop or disable
    /// actions.
    /// </summary>
    bool checkingUpdate, quitting, busy, exitRequested, codeLogin;
    /// <summary>
    /// lastState is the state Poll last saw, so it logs only transitions.
    /// </summary>
    string page = "home", notice = "", lastState = "Disconnected";
    /// <summary>
    /// Page index into the location list, four per page, clamped in LoadAccount.
    /// </summary>
    int serverPage;

    public MainForm()
    {
        Text = "Bratadex"; AutoScaleMode = AutoScaleMode.Dpi; ClientSize = new(840, 620); MinimumSize = new(660, 520);
        StartPosition = FormStartPosition.CenterScreen; BackColor = PaintScene.ColorOf(Scene.Background); Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath)!;
        Controls.Add(surface); surface.Action += Dispatch;
        tray.Icon = Icon; tray.Visible = true;
        var menu = new ContextMenuStrip { BackColor = PaintScene.ColorOf(Scene.Sidebar), ForeColor = PaintScene.ColorOf(Scene.White) };
        menu.Items.AddRange([trayOpen, trayStatus, new ToolStripSeparator(), trayConnect, trayDisconnect, new ToolStripSeparator(), trayExit]);
        tray.ContextMenuStrip = menu;
        trayOpen.Click += (_, _) => OpenWindow();
        tray.DoubleClick += (_, _) => OpenWindow();
        trayConnect.Click += async (_, _) => await Run(Connect);
        trayDisconnect.Click += async (_, _) => await Run(Disconnect);
        trayExit.Click += async (_, _) => await Quit();
        // skipBusy makes a tick during another operation return at once instead of touching the
        // semaphore.
        poll.Tick += async (_, _) => await Run(Poll, skipBusy: true);
        clock.Tick += (_, _) => Render();
        // Resizes to the DPI-scaled 840x620 capped by the working area: at 144 DPI on a 1366x728
        // area, 1260x930 becomes 1260x638.
        Shown += async (_, _) =>
        {
            var area = Screen.FromControl(this).WorkingArea;
            ClientSize = new(Math.Min((int)(840 * CurrentAutoScaleDimensions.Width / 96f), area.Width - 64), Math.Min((int)(620 * CurrentAutoScaleDimensions.Height / 96f), area.Height - 90));
            Render(); await Run(async () =>
            {
                if (tokens is not null)
                {
                    await LoadAccount();
                    // Auto-connect needs saved tokens, a subscription allowing connection, and a
                    // selected server that is online by server time.
                    if (prefs.AutoConnect && subscription?.CanConnect == true && Selected is { } selected && Online(selected)) await Connect();
                }
            });
            // Timers start only after the first account load; the update check runs unawaited.
            poll.Start(); clock.Start(); _ = CheckUpdate();
        };
        FormClosing += OnClosing;
        SystemEvents.PowerModeChanged += OnPower;
        NetworkChange.NetworkAddressChanged += OnNetwork;
        LocalData.Log("APP_STARTED");
        Render();
    }
    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        var enabled = 1;
        // Passes 1 for the window attribute; the returned status is discarded.
        _ = DwmSetWindowAttribute(Handle, 20, ref enabled, sizeof(int));
    }
    /// <summary>
    /// SetForegroundWindow follows Activate so a window restored from the tray comes to the front.
    /// </summary>
    internal void OpenWindow() { Show(); if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal; Activate(); _ = SetForegroundWindow(Handle); }
    async void Dispatch(string action)
    {
        if (action == "locations") action = "nav:servers";
        // Navigation is accepted even while busy and clears any notice.
        if (action.StartsWith("nav:"))
        { page = action[4..]; notice = ""; Render(); return; }
        // Every later action is ignored while an operation runs.
        if (busy) return;
        if (action == "checkupdate") { await CheckUpdate(); return; }
        if (action == "later") { updateState = ""; Render(); return; }
        if (action == "authmode") { codeLogin = !codeLogin; surface.Password.Clear(); surface.Code.Clear(); notice = ""; Render(); return; }
        if (action == "signin") { page = "account"; notice = ""; Render(); return; }
        // Only the lower bound applies here; LoadAccount clamps the upper bound when the list
        // changes.
        if (action is "next" or "previous")
        { serverPage = Math.Max(0, serverPage + (action == "next" ? 1 : -1)); Render(); return; }
        await Run(async () =>
        {
            notice = "";
            if (action.StartsWith("server:"))
            {
                // Choosing a server while the tunnel is active is silently ignored.
                if (Active) return;
                var server = list.Servers.FirstOrDefault(s => s.Id == action[7..]);
                if (server is null || !Online(server)) throw new ClientException("SERVER_UNAVAILABLE");
                // Save writes to disk before replacing prefs, so a write failure leaves the old
                // preference in memory.
                Save(prefs with { ServerId = server.Id }); page = "home";
            }
            else if (action.StartsWith("lang:")) Save(prefs with { Language = action[5..] });
            else switch (action)
            {
                case "login":
                    var code = surface.Code.Text.Trim();
                    if (code.Length == 0) throw new ClientException("INVALID_CODE");
                    surface.Code.Clear();
                    // A one-time code is exchanged for tokens, which are stored before the account
                    // is loaded.
                    tokens = await api.Call<Tokens>(new { action = "exchange", code, version = Product.Version });
                    LocalData.SaveTokens(tokens); LocalData.Log("LOGIN_OK");
                    await LoadAccount(); page = "home"; break;
                case "power": if (Active) await Disconnect(); else await Connect(); break;
                case "refresh": if (tokens is null) page = "account"; else await LoadAccount(); break;
                case "website": await Open("/desktop"); break;
                case "startup": Save(prefs with { StartWithWindows = !prefs.StartWithWindows }); break;
                case "subscription": await Open("/?section=subscription"); break;
                case "forgot": await Open("/forgot-password"); break;
                case "logout": await Logout(); break;
                case "downloadupdate":
                    if (update is null) return;
                    updateState = "downloading"; Render();
                    // A download failure only sets the update state; no notice is shown.
                    try { updatePath = await Updater.Download(update); updateState = "ready"; } catch { updateState = "failed"; } break;
                // Installing requires the broker to report Disconnected with no error.
                case "installupdate": if (update is null || updatePath.Length == 0) return; var status = await BrokerClient.Send(new Command("status"));
                    if (status.State != "Disconnected" || status.Error is not null) { notice = T("Сначала отключите VPN. Служба должна подтвердить отключение.", "Disconnect VPN first. The service must confirm disconnection."); break; }
                    // quitting is set before Close so OnClosing lets the window close; any failure
                    // in verifying or launching marks the update failed.
                    try { using (var _ = Updater.Verify(updatePath, update)) { Process.Start(Shell(updatePath)); quitting = true; poll.Stop(); clock.Stop(); tray.Visible = false; Close(); } } catch { updateState = "failed"; } break;
                case "register": await Open("/register"); break;
                case "tray": Save(prefs with { Tray = !prefs.Tray }); break;
                case "passwordlogin":
                    // The password box is cleared before the request, so a failed login needs the
                    // password typed again.
                    var password = surface.Password.Text; surface.Password.Clear();
                    tokens = await api.Call<Tokens>(new { action = "password", login = surface.Username.Text.Trim(), password, version = Product.Version, installation = LocalData.Installation() });
                    password = "";
                    LocalData.SaveTokens(tokens); LocalData.Log("LOGIN_OK");
                    await LoadAccount(); page = "home"; break;
                case "diagnostics":
                    // Writes diagnostics only if the user confirms a file name.
                    using (var dialog = new SaveFileDialog { Filter = "Text|*.txt", FileName = "Bratadex-diagnostics.txt" })
                        if (dialog.ShowDialog(this) == DialogResult.OK) File.WriteAllText(dialog.FileName, LocalData.SafeDiagnostics());
                    break;
            }
        });
    }
    /// <summary>
    /// Runs outside Run with its own flag; it is skipped once a download is ready so updatePath is
    /// not superseded.
    /// </summary>
    async Task CheckUpdate()
    {
        if (checkingUpdate || busy || quitting || updateState == "ready") return;
        checkingUpdate = true; updateState = "checking"; Render();
        try { update = await Updater.Check(); updateState = update is null ? "current" : "available"; }
        catch { updateState = "failed"; }
        finally { checkingUpdate = false; Render(); }
    }
    void Save(Preferences value) { LocalData.SavePreferences(value); prefs = value; }

    /// <summary>
    /// Wraps every operation: it marks busy, maps ClientException codes, HTTP failures, timeouts
    /// and anything else to notices, and always releases the semaphore and repaints. AUTH_REQUIRED
    /// or DEVICE_REVOKED also tells the broker to forget and clears the local session, list and
    /// page.
    /// </summary>
    async Task Run(Func<Task> action, bool skipBusy = false)
    {
        if (quitting || skipBusy && busy) return;
        if (!await serial.WaitAsync(0)) return;
        busy = true; Render();
        try { await action(); }
        catch (ClientException error)
        {
            Error(error.Code);
            if (error.Code is "AUTH_REQUIRED" or "DEVICE_REVOKED")
            {
                // A failed forget zeroes lastBroker so the reply counts as stale.
                try { tunnel = await BrokerClient.Send(new Command("forget")); lastBroker = Environment.TickCount64; } catch { lastBroker = 0; }
                tokens = null; subscription = null; LocalData.SaveTokens(null);
                list = new([], 0); page = "account";
            }
        }
        catch (HttpRequestException) { Error(NetworkInterface.GetIsNetworkAvailable() ? "BACKEND_UNAVAILABLE" : "NO_INTERNET"); }
        catch (OperationCanceledException) { Error("REQUEST_TIMEOUT"); }
        catch { Error("OPERATION_FAILED"); }
        finally { busy = false; serial.Release(); if (!IsDisposed) Render(); }
    }

    /// <summary>
    /// Refreshes tokens when fewer than 120 seconds remain: ExpiresAt 1000 at Now 900 refreshes, at
    /// Now 870 it does not.
    /// </summary>
    async Task Access()
    {
        if (tokens is null) throw new ClientException("AUTH_REQUIRED");
        if (tokens.ExpiresAt - Now < 120)
        {
            tokens = await api.Call<Tokens>(new { action = "refresh", refreshToken = tokens.RefreshToken });
            LocalData.SaveTokens(tokens);
        }
    }
    /// <summary>
    /// Binds the installation, then fetches subscription and server list in that order; any failure
    /// aborts the rest and goes to Run.
    /// </summary>
    async Task LoadAccount()
    {
        await Access();
        _ = await api.Call<JsonElement>(new { action = "bind", installation = LocalData.Installation() }, tokens!.AccessToken);
        subscription = await api.Call<Subscription>(new { action = "me" }, tokens!.AccessToken);
        list = await api.Call<ServerList>(new { action = "servers" }, tokens!.AccessToken);
        listReceived = Environment.TickCount64;
        // When idle and the chosen server is missing or offline, the first online server becomes
        // the saved choice.
        if (!Active && (Selected is null || !Online(Selected)))
        {
            var fallback = list.Servers.FirstOrDefault(Online);
            if (fallback is not null) Save(prefs with { ServerId = fallback.Id });
        }
        // Clamps the page to the last one: nine servers give (9-1)/4 = 2; an empty list gives 0.
        serverPage = Math.Min(serverPage, Math.Max(0, (list.Servers.Length - 1) / 4));
        lastAccountCheck = Now;
    }
    /// <summary>
    /// Reloads the account first so the subscription check and server list are fresh.
    /// </summary>
    async Task Connect()
    {
        if (Active) return;
        await LoadAccount();
        if (subscription?.CanConnect != true) throw new ClientException("SUBSCRIPTION_EXPIRED");
        if (Selected is not { } server || !Online(server)) throw new ClientException("SERVER_UNAVAILABLE");
        // Connecting is shown before the broker call so the UI reflects the attempt.
        notice = ""; tunnel = new("Connecting");
        Render();
        try { tunnel = await BrokerClient.Send(new Command("connect", tokens!.AccessToken, server.Id)); lastBroker = Environment.TickCount64; }
        catch { tunnel = new("Error"); throw; }
        if (tunnel.Error is not null) throw new ClientException(tunnel.Error);
        LocalData.Log("CONNECT_REQUESTED");
    }
    async Task Disconnect()
    {
        // Uses with so the other reply fields survive the state change.
        notice = ""; tunnel = tunnel with { State = "Disconnecting" };
        Render();
        try { tunnel = await BrokerClient.Send(new Command("disconnect")); lastBroker = Environment.TickCount64; }
        catch { tunnel = new("Error", "NETWORK_CLEANUP_FAILED"); throw; }
        if (tunnel.Error is not null) throw new ClientException(tunnel.Error);
        LocalData.Log("DISCONNECTED");
    }
    async Task Poll()
    {
        if (tokens is null) return;
        await Access();
        // Renews with the current access token every tick, which also refreshes tunnel state.
        tunnel = await BrokerClient.Send(new Command("renew", tokens!.AccessToken));
        lastBroker = Environment.TickCount64;
        if (tunnel.Error is not null) Error(tunnel.Error);
        // Logs CONNECTED only when the new Connected state is confirmed; lastState updates on any
        // change.
        if (tunnel.State != lastState) { if (tunnel.State == "Connected" && Confirmed) { notice = ""; LocalData.Log("CONNECTED"); } else if (tunnel.State is "Disconnected" or "Error") LocalData.Log("CONNECTION_ENDED"); lastState = tunnel.State; }
        // A full account reload happens only after more than 30 seconds; a lapsed subscription
        // disconnects an active tunnel.
        if (Now - lastAccountCheck > 30)
        {
            await LoadAccount();
            if (subscription?.CanConnect != true && Active) { await Disconnect(); Error("SUBSCRIPTION_EXPIRED"); }
        }
    }
    /// <summary>
    /// A Connected reply that is not confirmed reads as Check connection.
    /// </summary>
    string StateText() => Confirmed ? T("Подключено", "Connected") : tunnel.State switch
    {
        "Connecting" => T("Подключение…", "Connecting…"),
        "Disconnecting" => T("Отключение…", "Disconnecting…"),
        "Error" or "Connected" => T("Проверьте подключение", "Check connection"),
        _ => T("Отключено", "Disconnected")
    };

    void Render()
    {
        if (IsDisposed) return;
        // The view gets Error for an unconfirmed Connected, matching StateText.
        var displayState = tunnel.State == "Connected" && !Confirmed ? "Error" : tunnel.State;
        var view = new Bratadex.Design.View(page, prefs.Language, displayState, tokens is not null, subscription?.CanConnect == true,
            subscription?.Info?.ExpiresAt is { } expires ? $"{DateTimeOffset.FromUnixTimeSeconds(expires).UtcDateTime:dd.MM.yyyy HH:mm} UTC" : "",
            prefs.ServerId ?? "", list.Servers.Select(s => new Design.Location(s.Id, s.Name, s.Country, Online(s))).ToArray(), busy, notice,
            Confirmed ? TimeSpan.FromSeconds(Math.Max(0, Now - tunnel.Started)).ToString(@"hh\:mm\:ss") : "", prefs.StartWithWindows, prefs.Tray, Product.Version, serverPage,
            Environment.MachineName + " · Windows", Confirmed, codeLogin, subscription?.Info?.Status ?? "unknown", subscription?.Info?.RemainingDays ?? 0,
            updateState, update?.Version ?? "");
        surface.Apply(view);
        tray.Text = "Bratadex · " + StateText();
        trayStatus.Text = StateText();
        // Tray Connect uses the same conditions as auto-connect, plus not busy and not active.
        trayOpen.Text = T("Открыть Bratadex", "Open Bratadex"); trayExit.Text = T("Выход", "Exit"); trayConnect.Text = T("Подключить", "Connect"); trayConnect.Enabled = !busy && !Active && tokens is not null && subscription?.CanConnect == true && Selected is { } sel && Online(sel);
        // Disconnect stays available in Error so a failed cleanup can be retried.
        trayDisconnect.Text = T("Отключить", "Disconnect"); trayDisconnect.Enabled = !busy && (Active || tunnel.State == "Error");
    }
    /// <summary>
    /// Logs the code and shows its message; the tunnel state is overwritten only when not active.
    /// </summary>
    void Error(string error)
    {
        LocalData.Log(error);
        notice = FriendlyError(error);
        if (!Active) tunnel = tunnel with { State = "Error", Error = error };
    }
    /// <summary>
    /// Unknown codes fall through to the generic retry-or-diagnostics message.
    /// </summary>
    string FriendlyError(string code) => code switch
    {
        "INVALID_LOGIN" => T("Неверная почта, логин или пароль.", "Incorrect email, username or password."),
        "AUTH_RATE_LIMIT" => T("Слишком много попыток. Попробуйте позже.", "Too many attempts. Try again later."),
        "AUTH_REQUIRED" => T("Сессия истекла. Войдите снова.", "Your session expired. Sign in again."),
        "INVALID_CODE" => T("Код неверный, уже использован или истёк. Получите новый в кабинете.", "This code is invalid, used or expired. Get a new code in your account."),
        "SUBSCRIPTION_EXPIRED" => T("Доступ закончился. Откройте раздел «Аккаунт».", "Your access has expired. Open Account to manage it."),
        "AUTHORIZATION_REVOKED" or "DEVICE_REVOKED" or "SESSION_MISMATCH" => T("Доступ к устройству отозван. Проверьте устройства в кабинете.", "Device access was revoked. Check your devices in your account."),
        "DEVICE_LIMIT" => T("Лимит устройств достигнут. Удалите старое устройство в кабинете.", "Device limit reached. Remove an old device in your account."),
        "NO_INTERNET" => T("Нет интернета. Проверьте подключение к сети.", "You are offline. Check your internet connection."),
        "INVALID_RESPONSE" or "BACKEND_UNAVAILABLE" or "SITE_ACCESS_RESTRICTED" => T("Сервис временно недоступен. Попробуйте позже.", "The service is temporarily unavailable. Please try again later."),
        "REQUEST_TIMEOUT" or "AUTHORIZATION_TIMEOUT" => T("Сервис не ответил вовремя. Проверьте интернет и повторите.", "The request timed out. Check your connection and try again."),
        "SELECT_SERVER" or "SERVER_UNAVAILABLE" => T("Нет доступного сервера. Обновите список локаций.", "No server is available. Refresh your locations."),
        "UNTRUSTED_HELPER" or "WIREGUARD_MISSING" or "VPN_SERVICE_NOT_RUNNING" => T("Компонент VPN недоступен. Восстановите установку Bratadex.", "A VPN component is unavailable. Repair your Bratadex installation."),
        "TUNNEL_FAILED" or "CLIENT_HEARTBEAT_LOST" or "TUNNEL_TIMEOUT" or "TUNNEL_LOST" or "HANDSHAKE_TIMEOUT" => T("VPN-соединение не установлено или потеряно. Попробуйте снова.", "The VPN connection failed or was lost. Please try again."),
        "NETWORK_CLEANUP_FAILED" => T("Отключение не подтверждено. Повторите отключение через меню в трее.", "Disconnection is unconfirmed. Retry Disconnect from the tray menu."),
        "OTHER_WINDOWS_USER_ACTIVE" => T("VPN используется другим пользователем Windows.", "Another Windows user is using the VPN."),
        _ => T("Не удалось выполнить действие. Повторите или сохраните диагностику.", "The action could not be completed. Retry or save diagnostics.")
    };
    /// <summary>
    /// The broker must forget first; if it reports an error, the local session is kept. The server
    /// logout is attempted, but local tokens, installation and list are cleared either way.
    /// </summary>
    async Task Logout()
    {
        var result = await BrokerClient.Send(new Command("forget"));
        if (result.Error is not null) throw new ClientException(result.Error);
        tunnel = result; lastBroker = Environment.TickCount64;
        try { await Access(); _ = await api.Call<JsonElement>(new { action = "logout" }, tokens!.AccessToken); }
        catch { notice = T("Вы вышли на этом ПК. Отзовите удалённую сессию в кабинете.", "Signed out on this PC. Revoke the remote session in your account."); }
        finally
        {
            tokens = null; subscription = null; LocalData.SaveTokens(null);
            surface.Code.Clear(); surface.Password.Clear(); LocalData.ForgetInstallation(); list = new([], 0);
            LocalData.Log("LOGOUT");
        }
    }
    /// <summary>
    /// Returns a completed task so Dispatch can await it like other actions.
    /// </summary>
    static Task Open(string path)
    {
        Process.Start(Shell(Product.Origin + path));
        return Task.CompletedTask;
    }
    /// <summary>
    /// Windows hands a URL or a file to the desktop through the shell; Mono cannot, so xdg-open does.
    /// </summary>
    static ProcessStartInfo Shell(string target) => Type.GetType("Mono.Runtime") is null ? new(target) { UseShellExecute = true } : new("xdg-open", "\"" + target + "\"");
    /// <summary>
    /// Skipped before a window handle exists; zeroing lastBroker marks the last reply stale until
    /// the queued poll answers.
    /// </summary>
    void Recheck()
    {
        if (!IsHandleCreated || IsDisposed) return;
        BeginInvoke(() => { lastBroker = 0; Render(); _ = Run(Poll, skipBusy: true); });
    }
    void OnPower(object? sender, PowerModeChangedEventArgs e) { if (e.Mode == PowerModes.Resume) Recheck(); }
    void OnNetwork(object? sender, EventArgs e) => Recheck();
    /// <summary>
    /// Shutdown and Task Manager let the close proceed; other closes are cancelled and either hide
    /// to the tray or go through Quit, whose Close returns early here because quitting is set.
    /// </summary>
    async void OnClosing(object? sender, FormClosingEventArgs e)
    {
        if (quitting) return;
        if (e.CloseReason is CloseReason.WindowsShutDown or CloseReason.TaskManagerClosing)
        { quitting = true; poll.Stop(); clock.Stop(); tray.Visible = false; return; }
        e.Cancel = true;
        if (prefs.Tray && e.CloseReason == CloseReason.UserClosing) { Hide(); return; }
        await Quit();
    }
    /// <summary>
    /// exitRequested blocks re-entry; waiting on and releasing the semaphore lets a running
    /// operation finish, since Run would otherwise drop the quit.
    /// </summary>
    async Task Quit()
    {
        if (exitRequested) return; exitRequested = true;
        await serial.WaitAsync(); serial.Release();
        await Run(async () =>
        {
            try { await Disconnect(); }
            catch (ClientException error) when (error.Code == "VPN_SERVICE_NOT_RUNNING")
            {
                // Answering No returns from the lambda, leaving the app running.
                if (MessageBox.Show(this, T("Состояние VPN проверить нельзя. Всё равно закрыть Bratadex?", "VPN state cannot be checked. Close Bratadex anyway?"), "Bratadex", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
            }
            quitting = true; poll.Stop(); clock.Stop(); tray.Visible = false; Close();
        });
        // Reset so a cancelled or failed quit can be tried again.
        exitRequested = false;
    }
    /// <summary>
    /// Unhooks the static SystemEvents and NetworkChange handlers, which would otherwise keep
    /// referencing this form.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            SystemEvents.PowerModeChanged -= OnPower;
            NetworkChange.NetworkAddressChanged -= OnNetwork;
            poll.Dispose(); clock.Dispose(); tray.Dispose(); api.Dispose();
        }
        base.Dispose(disposing);
    }
}
