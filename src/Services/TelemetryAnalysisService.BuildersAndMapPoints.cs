/*
 * Defines private helper types for the telemetry analysis service: per-tire value records, an
 * accumulator that turns a run of samples into one CorrectionEvent, and three map point records. A
 * CorrectionEventBuilder is created with a phase and start time, and then Add is called once per
 * sample in time order. Add keeps running maxima and a snapshot of driver inputs taken at the
 * highest-scoring sample. Build then turns that state into an event, or returns null if no sample
 * was added.
 */
using SetupAdvisor.Models;

namespace SetupAdvisor.Services;

public sealed partial class TelemetryAnalysisService
{
    /// <summary>
    /// Holds six values, split into front and rear axles and, within each, inner, middle and outer
    /// bands.
    /// </summary>
    private readonly record struct TireBandProfile(
        double FrontInner,
        double FrontMiddle,
        double FrontOuter,
        double RearInner,
        double RearMiddle,
        double RearOuter);

    private readonly record struct TireSideInfo(double StartingPressureKpa, double HotPressureKpa, double AverageTempC);

    /// <summary>
    /// Mutable and single-use. Every field only grows or is overwritten as samples arrive, so one
    /// builder must not be shared between two events.
    /// </summary>
    private sealed class CorrectionEventBuilder
    {
        private double _speedSum;

        public CorrectionEventBuilder(TelemetryPhase phase, ulong startedMicros)
        {
            Phase = phase;
            StartedMicros = startedMicros;
            LastSampleMicros = startedMicros;
            // -1 means no valid lap position yet. Add checks for a negative value so the first
            // in-range sample always fills it.
            LapPercent = -1;
        }

        public TelemetryPhase Phase { get; }
        public ulong StartedMicros { get; }
        public ulong LastSampleMicros { get; private set; }
        public int SampleCount { get; private set; }
        public double PeakSeverity { get; private set; }
        public double PeakSteeringRate { get; private set; }
        public double PeakOppositeLockDegrees { get; private set; }
        public double LapPercent { get; private set; }
        public double PeakThrottle { get; private set; }
        public double PeakBrake { get; private set; }
        public int PeakGear { get; private set; }
        public double PeakRpm { get; private set; }
        public double PeakShiftPowerPct { get; private set; }
        public double? SecondsSinceGearShift { get; private set; }
        public double? SecondsSinceThrottleBuild { get; private set; }
        public bool HasSuspensionContext { get; private set; }
        public double FrontSuspensionImpactScore { get; private set; }
        public double RearSuspensionImpactScore { get; private set; }
        public int FrontSuspensionBounces { get; private set; }
        public int RearSuspensionBounces { get; private set; }
        public bool FrontBottomingSuspected { get; private set; }
        public bool RearBottomingSuspected { get; private set; }
        public TrackElevationContext TrackElevation { get; private set; }

