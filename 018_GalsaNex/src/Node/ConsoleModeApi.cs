using System.Runtime.InteropServices;

namespace GalsaNex.Node;

/// <summary>
/// The OS console input mode, behind a seam so the logic that holds it can be
/// tested without touching a real console.
/// </summary>
public interface IConsoleModeApi
{
    /// <summary>True iff this process's standard input is a console. A redirected,
    /// piped or detached input has no mode to hold.</summary>
    bool IsConsoleInput { get; }

    /// <summary>The console's current input mode. False with the OS's reason when
    /// there is no console to ask, or the call failed.</summary>
    bool TryGetMode(out uint mode, out string error);

    /// <summary>Sets the console's input mode. False with the OS's reason on
    /// failure.</summary>
    bool TrySetMode(uint mode, out string error);
}

/// <summary>The real Windows console behind the seam: standard input.</summary>
public sealed class WindowsConsoleModeApi : IConsoleModeApi
{
    // https://learn.microsoft.com/en-us/windows/console/setconsolemode
    private const int StdInputHandle = -10;

    /// <summary>
    /// SetLastError lets Marshal.GetLastWin32Error report the OS's reason after a failed call.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint GetStdHandle(int nStdHandle);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetConsoleMode(nint hConsoleHandle, out uint lpMode);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetConsoleMode(nint hConsoleHandle, uint dwMode);

    /// <inheritdoc />
    public bool IsConsoleInput
    {
        get
        {
            if (!OperatingSystem.IsWindows()) return false;
            // Redirected input has no console mode to change.
            try { return !Console.IsInputRedirected; }
            // A detached process has no console at all: reading the flag throws.
            catch (Exception e) when (e is InvalidOperationException or IOException) { return false; }
        }
    }

    /// <inheritdoc />
    public bool TryGetMode(out uint mode, out string error)
    {
        mode = 0;
        error = "";
        if (!OperatingSystem.IsWindows()) { error = "not Windows"; return false; }
        try
        {
            // The handle is fetched again on every call rather than cached.
            if (GetConsoleMode(GetStdHandle(StdInputHandle), out mode)) return true;
            // The error code must be read straight after the failed call, before anything else can
            // overwrite it.
            error = $"GetConsoleMode failed ({Marshal.GetLastWin32Error()})";
            return false;
        }
        // kernel32 is not there to call.
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException)
        { error = e.Message; return false; }
    }

    /// <inheritdoc />
    public bool TrySetMode(uint mode, out string error)
    {
        error = "";
        if (!OperatingSystem.IsWindows()) { error = "not Windows"; return false; }
        try
        {
            if (SetConsoleMode(GetStdHandle(StdInputHandle), mode)) return true;
            error = $"SetConsoleMode failed ({Marshal.GetLastWin32Error()})";
            return false;
        }
        // kernel32 is not there to call.
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException)
        { error = e.Message; return false; }
    }
}

/// <summary>No console behind the seam: the non-Windows answer, and what a caller
/// gets where there is no input console to hold.</summary>
public sealed class NoConsoleModeApi : IConsoleModeApi
{
    /// <summary>The shared instance: it holds no state to own.</summary>
    public static readonly NoConsoleModeApi Instance = new();

    /// <inheritdoc />
    public bool IsConsoleInput => false;

    /// <inheritdoc />
    public bool TryGetMode(out uint mode, out string error)
    {
        mode = 0;
        error = "no console";
        return false;
    }

    /// <inheritdoc />
    public bool TrySetMode(uint mode, out string error)
    {
        error = "no console";
        return false;
    }
}

/// <summary>
/// Takes the Windows console's QuickEdit mode off for a long-running foreground
/// worker, and puts it back when that worker exits.
///
/// <para><b>Why.</b> With QuickEdit on, a click anywhere in the node's console
/// window puts the console into selection, and the console blocks every process
/// writing to it until a key is pressed, so the node's output and heartbeat stall.</para>
///
/// <para>The flag cleared is <c>ENABLE_QUICK_EDIT_MODE</c> alone; every other bit of
/// the mode is kept.</para>
/// </summary>
public static class ConsoleQuickEdit
{
    /// <summary>https://learn.microsoft.com/en-us/windows/console/setconsolemode</summary>
    public const uint EnableQuickEditMode = 0x0040;

    /// <summary>Without it the console ignores the quick-edit bit entirely.</summary>
    public const uint EnableExtendedFlags = 0x0080;

    /// <summary>The input mode with QuickEdit off: the old mode with its one
    /// blocking bit cleared, and the extended flags set so the console looks at
    /// the bit.</summary>
    internal static uint Cleared(uint mode) => mode & ~EnableQuickEditMode | EnableExtendedFlags;

    /// <summary>
    /// Clears QuickEdit on this process's console and returns the handle that
    /// restores it, or null where there is nothing to do.
    ///
    /// <para>Null, not a throw, where the mode cannot be changed: a node whose
    /// console cannot be set still runs, and a failed read or set is reported with
    /// the OS's reason. A console whose mode does not carry the bit is left exactly
    /// as it was found.</para>
    /// </summary>
    public static IDisposable? Disable(Action<string> say, IConsoleModeApi? api = null)
    {
        // Off Windows the no-console implementation always ends in null.
        api ??= OperatingSystem.IsWindows() ? new WindowsConsoleModeApi() : NoConsoleModeApi.Instance;
        if (!api.IsConsoleInput) return null;

        if (!api.TryGetMode(out var mode, out var error))
        {
            say($"[warn] could not read this console's mode ({error}), so QuickEdit was left as "
                + "it is. If the node ever stops dead after a click in its window, press a key there "
                + "and turn off \"QuickEdit Mode\" in the window's Properties.");
            return null;
        }
        // Returning null here means nothing is restored on exit, so a bit that was already off
        // stays untouched.
        if ((mode & EnableQuickEditMode) == 0) return null; // already off: nothing to take

        if (!api.TrySetMode(Cleared(mode), out error))
        {
            say($"[warn] could not turn QuickEdit off for this console ({error}): a click in this "
                + "window will freeze the node until a key is pressed here. "
                + "Turn it off in the window's Properties.");
            return null;
        }
        say("[info] QuickEdit is off while the node runs (a click in the window would freeze its "
            + "output and its heartbeat); restored on exit");
        // The mode read before the change is kept, so restoring brings back exactly the bits
        // found, the extended flags included.
        return new Restore(api, mode, say);
    }

    /// <summary>Puts the console's original input mode back, once, at any exit
    /// of the foreground run.</summary>
    private sealed class Restore : IDisposable
    {
        private readonly IConsoleModeApi _api;
        private readonly uint _mode;
        private readonly Action<string> _say;
        private bool _done;

        public Restore(IConsoleModeApi api, uint mode, Action<string> say)
        {
            _api = api;
            _mode = mode;
            _say = say;
        }

        public void Dispose()
        {
            // The guard makes a second Dispose a no-op. It is not thread-safe.
            if (_done) return;
            // The flag is set before the attempt, so a failed restore is not retried.
            _done = true;
            if (!_api.TrySetMode(_mode, out var error))
                _say($"[warn] could not restore this console's mode ({error}); "
                     + "QuickEdit stays off in this window.");
        }
    }
}
