/*
 * These helpers classify telemetry samples into driving phases and build Dutch setup advice from
 * detected correction events and the current setup snapshot. ResolvePhase checks braking first,
 * then a power-on shift, then a power-on exit, and otherwise falls back to coasting. The caller
 * supplies the timestamps of the last throttle pickup and gear shift. FindPowerOnGearShiftNear and
 * FindThrottleBuildNear search a time window around a sample for the nearest shift or throttle
 * build. Other methods pick which suspension axle an event points at, step the anti-roll bar by
 * one click, and map phases to labels and colours. All members are static, and none of them keeps
 * shared mutable state.
 */
using System.Text.RegularExpressions;
using SetupAdvisor.Models;

namespace SetupAdvisor.Services;

public sealed partial class TelemetryAnalysisService
{
    /// <summary>
    /// Moves the chosen axle's ARB blade one 15-degree click stiffer or softer. When the blade is
    /// at its end stop, it switches the Small/Large option and resets the blade. Examples: Small 90
    /// made stiffer becomes Large 0, and Large 0 made softer becomes Small 90. It returns null when
    /// the blade angle is unknown, the option is blank, or the option is neither small nor large.
    /// </summary>
    private static string BuildArbStepAdvice(
        SetupSnapshot setup,
        bool rearFocused,
        bool stiffer)
    {
        var axle = rearFocused ? "rear" : "front";
        var bladeDegrees = rearFocused ? setup.RearArb : setup.FrontArb;
        var arbOption = ReadArbOption(setup, rearFocused);
        if (!bladeDegrees.HasValue || string.IsNullOrWhiteSpace(arbOption))
        {
            return null;
        }

        var optionKey = NormalizeSetupText(arbOption);
        // The flags are named for the option the driver can move to, not the one now fitted: a
        // Small bar can still go to Large, and a Large bar can go back to Small.
        var canUseLargeOption = optionKey == "small";
        var canUseSmallOption = optionKey == "large";
        if (!canUseLargeOption && !canUseSmallOption)
        {
            return null;
        }

        // Clamping to 0–90 keeps an out-of-range setup value inside the click range, so the
        // stepping below stays within the end stops.
        var currentBlade = Math.Clamp(bladeDegrees.Value, 0, 90);
        // The display option is rebuilt from the flags, so the message uses "Small" or "Large"
        // whatever capitalisation the setup text had.
        var currentOption = canUseSmallOption ? "Large" : "Small";
        var recommendedOption = currentOption;
        var recommendedBlade = currentBlade;
        const int ArbClickDegrees = 15;
        const int MinimumArbDegrees = 0;
        const int MaximumArbDegrees = 90;

        if (stiffer)
        {
            if (currentBlade < MaximumArbDegrees)
            {
                // The step is capped at the end stop; for example, 80 + 15 = 95 becomes 90.
                recommendedBlade = Math.Min(MaximumArbDegrees, currentBlade + ArbClickDegrees);
            }
            else if (canUseLargeOption)
            {
                recommendedOption = "Large";
                // Switching to the stiffer Large option restarts the blade at its softest angle,
                // which continues the stiffness range.
                recommendedBlade = MinimumArbDegrees;
            }
            else
            {
                // This is reached only with Large at 90 degrees, where no stiffer setting exists,
                // so the message reports that instead of a change.
                return $"{axle} ARB staat al op de stijfste stand: Large 90 graden";
            }
        }
        else
        {
            if (currentBlade > MinimumArbDegrees)
            {
                // Likewise, 10 − 15 = −5 is raised to 0.
                recommendedBlade = Math.Max(MinimumArbDegrees, currentBlade - ArbClickDegrees);
            }
            else if (canUseSmallOption)
            {
                recommendedOption = "Small";
                // Switching to the softer Small option puts the blade at its stiffest angle, which
                // continues the range downward.
                recommendedBlade = MaximumArbDegrees;
            }
            else
            {
                return $"{axle} ARB staat al op de zachtste stand: Small 0 graden";
            }
        }

        // When only the blade changes, the message keeps the option and names only the new angle;
        // an option switch reports both values.
        if (recommendedOption == currentOption)
        {
            return $"Zet {axle} ARB blades van {currentBlade} naar {recommendedBlade} graden; ARB options blijft {currentOption}";
        }

        return $"Zet {axle} ARB options/blades van {currentOption} {currentBlade} graden naar {recommendedOption} {recommendedBlade} graden";
    }

