using System.Text.Json;

namespace GalreDor.Setup;

/// <summary>
/// One capability's install lock, shared by every window and process on this machine: a lock file
/// opened exclusively while the install runs, with a note beside it naming the holder for whoever
/// is refused.
/// </summary>
public sealed class InstallLock : IDisposable
{
    private readonly FileStream _stream;
    private readonly string _notePath;

    private InstallLock(FileStream stream, string notePath)
    {
        _stream = stream;
        _notePath = notePath;
    }

    public static string LockDirectory => Path.Combine(Path.GetTempPath(), "GalreDor", "install-locks");

    /// <summary>
    /// The lock for <paramref name="capabilityId"/>, or null. Null with <paramref name="contended"/> set
    /// means another holder has it; null without means the lock could not be taken at all.
    /// </summary>
    public static InstallLock? TryAcquire(string capabilityId, string title, out InstallLockOwner? contended)
    {
        contended = null;
        var name = string.Concat((capabilityId ?? string.Empty).Select(c => char.IsLetterOrDigit(c) || c is '-' or '_' ? c : '_'));
        var path = Path.Combine(LockDirectory, name + ".lock");
        var notePath = path + ".json";
        try
        {
            Directory.CreateDirectory(LockDirectory);
            FileStream stream;
            try
            {
                stream = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException)
            {
                contended = InstallLockOwner.Read(notePath) ?? new InstallLockOwner { CapabilityId = capabilityId ?? string.Empty };
                return null;
            }

            var owner = new InstallLockOwner
            {
                CapabilityId = capabilityId ?? string.Empty,
                Title = title ?? string.Empty,
                ProcessId = Environment.ProcessId,
                MachineName = Environment.MachineName,
                StartedUtc = DateTime.UtcNow,
            };
            File.WriteAllText(notePath, JsonSerializer.Serialize(owner));
            return new InstallLock(stream, notePath);
        }
        catch (Exception)
        {
            return null;
        }
    }

    public void Dispose()
    {
        // The note goes first, so a reader never finds a note naming a holder that has let go.
        try { File.Delete(_notePath); } catch (Exception) { }
        _stream.Dispose();
    }
}

/// <summary>Who holds an install lock, as its note says.</summary>
public sealed class InstallLockOwner
{
    public string CapabilityId { get; set; } = string.Empty;

    public string Title { get; set; } = string.Empty;

    public int ProcessId { get; set; }

    public string MachineName { get; set; } = string.Empty;

    public DateTime StartedUtc { get; set; }

    /// <summary>One sentence naming the holder.</summary>
    public string Describe() => ProcessId <= 0
        ? "Another GalreDor window is installing this right now."
        : (string.IsNullOrEmpty(Title) ? "This install" : Title) + " has been running since "
          + StartedUtc.ToLocalTime().ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture)
          + " in process " + ProcessId + (string.IsNullOrEmpty(MachineName) ? "." : " on " + MachineName + ".");

    internal static InstallLockOwner? Read(string path)
    {
        try
        {
            return JsonSerializer.Deserialize<InstallLockOwner>(File.ReadAllText(path));
        }
        catch (Exception)
        {
            return null;
        }
    }
}
