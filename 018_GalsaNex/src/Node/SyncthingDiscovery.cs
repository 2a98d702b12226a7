namespace GalsaNex.Node;

// Which existing Syncthing to speak to, in this order:
//
//   1. an explicit home.
//   2. the connection in the environment (WIND_SYNCTHING_URL/WIND_SYNCTHING_APIKEY).
//   3. the per-machine service, if its configuration can be read.
//   4. the current user's own instance, if one is already installed.
//   5. otherwise: one in a home this node owns.
//
// A service that is installed but whose configuration cannot be read is reported
// in the log, and the search continues down the list.
public static class SyncthingDiscovery
{
    // The service's name is Syncthing's own, not anything GalsaNex chose.
    public const string ServiceName = "Syncthing";
    /// <summary>
    /// The account the service is expected to run under, not one GalsaNex creates.
    /// </summary>
    public const string ServiceAccount = "SyncthingServiceAcct";

    /// <summary>
    /// Never returns null: each branch yields a candidate, and the last one needs no check at all,
    /// so a node always has somewhere to go.
    /// </summary>
    public static SyncthingCandidate ForWorker(string? explicitHome, string nodeDir, ISyncthingHost host, Action<string> log)
    {
        // A whitespace-only home counts as absent and falls through to the environment.
        if (!string.IsNullOrWhiteSpace(explicitHome))
        {
            return new SyncthingCandidate(SyncthingSource.Home, explicitHome, null, null, Mutable: true, null,
                "--syncthing-home " + explicitHome);
        }

        // The API key alone selects this path; a missing or blank URL falls back to the default
        // GUI address on loopback, and both values are trimmed.
        var envApiKey = host.Env("WIND_SYNCTHING_APIKEY");
        if (!string.IsNullOrWhiteSpace(envApiKey))
        {
            var envUrl = host.Env("WIND_SYNCTHING_URL");
            return new SyncthingCandidate(SyncthingSource.Environment, null,
                string.IsNullOrWhiteSpace(envUrl) ? "http://127.0.0.1:8384" : envUrl.Trim(), envApiKey.Trim(), Mutable: false, null,
                "WIND_SYNCTHING_URL/WIND_SYNCTHING_APIKEY");
        }

        if (host.IsWindows)
        {
            var service = host.Service(ServiceName);
            // Unknown still gets the config read, but a failed read is logged only when the
            // service is known to be installed.
            if (service != SyncthingServiceState.NotInstalled)
            {
                var serviceHome = Path.Combine(host.ProgramData, ServiceName);
                var path = Path.Combine(serviceHome, "config.xml");
                // A file that reads but fails to parse is treated the same as one that cannot be
                // read.
                var text = host.ReadText(path, out var cause);
                if (text is not null && SyncthingConfigFile.Parse(text, out cause) is not null)
                    return new SyncthingCandidate(SyncthingSource.Service, serviceHome, null, null, Mutable: false, null,
                        "the Syncthing service (" + path + ")");
                // Installed but unreachable is the interesting case: say so, and keep going.
                if (service != SyncthingServiceState.Unknown)
                    log("[info] syncthing: a Syncthing service is installed on this machine, but its configuration is readable only by its own account and administrators, so this node runs its own instance, on a GUI port of its own");
            }

            // Only the presence of config.xml decides this path; the launcher is passed on only if
            // it also exists, otherwise null.
            var userHome = Path.Combine(host.LocalAppData, ServiceName);
            if (host.FileExists(Path.Combine(userHome, "config.xml")))
            {
                var exe = Path.Combine(host.LocalAppData, "Programs", ServiceName, "syncthing.exe");
                return new SyncthingCandidate(SyncthingSource.CurrentUser, userHome, null, null, Mutable: true,
                    host.FileExists(exe) ? exe : null, "this user's Syncthing (" + userHome + ")");
            }
        }

        // Reached on every non-Windows host once the first two steps pass.
        var managed = Path.Combine(nodeDir, "syncthing");
        return new SyncthingCandidate(SyncthingSource.Managed, managed, null, null, Mutable: true, null,
            "this node's own instance (" + managed + ")");
    }
}
