/*
 * Defines the two language choices and immutable summaries of a lap and of one sector's telemetry.
 * It also pairs a selected sector with the best one and the time lost between them.
 */
using SetupAdvisor.Models;

namespace SetupAdvisor;

public sealed record LanguageOption(string Code, string DisplayName)
{
    public static LanguageOption Dutch { get; } = new("nl", "Nederlands");
    public static LanguageOption English { get; } = new("en", "English");
}

internal sealed record LapSamples(int LapCompleted, TimeSpan Duration, IReadOnlyList<TelemetrySample> Samples);
internal sealed record SectorMetrics(
    int LapCompleted,
    int SectorNumber,
    TimeSpan Duration,
    double? BrakeStartPercent,
    double? FullThrottleStartPercent,
    double ApexPercent,
    double MinimumSpeedKph,
    double ExitSpeedKph,
    double ApexLatitude,
    double ApexLongitude);

internal sealed record SectorComparison(int SectorNumber, SectorMetrics Selected, SectorMetrics Best, double LossSeconds)
{
    /// <summary>
    /// One past the best lap's LapCompleted value: a LapCompleted of 4 gives 5.
    /// </summary>
    public int BestLapNumber => Best.LapCompleted + 1;
}
