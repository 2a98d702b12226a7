using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace GalreDor.Setup;

/// <summary>
/// Pure derivations of the provisioning console's status words (<c>product-interface-spec.md</c>
/// design rule [7] and [10]).
///
/// Kept free of WinForms so they are unit-testable. Every renderer that shows install state
/// goes through here, so the same facts are never restated with different words.
/// </summary>
public static class SetupText
{
    /// <summary>
    /// Hexadecimal characters of a content digest kept when folding it. Twelve is
    /// Docker's own short form, so it is what an operator recognises; the full value is a
    /// click away under the row's details.
    /// </summary>
    public const int DigestPrefixLength = 12;

    /// <summary>
    /// How long a stop may run before the console says it is still running. Below this the
    /// row already shows <c>Stopping…</c> and a repeated sentence would be noise, not honesty.
    /// </summary>
    public static readonly TimeSpan StoppingGracePeriod = TimeSpan.FromSeconds(10);

    /// <summary>
    /// A content digest in any form a tool may print (pull output, inspect metadata, an
    /// apple-container listing), with the algorithm and the colon kept.
    /// </summary>
    private static readonly Regex Digest = new(
        @"\b(?<algo>sha(?:256|512)):(?<hex>[0-9a-fA-F]{32,128})\b",
        RegexOptions.Compiled);

    /// <summary>
    /// Shortens every content digest in a line to its first <see cref="DigestPrefixLength"/>
    /// hexadecimal characters.
    /// </summary>
    /// <remarks>
    /// Product interface spec, design rule [10]: a SHA256 value is kept in full wherever it
    /// is still displayed (notes, exports) but shortened in space-limited columns and status
    /// lines, because operators read it through the prefix.
    /// </remarks>
    public static string ShortenDigests(string line)
    {
        if (string.IsNullOrEmpty(line))
        {
            // A null line becomes an empty string so callers can concatenate the result without a
            // null check.
            return line ?? string.Empty;
        }
        // Each match is rewritten on its own, so a line carrying several digests shortens all of
        // them; text around them is untouched, e.g. "sha256:" plus 64 hex becomes "sha256:" plus
        // 12 hex and "…".
        return Digest.Replace(line, m =>
        {
            var hex = m.Groups["hex"].Value;
            // A digest whose hex part is already no longer than the prefix is returned unchanged,
            // so no ellipsis is added where nothing was cut.
            return hex.Length <= DigestPrefixLength
                ? m.Value
                : m.Groups["algo"].Value + ":" + hex[..DigestPrefixLength] + "…";
        });
    }

    /// <summary>
    /// The verdict band's title.
    /// </summary>
    /// <remarks>
    /// Product interface spec §1.1, design rule [7]. The full loop is four questions; the
    /// title answers the one the operator has come for — whether the app will run — in the
    /// operator's own terms, since a container runtime and a CUDA toolkit are implementation
    /// detail that postpones that answer.
    /// </remarks>
    public static string VerdictTitle(int total, int blocked, int working) => working > 0
        ? "Installing " + (working == 1 ? "one capability" : working + " capabilities")
        : blocked <= 0
            ? "Everything is ready to run"
            : blocked + " of " + total + (blocked == 1 ? " capability needs" : " capabilities need") + " setup";

    /// <summary>
    /// The band's supporting line once there is nothing to install.
    /// </summary>
    /// <remarks>
    /// Product interface spec §1.1: a check that provably happened is phrased as one that
    /// provably happened. A premise that cannot be verified is a statement about an unverified
    /// assumption, and the concealment rule forbids exactly that.
    /// </remarks>
    public static string ReadyVerdictSub(int ready, string clock) => (ready == 1
        ? "The one capability GalreDor needs is installed and detected on this machine."
        : "All " + ready + " capabilities are installed and detected on this machine.")
        + (string.IsNullOrEmpty(clock) ? "" : " Last checked " + clock + ".");

