using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Windows.Forms;
using Bratadex.Design;
using Bratadex.Stubs;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Bratadex.Tests;

/// <summary>
/// Each test runs in a fresh data folder against the portal stand-in, which this process hosts on a
/// free loopback port, and drives MainForm as Program starts it: shown, then clicked through its
/// Surface, with the window's messages pumped on the test's own thread.
/// </summary>
public abstract class Harness : IDisposable
{
    internal static readonly string Opened = Path.Combine(Path.GetTempPath(), "bratadex-opened-" + Guid.NewGuid().ToString("N"));
    internal static readonly Portal Portal = StartPortal();
    readonly string data = Path.Combine(Path.GetTempPath(), "bratadex-tests-" + Guid.NewGuid().ToString("N"));
    Process? broker;

    protected Harness()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
        Portal.Pay("demo", 0);
    }

    static Portal StartPortal()
    {
        // Mono closes its network-change socket when the last handler leaves (each window's Dispose)
        // while its reader still runs, and the next socket to get that descriptor loses data: one
        // handler that stays keeps it open.
        NetworkChange.NetworkAddressChanged += (_, _) => { };
        var port = FreePort();
        Environment.SetEnvironmentVariable("BRATADEX_ORIGIN", $"http://localhost:{port}");
        Environment.SetEnvironmentVariable("BRATADEX_UPDATES", $"http://localhost:{port}");
        // xdg-open hands URLs to $BROWSER: here, a script that notes them.
        var browser = Opened + ".sh";
        File.WriteAllText(browser, $"#!/bin/sh\necho \"$1\" >> {Opened}\n");
        Process.Start("chmod", "+x " + browser)!.WaitForExit();
        Environment.SetEnvironmentVariable("BROWSER", browser);
        var portal = new Portal(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "portal.json"));
        portal.Start();
        return portal;
    }

    internal static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start(); var port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
        return port;
    }

    internal static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    /// <summary>
    /// The VPN service stand-in, in a process of its own, once it answers.
    /// </summary>
    protected void StartBroker()
    {
        broker = Process.Start(new ProcessStartInfo("mono", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Broker.exe")) { UseShellExecute = false });
        Wait(() => BrokerClient.Send(new Command("status")));
    }

    internal static T Wait<T>(Func<Task<T>> call) => Task.Run(call).GetAwaiter().GetResult();
    internal static void Wait(Func<Task> call) => Task.Run(call).GetAwaiter().GetResult();

    internal static Tokens PasswordTokens()
    {
        using var api = new Api();
        return Wait(() => api.Call<Tokens>(new { action = "password", login = "demo", password = "demo-password" }));
    }

    internal static T Get<T>(object target, string name)
    {
        var type = target.GetType();
        const BindingFlags flags = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance;
        return (T)(type.GetField(name, flags)?.GetValue(target) ?? type.GetProperty(name, flags)!.GetValue(target))!;
    }

    internal static void Until(Func<bool> done, int seconds = 20)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!done())
        {
            if (DateTime.UtcNow > end) throw new TimeoutException();
            Application.DoEvents(); Thread.Sleep(10);
        }
    }

    /// <summary>
    /// The window as Program starts it, once its first account load is over and the timers run.
    /// </summary>
    internal static MainForm Window()
    {
        var form = new MainForm();
        form.Show();
        Until(() => Get<System.Windows.Forms.Timer>(form, "poll").Enabled);
        Settle(form);
        return form;
    }

    internal static void Settle(MainForm form) => Until(() => form.IsDisposed || !Get<bool>(form, "busy") && Get<string>(form, "updateState") != "checking");

    internal static List<Node> Nodes(MainForm form) => Get<List<Node>>(Get<Surface>(form, "surface"), "nodes");

    /// <summary>
    /// A left click at the centre of the topmost node with that Id, through Surface's own hit test.
    /// </summary>
    internal static void Click(MainForm form, string id)
    {
        var surface = Get<Surface>(form, "surface");
        var node = Nodes(form).Last(n => n.Id == id);
        var scale = Get<float>(surface, "scale");
        typeof(Surface).GetMethod("OnMouseClick", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(surface, [new MouseEventArgs(MouseButtons.Left, 1, (int)((node.X + node.W / 2) * scale), (int)((node.Y + node.H / 2) * scale), 0)]);
        Settle(form);
    }

    internal static MainForm SignedIn()
    {
        var form = Window();
        Click(form, "signin");
        var surface = Get<Surface>(form, "surface");
        surface.Username.Text = "demo"; surface.Password.Text = "demo-password";
        Click(form, "passwordlogin");
        return form;
    }

    public void Dispose()
    {
        if (broker is not null) { broker.Kill(); broker.WaitForExit(); }
        foreach (var form in Application.OpenForms.Cast<Form>().ToList()) form.Dispose();
        try { Directory.Delete(data, true); } catch (IOException) { }
    }
}
