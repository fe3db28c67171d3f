/*
 * Data model for one loaded telemetry recording. RecordingData bundles a header, an ordered list
 * of samples, a total duration and the source path. The header carries car, driver and profile
 * text, a format version, a sample rate, a set of integer and float tuning values and a setup
 * snapshot, while each TelemetrySample is one row of channels. LapSelectionItem describes an entry
 * for choosing one lap or all laps. All these types are init-only, so a recording is fixed once
 * built.
 */
namespace SetupAdvisor.Models;

public sealed class LapSelectionItem
{
    public required string Label { get; init; }
    /// <summary>
    /// Nullable, so an entry may carry no lap number; nothing here ties a null value to IsAllLaps.
    /// </summary>
    public int? LapCompleted { get; init; }
    public required bool IsAllLaps { get; init; }
    public required TimeSpan Duration { get; init; }

    public override string ToString()
    {
        // Returns only the label, so any control that shows items through ToString displays just
        // that text.
        return Label;
    }
}

public sealed class RecordingData
{
    public required RecordingHeaderData Header { get; init; }
    public required IReadOnlyList<TelemetrySample> Samples { get; init; }
    /// <summary>
    /// Duration is stored apart from the samples and is not recomputed from their timestamps here.
    /// </summary>
    public required TimeSpan Duration { get; init; }
    public required string SourcePath { get; init; }
}

public sealed class RecordingHeaderData
{
    public required string Car { get; init; }
    public required string Driver { get; init; }
    public required string Profile { get; init; }
    /// <summary>
    /// Version and SampleRateHz are unsigned, so neither can be negative.
    /// </summary>
    public required uint Version { get; init; }
    public required uint SampleRateHz { get; init; }
    public required int ForceStrength { get; init; }
    public required int SuspensionTexture { get; init; }
    public required int SuspensionImpactTexture { get; init; }
    public required int UndersteerResistance { get; init; }
    public required int SuspensionDetailPriority { get; init; }
    public required int CarForceBalance { get; init; }
    public required float YawRateMultiplier { get; init; }
    public required float LateralAccelDivisor { get; init; }
    public required float ResistanceGain { get; init; }
    public required float SteerMarginBias { get; init; }
    public required float WheelbaseMaxTorqueNm { get; init; }
    public required int AbsVibration { get; init; }
    public required SetupSnapshot Setup { get; init; }
}

public sealed class TelemetrySample
{
    /// <summary>
    /// Unsigned 64-bit elapsed counter, kept alongside the separate integer Tick.
    /// </summary>
    public required ulong ElapsedMicros { get; init; }
    public required int Tick { get; init; }
    public required int LapCompleted { get; init; }
    public required float Speed { get; init; }
    public required float SteeringAngle { get; init; }
    public required float SteeringTorque { get; init; }
    public required float VelocityX { get; init; }
    public required float VelocityY { get; init; }
    public required float LongitudinalAccel { get; init; }
    public required float LateralAccel { get; init; }
    public required float YawRate { get; init; }
    public required float Throttle { get; init; }
    public required float Brake { get; init; }
    public required int Gear { get; init; }
    public required float Rpm { get; init; }
    public required float ShiftPowerPct { get; init; }
    public required float LapDistPct { get; init; }
    /// <summary>
    /// Coordinates are double while the other channels are float, keeping about 15 significant
    /// digits instead of about 7.
    /// </summary>
    public required double LatitudeDegrees { get; init; }
    public required double LongitudeDegrees { get; init; }
    public required float AltitudeMeters { get; init; }
    public required float PitchRadians { get; init; }
    public required float VerticalAccel { get; init; }
    public required float AverageTireCarcassTempC { get; init; }
    public required float AverageTireSurfaceTempC { get; init; }
    public required float FrontTireInnerTempC { get; init; }
    public required float FrontTireMiddleTempC { get; init; }
    public required float FrontTireOuterTempC { get; init; }
    public required float RearTireInnerTempC { get; init; }
    public required float RearTireMiddleTempC { get; init; }
    public required float RearTireOuterTempC { get; init; }
    /// <summary>
    /// The five shock deflection channels, including a center front one, are separate properties,
    /// not an array.
    /// </summary>
    public required float LeftFrontShockDeflection { get; init; }
    public required float RightFrontShockDeflection { get; init; }
    public required float LeftRearShockDeflection { get; init; }
    public required float RightRearShockDeflection { get; init; }
    public required float CenterFrontShockDeflection { get; init; }
    public required float LeftFrontWheelSpeed { get; init; }
    public required float RightFrontWheelSpeed { get; init; }
    public required float LeftRearWheelSpeed { get; init; }
    public required float RightRearWheelSpeed { get; init; }
    public required float SteerMargin { get; init; }
    public required float ResistanceLoad { get; init; }
    public required float BaseForceNm { get; init; }
    public required float ResistanceForceNm { get; init; }
    public required float SuspensionForceNm { get; init; }
    public required float YawForceNm { get; init; }
    public required float FinalForceNm { get; init; }
    public required float ForceLimitNm { get; init; }
    public required float CrashProtectionScale { get; init; }
    public required bool Clipped { get; init; }
    public required bool DetailHeadroomActive { get; init; }
    public required bool AbsActive { get; init; }
}
