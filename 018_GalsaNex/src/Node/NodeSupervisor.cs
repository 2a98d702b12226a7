namespace GalsaNex.Node;

/// <summary>
/// Keeps <c>E3D node</c> running, swaps it for a new build when one is made current, and
/// puts it back on an old one when the new one will not come up.
///
/// <para>A build that stood itself down at a safe point exits with code 10; that is
/// not counted against it, and it is started again straight away.</para>
///
/// <para>The rollback is what bounds the damage of a build that cannot serve: it is
/// judged by <i>whether it ever reached the broker</i>, not how many seconds it
/// survived, so a build that keeps dying without ever proving itself does not get to
/// retry forever.</para>
/// </summary>
public sealed class NodeSupervisor {
  /// <summary>
  /// Set to "1" in the environment of every build this class starts.
  /// </summary>
  public const string SupervisedVariable = "E3D_SUPERVISED";

  /// <summary>Consecutive early exits before a build is judged dead, not unlucky.</summary>
  public const int StrikesBeforeRollback = 3;

  /// <summary>Starts a build and returns its exit code.</summary>
  public delegate Task<int> Launcher(string executable, IReadOnlyList<string> args,
                                     IReadOnlyDictionary<string, string> environment,
                                     CancellationToken shutdown);

  private readonly NodeInstall _install;
  private readonly Launcher _launch;
  private readonly Func<TimeSpan, CancellationToken, Task> _delay;
  private readonly TextWriter _out;
  private readonly TextWriter _err;

  public NodeSupervisor(NodeInstall install,
                        Launcher launch,
                        Func<TimeSpan, CancellationToken, Task>? delay = null,
                        TextWriter? stdout = null, TextWriter? stderr = null) {
    _install = install;
    _launch = launch;
    // Replaceable so tests can skip the real pauses; the default waits for real and honours
    // cancellation.
    _delay = delay ?? Task.Delay;
    _out = stdout ?? Console.Out;
    _err = stderr ?? Console.Error;
  }

  /// <summary>The pause between tries: long enough that a dead build cannot spin.</summary>
  public TimeSpan FirstWait { get; init; } = TimeSpan.FromSeconds(60);
  /// <summary>
  /// Ceiling for the doubling wait in RunAsync: with the defaults, 60 s, 120 s, 240 s, then 300 s
  /// from then on.
  /// </summary>
  public TimeSpan MaxWait { get; init; } = TimeSpan.FromMinutes(5);

  /// <summary>
  /// The build the launcher itself started, moved into the versions directory instead
  /// of being run from wherever it was typed or downloaded.
  ///
  /// <para>Only when this build is not installed yet. Returns why staging failed, or
  /// null.</para>
  /// </summary>
  public string? Bootstrap(string selfPath, BuildIdentity me) {
    // A fresh install stages and activates this build; the digest is computed from the file
    // itself, so it checks the copy, not a published value.
    if (!_install.IsInstalled(me.Build)) {
      var why = _install.Stage(selfPath, me.Build, NodeInstall.Sha256Of(selfPath));
      if (why != null) return why;
      _install.Activate(me.Build);
      _out.WriteLine($"[info] installed this build as {me.Build}");
      return null;
    }

    // Repair a pointer that lost its target rather than refusing to serve.
    var current = _install.Current;
    // Leaves a valid current pointer alone even when it names a different build than this one.
    if (current is null || !_install.IsInstalled(current)) _install.Activate(me.Build);
    return null;
  }

