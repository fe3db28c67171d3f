using System.Collections.Generic;
using SetupAdvisor.Models;

namespace SetupAdvisor.Services;

public sealed partial class TelemetryAnalysisService
{
    private readonly partial record struct TrackElevationContext;

    /// <summary>
    /// Holds one roughness verdict; HasEnoughData tells callers whether the other values should be
    /// read.
    /// </summary>
    private readonly record struct SuspensionRoughnessProfile(
        bool HasEnoughData,
        TrackRoughnessKind Kind,
        double P75Score,
        double P95Score,
        double ActiveShare,
        string Confidence)
    {
        /// <summary>
        /// Declaring this property takes the place of the one the compiler would generate, so its
        /// name and type must match the parameter for Deconstruct and the positional constructor to
        /// stay in step.
        /// </summary>
        public bool HasEnoughData { get; init; } = HasEnoughData;

        public TrackRoughnessKind Kind { get; init; } = Kind;

        public double P75Score { get; init; } = P75Score;

        public double P95Score { get; init; } = P95Score;

        public double ActiveShare { get; init; } = ActiveShare;

        public string Confidence { get; init; } = Confidence;
    }

    /// <summary>
    /// Delta is passed in and never derived here, so nothing in this type makes Target minus
    /// Current equal Delta.
    /// </summary>
    private readonly record struct DamperBaselineAdjustment(
        string DisplayName,
        int Current,
        int Target,
        int Delta)
    {
        /// <summary>
        /// Each property is assigned from its own positional parameter; if one initializer is
        /// dropped, that value is left at default.
        /// </summary>
        public string DisplayName { get; init; } = DisplayName;

        public int Current { get; init; } = Current;

        public int Target { get; init; } = Target;

        public int Delta { get; init; } = Delta;
    }

    /// <summary>
    /// The event counts and the lap-percent lists are separate parameters, so nothing here ties a
    /// count to the length of its list.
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
        IReadOnlyList<WheelLockEvent> WheelLockEvents)
    {
        public bool HasInputData { get; init; } = HasInputData;

        public int AggressiveSteeringEvents { get; init; } = AggressiveSteeringEvents;

        public int ThrottleImbalanceEvents { get; init; } = ThrottleImbalanceEvents;

        public int AbruptBrakeReleaseEvents { get; init; } = AbruptBrakeReleaseEvents;

        public int BrakingWhileTurningEvents { get; init; } = BrakingWhileTurningEvents;

        public int EntryOverspeedCorrectionEvents { get; init; } = EntryOverspeedCorrectionEvents;

        /// <summary>
        /// These lap-percent lists come in by reference and are stored as given.
        /// </summary>
        public IReadOnlyList<double> AggressiveSteeringLapPercents { get; init; } = AggressiveSteeringLapPercents;

        public IReadOnlyList<double> ThrottleImbalanceLapPercents { get; init; } = ThrottleImbalanceLapPercents;

        public double AverageTurningBrake { get; init; } = AverageTurningBrake;

        public double AverageTurningSteeringDegrees { get; init; } = AverageTurningSteeringDegrees;

        public IReadOnlyList<double> BrakingWhileTurningLapPercents { get; init; } = BrakingWhileTurningLapPercents;

        public IReadOnlyList<double> EntryOverspeedLapPercents { get; init; } = EntryOverspeedLapPercents;

        public IReadOnlyList<double> AbruptBrakeReleaseLapPercents { get; init; } = AbruptBrakeReleaseLapPercents;

        public IReadOnlyList<WheelLockEvent> WheelLockEvents { get; init; } = WheelLockEvents;
    }

    /// <summary>
    /// Records one lock-up as the wheel's label and its position in the lap.
    /// </summary>
    private readonly record struct WheelLockEvent(
        string WheelLabel,
        double LapPercent)
    {
        public string WheelLabel { get; init; } = WheelLabel;

        public double LapPercent { get; init; } = LapPercent;
    }

    private readonly partial struct WarmTelemetrySelection(
        bool HasWarmupFilterData,
        RecordingData WarmRecording,
        int IgnoredColdSampleCount)
    {
        private readonly bool uk = HasWarmupFilterData;
        private readonly RecordingData ul = WarmRecording;
        private readonly int um = IgnoredColdSampleCount;

        /// <summary>
        /// IgnoredColdSampleCount is declared beside the equality members over the same fields.
        /// </summary>
        public bool HasWarmupFilterData { get => uk; init => uk = value; }

        public RecordingData WarmRecording { get => ul; init => ul = value; }
    }
}