    /// <summary>
    /// Returns the value text of the first setup entry whose normalised key plus display name
    /// contains both the axle word and "arboptions". Runs of whitespace are collapsed to one space.
    /// Entries with a blank value are skipped, and the method returns null when nothing matches.
    /// </summary>
    private static string ReadArbOption(SetupSnapshot setup, bool rearFocused)
    {
        var axle = rearFocused ? "rear" : "front";
        foreach (var entry in setup.Entries)
        {
            var key = NormalizeSetupText($"{entry.Key} {entry.DisplayName}");
            var isMatchingAxle = key.Contains(axle, StringComparison.OrdinalIgnoreCase);
            var isArbOptions = key.Contains("arboptions", StringComparison.OrdinalIgnoreCase);
            if (!isMatchingAxle || !isArbOptions)
            {
                continue;
            }

            var optionText = Regex.Replace(entry.ValueText, "\\s+", " ").Trim();
            if (!string.IsNullOrWhiteSpace(optionText))
            {
                return optionText;
            }
        }

        return null;
    }

    /// <summary>
    /// Chooses an axle by impact score: the winner needs at least 0.08 and 15% more than the other
    /// axle. For example, front 0.20 against rear 0.15 gives a threshold of max(0.08, 0.1725), so
    /// Front wins. If neither axle clears that bar, the method requires a bounce-count lead of at
    /// least 2. It returns Unknown when the event has no suspension context.
    /// </summary>
    private static SuspensionAxleFocus ResolveSuspensionFocus(
        CorrectionEvent item)
    {
        if (!item.HasSuspensionContext)
        {
            return SuspensionAxleFocus.Unknown;
        }

        var front = item.FrontSuspensionImpactScore;
        var rear = item.RearSuspensionImpactScore;
        if (front >= Math.Max(0.08, rear * 1.15))
        {
            return SuspensionAxleFocus.Front;
        }

        if (rear >= Math.Max(0.08, front * 1.15))
        {
            return SuspensionAxleFocus.Rear;
        }

        if (item.FrontSuspensionBounces >= item.RearSuspensionBounces + 2)
        {
            return SuspensionAxleFocus.Front;
        }

        if (item.RearSuspensionBounces >= item.FrontSuspensionBounces + 2)
        {
            return SuspensionAxleFocus.Rear;
        }

        return SuspensionAxleFocus.Unknown;
    }

    /// <summary>
    /// If only one axle is flagged for bottoming, that axle wins. If both are flagged, the higher
    /// impact score decides, and a tie goes to the front. With no flags the result is Unknown.
    /// </summary>
    private static SuspensionAxleFocus ResolveBottomingFocus(
        CorrectionEvent item)
    {
        if (item.FrontBottomingSuspected && !item.RearBottomingSuspected)
        {
            return SuspensionAxleFocus.Front;
        }

        if (item.RearBottomingSuspected && !item.FrontBottomingSuspected)
        {
            return SuspensionAxleFocus.Rear;
        }

        if (item.FrontBottomingSuspected && item.RearBottomingSuspected)
        {
            return item.FrontSuspensionImpactScore >= item.RearSuspensionImpactScore
                ? SuspensionAxleFocus.Front
                : SuspensionAxleFocus.Rear;
        }

        return SuspensionAxleFocus.Unknown;
    }

    /// <summary>
    /// An explicit Front or Rear focus decides directly. For Unknown, the rear is chosen only when
    /// suspension context exists and the rear score is strictly higher, so ties count as front.
    /// </summary>
    private static bool IsRearSuspensionFocused(
        CorrectionEvent item,
        SuspensionAxleFocus focus)
    {
        if (focus == SuspensionAxleFocus.Rear)
        {
            return true;
        }

        if (focus == SuspensionAxleFocus.Front)
        {
            return false;
        }

        return item.HasSuspensionContext && item.RearSuspensionImpactScore > item.FrontSuspensionImpactScore;
    }

