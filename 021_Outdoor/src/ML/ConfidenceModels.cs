namespace Outdoor.ML
{
    /// <summary>
    /// Traffic-light indicator for ML inference predictions.
    /// </summary>
    public enum ConfidenceLevel
    {
        /// <summary>
        /// All gates passed.
        /// </summary>
        Green,

        /// <summary>
        /// Warning.
        /// </summary>
        Amber,

        /// <summary>
        /// Failure.
        /// </summary>
        Red,
    }

    /// <summary>
    /// Bitflag reasons explaining a ConfidenceLevel badge.
    /// Multiple reasons can apply simultaneously (e.g. ModelsDisagree + NearWindowEdge).
    /// </summary>
    [System.Flags]
    public enum ConfidenceReason
    {
        /// <summary>No reason.</summary>
        None              = 0,

        /// <summary>Input outside the training window.</summary>
        OutsideWindow     = 1 << 0,

        /// <summary>Input near the edge of the training window.</summary>
        NearWindowEdge    = 1 << 1,

        /// <summary>Input outside the training envelope.</summary>
        OutsideEnvelope   = 1 << 2,

        /// <summary>Input in the tail of the training envelope.</summary>
        EnvelopeTail      = 1 << 3,

        /// <summary>Ensemble models disagree.</summary>
        ModelsDisagree    = 1 << 4,

        /// <summary>Models differ.</summary>
        ModelsDiffer      = 1 << 5,
    }
}
