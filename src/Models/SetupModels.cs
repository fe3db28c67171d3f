/*
 * Models the input for setup advice. The enums name handling goals, corner-speed focus, telemetry
 * phases, effect directions and handling symptoms. SetupTuningIntent bundles a language code, a
 * goal, symptom selections with severities and a SetupSnapshot of the current car setup. Every
 * typed snapshot value is nullable, so a caller can supply any subset, and settings without a
 * typed property go into the free-form Entries list. The Has* properties let consumers check
 * whether a whole group was supplied before they read it.
 */
namespace SetupAdvisor.Models;

/// <summary>
/// Unknown is the first member, so it is the value of any TelemetryPhase field left unset.
/// </summary>
public enum TelemetryPhase
{
    Unknown,
    Braking,
    Coasting,
    Accelerating,
    GearShift,
    SuspensionImpact
}

public enum SetupEffectDirection
{
    More,
    Less
}

/// <summary>
/// Balanced is the first member, and SetupTuningIntent.Goal has no initializer, so an intent built
/// without a goal asks for Balanced.
/// </summary>
public enum SetupGoal
{
    Balanced,
    TopSpeed,
    CornerGrip
}

/// <summary>
/// Both is already the default member, but SetupTuningIntent also sets it explicitly as its initial
/// value.
/// </summary>
public enum CornerSpeedFocus
{
    Both,
    LowSpeed,
    HighSpeed
}

public enum SetupSymptomKey
{
    HighSpeedUndersteer,
    ExitInstability,
    BrakingInstability,
    LowStraightLineSpeed,
    LazyTurnIn,
    MidCornerOversteer,
    CurbInstability,
    PowerUndersteer,
    FrontLocking,
    RearLocking,
    PoorTraction,
    Bottoming
}

public sealed class SetupTuningIntent
{
    /// <summary>
    /// Defaults to "nl" when the caller does not set a language code.
    /// </summary>
    public string LanguageCode { get; init; } = "nl";
    public SetupGoal Goal { get; init; }
    public CornerSpeedFocus CornerSpeedFocus { get; init; } = CornerSpeedFocus.Both;
    public bool PrioritizeExitGrip { get; init; }
    /// <summary>
    /// Starts as an empty array rather than null, so consumers can enumerate symptoms without a
    /// null check.
    /// </summary>
    public IReadOnlyList<SetupSymptomSelection> Symptoms { get; init; } = Array.Empty<SetupSymptomSelection>();
    /// <summary>
    /// A new SetupSnapshot has no values set, so its HasAnyValue is false until the caller supplies
    /// data.
    /// </summary>
    public SetupSnapshot Setup { get; init; } = new();
}

/// <summary>
/// Both members are required, so the compiler rejects an object initializer that omits either one.
/// Severity has no range check here.
/// </summary>
public sealed class SetupSymptomSelection
{
    public required SetupSymptomKey Key { get; init; }
    public required int Severity { get; init; }
}

public sealed class SetupSnapshot
{
    public string? CarPath { get; init; }
    public double? RearWingDegrees { get; init; }
    public double? FrontRideHeightAtSpeedMm { get; init; }
    public double? RearRideHeightAtSpeedMm { get; init; }
    public double? FrontDownforcePercent { get; init; }
    public double? LeftFrontRideHeightMm { get; init; }
    public double? RightFrontRideHeightMm { get; init; }
    public double? LeftRearRideHeightMm { get; init; }
    public double? RightRearRideHeightMm { get; init; }
    public double? FrontToeInMm { get; init; }
    public double? RearToeInMm { get; init; }
    public double? LeftFrontCamberDeg { get; init; }
    public double? RightFrontCamberDeg { get; init; }
    public double? LeftRearCamberDeg { get; init; }
    public double? RightRearCamberDeg { get; init; }
    public double? LeftFrontStartingPressureKpa { get; init; }
    public double? RightFrontStartingPressureKpa { get; init; }
    public double? LeftRearStartingPressureKpa { get; init; }
    public double? RightRearStartingPressureKpa { get; init; }
    public double? LeftFrontHotPressureKpa { get; init; }
    public double? RightFrontHotPressureKpa { get; init; }
    public double? LeftRearHotPressureKpa { get; init; }
    public double? RightRearHotPressureKpa { get; init; }
    /// <summary>
    /// TireTempSnapshot is a struct, so these nullable fields use HasValue just like the numeric
    /// fields.
    /// </summary>
    public TireTempSnapshot? LeftFrontLastTemps { get; init; }
    public TireTempSnapshot? RightFrontLastTemps { get; init; }
    public TireTempSnapshot? LeftRearLastTemps { get; init; }
    public TireTempSnapshot? RightRearLastTemps { get; init; }
    /// <summary>
    /// The anti-roll bar setting and its diameter in millimetres are separate values, and either
    /// one can be supplied without the other.
    /// </summary>
    public int? FrontArb { get; init; }
    public double? FrontArbDiameterMm { get; init; }
    public int? RearArb { get; init; }
    public double? RearArbDiameterMm { get; init; }
    public double? BrakeBiasPercent { get; init; }
    public int? DiffPreloadNm { get; init; }
    public double? CenterDiffRearDriveSplit { get; init; }
    public int? RearDiffClutchPlates { get; init; }
    public double? RearDiffDriveRampAngleDeg { get; init; }
    public double? RearDiffCoastRampAngleDeg { get; init; }
    public int? TractionControl { get; init; }
    public int? LeftFrontLowSpeedCompression { get; init; }
    public int? RightFrontLowSpeedCompression { get; init; }
    public int? LeftRearLowSpeedCompression { get; init; }
    public int? RightRearLowSpeedCompression { get; init; }
    public int? LeftFrontHighSpeedCompression { get; init; }
    public int? RightFrontHighSpeedCompression { get; init; }
    public int? LeftRearHighSpeedCompression { get; init; }
    public int? RightRearHighSpeedCompression { get; init; }
    public int? LeftFrontLowSpeedRebound { get; init; }
    public int? RightFrontLowSpeedRebound { get; init; }
    public int? LeftRearLowSpeedRebound { get; init; }
    public int? RightRearLowSpeedRebound { get; init; }
    public int? LeftFrontHighSpeedRebound { get; init; }
    public int? RightFrontHighSpeedRebound { get; init; }
    public int? LeftRearHighSpeedRebound { get; init; }
    public int? RightRearHighSpeedRebound { get; init; }