    /// <summary>
    /// Prefers advice based on the front ARB, then diff preload, then a generic hint. If the ARB
    /// step advice is null, for example when the option text is missing, it suggests the raw front
    /// value plus one. A preload of 80 Nm produces the suggestion 80 -&gt; 100 Nm.
    /// </summary>
    private static string BuildMarkerCoastAdvice(SetupTuningIntent intent)
    {
        if (intent.Setup.FrontArb.HasValue)
        {
            var currentFront = intent.Setup.FrontArb.Value;
            return (BuildArbStepAdvice(intent.Setup, false, true) ?? $"Test front ARB {currentFront} -> {currentFront + 1}") + ". Dit maakt de eerste rotatie rustiger. Krijg je te veel onderstuur, draai terug en kijk naar diff coast/preload.";
        }

        if (intent.Setup.DiffPreloadNm.HasValue)
        {
            var preload = intent.Setup.DiffPreloadNm.Value;
            return $"Test diff preload {preload} Nm -> {preload + 20} Nm als de auto vooral grip verliest zodra rem en gas los zijn. Wordt de auto te lui, ga 10 Nm terug.";
        }

        return "Test meer rust in mid-corner: front ARB iets stijver, minder front toe-out, meer diff coast/preload of bij snelle bochten iets meer rear aero.";
    }

    /// <summary>
    /// Returns an empty path string and an empty marker array rather than null for a map that could
    /// not be built.
    /// </summary>
    private static TrackMapResult BuildEmptyTrackMap(string status)
    {
        return new TrackMapResult
        {
            HasMap = false,
            StatusText = status,
            PathData = "",
            Markers = Array.Empty<TrackMapMarker>()
        };
    }


    /// <summary>
    /// Gives the short label used for a correction. Coasting reads as mid-corner here, while
    /// PhaseLabel gives it a neutral-coast wording. Unlisted phases fall back to a generic
    /// "correction" label.
    /// </summary>
    private static string DescribePhaseShort(TelemetryPhase phase)
    {
        return phase switch
        {
            TelemetryPhase.Braking => "Remmen",
            TelemetryPhase.Coasting => "Midden bocht",
            TelemetryPhase.Accelerating => "Accelereren",
            TelemetryPhase.GearShift => "Opschakelen",
            TelemetryPhase.SuspensionImpact => "Curb",
            _ => "Correctie"
        };
    }

    private static string PhaseLabel(TelemetryPhase phase)
    {
        return phase switch
        {
            TelemetryPhase.Braking => "Remmen",
            TelemetryPhase.Coasting => "Coast / neutraal",
            TelemetryPhase.Accelerating => "Accelereren",
            TelemetryPhase.GearShift => "Opschakelen",
            TelemetryPhase.SuspensionImpact => "Curb / suspension",
            _ => "Onbekend"
        };
    }

    /// <summary>
    /// Hex colour for each phase. Unlisted phases get a light grey.
    /// </summary>
    private static string PhaseColor(TelemetryPhase phase)
    {
        return phase switch
        {
            TelemetryPhase.Braking => "#E11D48",
            TelemetryPhase.Coasting => "#F97316",
            TelemetryPhase.Accelerating => "#22C55E",
            TelemetryPhase.GearShift => "#A855F7",
            TelemetryPhase.SuspensionImpact => "#38BDF8",
            _ => "#E5E7EB"
        };
    }

    /// <summary>
    /// Precedence matters: a brake above 0.08 or deceleration at or below −0.9 is classed as
    /// braking even on throttle. A power-on shift outranks a power-on exit. This method never
    /// returns SuspensionImpact.
    /// </summary>
    private static TelemetryPhase ResolvePhase(
        TelemetrySample previous,
        TelemetrySample current,
        double dt,
        RecordingHeaderData header,
        ulong lastPowerPickupMicros,
        ulong lastGearShiftMicros)
    {
        if (current.Brake > 0.08f || current.LongitudinalAccel <= -0.9f)
        {
            return TelemetryPhase.Braking;
        }

        if (IsPowerOnShiftInstability(current, lastGearShiftMicros))
        {
            return TelemetryPhase.GearShift;
        }

        if (IsPowerOnExit(previous, current, dt, header, lastPowerPickupMicros))
        {
            return TelemetryPhase.Accelerating;
        }

        return TelemetryPhase.Coasting;
    }

