// Stand-in for the VPN service (Product.Service), the privileged Windows service that owns the
// WireGuard tunnel Product.Tunnel. This plain console program serves the same pipe (Product.Pipe)
// with the same Frames, Command and Reply, one client at a time, and keeps one tunnel's state in
// memory. It raises no network device and asks the portal nothing.
using System.IO.Pipes;

namespace Bratadex.Stubs;

sealed class Broker
{
    Reply state = new("Disconnected");
    string? token;

    static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    Reply Handle(Command command)
    {
        switch (command.Op)
        {
            case "connect":
                if (command.ServerId is null) return state with { Error = "SELECT_SERVER" };
                if (command.Token is null) return state with { Error = "AUTH_REQUIRED" };
                token = command.Token;
                var now = Now;
                state = new("Connected", null, Convert.ToBase64String(Guid.NewGuid().ToByteArray()), command.ServerId + ".stand-in:51820", "10.77.0.2/32", now, 0, 0, now);
                return state;
            case "renew":
                if (state.State == "Connected") { token = command.Token ?? token; state = state with { Handshake = Now }; }
                return state;
            case "status": return state;
            case "disconnect": return state = new("Disconnected");
            case "forget": token = null; return state = new("Disconnected");
            default: return state with { Error = "UNKNOWN_COMMAND" };
        }
    }

    /// <summary>
    /// Answers one command a connection, one client at a time.
    /// </summary>
    static async Task Main()
    {
        Console.WriteLine($"VPN service stand-in on pipe {Product.Pipe}");
        var broker = new Broker();
        while (true)
        {
            using var pipe = new NamedPipeServerStream(Product.Pipe, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            await pipe.WaitForConnectionAsync();
            try { await Frames.Write(pipe, broker.Handle(await Frames.Read<Command>(pipe, CancellationToken.None)), CancellationToken.None); }
            catch (IOException) { }
        }
    }
}
