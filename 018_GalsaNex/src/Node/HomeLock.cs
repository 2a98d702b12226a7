using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace GalsaNex.Node;

// Serialises mutations of the shared home: every writer brackets a home
// mutation with this.
//
// The handle is the lock: held while the FileStream is open, released by
// disposing it (the kernel releases a process's locks when it exits, so a
// crash cannot wedge the failover path).
internal static class HomeLock
{
    /// <summary>
    /// Returns the open stream as the held lock, or null when access is denied or the timeout runs
    /// out; callers must handle null.
    /// </summary>
    public static async Task<IDisposable?> AcquireAsync(
        string path, TimeSpan timeout,
        Func<TimeSpan, CancellationToken, Task> delay, CancellationToken ct)
    {
        TimeSpan step = TimeSpan.FromMilliseconds(250);
        TimeSpan waited = TimeSpan.Zero;
        while (true)
        {
            try
            {
                // FileShare.None is what excludes other holders; a second open fails with
                // IOException until this stream is disposed.
                return new FileStream(path, FileMode.OpenOrCreate,
                    FileAccess.ReadWrite, FileShare.None);
            }
            catch (UnauthorizedAccessException) { return null; }
            catch (IOException) when (waited < timeout) { }
            catch (IOException) { return null; } // timeout - degrade, never hang on the lock alone

            // Waited counts requested steps, not elapsed time, so a 1 s timeout allows about five
            // attempts.
            await delay(step, ct).ConfigureAwait(false);
            waited += step;
        }
    }
}