    /// <summary>
    /// A zero timestamp means no shift has been recorded. The ordering check stops the unsigned
    /// subtraction from wrapping. Example: a shift at 10,000,000 µs and a sample at 10,500,000 µs
    /// are 0.5 s apart, which passes the 0.7 s limit if throttle is at least 0.70, brake at most
    /// 0.05 and speed above 18.
    /// </summary>
    private static bool IsPowerOnShiftInstability(
        TelemetrySample current,
        ulong lastGearShiftMicros)
    {
        if (lastGearShiftMicros == 0
            || current.ElapsedMicros < lastGearShiftMicros)
        {
            return false;
        }

        var elapsedSinceShiftMicros = current.ElapsedMicros - lastGearShiftMicros;
        return elapsedSinceShiftMicros <= 700000
               && current.Throttle >= 0.70f
               && current.Brake <= 0.05f
               && current.Speed > 18f;
    }

    /// <summary>
    /// Only a power-on centre sample is searched. The method returns the timestamp of the
    /// qualifying shift nearest to the centre within about 1.2 s on either side. On equal distance,
    /// the earlier shift is kept because ties are skipped.
    /// </summary>
    private static ulong? FindPowerOnGearShiftNear(
        IReadOnlyList<TelemetrySample> samples,
        int centerIndex,
        uint sampleRateHz)
    {
        var center = samples[centerIndex];
        if (center.Throttle < 0.65f
            || center.Brake > 0.06f
            || center.Speed < 18f)
        {
            return null;
        }

        // Example: at 60 Hz the window is 72 samples on each side. A rate of 0 is treated as 1 Hz,
        // which gives round(1.2) = 1 and then the 8-sample minimum.
        var windowSamples = Math.Max(8, (int)Math.Round(Math.Max(1u, sampleRateHz) * 1.2));
        // Starting at index 1 keeps samples[index − 1] valid for the first pair.
        var firstIndex = Math.Max(1, centerIndex - windowSamples);
        var lastIndex = Math.Min(samples.Count - 1, centerIndex + windowSamples);
        ulong? detectedElapsedMicros = null;
        var bestDistanceMicros = ulong.MaxValue;
        // The gear is seeded from samples before the window, so a neutral-to-gear change at the
        // window's start is compared with the real previous gear.
        var lastDrivenGear = ResolveLastDrivenGear(samples, firstIndex - 1);
        for (var index = firstIndex; index <= lastIndex; index++)
        {
            var previous = samples[index - 1];
            var current = samples[index];

            // The gear is updated only from positive gears, so passing through neutral does not
            // erase the gear that was last driven.
            if (previous.Gear > 0)
            {
                lastDrivenGear = previous.Gear;
            }

            if (!IsGearShiftMoment(previous, current, lastDrivenGear))
            {
                continue;
            }

            // The larger value of the pair is used, so a shift whose throttle lifts on one of the
            // two samples still qualifies.
            var throttle = Math.Max(previous.Throttle, current.Throttle);
            var brake = Math.Max(previous.Brake, current.Brake);
            if (throttle < 0.70f || brake > 0.06f)
            {
                continue;
            }

            var centerElapsedMicros = center.ElapsedMicros;
            var shiftElapsedMicros = current.ElapsedMicros;
            // The absolute difference is taken by branching because subtracting ulong values in
            // the wrong order would wrap around.
            var distanceMicros = shiftElapsedMicros >= centerElapsedMicros
                ? shiftElapsedMicros - centerElapsedMicros
                : centerElapsedMicros - shiftElapsedMicros;
            if (distanceMicros >= bestDistanceMicros)
            {
                continue;
            }

            bestDistanceMicros = distanceMicros;
            detectedElapsedMicros = current.ElapsedMicros;
        }

        return detectedElapsedMicros;
    }

