/*
 * Immutable result types for one telemetry analysis. AnalysisResult gathers headline numbers, a
 * per-phase breakdown, several advice card lists, a track map and a full-throttle summary into one
 * object. Nearly every property is required and init-only, so each instance is built whole in one
 * object initializer and never changed afterwards. Only the map link of an AdviceCard is optional.
 */
namespace SetupAdvisor.Models;

public sealed class AnalysisResult
{
    public required string RecordingTitle { get; init; }
    public required string RecordingSubtitle { get; init; }
    public required string SummaryText { get; init; }
    public required string DominantPattern { get; init; }
    public required string ConfidenceText { get; init; }
    public required int TotalSamples { get; init; }
    public required int CorrectionEvents { get; init; }
    public required double EventRatePerMinute { get; init; }
    public required double PeakSeverity { get; init; }
    public required double AverageSpeedKph { get; init; }
    public required IReadOnlyList<PhaseBreakdown> PhaseBreakdown { get; init; }
    /// <summary>
    /// Three separate card lists are kept, and nothing here ties their contents together, so
    /// whoever builds the result must fill each one.
    /// </summary>
    public required IReadOnlyList<AdviceCard> AdviceCards { get; init; }
    public required IReadOnlyList<AdviceCard> DrivingStyleCards { get; init; }
    public required IReadOnlyList<AdviceCard> SetupAdviceCards { get; init; }
    public required TrackMapResult TrackMap { get; init; }
    public required FullThrottleAnalysis FullThrottle { get; init; }
}

public sealed class PhaseBreakdown
{
    public required string Label { get; init; }
    public required int Count { get; init; }
    public required double Share { get; init; }
    public required double AverageSeverity { get; init; }
    public required string Guidance { get; init; }
    public required string MapHint { get; init; }
}

public sealed class AdviceCard
{
    public required string Priority { get; init; }
    public required string Title { get; init; }
    public required string Summary { get; init; }
    public required string Why { get; init; }
    public required string Confidence { get; init; }
    /// <summary>
    /// Defaults to an empty string, so cards with no track-map link can leave it out.
    /// </summary>
    public string MapMarkerGroup { get; init; } = "";
    /// <summary>
    /// Defaults to an empty array rather than null, so consumers can enumerate it without a null
    /// check.
    /// </summary>
    public IReadOnlyList<double> MapLapPercents { get; init; } = Array.Empty<double>();
}

public sealed class TrackMapResult
{
    /// <summary>
    /// HasMap is stored apart from Markers and PathData, which are still required even when it is
    /// false.
    /// </summary>
    public required bool HasMap { get; init; }
    public required string StatusText { get; init; }
    public required string PathData { get; init; }
    public required IReadOnlyList<TrackMapMarker> Markers { get; init; }
}

public sealed class TrackMapMarker
{
    public required double X { get; init; }
    public required double Y { get; init; }
    public required string Label { get; init; }
    public required string Detail { get; init; }
    public required string PhaseLabel { get; init; }
    public required string MarkerKind { get; init; }
    public required string MarkerGroup { get; init; }
    public required string Shape { get; init; }
    public required double Severity { get; init; }
    public required string Fill { get; init; }
    public required string Stroke { get; init; }
    public required double StrokeThickness { get; init; }
    public required double Opacity { get; init; }
    /// <summary>
    /// These mirror AdviceCard's Title, Summary, Why and Confidence as plain strings, so a marker
    /// holds its advice text without a reference to a card.
    /// </summary>
    public required string AdviceTitle { get; init; }
    public required string AdviceSummary { get; init; }
    public required string AdviceWhy { get; init; }
    public required string AdviceConfidence { get; init; }
}

public sealed class FullThrottleAnalysis
{
    public required string SummaryText { get; init; }
    public required string TrackType { get; init; }
    public required double OverallShare { get; init; }
    public required IReadOnlyList<LapFullThrottleMetric> Laps { get; init; }
}

public sealed class LapFullThrottleMetric
{
    public required string Label { get; init; }
    public required string FullThrottleText { get; init; }
    public required string TrackType { get; init; }
    /// <summary>
    /// IsFastest is a stored flag, and nothing here checks that at most one lap has it set.
    /// </summary>
    public required bool IsFastest { get; init; }
}