        public void Add(
            TelemetrySample sample,
            double severity,
            double steeringRate,
            bool oppositeLock,
            double cornerDirection,
            ulong? gearShiftMicros,
            ulong? throttleBuildMicros,
            SuspensionContext suspensionContext,
            TrackElevationContext elevationContext)
        {
            LastSampleMicros = sample.ElapsedMicros;
            SampleCount++;

            // Ranks samples by severity plus a 0.12-weighted steering rate. For example, severity
            // 2 and rate 10 give a score of 3.2. Because PeakSeverity starts at 0, a negative
            // score is never a new peak. The >= comparison lets a later sample with an equal score
            // replace the snapshot.
            var peakScore = severity + steeringRate * 0.12;
            var hasNewPeak = peakScore >= PeakSeverity;
            PeakSeverity = Math.Max(PeakSeverity, peakScore);
            PeakSteeringRate = Math.Max(PeakSteeringRate, steeringRate);
            // Only lap fractions from 0 to 1 are used, stored as a percent (0.425 becomes 42.5).
            // Since it also updates on each new peak, it ends at the peak sample's position.
            if (sample.LapDistPct >= 0 &&
                sample.LapDistPct <= 1 &&
                (LapPercent < 0 || hasNewPeak))
            {
                LapPercent = sample.LapDistPct * 100.0;
            }

            if (hasNewPeak)
            {
                PeakThrottle = sample.Throttle;
                PeakBrake = sample.Brake;
                PeakGear = sample.Gear;
                PeakRpm = sample.Rpm;
                PeakShiftPowerPct = sample.ShiftPowerPct;
                // The unsigned difference is cast to long and converted from microseconds, so a
                // 1,500,000 µs gap gives 1.5 s. It stays null when no gear shift time was passed
                // in.
                SecondsSinceGearShift = gearShiftMicros is null
                    ? null
                    : (long)(sample.ElapsedMicros - gearShiftMicros.Value) / 1_000_000.0;
                SecondsSinceThrottleBuild = throttleBuildMicros is null
                    ? null
                    : (long)(sample.ElapsedMicros - throttleBuildMicros.Value) / 1_000_000.0;
            }

            // Converts the steering angle from radians to absolute degrees, so 0.5 rad becomes
            // about 28.6. It counts only when opposite lock is flagged and a corner direction is
            // known.
            if (oppositeLock && cornerDirection != 0)
            {
                PeakOppositeLockDegrees = Math.Max(
                    PeakOppositeLockDegrees,
                    Math.Abs(sample.SteeringAngle * 180.0 / Math.PI));
            }

            // Samples without suspension data leave these fields alone. Once set,
            // HasSuspensionContext stays true, the scores and bounce counts keep their largest
            // value, and the bottoming flags are OR-ed.
            if (suspensionContext.HasData)
            {
                HasSuspensionContext = true;
                FrontSuspensionImpactScore = Math.Max(FrontSuspensionImpactScore, suspensionContext.FrontImpactScore);
                RearSuspensionImpactScore = Math.Max(RearSuspensionImpactScore, suspensionContext.RearImpactScore);
                FrontSuspensionBounces = Math.Max(FrontSuspensionBounces, suspensionContext.FrontBounces);
                RearSuspensionBounces = Math.Max(RearSuspensionBounces, suspensionContext.RearBounces);
                FrontBottomingSuspected |= suspensionContext.FrontBottomingSuspected;
                RearBottomingSuspected |= suspensionContext.RearBottomingSuspected;
            }

            // An unknown (None) elevation never overwrites a known one, and the most recent known context
            // wins.
            if (elevationContext.Kind != TrackElevationKind.None)
            {
                TrackElevation = elevationContext;
            }

            // Each speed is scaled by 3.6, the m/s-to-km/h factor, before summing. Build divides
            // the sum by SampleCount to get the average.
            _speedSum += sample.Speed * 3.6;
        }

        /// <summary>
        /// Returning null when no samples were added also avoids dividing by zero for AverageSpeed.
        /// Duration runs from the constructor's start time to the last added sample.
        /// </summary>
        public CorrectionEvent? Build()
        {
            var count = SampleCount;
            return count == 0
                ? null
                : new CorrectionEvent
                {
                    Phase = Phase,
                    SampleCount = count,
                    DurationMicros = LastSampleMicros - StartedMicros,
                    PeakSeverity = PeakSeverity,
                    PeakSteeringRate = PeakSteeringRate,
                    PeakOppositeLockDegrees = PeakOppositeLockDegrees,
                    AverageSpeed = _speedSum / count,
                    LapPercent = LapPercent,
                    PeakThrottle = PeakThrottle,
                    PeakBrake = PeakBrake,
                    PeakGear = PeakGear,
                    PeakRpm = PeakRpm,
                    PeakShiftPowerPct = PeakShiftPowerPct,
                    SecondsSinceGearShift = SecondsSinceGearShift,
                    SecondsSinceThrottleBuild = SecondsSinceThrottleBuild,
                    HasSuspensionContext = HasSuspensionContext,
                    FrontSuspensionImpactScore = FrontSuspensionImpactScore,
                    RearSuspensionImpactScore = RearSuspensionImpactScore,
                    FrontSuspensionBounces = FrontSuspensionBounces,
                    RearSuspensionBounces = RearSuspensionBounces,
                    FrontBottomingSuspected = FrontBottomingSuspected,
                    RearBottomingSuspected = RearBottomingSuspected,
                    TrackElevation = TrackElevation
                };
        }
    }

    /// <summary>
    /// Each map point record keeps lap percent and elapsed time next to its coordinates, so a point
    /// can be matched back to its place in the lap and in the recording.
    /// </summary>
    private readonly record struct MapSourcePoint(double Latitude, double Longitude, double LapPercent, ulong ElapsedMicros);

    private readonly record struct MapProjectedPoint(double X, double Y, double LapPercent, ulong ElapsedMicros);

    private readonly record struct MapCanvasPoint(double X, double Y, double LapPercent, ulong ElapsedMicros);
}