    /// <summary>
    /// Looks back up to about 1.4 s, at least 8 samples, through the centre sample itself. It
    /// returns the timestamp of the nearest throttle build that is near the centre on the lap and
    /// is followed by sustained throttle.
    /// </summary>
    private static ulong? FindThrottleBuildNear(
        IReadOnlyList<TelemetrySample> samples,
        int centerIndex,
        uint sampleRateHz)
    {
        var center = samples[centerIndex];
        if (center.Brake > 0.08f || center.Speed < 18f)
        {
            return null;
        }

        var lookbackWindowSamples = Math.Max(8, (int)Math.Round(Math.Max(1u, sampleRateHz) * 1.4));
        var firstIndex = Math.Max(1, centerIndex - lookbackWindowSamples);
        // −1 marks an invalid lap fraction and turns the lap-distance filter off.
        var centerLap = center.LapDistPct >= 0 && center.LapDistPct <= 1 ? center.LapDistPct : -1;
        ulong? detectedElapsedMicros = null;
        var bestDistanceMicros = ulong.MaxValue;
        for (var index = firstIndex; index <= centerIndex; index++)
        {
            var previous = samples[index - 1];
            var current = samples[index];
            if (current.Brake > 0.10f)
            {
                continue;
            }

            if (centerLap >= 0 && current.LapDistPct >= 0 && current.LapDistPct <= 1)
            {
                // Example: centre 0.500 and sample 0.480 differ by 2.0 percent and are kept; 0.470
                // differs by 3.0 and is skipped. Across the start/finish line, 0.99 against 0.01
                // gives 98 and is skipped.
                var lapDeltaPercent = Math.Abs((current.LapDistPct - center.LapDistPct) * 100.0);
                if (lapDeltaPercent > 2.2)
                {
                    continue;
                }
            }

            var throttleDelta = current.Throttle - previous.Throttle;
            // Converting to double before subtracting avoids unsigned wrap-around. The 4 ms floor
            // avoids division by zero on duplicate timestamps.
            var dt = Math.Max(0.004, ((double)current.ElapsedMicros - previous.ElapsedMicros) / 1_000_000.0);
            var throttleRate = throttleDelta / dt;
            // Any one of three patterns counts: crossing from below 0.35 to at least 0.45,
            // crossing 0.70 at more than 0.22 per second, or rising more than 0.06 at more than
            // 0.55 per second. For example, 0.40 to 0.50 in 16 ms is 6.25 per second, which counts
            // as a fast rise.
            var buildStarted = previous.Throttle < 0.35f && current.Throttle >= 0.45f;
            var reachedUsefulThrottle = previous.Throttle < 0.70f && current.Throttle >= 0.70f && throttleRate > 0.22;
            var fastRise = throttleDelta > 0.06 && throttleRate > 0.55;
            if (!buildStarted && !reachedUsefulThrottle && !fastRise)
            {
                continue;
            }

            // The check passes if the centre is on at least 0.55 throttle, or if any sample from
            // the candidate to the centre reaches 0.70 throttle with brake at most 0.08.
            var stayedOnThrottle = center.Throttle >= 0.55f
                                   || samples.Skip(index)
                                       .Take(Math.Max(1, centerIndex - index + 1))
                                       .Any(sample => sample.Throttle >= 0.70f && sample.Brake <= 0.08f);
            if (!stayedOnThrottle)
            {
                continue;
            }

            var centerElapsedMicros = center.ElapsedMicros;
            var buildElapsedMicros = current.ElapsedMicros;
            var distanceMicros = centerElapsedMicros >= buildElapsedMicros
                ? centerElapsedMicros - buildElapsedMicros
                : buildElapsedMicros - centerElapsedMicros;
            if (distanceMicros >= bestDistanceMicros)
            {
                continue;
            }

            bestDistanceMicros = distanceMicros;
            detectedElapsedMicros = current.ElapsedMicros;
        }

        return detectedElapsedMicros;
    }

    /// <summary>
    /// Walks backward from the clamped index and returns the first positive gear. It returns 0 when
    /// none is found, including when the start index is negative.
    /// </summary>
    private static int ResolveLastDrivenGear(
        IReadOnlyList<TelemetrySample> samples,
        int beforeIndex)
    {
        for (var index = Math.Min(beforeIndex, samples.Count - 1); index >= 0; index--)
        {
            if (samples[index].Gear > 0)
            {
                return samples[index].Gear;
            }
        }

        return 0;
    }

