namespace GalsaNex;

/// <summary>
/// The <c>fieldAverage</c> function object from <c>libfieldFunctionObjects.so</c>,
/// averaging <c>U</c> (with its second moment), <c>p</c>, <c>k</c> and one further
/// turbulence field.
/// </summary>
public static class FieldAverageFunctionObject
{
    /// <summary>
    /// Builds the single dictionary an entry of <c>controlDict.functions</c> takes.
    /// </summary>
    /// <param name="window">
    /// The averaging window in seconds, written as <c>window</c> only when positive.
    /// </param>
    /// <param name="secondTurbulenceField">
    /// The name of the turbulence field averaged besides <c>k</c>.
    /// </param>
    public static Foamonary Build(double window, string secondTurbulenceField)
    {
        var fieldAverageFO = new Foamonary();
        fieldAverageFO.AddValue("type", "fieldAverage");
        // The value is a list literal kept as raw text, since Foamonary holds strings.
        fieldAverageFO.AddValue("libs", "(\"libfieldFunctionObjects.so\")");
        fieldAverageFO.AddValue("writeControl", "writeTime");
        fieldAverageFO.AddValue("restartOnRestart", "false");
        fieldAverageFO.AddValue("restartOnOutput", "false");
        fieldAverageFO.AddValue("base", "time");
        // A zero or negative window leaves the key out, so the function object falls back to its
        // own default.
        if(window > 0.0)
            fieldAverageFO.AddValue("window", TransientProfile.Num(window));

        var fields = new Foamist();
        AddField(fields, "U", prime2Mean: true);
        AddField(fields, "p", prime2Mean: false);
        AddField(fields, "k", prime2Mean: false);
        // Placed after k; passing "k" again would add a second, duplicate entry.
        AddField(fields, secondTurbulenceField, prime2Mean: false);
        fieldAverageFO.AddFoamist("fields", fields);

        return fieldAverageFO;
    }

    /// <summary>
    /// Each field adds two list items, its name followed by its options dictionary, so the list
    /// alternates name and options.
    /// </summary>
    private static void AddField(Foamist fields, string name, bool prime2Mean)
    {
        fields.AddValue(name);
        var opts = new Foamonary();
        opts.AddValue("mean", "on");
        opts.AddValue("prime2Mean", prime2Mean ? "on" : "off");
        fields.AddFoamanary(opts);
    }
}
