/*
 * Converts an EPW hour to a sampling clock time: by default hour 14 gives 13:30, while IntervalEnd
 * gives 14:00.
 */
namespace GalsaNex;

public static class SolarSampling
{
    public const SolarSampleAt Default = SolarSampleAt.IntervalMidpoint;

    public static (int Hour, int Minute) ClockFor(int epwHour, SolarSampleAt sampleAt = Default) =>
        sampleAt == SolarSampleAt.IntervalEnd ? (epwHour, 0) : (epwHour - 1, 30);
}
