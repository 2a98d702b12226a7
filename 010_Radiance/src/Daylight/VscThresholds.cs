namespace Radiance.Daylight;

/// <summary>Requirement bands for the Vertical Sky Component.</summary>
/// <remarks>Values are percent (0–100).</remarks>
public static class VscThresholds
{
    /// <summary>VSC ≥ 27 %: well-daylit — conventional architecture is enough.</summary>
    public const double Conventional = 27.0;

    /// <summary>VSC ≥ 15 % (but &lt; 27 %): design needs special measures to reach it.</summary>
    public const double SpecialMeasures = 15.0;

    /// <summary>VSC ≥ 5 % (but &lt; 15 %): very difficult to reach on the facade.</summary>
    public const double VeryDifficult = 5.0;

    /// <summary>A loss is noticeable when the proposed VSC falls below this fraction of the former
    /// value, i.e. drops by more than 20 %.</summary>
    public const double NoticeableRatio = 0.8;

    /// <summary>Band for a VSC value (percent, 0–100).</summary>
    public static VscBand Classify(double vscPercent) => vscPercent switch
    {
        >= Conventional => VscBand.Conventional,
        >= SpecialMeasures => VscBand.SpecialMeasures,
        >= VeryDifficult => VscBand.VeryDifficult,
        _ => VscBand.OftenImpossible,
    };

    /// <summary>
    /// True when the proposed VSC is below the conventional band and below <see cref="NoticeableRatio"/>
    /// times a positive former value.
    /// </summary>
    public static bool IsNoticeableLoss(double formerPercent, double proposedPercent)
        => proposedPercent < Conventional && formerPercent > 0 && proposedPercent < NoticeableRatio * formerPercent;
}
