using System.Text.Json;

namespace GalsaNex.Node;

/// <summary>
/// Takes the broker's word for which build a node should be running, and puts the
/// machine on that build.
///
/// <para>A build that should be running has already been copied onto this machine,
/// checked against the digest the broker published, and started once here: a build
/// that has never executed is not known to be a build at all, and switching to it
/// throws away the one that is.</para>
/// </summary>
public sealed class NodeUpdater {
  /// <summary>
  /// Runs a build once and returns its exit code and what it printed: the check parses
  /// the output as JSON and takes the identity from there.
  ///
  /// <para>A delegate so a test can supply any answer without spawning a process.</para>
  /// </summary>
  public delegate (int Code, string Output) Runner(string executable, string[] args);

  private readonly NodeInstall _install;
  private readonly string? _share;
  private readonly BuildIdentity _me;
  private readonly Runner _run;

  public NodeUpdater(NodeInstall install, string? releaseShare, BuildIdentity me, Runner run) {
    _install = install;
    _share = releaseShare;
    _me = me;
    _run = run;
  }

  public NodeInstall Install => _install;

  /// <summary>
  /// What this machine has already tried and had to give up on, and why: the same
  /// memory the poll consults, read here.
  /// </summary>
  public (string Target, string Reason)? Failed(string? target) {
    // A null or unsafe name is reported as not failed, rather than passed to the install's lookup.
    if (target is null || !SafeToName(target)) return null;
    var why = _install.WhyBad(target);
    return why is null ? null : (target, why);
  }

  /// <summary>
  /// Checks for a newer build and makes the machine ready to take it, without interrupting
  /// anything - acting on it at a safe point is the worker's call, not this method's.
  /// </summary>
  public UpdateDecision Consider(NodeRelease? answer) {
    if (answer is null) return UpdateDecision.None;

    // Only "direction" and "now" are kept; null or anything else becomes "case", the least
    // disruptive timing.
    var apply = answer.Apply is "direction" or "now"
      ? answer.Apply
      : "case";   // an unknown answer must not become an instruction

    // Every decision carries the broker's drain request, whether or not a build is ready.
    UpdateDecision Decide(bool ready, string? waiting) =>
      new(ready, answer.TargetBuild, apply, waiting, answer.Drain, answer.DrainReason);

    var target = answer.TargetBuild;
    // Being asked for the build already running is not an update: nothing to wait for.
    if (string.IsNullOrEmpty(target) || target == _me.Build)
      return Decide(false, null);

    // Refuse anything that is not a name before it is used to build a path. A broker
    // that answered with "../../somewhere" would otherwise walk the versions
    // directory; the same string then becomes the install directory's name.
    if (!SafeToName(target))
      return Decide(false, $"the broker named a build that is not usable as a name: '{target}'");

    // Checked BEFORE the offer is acted on - otherwise this becomes its own crash
    // loop: stage, start, die, not proven, start again, die, forever.
    var sunk = _install.WhyBad(target);
    if (sunk != null)
      return Decide(false, $"build {target} was tried on this machine and rolled back ({sunk}); staying on {_me.Build}");

    if (!_install.IsInstalled(target)) {
      // The broker never hands out where a file is, only its name.
      var path = NodeInstall.ShareFile(_share, answer.File);
      if (path is null)
        return Decide(false, answer.File is null
                             ? $"the broker wants build {target} and has no file registered for {_me.Platform}"
                             : $"the broker named a file that is not a bare file name: '{answer.File}'");

      // A missing digest becomes an empty string; what Stage does with that is its own rule.
      var prepared = _install.Stage(path, target, answer.Sha256 ?? "");
      if (prepared != null)
        return Decide(false, prepared);
    }

    // Runs even when the build was already installed, so every decision to switch rests on a fresh
    // successful start.
    var identity = Identify(_install.ExecutableOf(target));
    if (identity != target) {
      var reason = identity == null ? "it could not be run on this machine" : $"it says it is build {identity}";
      // Recorded, or this becomes its own crash loop: installed, asked for, refused,
      // asked for again on the next poll, forever.
      _install.MarkBad(target, reason);
      return Decide(false, $"build {target} was installed and then refused: {reason}");
    }

    return Decide(true, null);
  }

