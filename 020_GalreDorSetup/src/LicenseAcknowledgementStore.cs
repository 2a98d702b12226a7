using System.Text.Json;

namespace GalreDor.Setup;

/// <summary>
/// The persisted acknowledgement of engine terms, in two scopes: a machine file, honoured only when it is
/// administrator-owned and grants no write access to ordinary users, and a per-user file. Keyed by licence id;
/// a stored revision at or above the licence's own counts as accepted.
/// The user file's location is overridable through GALREDOR_LICENSE_FILE.
/// </summary>
public static class LicenseAcknowledgementStore
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public const string PathEnvironmentVariable = "GALREDOR_LICENSE_FILE";

    /// <summary>The per-user file, or the override when it is a fully qualified path other than the machine file.</summary>
    public static string UserFilePath
    {
        get
        {
            // The override is used only when it is fully qualified after trimming. A relative or
            // blank value falls back to the profile path.
            var overridden = Environment.GetEnvironmentVariable(PathEnvironmentVariable);
            if (!string.IsNullOrWhiteSpace(overridden) && Path.IsPathFullyQualified(overridden.Trim()))
            {
                var full = Path.GetFullPath(overridden.Trim());

                // An override pointing at the machine file is ignored, so the user scope
                // can never write acknowledgements into it.
                if (!PathsEqual(full, MachineFilePath))
                {
                    return full;
                }
            }

            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                "GalreDor", "licenses.json");
        }
    }

    public static string MachineFilePath
    {
        get
        {
            // Outside Windows the machine file has a fixed location.
            if (!OperatingSystem.IsWindows())
            {
                return "/etc/galredor/licenses.json";
            }

            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "GalreDor", "licenses.json");
        }
    }

    /// <summary>True when either scope already carries this exact revision: machine first, so one administrator's answer holds for every user.</summary>
    public static bool IsAcknowledged(EngineLicense? license)
    {
        if (license is null)
        {
            return false;
        }

        // The machine scope is consulted only when its file passes the ownership and rights check.
        // Otherwise it is ignored entirely and only the user file counts.
        if (MachineFileIsTrustworthy())
        {
            var machine = Find(Read(MachineFilePath), license.Id);
            // The comparison is at-or-above: a stored revision 3 satisfies a licence at revision
            // 2, but not one at revision 4.
            if (machine is not null && machine.TermsRevision >= license.TermsRevision)
            {
                return true;
            }
        }

        var user = Find(Read(UserFilePath), license.Id);
        return user is not null && user.TermsRevision >= license.TermsRevision;
    }

    /// <summary>
    /// Rows are concatenated without removing duplicates. The same licence id can appear twice, and
    /// machine rows come first when the machine file is trusted.
    /// </summary>
    public static IReadOnlyList<LicenseAcknowledgement> All()
    {
        var merged = new List<LicenseAcknowledgement>();
        if (MachineFileIsTrustworthy())
        {
            merged.AddRange(Read(MachineFilePath));
        }

        merged.AddRange(Read(UserFilePath));
        return merged;
    }

    /// <summary>Records the acceptance in the user file; the acceptor defaults to the current user name.</summary>
    public static string AcknowledgeForUser(EngineLicense license, string? acceptedBy = null) =>
        Write(UserFilePath, license, acceptedBy ?? Environment.UserName);

    /// <summary>
    /// Records the acceptance for every user of the machine. Only an elevated process may, and the machine
    /// folder is secured before the write.
    /// </summary>
    public static string AcknowledgeForMachine(EngineLicense license, string acceptedBy)
    {
        // A non-elevated caller gets an empty string, the same result as a failed write.
        if (!Environment.IsPrivilegedProcess)
        {
            return string.Empty;
        }

        // The folder's rights are set before the file is written, so the new file inherits the
        // protected rules. A failure while securing is swallowed, and the write is still
        // attempted.
        EnsureMachineDirectorySecured();
        return Write(MachineFilePath, license, acceptedBy);
    }

    /// <summary>
    /// The machine-wide answer counts only when it can be believed: the file must be owned by Administrators
    /// or SYSTEM and must grant no write access to Users, Everyone or Authenticated Users.
    /// Elsewhere than Windows the file's existence suffices.
    /// </summary>
    internal static bool MachineFileIsTrustworthy()
    {
        var path = MachineFilePath;
        try
        {
            // An absent machine file is never trusted, so the user scope decides.
            if (!File.Exists(path))
            {
                return false;
            }

            if (!OperatingSystem.IsWindows())
            {
                return true;   // Unix gets no ACL check.
            }

            var rights = new FileInfo(path).GetAccessControl();
            var owner = rights.GetOwner(typeof(System.Security.Principal.SecurityIdentifier)) as System.Security.Principal.SecurityIdentifier;
            var trusted = new[]
            {
                new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.BuiltinAdministratorsSid, null),
                new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.LocalSystemSid, null),
            };
            // Any owner other than Administrators or SYSTEM, or an owner that cannot be read,
            // disqualifies the file.
            if (owner is null || !Array.Exists(trusted, sid => owner.Equals(sid)))
            {
                return false;
            }

            var permissive = new[]
            {
                new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.BuiltinUsersSid, null),
                new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.WorldSid, null),
                new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.AuthenticatedUserSid, null),
            };
            // Any one of these bits in an allow rule counts as write access, not only plain Write.
            const System.Security.AccessControl.FileSystemRights writeRights =
                System.Security.AccessControl.FileSystemRights.Write
                | System.Security.AccessControl.FileSystemRights.Delete
                | System.Security.AccessControl.FileSystemRights.ChangePermissions
                | System.Security.AccessControl.FileSystemRights.TakeOwnership;
            // Both explicit and inherited rules are checked. Deny rules are skipped because only
            // what is granted is under test.
            foreach (System.Security.AccessControl.FileSystemAccessRule rule in rights
                .GetAccessRules(true, true, typeof(System.Security.Principal.SecurityIdentifier)))
            {
                if (rule.AccessControlType != System.Security.AccessControl.AccessControlType.Allow
                    || (rule.FileSystemRights & writeRights) == 0)
                {
                    continue;
                }

                foreach (var group in permissive)
                {
                    if (rule.IdentityReference.Equals(group))
                    {
                        return false;
                    }
                }
            }

            return true;
        }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// Creates the machine folder, or resets an existing one, with protected rights: full control for
    /// Administrators and SYSTEM, read and execute for Users.
    /// </summary>
    private static void EnsureMachineDirectorySecured()
    {
        try
        {
            var directory = Path.GetDirectoryName(MachineFilePath);
            if (string.IsNullOrEmpty(directory))
            {
                return;
            }

            if (!OperatingSystem.IsWindows())
            {
                Directory.CreateDirectory(directory);
                return;
            }

            var rights = new System.Security.AccessControl.DirectorySecurity();
            // Blocks inheritance and discards inherited rules, so only the three rules added below
            // apply to the folder.
            rights.SetAccessRuleProtection(true, false);
            var administrators = new System.Security.Principal.SecurityIdentifier(
                System.Security.Principal.WellKnownSidType.BuiltinAdministratorsSid, null);
            var system = new System.Security.Principal.SecurityIdentifier(
                System.Security.Principal.WellKnownSidType.LocalSystemSid, null);
            var usersGroup = new System.Security.Principal.SecurityIdentifier(
                System.Security.Principal.WellKnownSidType.BuiltinUsersSid, null);
            rights.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(administrators,
                System.Security.AccessControl.FileSystemRights.FullControl,
                System.Security.AccessControl.InheritanceFlags.ContainerInherit | System.Security.AccessControl.InheritanceFlags.ObjectInherit,
                System.Security.AccessControl.PropagationFlags.None, System.Security.AccessControl.AccessControlType.Allow));
            rights.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(system,
                System.Security.AccessControl.FileSystemRights.FullControl,
                System.Security.AccessControl.InheritanceFlags.ContainerInherit | System.Security.AccessControl.InheritanceFlags.ObjectInherit,
                System.Security.AccessControl.PropagationFlags.None, System.Security.AccessControl.AccessControlType.Allow));
            // Ordinary users may read the machine answers but cannot alter or replace them.
            rights.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(usersGroup,
                System.Security.AccessControl.FileSystemRights.ReadAndExecute,
                System.Security.AccessControl.InheritanceFlags.ContainerInherit | System.Security.AccessControl.InheritanceFlags.ObjectInherit,
                System.Security.AccessControl.PropagationFlags.None, System.Security.AccessControl.AccessControlType.Allow));
            var info = new DirectoryInfo(directory);
            if (!info.Exists)
            {
                info.Create(rights);
            }
            else
            {
                // An existing folder has its rights replaced wholesale, not merged.
                info.SetAccessControl(rights);
            }
        }
        catch (Exception) { }
    }

    private static string Write(string path, EngineLicense license, string acceptedBy)
    {
        if (license is null)
        {
            return string.Empty;
        }

        // One mutex for every scope and process: without it the read-modify-write below loses updates.
        using var gate = AcquireGate();
        // The staging name is unique per write and sits beside the target, so the move below is a
        // rename within the same folder.
        var staging = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            var entries = new List<LicenseAcknowledgement>(Read(path));
            // Matching is case-insensitive, so one licence id keeps exactly one row per file and a
            // new acceptance replaces the old one.
            entries.RemoveAll(e => string.Equals(e.LicenseId, license.Id, StringComparison.OrdinalIgnoreCase));
            entries.Add(new LicenseAcknowledgement
            {
                LicenseId = license.Id,
                TermsRevision = license.TermsRevision,
                AcceptedUtc = DateTime.UtcNow,
                AcceptedBy = acceptedBy ?? string.Empty,
                AcceptedByAdministrator = Environment.IsPrivilegedProcess,
                MachineName = Environment.MachineName,
            });

            var directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // Staged and moved into place, so a reader never sees a half-written file.
            File.WriteAllText(staging, JsonSerializer.Serialize(entries, JsonOptions));
            File.Move(staging, path, overwrite: true);
            return path;
        }
        catch (Exception)
        {
            // On any failure the staging file is removed and an empty string is returned, and the
            // target file is left as it was.
            try { File.Delete(staging); } catch { }
            return string.Empty;
        }
    }

    private sealed class MutexRelease : IDisposable
    {
        private readonly System.Threading.Mutex _mutex;
        public MutexRelease(System.Threading.Mutex mutex) { _mutex = mutex; }
        public void Dispose()
        {
            // ReleaseMutex throws when this thread does not own the mutex; that is swallowed, and
            // the handle is still disposed.
            try { _mutex.ReleaseMutex(); } catch (Exception) { }
            _mutex.Dispose();
        }
    }

    // One mutex for every writer of this file, machine and user alike: two interleaved
    // read-modify-write cycles would lose one engine's row.
    private const string MutexName = "Global\\GalreDor.LicenseStore";

    /// <summary>
    /// Null if the mutex cannot be created; the write then goes ahead unguarded.
    /// </summary>
    private static IDisposable? AcquireGate()
    {
        try
        {
            // The Global\ prefix makes the name visible across sessions on Windows, so writers in
            // different sessions share it.
            var mutex = new System.Threading.Mutex(false, MutexName);
            // Waits up to 10 seconds. AbandonedMutexException means the previous holder exited
            // without releasing; the wait still hands ownership to this thread.
            try { mutex.WaitOne(TimeSpan.FromSeconds(10)); }
            catch (AbandonedMutexException) { }                    // taker owns it either way
            return new MutexRelease(mutex);
        }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// A missing, unreadable or unparsable file reads as no answers.
    /// </summary>
    private static IReadOnlyList<LicenseAcknowledgement> Read(string path)
    {
        try
        {
            if (!File.Exists(path))
            {
                return Array.Empty<LicenseAcknowledgement>();
            }

            var parsed = JsonSerializer.Deserialize<List<LicenseAcknowledgement>>(File.ReadAllText(path));
            // A file containing JSON null deserializes to null and reads as empty.
            return parsed ?? (IReadOnlyList<LicenseAcknowledgement>)Array.Empty<LicenseAcknowledgement>();
        }
        catch (Exception)
        {
            return Array.Empty<LicenseAcknowledgement>();
        }
    }

    private static LicenseAcknowledgement? Find(IEnumerable<LicenseAcknowledgement> entries, string id)
    {
        foreach (var entry in entries)
        {
            // The first matching row wins.
            if (string.Equals(entry.LicenseId, id, StringComparison.OrdinalIgnoreCase))
            {
                return entry;
            }
        }

        return null;
    }

    /// <summary>
    /// Both sides are normalised and trailing separators are trimmed. The comparison ignores case
    /// on Windows only.
    /// </summary>
    private static bool PathsEqual(string a, string b) => string.Equals(
        Path.TrimEndingDirectorySeparator(Path.GetFullPath(a)),
        Path.TrimEndingDirectorySeparator(Path.GetFullPath(b)),
        OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
}

/// <summary>
/// One thing the installer wants to say: a single-line status, an optional stage, and a fraction only where
/// the phase is actually measured.
/// </summary>
public sealed class SetupProgress
{
    /// <summary>
    /// A fraction of -1 by default means no bar is shown.
    /// </summary>
    public SetupProgress(
        string message,
        string? stage = null,
        double fraction = -1,
        int stageIndex = 0,
        int stageCount = 0)
    {
        Message = message ?? string.Empty;
        Stage = stage ?? string.Empty;
        Fraction = fraction;
        StageIndex = stageIndex;
        StageCount = stageCount;
    }

    public string Message { get; }

    /// <summary>The line naming where we are; empty when unknown.</summary>
    public string Stage { get; }

    /// <summary>0..1 when the phase is measured. Negative means "no bar".</summary>
    public double Fraction { get; }

    /// <summary>Zero means the emitter has no stage structure and only the running line is shown.</summary>
    public int StageIndex { get; }

    public int StageCount { get; }

    public bool HasFraction => Fraction >= 0;
}

/// <summary>How an option ended. Show the summary; write <see cref="Detail"/> behind a "details" disclosure.</summary>
public sealed class SetupResult
{
    private SetupResult(bool ok, string summary, string detail, string logPath, bool cancelled)
    {
        Ok = ok;
        Summary = summary ?? string.Empty;
        Detail = detail ?? string.Empty;
        LogPath = logPath ?? string.Empty;
        Cancelled = cancelled;
    }

    public bool Ok { get; }

    /// <summary>One plain-English sentence for the operator.</summary>
    public string Summary { get; }

    /// <summary>The engine's own words, log paths included: "the details".</summary>
    public string Detail { get; }

    public string LogPath { get; }

    /// <summary>True when the operator asked for it. Not a failure, and never rendered as one.</summary>
    public bool Cancelled { get; }

    public static SetupResult Success(string summary, string? logPath = null) =>
        new(true, summary, null, logPath, false);

    public static SetupResult Failure(string summary, string detail, string? logPath = null) =>
        new(false, summary, detail, logPath, false);

    public static SetupResult CancelledBy(string summary, string? logPath = null) =>
        new(false, summary, "Stopped at your request.", logPath, true);
}

/// <summary>
/// One action the operator can choose, described in words. The same object runs unattended; see
/// <see cref="CanRunUnattended"/> for when it may.
/// </summary>
public sealed class SetupOption
{
    public SetupOption(
        string id,
        string title,
        string detail,
        Func<IProgress<SetupProgress>, CancellationToken, Task<SetupResult>> run,
        string? estimate = null,
        bool enabled = true,
        string? disabledReason = null,
        bool isDestructive = false,
        EngineLicense? license = null,
        bool requiresElevation = false,
        long estimatedBytes = -1,
        bool? interruptible = null,
        string? requiresCapabilityId = null)
    {
        // A blank capability id is stored as null, so callers test only for null.
        RequiresCapabilityId = string.IsNullOrWhiteSpace(requiresCapabilityId) ? null : requiresCapabilityId.Trim();
        // Unless stated otherwise, options that need elevation are treated as not interruptible.
        Interruptible = interruptible ?? !requiresElevation;
        RequiresElevation = requiresElevation;
        EstimatedBytes = estimatedBytes;
        License = license;
        Id = id;
        Title = title;
        Detail = detail ?? string.Empty;
        Estimate = estimate ?? string.Empty;
        Run = run;
        Enabled = enabled;
        DisabledReason = disabledReason ?? string.Empty;
        IsDestructive = isDestructive;
    }

    public string Id { get; }

    public string Title { get; }

    /// <summary>Plain language: what changes, what it touches, what it takes, what the operator may reverse.</summary>
    public string Detail { get; }

    /// <summary>"About 1 GB" style hint, shown beside the action. Empty when not worth saying.</summary>
    public string Estimate { get; }

    public bool Enabled { get; }

    /// <summary>Why it is disabled, written quietly on the button's detail line. Empty when enabled.</summary>
    public string DisabledReason { get; }

    public Func<IProgress<SetupProgress>, CancellationToken, Task<SetupResult>> Run { get; }

    /// <summary>Destructive options are never the default and say so before they run.</summary>
    public bool IsDestructive { get; }

    /// <summary>The engine licence this option runs under, when it carries one.</summary>
    public EngineLicense? License { get; }

    /// <summary>True when this option has no licence to hold, or the machine already holds it.</summary>
    public bool LicenseSatisfied => License is null || LicenseAcknowledgementStore.IsAcknowledged(License);

    /// <summary>
    /// What the operation claims to need on the disk it writes to. Negative means no stated requirement.
    /// </summary>
    public long EstimatedBytes { get; }

    /// <summary>
    /// True when the disk could not hold the operation with a 50 % margin, judged only when both
    /// the requirement and the measurement are known.
    /// </summary>
    public bool WouldExhaust(long freeBytes) =>
        EstimatedBytes > 0 && freeBytes >= 0 && freeBytes < (long)(EstimatedBytes * 1.5);

    /// <summary>Whether this option changes something only an administrator can.</summary>
    public bool RequiresElevation { get; }

    /// <summary>The capability that must be installed first, or null when there is none.</summary>
    public string? RequiresCapabilityId { get; }

    /// <summary>
    /// Whether a stop can land while this runs. Unless stated, true for every option that does not
    /// require elevation.
    /// </summary>
    public bool Interruptible { get; }

    /// <summary>Whether the Run button can be offered WITHOUT a consent moment: allowed and satisfied right now.</summary>
    public bool CanRunUnattended => Enabled && LicenseSatisfied && (!RequiresElevation || Elevation.IsElevated);
}

/// <summary>
/// One feature's own setup: what it needs, what it offers, and where it stands.
///
/// Implementations must never throw from <see cref="RefreshAsync"/>. An unanswerable question is rendered as
/// an unknown state with a <see cref="StateReason"/>; a crashed probe must not take the screen
/// down nor masquerade as "not installed".
/// </summary>
public interface ISetupCapability
{
    string Id { get; }

    /// <summary>Operator-facing name.</summary>
    string Title { get; }

    /// <summary>One quiet line under the title.</summary>
    string Subtitle { get; }

    SetupState State { get; }

    /// <summary>When State is Unknown: the operator's remedy in one line, not the raw exception.</summary>
    string StateReason { get; }

    /// <summary>
    /// Plugin panels this capability owns for routing; empty by default.
    /// </summary>
    IReadOnlyList<string> Routes => Array.Empty<string>();

    /// <summary>
    /// Plugin panels this capability names; empty by default.
    /// </summary>
    IReadOnlyList<string> Plugins => Array.Empty<string>();

    IReadOnlyList<SetupOption> Options { get; }

    /// <summary>Plain detail lines for the disclosure.</summary>
    IReadOnlyList<string> Diagnostics { get; }

    /// <summary>Probe the machine and update State. May run for several seconds; report progress via the caller.</summary>
    Task RefreshAsync(CancellationToken ct);

    /// <summary>
    /// The operation in flight for this capability, if any.
    /// </summary>
    SetupJob? Job { get; set; }
}

/// <summary>
/// What the installer knows about this machine before it offers anything.
/// </summary>
public sealed class HostProfile
{
    public string OsDescription { get; set; } = string.Empty;

    public string Architecture { get; set; } = string.Empty;

    public int ProcessorCount { get; set; }

    public string GpuDescription { get; set; } = string.Empty;

    public string ContainerDescription { get; set; } = string.Empty;

    public string WslDescription { get; set; } = string.Empty;

    /// <summary>Active session or machine overrides.</summary>
    public IReadOnlyList<string> ActiveOverrides { get; set; } = new List<string>();

    public bool MemoryIsConstrained { get; set; }

    /// <summary>Free bytes on the drive the installer would write to; <c>-1</c> when unmeasurable.</summary>
    public long FreeDiskBytes { get; set; } = -1;

    /// <summary>Total physical memory in bytes; <c>-1</c> when unmeasurable.</summary>
    public long TotalMemoryBytes { get; set; } = -1;

    /// <summary>Memory free right now; <c>-1</c> when unmeasurable.</summary>
    public long AvailableMemoryBytes { get; set; } = -1;
}

/// <summary>
/// The plugin panels the dashboard can name.
/// </summary>
public static class SetupPlugins
{
    public const string Outdoor = "Outdoor";
    public const string EvvaNor = "Outdoor+";
    public const string Indoor = "Indoor";
    public const string Comfort = "Comfort";
    public const string Wrf = "WRF";
    public const string Palm = "PALM-4U";

    /// <summary>The routable panels, in tab order.</summary>
    public static readonly IReadOnlyList<string> All = new[] { Outdoor, EvvaNor, Indoor, Comfort, Wrf, Palm };

    /// <summary>
    /// The union of the panels the capabilities actually answered with (Setup's own tab order first, any
    /// newcomer after). A capability that has not refreshed yet contributes nothing.
    /// </summary>
    public static IReadOnlyList<string> Tabs(IEnumerable<ISetupCapability> capabilities)
    {
        // Records known and unknown panels alike, so duplicates across capabilities are dropped.
        // Matching is ordinal and case-sensitive.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var discovered = new List<string>();
        foreach (var cap in capabilities)
        {
            foreach (var plugin in cap.Plugins ?? Array.Empty<string>())
            {
                if (string.IsNullOrWhiteSpace(plugin) || !seen.Add(plugin))
                {
                    continue;
                }

                if (!All.Contains(plugin))
                {
                    discovered.Add(plugin);
                }
            }
        }

        // Known panels keep All's order whatever order the capabilities gave. Unknown ones follow
        // in first-seen order.
        var result = All.Where(p => seen.Contains(p)).ToList();
        result.AddRange(discovered);
        return result;
    }
}

/// <summary>One rendered line of the details pane: an optional route header, then text.</summary>
public readonly struct DiagnosticItem
{
    public DiagnosticItem(string? header, string? line)
    {
        Header = header;
        Line = line;
    }

    public string? Header { get; }

    public string? Line { get; }
}

/// <summary>
/// Routing of the details pane: which surface a diagnostics line is about. Each route's header appears
/// once, above its group.
/// </summary>
public static class SetupDiagnostics
{
    public const string NativeHeader = "Native";
    public const string ContainerHeader = "Containerized";

    /// <summary>
    /// Which surface a diagnostics line describes, from its own words.
    /// </summary>
    public static DiagnosticRoute RouteOf(string line)
    {
        if (string.IsNullOrWhiteSpace(line))
        {
            return DiagnosticRoute.General;
        }

        // Matching is case-insensitive and ignores leading spaces. Container words are tested
        // first, so a line starting "docker" that also mentions WSL is routed to Container. "
        // image:" matches anywhere in the line.
        var text = line.TrimStart().ToLowerInvariant();
        if (text.StartsWith("container", StringComparison.Ordinal)
            || text.StartsWith("daemon", StringComparison.Ordinal)
            || text.StartsWith("podman", StringComparison.Ordinal)
            || text.StartsWith("docker", StringComparison.Ordinal)
            || text.Contains(" image:", StringComparison.Ordinal)
            || text.StartsWith("image", StringComparison.Ordinal))
        {
            return DiagnosticRoute.Container;
        }

        if (text.StartsWith("native", StringComparison.Ordinal)
            || text.StartsWith("bluecfd", StringComparison.Ordinal)
            || text.StartsWith("wsl", StringComparison.Ordinal))
        {
            return DiagnosticRoute.Native;
        }

        return DiagnosticRoute.General;
    }

    /// <summary>
    /// The details pane as rendered: route headers above their groups, host lines first. General lines
    /// carry no header, so the disclosure is unchanged whenever there are no routed lines at all.
    /// </summary>
    public static IReadOnlyList<DiagnosticItem> Grouped(IEnumerable<string> lines)
    {
        var general = new List<string>();
        var native = new List<string>();
        var container = new List<string>();
        foreach (var line in lines ?? Array.Empty<string>())
        {
            switch (RouteOf(line))
            {
                case DiagnosticRoute.Native:
                    native.Add(line);
                    break;
                case DiagnosticRoute.Container:
                    container.Add(line);
                    break;
                default:
                    general.Add(line);
                    break;
            }
        }

        // Lines appear in a fixed group order: general lines, then native, then container. Each
        // header is emitted only when its group has lines.
        var items = new List<DiagnosticItem>();
        foreach (var line in general)
        {
            items.Add(new DiagnosticItem(null, line));
        }

        if (native.Count > 0)
        {
            items.Add(new DiagnosticItem(NativeHeader, null));
            foreach (var line in native)
            {
                items.Add(new DiagnosticItem(null, line));
            }
        }

        if (container.Count > 0)
        {
            items.Add(new DiagnosticItem(ContainerHeader, null));
            foreach (var line in container)
            {
                items.Add(new DiagnosticItem(null, line));
            }
        }

        return items;
    }
}