    /// <summary>
    /// The sentence naming which capabilities are blocked.
    /// </summary>
    /// <remarks>
    /// Product interface spec §1.1: name the specific capabilities rather than counting them,
    /// with operator-facing names rather than catalog identifiers. The restatement is
    /// deliberate — the same capabilities are named twice, once as a table row and once as a
    /// written answer — because an installation console exists to remove uncertainty, and a
    /// count the operator has to resolve by hunting through the list we are trying to simplify
    /// is not an answer.
    /// </remarks>
    public static string BlockedSentence(IReadOnlyList<string> names)
    {
        // No blocked names yields an empty sentence, which callers can treat as "nothing to say".
        if (names == null || names.Count == 0)
        {
            return string.Empty;
        }

        // Only two names are spelled out once there are four or more; five names read "A, B and 3
        // more", keeping the sentence short while the table lists them all.
        var listed = names.Count switch
        {
            1 => names[0],
            2 => names[0] + " and " + names[1],
            3 => names[0] + ", " + names[1] + " and " + names[2],
            _ => names[0] + ", " + names[1] + " and " + (names.Count - 2) + " more",
        };
        // The verb agrees with the whole list, not with the last name shown: "A, B and 3 more"
        // still takes "they".
        return listed + (names.Count == 1 ? " will not run until it is installed." : " will not run until they are installed.");
    }

    /// <summary>
    /// The verb a row's action button speaks.
    /// </summary>
    /// <remarks>
    /// Technical detail reads its action from the row's own title ("Pull 17 layers" → Pull,
    /// "Clone the source" → Clone, "Build the solver" → Build, "Download 3.9 GB" → Download);
    /// everything else — starting a service, flipping a Windows feature, letting Windows fetch
    /// a component — is an Install. Product interface spec §1.2: an action is named for what it
    /// does on this machine, not for how it is performed.
    /// </remarks>
    public static string ActionVerb(string title, bool isDestructive, bool licenceGate)
    {
        // Destructive rows take precedence over every title verb and the licence flag, and always
        // carry the ellipsis.
        if (isDestructive)
        {
            return "Replace…";
        }
        var verb = "Install";
        // Only the first word of the title decides the verb; a null or blank title splits to an
        // empty word and falls through to "Install".
        var first = (title ?? "").TrimStart().Split(' ', 2)[0];
        switch (first)
        {
            case "Pull":
            case "Open":
            case "Clone":
            case "Build":
            case "Download":
            case "Enable":
            case "Update":
                verb = first;
                break;
        }
        // The ellipsis marks that pressing the button opens a licence step before the action
        // itself.
        return licenceGate ? verb + "…" : verb;
    }

    /// <summary>
    /// What the page says while a stop has been requested and has not yet taken effect.
    /// </summary>
    /// <remarks>
    /// Product interface spec §10.7.3. A request that is accepted and not yet effective must
    /// be shown as running until it is effective — a control that returns to an idle state and
    /// leaves the install running would be a false status. Once the grace period passes the
    /// sentence escalates honestly ("still stopping") rather than promising more than can be
    /// said.
    /// </remarks>
    public static string StoppingLine(string optionTitle, TimeSpan since)
    {
        // A blank or null title falls back to a generic subject so the sentence stays grammatical.
        var what = string.IsNullOrWhiteSpace(optionTitle) ? "This install" : optionTitle;
        // Before the grace period the short "Stopping…" form is used; at ten seconds or later the
        // sentence switches to "still stopping".
        return since < StoppingGracePeriod
            ? "Stopping " + what + "…"
            : "Still stopping — " + what + " has not responded for "
              + Math.Max(1, (int)Math.Round(since.TotalSeconds)) + " s. It keeps running until it does;"
              + " closing this window does not kill it.";
    }

    /// <summary>
    /// Why a row's <c>Stop</c> control is unavailable, in full sentences.
    /// </summary>
    /// <remarks>
    /// Product interface spec §10.7.3: a control whose availability is controlled by a
    /// documented rule explains that rule where the operator will look, rather than sitting
    /// dead with no stated reason.
    /// </remarks>
    public static string StopUnavailableReason(string optionTitle) =>
        (string.IsNullOrWhiteSpace(optionTitle) ? "This install" : optionTitle)
        + " runs a vendor installer with administrator rights, which this process cannot stop."
        + " Cancel it in the installer's own window; this row updates when it exits.";

