using System.IO;
using System.IO.Pipes;

namespace Bratadex;

/// <summary>
/// Sends one command to the VPN service over its named pipe and returns the service's reply.
/// </summary>
internal static class BrokerClient
{
    public static async Task<Reply> Send(Command command)
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        using var pipe = new NamedPipeClientStream(".", Product.Pipe, PipeDirection.InOut, PipeOptions.Asynchronous);
        // A service that does not answer the pipe within two seconds counts as not running.
        try { await pipe.ConnectAsync(2000, timeout.Token); }
        catch (Exception e) when (e is TimeoutException or IOException) { throw new ClientException("VPN_SERVICE_NOT_RUNNING"); }
        await Frames.Write(pipe, command, timeout.Token);
        return await Frames.Read<Reply>(pipe, timeout.Token);
    }
}