    /// <summary>
    /// A shift is any shift-power signal, any change involving a positive gear that does not leave
    /// neutral, or leaving neutral into a gear different from the last driven one. Leaving neutral
    /// into the same gear again is not a shift.
    /// </summary>
    private static bool IsGearShiftMoment(
        TelemetrySample previous,
        TelemetrySample current,
        int lastDrivenGear)
    {
        if (current.ShiftPowerPct > 0.02f)
        {
            return true;
        }

        if (previous.Gear != current.Gear
            && previous.Gear != 0
            && (previous.Gear > 0 || current.Gear > 0))
        {
            return true;
        }

        // Example: with last driven gear 3, a change from 0 to 4 counts as a shift, but a change
        // from 0 to 3 does not.
        return previous.Gear == 0
               && current.Gear > 0
               && lastDrivenGear > 0
               && current.Gear != lastDrivenGear;
    }

    /// <summary>
    /// Basic gates: brake at most 0.04, throttle at least 0.45 and acceleration at least 0.55. It
    /// also needs a throttle pickup within 1.15 s and a speed of 45 or less. Low-power cars
    /// effectively need throttle above 0.78 and acceleration of at least 1.45. Other cars need
    /// throttle of at least 0.55 and acceleration of at least 0.70. Formula-vee names never
    /// qualify.
    /// </summary>
    private static bool IsPowerOnExit(
        TelemetrySample previous,
        TelemetrySample current,
        double dt,
        RecordingHeaderData header,
        ulong lastPowerPickupMicros)
    {
        if (current.Brake > 0.04f || current.Throttle < 0.45f || current.LongitudinalAccel < 0.55f)
        {
            return false;
        }

        if (IsFormulaVee(header.Car))
        {
            return false;
        }

        // A pickup timestamp of zero means no pickup has been recorded.
        var hasFreshPickup = lastPowerPickupMicros > 0
                             && current.ElapsedMicros - lastPowerPickupMicros <= 1_150_000;
        if (!hasFreshPickup || current.Speed > 45f)
        {
            return false;
        }

        if (IsLowPowerMomentumCar(header.Car))
        {
            return current.Throttle > 0.78f && current.LongitudinalAccel >= 1.10f && current.LongitudinalAccel >= 1.45f;
        }

        return current.Throttle >= 0.55f && current.LongitudinalAccel >= 0.70f;
    }

    /// <summary>
    /// The sample interval has a 4 ms floor. Example: throttle going from 0.30 to 0.50 is a gentle
    /// roll-on. A rise of 0.10 in 0.05 s is 2.0 per second, which is quick pressure.
    /// </summary>
    private static bool IsThrottlePickup(TelemetrySample previous, TelemetrySample current, double dt)
    {
        if (current.Brake > 0.06f || current.Throttle < 0.35f)
        {
            return false;
        }

        var throttleDelta = current.Throttle - previous.Throttle;
        var throttleRatePerSecond = throttleDelta / Math.Max(0.004, dt);
        var startedGentleRoll = previous.Throttle < 0.35f && current.Throttle >= 0.45f;
        var startedQuickPressure = throttleDelta > 0.08 && throttleRatePerSecond > 0.75;
        return startedGentleRoll || startedQuickPressure;
    }

