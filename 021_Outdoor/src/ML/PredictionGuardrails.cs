namespace Outdoor.ML;

/// <summary>
/// Screening measures to attach to ML wind-surrogate predictions: a surrogate must say what it
/// measures and where it can be trusted, so <see cref="ScreeningNotice"/> is emitted wherever an
/// ML prediction is surfaced.
/// </summary>
public static class PredictionGuardrails
{
    /// <summary>
    /// The model's training window in plan [m]: the X and Y extent of the area the model was
    /// trained over.
    /// </summary>
    public static readonly (double MinX, double MaxX, double MinY, double MaxY)
                           TrainingWindow = (-485.0, 521.0, -514.5, 491.5);

    /// <summary>
    /// Carried on every surface that shows an ML wind prediction. The one thing that must not
    /// be misread or hidden is that the output is a screening result, not a validated CFD
    /// result — so this is one constant, not retyped per component.
    /// </summary>
    public const string ScreeningNotice =
        "ML screening prediction, not CFD: use it to compare options, then confirm anything "
      + "that matters with a Wind Study (planning authorities do not accept surrogate results).";
}
