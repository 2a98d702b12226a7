using System;
using Grasshopper.Kernel;
using GalsaNex;
using Palm.Core;

namespace Palm;

/// <summary>Case-folder resolution shared by the components of one document.</summary>
internal static class PalmSession
{
    /// <summary>Resolve the PALM case directory. A blank case name inherits the document's session name (falling back to "palm").</summary>
    public static string CaseDirectory(GH_Component component, string? workingDirectory, string caseName)
    {
        // Only whitespace counts as blank; a null name is treated as empty.
        string name = (caseName ?? string.Empty).Trim();
        // With an explicit working directory and no name, that directory is the case itself and
        // the session name is not consulted.
        if (name.Length == 0 && !string.IsNullOrWhiteSpace(workingDirectory))
            return PalmCasePaths.Resolve(workingDirectory!, string.Empty);
        if (name.Length == 0)
        {
            GH_Document? doc = component.OnPingDocument();
            // Components with no document all fall back to the fixed name "palm" and so share one
            // case.
            name = doc != null ? SessionName.Shared(doc.DocumentID) : "palm";
        }
        return PalmCasePaths.Resolve(workingDirectory, name);
    }

    /// <summary>Share a freshly entered case name with the document so sibling components resolve the same case.</summary>
    public static void Adopt(GH_Component component, string name)
    {
        // Blank names are never adopted, so a cleared input keeps the document's earlier name.
        if (string.IsNullOrWhiteSpace(name)) return;
        GH_Document? doc = component.OnPingDocument();
        if (doc != null) SessionName.Adopt(doc.DocumentID, name);
    }
}
