using System;
using System.Collections.Generic;

namespace GalsaNex
{
    /// <summary>
    /// One problem found by <see cref="CasePreflight"/> or <see cref="SelectableNameCheck"/>:
    /// what is wrong, and what to do about it.
    /// </summary>
    public sealed class PreflightFinding
    {
        public PreflightFinding(PreflightSeverity severity, string check, string message, string remedy, string? where = null)
        {
            Severity = severity;
            // Null text becomes empty so ToString and ToLine never need null checks.
            Check = check ?? string.Empty;
            Message = message ?? string.Empty;
            Remedy = remedy ?? string.Empty;
            Where = where ?? string.Empty;
        }

        public PreflightSeverity Severity { get; }

        /// <summary>Which check produced it — <c>controlDict</c>, <c>mesh</c>, <c>selectable-names</c>, …</summary>
        public string Check { get; }

        public string Message { get; }

        /// <summary>The single next action. Empty when there is nothing to do.</summary>
        public string Remedy { get; }

        /// <summary>The file the finding points at, when there is one.</summary>
        public string Where { get; }

        public override string ToString()
        {
            return string.IsNullOrEmpty(Where) ? Message : Where + ": " + Message;
        }

        /// <summary>One line, suitable for a status card or a log.</summary>
        public string ToLine()
        {
            string head = string.IsNullOrEmpty(Where) ? Message : Where + " — " + Message;
            return string.IsNullOrEmpty(Remedy) ? head : head + " " + Remedy;
        }
    }

    /// <summary>
    /// The outcome of one pre-flight pass over a case.
    ///
    /// <para>
    /// <b>Knowing what was checked matters as much as what was found.</b> A pass that could not
    /// reach a check — no mesh yet, no toolchain to ask — says so in <see cref="Checked"/> and
    /// <see cref="Skipped"/>, so the caller never reports "case OK" when in fact nothing was
    /// verified.
    /// </para>
    /// </summary>
    public sealed class PreflightReport
    {
        private readonly List<PreflightFinding> _findings = new List<PreflightFinding>();
        private readonly List<string> _checked = new List<string>();
        private readonly List<string> _skipped = new List<string>();

        /// <summary>Every finding, in discovery order.</summary>
        public IReadOnlyList<PreflightFinding> Findings => _findings;

        /// <summary>What was examined, e.g. "controlDict", "mesh", "includes".</summary>
        public IReadOnlyList<string> Checked => _checked;

        /// <summary>What could not be examined, and why — distinct from a clean pass.</summary>
        public IReadOnlyList<string> Skipped => _skipped;

        /// <summary>
        /// Relies on Error being the highest severity value, since Worst takes the maximum.
        /// </summary>
        public bool HasErrors => Worst == PreflightSeverity.Error;

        public bool HasFindings => _findings.Count > 0;

        /// <summary>The most serious finding, or <see cref="PreflightSeverity.Note"/> when there are none.</summary>
        public PreflightSeverity Worst
        {
            get
            {
                // Starts from Note, so a report with no findings has Note as its worst severity.
                var worst = PreflightSeverity.Note;
                foreach (PreflightFinding finding in _findings)
                    if (finding.Severity > worst) worst = finding.Severity;
                return worst;
            }
        }

        public void Add(PreflightFinding finding)
        {
            // A null finding is ignored rather than stored.
            if (finding != null) _findings.Add(finding);
        }

        public void Add(PreflightSeverity severity, string check, string message, string remedy, string? where = null)
        {
            _findings.Add(new PreflightFinding(severity, check, message, remedy, where));
        }

        public void MarkChecked(string what)
        {
            if (!string.IsNullOrEmpty(what)) _checked.Add(what);
        }

        public void MarkSkipped(string what, string why)
        {
            // An empty name is dropped; an empty reason leaves the name bare, without parentheses.
            if (!string.IsNullOrEmpty(what)) _skipped.Add(string.IsNullOrEmpty(why) ? what : what + " (" + why + ")");
        }

        /// <summary>Findings ordered worst first.</summary>
        public IReadOnlyList<PreflightFinding> BySeverityDescending()
        {
            var copy = new List<PreflightFinding>(_findings);
            // List.Sort is not stable, so findings of equal severity may lose their discovery
            // order.
            copy.Sort((a, b) => b.Severity.CompareTo(a.Severity));
            return copy;
        }

        /// <summary>A single human line for a strip or a log, e.g. "preflight: 2 errors, 1 warning".</summary>
        public string Summary()
        {
            // Nothing checked outranks any findings, so a pass that verified nothing never reads
            // as a result.
            if (_checked.Count == 0)
                return _skipped.Count > 0
                    ? "preflight: nothing could be checked (" + _skipped.Count + " skipped)"
                    : "preflight: nothing was checked";

            int errors = 0, warnings = 0;
            foreach (PreflightFinding f in _findings)
            {
                if (f.Severity == PreflightSeverity.Error) errors++;
                else if (f.Severity == PreflightSeverity.Warning) warnings++;
            }

            // Notes alone still count as passed.
            if (errors == 0 && warnings == 0)
                return "preflight: " + _checked.Count + " checks passed";

            var parts = new List<string>();
            if (errors > 0) parts.Add(errors + (errors == 1 ? " error" : " errors"));
            if (warnings > 0) parts.Add(warnings + (warnings == 1 ? " warning" : " warnings"));
            return "preflight: " + string.Join(", ", parts);
        }
    }
}