  /// <summary>
  /// The broker's answer, or a build this machine already holds and has not given up on.
  ///
  /// <para>When the broker offered nothing, the current build on this machine is taken
  /// if it is installed, is not this build, and was not rolled back.</para>
  /// </summary>
  public UpdateDecision ConsiderLocal(UpdateDecision fromBroker) {
    // A broker target always wins, even one that was refused with a waiting reason.
    if (!string.IsNullOrEmpty(fromBroker.Target)) return fromBroker;
    var local = _install.Current;
    if (local is null || local == _me.Build) return fromBroker;
    if (!_install.IsInstalled(local) || _install.WhyBad(local) != null) return fromBroker;
    // A local pick always applies at the end of the case and is flagged Local so the report says
    // it was not the broker's instruction.
    return fromBroker with { Ready = true, Target = local, Apply = "case", Waiting = null, Local = true };
  }

  /// <summary>
  /// The build's own report of itself. A file that cannot run at all is just as much a
  /// reason not to switch as one that prints another name.
  /// </summary>
  internal string? Identify(string executable) {
    try {
      // A nonzero exit counts as unidentified even if it printed valid JSON.
      var (code, output) = _run(executable, new[] { "--version", "--json" });
      if (code != 0) return null;
      // Takes the last line starting with '{', so earlier log lines or an earlier JSON line do not
      // decide the identity.
      var line = output.Split('\n').Select(l => l.Trim()).LastOrDefault(l => l.StartsWith('{'));
      if (line is null) return null;
      using var document = JsonDocument.Parse(line);
      // A "build" property that is not a string makes GetString throw InvalidOperationException,
      // caught below as unidentified.
      return document.RootElement.TryGetProperty("build", out var build) ? build.GetString() : null;
    } catch (Exception ex) when (ex is System.IO.IOException
                                   or System.Text.Json.JsonException
                                   or InvalidOperationException
                                   or System.ComponentModel.Win32Exception) {
      return null;   // not runnable means not identified
    }
  }

  /// <summary>Whether a name is one <see cref="NodeInstall"/> would accept as a directory's.</summary>
  private static bool SafeToName(string build) {
    // Reuses the install's own name check, so the two can never disagree about what is accepted.
    try { NodeInstall.SafeName(build); return true; }
    catch (ArgumentException) { return false; }
  }
}

/// <summary>
/// What to do about the broker's answer, once.
/// </summary>
public sealed record UpdateDecision(bool Ready, string? Target,
                                    string Apply,
                                    string? Waiting,
                                    bool Drain, string? DrainReason) {
  /// <summary>
  /// Target is null, so Report returns null for it.
  /// </summary>
  public static readonly UpdateDecision None = new(false, null, "case", null, false, null);

  /// <summary>
  /// True when this build was chosen from this machine's own folder because the broker had
  /// nothing to offer - a default for an unmanaged machine, not an instruction.
  /// </summary>
  public bool Local { get; init; }

  /// <summary>
  /// What to print about this decision, or null when there is nothing worth saying.
  /// </summary>
  public string? Report(bool supervised) {
    // Order matters: a waiting reason is reported even when not ready, and a ready decision
    // outside supervision is reported as not switching by itself.
    if (Target is null) return null;
    if (Waiting != null) return Waiting;
    if (!Ready) return null;
    if (!supervised) return "installed and verified, but not started by `E3D node`, so it will not switch by itself";
    if (Local) return $"build {Target} was made current on this machine; switching after the case in flight";

    // Any Apply other than "now" or "direction" reads as after the case in flight, matching the
    // default chosen in Consider.
    var when = Apply switch {
      "now" => "now",
      "direction" => "after the wind direction being solved",
      _ => "after the case in flight",
    };
    return $"installed and verified; switching {when}";
  }
}
