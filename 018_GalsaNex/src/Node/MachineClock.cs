using System.Runtime.InteropServices;

namespace GalsaNex.Node;

/// <summary>
/// Two clocks that part when the machine sleeps: one that counts suspended time and one that does not.
/// Linux has CLOCK_BOOTTIME and CLOCK_MONOTONIC, Windows the tick count and the unbiased interrupt time.
/// Elsewhere both read the same tick count, so no sleep shows.
/// </summary>
public sealed class MachineClock : IMachineClock
{
    private const int ClockMonotonic = 1;
    private const int ClockBoottime = 7;

    private struct Timespec
    {
        public long Seconds;
        public long Nanoseconds;
    }

    [DllImport("libc", SetLastError = true)]
    private static extern int clock_gettime(int clock, out Timespec time);

    [DllImport("kernel32.dll")]
    private static extern ulong GetTickCount64();

    [DllImport("kernel32.dll")]
    private static extern bool QueryUnbiasedInterruptTime(out ulong time);

    public TimeSpan Elapsed =>
        OperatingSystem.IsWindows() ? TimeSpan.FromMilliseconds(GetTickCount64())
        : OperatingSystem.IsLinux() ? Read(ClockBoottime)
        : TimeSpan.FromMilliseconds(Environment.TickCount64);

    public TimeSpan Awake =>
        OperatingSystem.IsWindows() ? TimeSpan.FromTicks(QueryUnbiasedInterruptTime(out ulong t) ? (long)t : 0)
        : OperatingSystem.IsLinux() ? Read(ClockMonotonic)
        : TimeSpan.FromMilliseconds(Environment.TickCount64);

    public string Description =>
        OperatingSystem.IsWindows() ? "the tick count against the unbiased interrupt time"
        : OperatingSystem.IsLinux() ? "CLOCK_BOOTTIME against CLOCK_MONOTONIC"
        : "no clock here tells sleep apart, so a suspension goes unnoticed";

    private static TimeSpan Read(int clock) =>
        clock_gettime(clock, out Timespec t) == 0
            ? TimeSpan.FromTicks(t.Seconds * TimeSpan.TicksPerSecond + t.Nanoseconds / 100)
            : TimeSpan.FromMilliseconds(Environment.TickCount64);
}
