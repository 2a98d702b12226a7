namespace GalsaNex;

/// <summary>
/// One argument in a function object's own example block — <c>outputControl timeStep;</c>,
/// <c>writePrecision 6;</c>, <c>decomposePoisson no;</c>.
/// </summary>
public sealed class FunctionObjectArgument
{
    public FunctionObjectArgument(string name, string value, string help, bool commented)
    {
        Name = name;
        Value = value ?? string.Empty;
        Help = help ?? string.Empty;
        Commented = commented;
    }

    public string Name { get; }

    /// <summary>The value's own text, as the <see cref="FunctionObjectTemplate"/> wrote it.</summary>
    public string Value { get; }

    /// <summary>
    /// The entry's own comment, or <c>""</c> — only a few templates carry any.
    /// </summary>
    public string Help { get; }

    /// <summary>
    /// True for an unset parameter the template carries too, written <c>//    name  value;</c>.
    /// </summary>
    public bool Commented { get; }

    /// <summary>
    /// True when the value has a placeholder that has to be replaced before it is valid —
    /// <c>outputControl &lt;outputControlType&gt;;</c>.
    /// </summary>
    public bool NeedsAValue => Value.Contains('<') && Value.Contains('>');

    /// <summary>
    /// Printed in dictionary-entry form without the semicolon, for example "writePrecision 6".
    /// </summary>
    public override string ToString() => Name + " " + Value;
}