    /// <summary>
    /// Recognised by case-insensitive substrings of the car name.
    /// </summary>
    private static bool IsLowPowerMomentumCar(string car)
    {
        return IsFormulaVee(car)
               || car.Contains("ray ff1600", StringComparison.OrdinalIgnoreCase)
               || car.Contains("ff1600", StringComparison.OrdinalIgnoreCase)
               || car.Contains("mx-5", StringComparison.OrdinalIgnoreCase)
               || car.Contains("mx5", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsFormulaVee(string car)
    {
        if (string.IsNullOrWhiteSpace(car))
        {
            return false;
        }

        return car.Contains("formula vee", StringComparison.OrdinalIgnoreCase)
               || car.Contains("formulavee", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Matching is done on normalised setup text, against forms written without spaces.
    /// </summary>
    private static bool IsAudi90Gto(string car)
    {
        if (string.IsNullOrWhiteSpace(car))
        {
            return false;
        }

        var normalized = NormalizeSetupText(car);
        return normalized.Contains("audi90gto", StringComparison.OrdinalIgnoreCase)
               || normalized.Contains("audi90quattrogto", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Suspension setup advice is turned off whenever the car path matches IsAudi90Gto.
    /// </summary>
    private static bool CanUseSuspensionSetupAdvice(SetupSnapshot setup)
    {
        return !IsAudi90Gto(setup.CarPath);
    }

    private static bool IsFormulaVeeFrontArbAtMaximum(double frontArbDiameterMm)
    {
        return frontArbDiameterMm >= 19.04;
    }

    /// <summary>
    /// Blends 75% lateral acceleration with 25% of yaw rate times speed, with speed floored at 1.
    /// Example: lateral 2, yaw 0.1 and speed 30 give 1.5 + 0.75 = 2.25. A magnitude below 0.4
    /// returns 0, meaning no clear corner direction.
    /// </summary>
    private static double ResolveCornerDirection(TelemetrySample sample)
    {
        var corneringDirection = sample.LateralAccel * 0.75
                                 + sample.YawRate * Math.Max(sample.Speed, 1) * 0.25;
        return Math.Abs(corneringDirection) < 0.4 ? 0 : corneringDirection;
    }

    /// <summary>
    /// Steering arrives in radians and is converted to degrees. It counts as opposite lock when it
    /// meets the minimum and its sign opposes the corner direction. Example: −0.2 rad is about
    /// −11.5°, which passes a 10° minimum in a positive corner.
    /// </summary>
    private static bool IsOppositeLock(
        TelemetrySample sample,
        double cornerDirection,
        double minimumDegrees)
    {
        if (cornerDirection == 0)
        {
            return false;
        }

        var steeringDegrees = sample.SteeringAngle * 180.0 / Math.PI;
        return Math.Abs(steeringDegrees) >= minimumDegrees
               && Math.Sign(steeringDegrees) == -Math.Sign(cornerDirection);
    }
    private static readonly TimeSpan MinimumWarmTelemetryDuration = TimeSpan.FromSeconds(30);

    /// <summary>
    /// One detected correction together with the driving and suspension context it was summarised
    /// with. Every property is required and init-only, so the whole record must be filled in when
    /// it is created. The two "seconds since" values are nullable.
    /// </summary>
    private sealed class CorrectionEvent
    {
        public required TelemetryPhase Phase { get; init; }
        public required int SampleCount { get; init; }
        public required ulong DurationMicros { get; init; }
        public required double PeakSeverity { get; init; }
        public required double PeakSteeringRate { get; init; }
        public required double PeakOppositeLockDegrees { get; init; }
        public required double AverageSpeed { get; init; }
        public required double LapPercent { get; init; }
        public required double PeakThrottle { get; init; }
        public required double PeakBrake { get; init; }
        public required int PeakGear { get; init; }
        public required double PeakRpm { get; init; }
        public required double PeakShiftPowerPct { get; init; }
        public required double? SecondsSinceGearShift { get; init; }
        public required double? SecondsSinceThrottleBuild { get; init; }
        public required bool HasSuspensionContext { get; init; }
        public required double FrontSuspensionImpactScore { get; init; }
        public required double RearSuspensionImpactScore { get; init; }
        public required int FrontSuspensionBounces { get; init; }
        public required int RearSuspensionBounces { get; init; }
        public required bool FrontBottomingSuspected { get; init; }
        public required bool RearBottomingSuspected { get; init; }
        public required TrackElevationContext TrackElevation { get; init; }
    }

    /// <summary>
    /// Per-axle impact scores, bounce counts and bottoming flags. HasData marks whether any
    /// suspension data was available.
    /// </summary>
    private readonly record struct SuspensionContext(
        bool HasData,
        double FrontImpactScore,
        double RearImpactScore,
        int FrontBounces,
        int RearBounces,
        bool FrontBottomingSuspected,
        bool RearBottomingSuspected);

    /// <summary>
    /// Track elevation around a point: its kind, the approach and departure grades, and an optional
    /// vertical acceleration magnitude.
    /// </summary>
    private readonly record struct TrackElevationContext(
        bool HasData,
        TrackElevationKind Kind,
        double ApproachGrade,
        double DepartureGrade,
        double? VerticalAccelMagnitude);
}