    /// <summary>
    /// The console-wide summary shown after <c>Stop all</c>.
    /// </summary>
    /// <remarks>
    /// Product interface spec §10.7.3.3: the count of installs whose stop is not yet effective
    /// is reported, and a capability whose stop could not reach the running child is reported
    /// rather than implied as stopped.
    /// </remarks>
    public static string StopAllSummary(int stopping, int skipped)
    {
        // Negative counts are treated as zero; with both at zero there is nothing to report and
        // the summary is empty.
        if (stopping <= 0 && skipped <= 0)
        {
            return string.Empty;
        }
        var head = stopping == 1 ? "Stopping one install" : "Stopping " + stopping + " installs";
        // With nothing stopping but some skipped, the head is replaced, so the summary never says
        // "Stopping 0 installs".
        if (stopping <= 0)
        {
            head = "Nothing could be stopped";
        }
        return skipped <= 0
            ? head + "."
            : head + " · " + skipped + (skipped == 1 ? " installer runs" : " installers run")
              + " with administrator rights and must be cancelled in its own window.";
    }

    /// <summary>
    /// Plain meaning of a technical verb, for first use (product interface spec design rule
    /// [8]: name something by what it does, and work the inevitable technical terms into the
    /// labels rather than defining them afterwards). Empty when the verb needs no explanation.
    /// </summary>
    public static string TermHint(string title)
    {
        // Only the first word of the title is looked up; any other verb, including Download, needs
        // no hint and yields an empty string.
        return (title ?? string.Empty).TrimStart().Split(' ', 2)[0] switch
        {
            "Pull" => "Pull = download a ready-made container image (the solver and everything it needs, in one package) onto this machine.",
            "Clone" => "Clone = download the source code with git, so it can be compiled here.",
            "Build" => "Build = compile the solver from source on this machine. Slower than a download, and it needs no container runtime.",
            "Enable" => "Enable = switch on a Windows feature that is already on this machine.",
            _ => string.Empty,
        };
    }

    /// <summary>
    /// The batch action's label — a count, so the console never surprises anyone with how
    /// many downloads it is about to start (product interface spec §3.1).
    /// </summary>
    public static string BulkActionLabel(int runnable, int blocked)
    {
        // No runnable items means no batch button label at all.
        if (runnable <= 0)
        {
            return string.Empty;
        }
        // When every blocked item can run the label says "all"; otherwise it gives the share, e.g.
        // 3 runnable of 5 blocked reads "Install 3 of 5".
        if (runnable >= blocked)
        {
            return runnable == 1 ? "Install the missing one" : "Install all " + runnable;
        }
        return "Install " + runnable + " of " + blocked;
    }

    /// <summary>
    /// A remaining duration as an operator's phrase, or empty when the engine offers no
    /// estimate (product interface spec §2.2.4 row D: "a remaining duration only when the
    /// engine offers a defensible estimate").
    /// </summary>
    public static string RemainingPhrase(double seconds)
    {
        // Zero, negative, NaN and infinite estimates are not defensible, so no phrase is shown.
        if (seconds <= 0 || double.IsNaN(seconds) || double.IsInfinity(seconds))
        {
            return string.Empty;
        }
        if (seconds < 45)
        {
            // Under 45 seconds the value is shown in seconds, rounding halves up, e.g. 12.5
            // becomes 13 s; the floor of 1 keeps a tiny estimate from reading "0 s".
            return "about " + Math.Max(1, (int)Math.Round(seconds, MidpointRounding.AwayFromZero)) + " s left";
        }
        // From 45 seconds on it is shown in whole minutes, so 45 s reads "about 1 min left" and
        // 150 s reads "about 3 min left" with halves rounded away from zero.
        return "about " + Math.Max(1, (int)Math.Round(seconds / 60, MidpointRounding.AwayFromZero)) + " min left";
    }

    /// <summary>
    /// The one supporting line the console shows: a machine fact, named for what it is (spec §8).
    /// </summary>
    public static string SystemFact(string osDescription, string architecture)
    {
        var os = osDescription ?? string.Empty;
        // The leading "Microsoft " is dropped case-insensitively, so "Microsoft Windows
        // 10.0.22631" becomes "Windows 10.0.22631".
        if (os.StartsWith("Microsoft ", StringComparison.OrdinalIgnoreCase))
        {
            os = os["Microsoft ".Length..];
        }
        var parts = new List<string>();
        // Empty parts are left out so the join never produces a stray separator; with both missing
        // the result is empty.
        if (!string.IsNullOrEmpty(os))
        {
            parts.Add(os);
        }
        if (!string.IsNullOrEmpty(architecture))
        {
            parts.Add(architecture);
        }
        return string.Join(" · ", parts);
    }
}
