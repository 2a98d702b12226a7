namespace GalsaNex.Deploy;

/// <summary>
/// What a case's time directories say about how far it has run. The initial <c>0</c> directory is not a
/// written time (as with <c>foamListTimes</c>), so a case that has written nothing yet has no latest time.
/// </summary>
public static class CaseDictEdits
{
    /// <summary>The newest written time directory at the case root; null when there is none.</summary>
    public static double? LatestTime(string caseDir) => Latest(caseDir, decomposed: false);

    /// <summary>
    /// The newest time written in every <c>processor*</c> directory of a decomposed case; null when the case
    /// is not decomposed or no time is in all of them.
    /// </summary>
    public static double? LatestDecomposedTime(string caseDir) => Latest(caseDir, decomposed: true);

    private static double? Latest(string caseDir, bool decomposed)
    {
        foreach (string name in WrittenTimes.List(caseDir, decomposed))
        {
            if (double.TryParse(name, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out double t) && double.IsFinite(t) && t != 0)
            {
                return t;
            }
        }
        return null;
    }
}
