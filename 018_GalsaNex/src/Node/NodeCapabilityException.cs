namespace GalsaNex.Node;

/// <summary>A failure tied to a recipe the node cannot serve.</summary>
public sealed class NodeCapabilityException : Exception
{
    /// <summary>The recipe the failure concerns.</summary>
    public string Recipe { get; }

    /// <summary>
    /// The message is passed through to Exception unchanged; Recipe only adds the name.
    /// </summary>
    public NodeCapabilityException(string recipe, string message) : base(message)
    {
        Recipe = recipe;
    }
}