  /// <summary>
  /// Runs the current build until told to stop, replacing or reverting it as decided.
  /// Returns the exit code to leave with.
  /// </summary>
  public async Task<int> RunAsync(IReadOnlyList<string> nodeArgs, CancellationToken shutdown) {
    // Built once and handed unchanged to every start in the loop.
    var environment = new Dictionary<string, string> { [SupervisedVariable] = "1" };
    int strikes = 0;
    var wait = FirstWait;

    while (!shutdown.IsCancellationRequested) {
      var build = _install.Current;
      // Read again on every pass, so a rollback or activation made earlier takes effect on the
      // next start.
      if (build is null || !_install.IsInstalled(build)) {
        _err.WriteLine($"[error] no build is installed under {_install.Root}");
        return 6;
      }

      _out.WriteLine($"[info] starting build {build}");

      int exit;
      try {
        exit = await _launch(_install.ExecutableOf(build), nodeArgs, environment, shutdown)
                        .ConfigureAwait(false);
      } catch (OperationCanceledException) {
        // Cancellation ends the loop with 0, whatever the child was doing.
        return 0;   // the launcher itself was told to stop; the child is not an error
      } catch (Exception ex) when (ex is System.IO.IOException or System.ComponentModel.Win32Exception
                                     or InvalidOperationException) {
        // The promoted file is present but cannot be executed - an AV block, a noexec
        // mount, a bad architecture. Eating this would leave the machine reporting
        // healthy while it ran nothing; it has to reach the strike path or the rollback.
        _err.WriteLine($"[error] build {build} could not be started: {ex.Message}");
        exit = -1;
      }

      // Once shutdown is requested, the child's own code is returned and no restart or strike
      // accounting happens.
      if (shutdown.IsCancellationRequested) return exit;

      switch (exit) {
        case 0:
          return exit;                         // a stop the operator asked for

        case 2:
          // Not transient, so there is nothing to retry. Code 6 is deliberately not
          // here: it is "cannot do the job", which falls through the rollback
          // accounting below and waits for the machine to be repaired.
          _err.WriteLine($"[error] build {build} exited {exit}: not paired, credential refused, or an option it does not know " +
                         "(the line above says which); nothing restarts until a person fixes it");
          return exit;

        // Exit 10 restarts at once with no delay and resets the backoff.
        case 10:
          // It stood itself down at a safe point. No strike, no rollback - those are
          // for machines that die young, not for ones that were asked nicely.
          strikes = 0;
          wait = FirstWait;
          continue;
      }

      // Strikes count only while the build is unproven; a proven build never rolls back here, it
      // just restarts after the wait.
      if (!_install.IsProven(build)) {
        if (++strikes >= StrikesBeforeRollback) {
          var why = $"exited {exit} {strikes} times before it ever reached the broker";
          var fallback = _install.Rollback(why);
          // Reset whether or not a fallback existed, so with none the build gets another three
          // tries before the next attempt to roll back.
          strikes = 0;
          if (fallback != null) {
            _err.WriteLine($"[error] build {build} {why}; rolled back to {fallback}");
            wait = FirstWait;
            continue;
          }
          // Without a fallback the loop continues to the wait below and keeps the same build.
          _err.WriteLine($"[error] build {build} {why}, and there is no earlier build to go back to");
        }
      } else {
        strikes = 0;
      }

      // Exit 6 is "I am up but cannot do the work", not "I failed" - still wanted next
      // poll, but the line says so instead of reading like a crash loop.
      _err.WriteLine(exit == 6
        ? $"[warn] build {build} stopped: this machine cannot run cases yet (the reason is above); checking again in {Wait(wait)}"
        : $"[warn] build {build} exited {exit}; starting it again in {Wait(wait)}");
      try {
        await _delay(wait, shutdown).ConfigureAwait(false);
      } catch (OperationCanceledException) {
        return exit;
      }
      // The wait doubles only after a full pause; any reset to FirstWait above skips this line.
      wait = TimeSpan.FromSeconds(Math.Min(wait.TotalSeconds * 2, MaxWait.TotalSeconds));
    }

    return 0;
  }

  /// <summary>
  /// Under 120 s prints seconds, so 60 s reads "60 s" and 300 s reads "5 min".
  /// </summary>
  private static string Wait(TimeSpan t) => t.TotalSeconds < 120 ? $"{t.TotalSeconds:0} s" : $"{t.TotalMinutes:0} min";
}