    /// <summary>
    /// True as soon as any typed value, any drivetrain or damper value, or at least one entry is
    /// present. CarPath is not checked, so a snapshot holding only a car path still reports false.
    /// </summary>
    public bool HasAnyValue =>
        RearWingDegrees.HasValue ||
        FrontRideHeightAtSpeedMm.HasValue ||
        RearRideHeightAtSpeedMm.HasValue ||
        FrontDownforcePercent.HasValue ||
        LeftFrontRideHeightMm.HasValue ||
        RightFrontRideHeightMm.HasValue ||
        LeftRearRideHeightMm.HasValue ||
        RightRearRideHeightMm.HasValue ||
        FrontToeInMm.HasValue ||
        RearToeInMm.HasValue ||
        LeftFrontCamberDeg.HasValue ||
        RightFrontCamberDeg.HasValue ||
        LeftRearCamberDeg.HasValue ||
        RightRearCamberDeg.HasValue ||
        LeftFrontStartingPressureKpa.HasValue ||
        RightFrontStartingPressureKpa.HasValue ||
        LeftRearStartingPressureKpa.HasValue ||
        RightRearStartingPressureKpa.HasValue ||
        LeftFrontHotPressureKpa.HasValue ||
        RightFrontHotPressureKpa.HasValue ||
        LeftRearHotPressureKpa.HasValue ||
        RightRearHotPressureKpa.HasValue ||
        LeftFrontLastTemps.HasValue ||
        RightFrontLastTemps.HasValue ||
        LeftRearLastTemps.HasValue ||
        RightRearLastTemps.HasValue ||
        FrontArb.HasValue ||
        FrontArbDiameterMm.HasValue ||
        RearArb.HasValue ||
        RearArbDiameterMm.HasValue ||
        BrakeBiasPercent.HasValue ||
        DiffPreloadNm.HasValue ||
        HasDrivetrainValues ||
        TractionControl.HasValue ||
        HasDamperValues ||
        Entries.Count > 0;

    /// <summary>
    /// Covers the centre split and the rear diff values. DiffPreloadNm is checked on its own in
    /// HasAnyValue and is not part of this group.
    /// </summary>
    public bool HasDrivetrainValues =>
        CenterDiffRearDriveSplit.HasValue ||
        RearDiffClutchPlates.HasValue ||
        RearDiffDriveRampAngleDeg.HasValue ||
        RearDiffCoastRampAngleDeg.HasValue;

    /// <summary>
    /// True when any of the sixteen per-corner damper values is set: low- and high-speed
    /// compression and rebound at each of the four corners.
    /// </summary>
    public bool HasDamperValues =>
        LeftFrontLowSpeedCompression.HasValue ||
        RightFrontLowSpeedCompression.HasValue ||
        LeftRearLowSpeedCompression.HasValue ||
        RightRearLowSpeedCompression.HasValue ||
        LeftFrontHighSpeedCompression.HasValue ||
        RightFrontHighSpeedCompression.HasValue ||
        LeftRearHighSpeedCompression.HasValue ||
        RightRearHighSpeedCompression.HasValue ||
        LeftFrontLowSpeedRebound.HasValue ||
        RightFrontLowSpeedRebound.HasValue ||
        LeftRearLowSpeedRebound.HasValue ||
        RightRearLowSpeedRebound.HasValue ||
        LeftFrontHighSpeedRebound.HasValue ||
        RightFrontHighSpeedRebound.HasValue ||
        LeftRearHighSpeedRebound.HasValue ||
        RightRearHighSpeedRebound.HasValue;

    /// <summary>
    /// Declared after the properties that read it, which is fine because expression-bodied
    /// properties run only when they are accessed. The empty default keeps Entries.Count safe.
    /// </summary>
    public IReadOnlyList<SetupSnapshotEntry> Entries { get; init; } = Array.Empty<SetupSnapshotEntry>();
}

public readonly record struct TireTempSnapshot(double OuterC, double MiddleC, double InnerC)
{
    /// <summary>
    /// A plain mean of the three zones, with no weighting. For example, outer 80, middle 85 and
    /// inner 90 give 255 / 3 = 85.
    /// </summary>
    public double AverageC => (OuterC + MiddleC + InnerC) / 3.0;
}

/// <summary>
/// Stores a setting as text, with a key and a display name, for values that the typed snapshot
/// properties do not cover.
/// </summary>
public sealed class SetupSnapshotEntry
{
    public required string Key { get; init; }
    public required string DisplayName { get; init; }
    public required string ValueText { get; init; }
}
