using System.Diagnostics;

namespace Bratadex;

/// <summary>
/// net48 lacks Environment.TickCount64: milliseconds on the monotonic Stopwatch clock stand in.
/// </summary>
internal static class EnvironmentCompat
{
    extension(Environment)
    {
        public static long TickCount64 => (long)(Stopwatch.GetTimestamp() * 1000.0 / Stopwatch.Frequency);
    }
}
