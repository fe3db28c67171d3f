using System.Collections.Generic;
using SetupAdvisor.Models;

namespace SetupAdvisor.Services;

public sealed partial class TelemetryAnalysisService
{
    /// <summary>
    /// Being a readonly record struct, this profile compares equal to another only when all six
    /// fields match, including the Confidence string.
    /// </summary>
    private readonly record struct SuspensionRoughnessProfile(
        bool HasEnoughData,
        TrackRoughnessKind Kind,
        double P75Score,
        double P95Score,
        double ActiveShare,
        string Confidence);

    /// <summary>
    /// Delta is stored alongside Current and Target rather than computed from them, so the code
    /// that builds this value has to keep the three consistent.
    /// </summary>
    private readonly record struct DamperBaselineAdjustment(
        string DisplayName,
        int Current,
        int Target,
        int Delta);

    /// <summary>
    /// Record equality on this struct compares the list fields by reference, not by their contents.
    /// </summary>
    private readonly record struct DriverInputStats(
        bool HasInputData,
        int AggressiveSteeringEvents,
        int ThrottleImbalanceEvents,
        int AbruptBrakeReleaseEvents,
        int BrakingWhileTurningEvents,
        int EntryOverspeedCorrectionEvents,
        IReadOnlyList<double> AggressiveSteeringLapPercents,
        IReadOnlyList<double> ThrottleImbalanceLapPercents,
        double AverageTurningBrake,
        double AverageTurningSteeringDegrees,
        IReadOnlyList<double> BrakingWhileTurningLapPercents,
        IReadOnlyList<double> EntryOverspeedLapPercents,
        IReadOnlyList<double> AbruptBrakeReleaseLapPercents,
        IReadOnlyList<WheelLockEvent> WheelLockEvents);

    /// <summary>
    /// Instances of this struct fill the WheelLockEvents list in DriverInputStats.
    /// </summary>
    private readonly record struct WheelLockEvent(
        string WheelLabel,
        double LapPercent);

    /// <summary>
    /// Bundles the chosen recording with the count of cold samples left out of it.
    /// </summary>
    private readonly record struct WarmTelemetrySelection(
        bool HasWarmupFilterData,
        RecordingData WarmRecording,
        int IgnoredColdSampleCount);
}
