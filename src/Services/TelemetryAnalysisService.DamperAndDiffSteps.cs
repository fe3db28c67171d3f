/*
 * Turns a setup snapshot and recorded telemetry into one-step setup suggestions for dampers, diff
 * locking, drive split and corner exit, and classifies how rough the track is. Damper values come
 * from the per-corner fields, averaged left and right, and fall back to a keyword search of the
 * raw setup entries. Each step goes through CarSetupSemanticsService.Current, which knows the
 * car's range, step size and which direction means more effect for a setting key. The step
 * builders try their candidates in a fixed order and return the first non-blank text; an empty
 * string means no advice. Roughness scoring and damper baseline checks run separately: the first
 * classifies the track from sample-to-sample impact scores, and the second lists damper settings
 * far from a range-relative target, largest gap first.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using SetupAdvisor.Models;

namespace SetupAdvisor.Services;

public sealed partial class TelemetryAnalysisService
{
    /// <summary>
    /// For one axle, tries HS compression, then HS rebound, then LS compression, each toward more
    /// effect. It returns the first step the semantics service turns into non-blank text, so if one
    /// setting gives no usable step the next one is tried.
    /// </summary>
    private static string BuildDamperStepAdvice(SetupSnapshot setup, bool rearFocused)
    {
        if (!CanUseSuspensionSetupAdvice(setup))
        {
            return "";
        }

        // With no damper fields and no raw entries, neither the direct read nor the text fallback
        // can find a value, so the method returns early.
        if (!setup.HasDamperValues && setup.Entries.Count == 0)
        {
            return "";
        }

        var hsCompression = rearFocused
            ? AverageClick(setup.LeftRearHighSpeedCompression, setup.RightRearHighSpeedCompression)
            : AverageClick(setup.LeftFrontHighSpeedCompression, setup.RightFrontHighSpeedCompression);
        // The raw-entry search runs only when both corner fields are null; if one side is known,
        // AverageClick already returns that side.
        hsCompression ??= ReadDamperEntryClick(setup, rearFocused, highSpeed: true, rebound: false);
        if (hsCompression is { } compressionValue)
        {
            var settingKey = rearFocused ? "rearHsCompDamping" : "frontHsCompDamping";
            var displayName = rearFocused ? "rear HS comp damping" : "front HS comp damping";
            // HS compression passes 2 as its step argument, while the rebound and LS steps below
            // pass 1.
            var advice = CarSetupSemanticsService.Current.BuildStep(setup, settingKey, compressionValue, SetupEffectDirection.More, displayName, 2, 0, 50);
            if (!string.IsNullOrWhiteSpace(advice))
            {
                return advice;
            }
        }

        var hsRebound = rearFocused
            ? AverageClick(setup.LeftRearHighSpeedRebound, setup.RightRearHighSpeedRebound)
            : AverageClick(setup.LeftFrontHighSpeedRebound, setup.RightFrontHighSpeedRebound);
        hsRebound ??= ReadDamperEntryClick(setup, rearFocused, highSpeed: true, rebound: true);
        if (hsRebound is { } reboundValue)
        {
            var settingKey = rearFocused ? "rearHsReboundDamping" : "frontHsReboundDamping";
            var displayName = rearFocused ? "rear HS rebound damping" : "front HS rebound damping";
            var advice = CarSetupSemanticsService.Current.BuildStep(setup, settingKey, reboundValue, SetupEffectDirection.More, displayName, 1, 0, 50);
            if (!string.IsNullOrWhiteSpace(advice))
            {
                return advice;
            }
        }

        var lsCompression = rearFocused
            ? AverageClick(setup.LeftRearLowSpeedCompression, setup.RightRearLowSpeedCompression)
            : AverageClick(setup.LeftFrontLowSpeedCompression, setup.RightFrontLowSpeedCompression);
        lsCompression ??= ReadDamperEntryClick(setup, rearFocused, highSpeed: false, rebound: false);
        if (lsCompression is { } lsCompressionValue)
        {
            var settingKey = rearFocused ? "rearLsCompDamping" : "frontLsCompDamping";
            var displayName = rearFocused ? "rear LS comp damping" : "front LS comp damping";
            var advice = CarSetupSemanticsService.Current.BuildStep(setup, settingKey, lsCompressionValue, SetupEffectDirection.More, displayName, 1, 0, 50);
            if (!string.IsNullOrWhiteSpace(advice))
            {
                return advice;
            }
        }

        return "";
    }

    /// <summary>
    /// Uses the same order as BuildDamperStepAdvice, but both compression steps ask for less effect
    /// while HS rebound still asks for more. Keep the direction for each step when editing either
    /// method.
    /// </summary>
    private static string BuildCurbDamperStepAdvice(SetupSnapshot setup, bool rearFocused)
    {
        if (!CanUseSuspensionSetupAdvice(setup))
        {
            return "";
        }

        if (!setup.HasDamperValues && setup.Entries.Count == 0)
        {
            return "";
        }

        var hsCompression = rearFocused
            ? AverageClick(setup.LeftRearHighSpeedCompression, setup.RightRearHighSpeedCompression)
            : AverageClick(setup.LeftFrontHighSpeedCompression, setup.RightFrontHighSpeedCompression);
        hsCompression ??= ReadDamperEntryClick(setup, rearFocused, highSpeed: true, rebound: false);
        if (hsCompression is { } compressionValue)
        {
            var settingKey = rearFocused ? "rearHsCompDamping" : "frontHsCompDamping";
            var displayName = rearFocused ? "rear HS comp damping" : "front HS comp damping";
            var advice = CarSetupSemanticsService.Current.BuildStep(setup, settingKey, compressionValue, SetupEffectDirection.Less, displayName, 2, 0, 50);
            if (!string.IsNullOrWhiteSpace(advice))
            {
                return advice;
            }
        }

        var hsRebound = rearFocused
            ? AverageClick(setup.LeftRearHighSpeedRebound, setup.RightRearHighSpeedRebound)
            : AverageClick(setup.LeftFrontHighSpeedRebound, setup.RightFrontHighSpeedRebound);
        hsRebound ??= ReadDamperEntryClick(setup, rearFocused, highSpeed: true, rebound: true);
        if (hsRebound is { } reboundValue)
        {
            var settingKey = rearFocused ? "rearHsReboundDamping" : "frontHsReboundDamping";
            var displayName = rearFocused ? "rear HS rebound damping" : "front HS rebound damping";
            var advice = CarSetupSemanticsService.Current.BuildStep(setup, settingKey, reboundValue, SetupEffectDirection.More, displayName, 1, 0, 50);
            if (!string.IsNullOrWhiteSpace(advice))
            {
                return advice;
            }
        }

        var lsCompression = rearFocused
            ? AverageClick(setup.LeftRearLowSpeedCompression, setup.RightRearLowSpeedCompression)
            : AverageClick(setup.LeftFrontLowSpeedCompression, setup.RightFrontLowSpeedCompression);
        lsCompression ??= ReadDamperEntryClick(setup, rearFocused, highSpeed: false, rebound: false);
        if (lsCompression is { } lsCompressionValue)
        {
            var settingKey = rearFocused ? "rearLsCompDamping" : "frontLsCompDamping";
            var displayName = rearFocused ? "rear LS comp damping" : "front LS comp damping";
            var advice = CarSetupSemanticsService.Current.BuildStep(setup, settingKey, lsCompressionValue, SetupEffectDirection.Less, displayName, 1, 0, 50);
            if (!string.IsNullOrWhiteSpace(advice))
            {
                return advice;
            }
        }

        return "";
    }

    /// <summary>
    /// Looks only at rebound: HS first, then LS, both toward more effect. There is no
    /// HasDamperValues/Entries guard here; with nothing to read, both lookups give null and the
    /// result is empty.
    /// </summary>
    private static string BuildReboundControlStepAdvice(SetupSnapshot setup, bool rearFocused)
    {
        if (!CanUseSuspensionSetupAdvice(setup))
        {
            return "";
        }

        var highSpeedRebound = AverageClick(
            rearFocused ? setup.LeftRearHighSpeedRebound : setup.LeftFrontHighSpeedRebound,
            rearFocused ? setup.RightRearHighSpeedRebound : setup.RightFrontHighSpeedRebound);
        highSpeedRebound ??= ReadDamperEntryClick(setup, rearFocused, highSpeed: true, rebound: true);

        var axleLabel = rearFocused ? "rear" : "front";
        if (highSpeedRebound is { } highSpeedReboundValue)
        {
            var settingKey = rearFocused ? "rearHsReboundDamping" : "frontHsReboundDamping";
            var displayName = $"{axleLabel} HS rebound damping";
            var advice = CarSetupSemanticsService.Current.BuildStep(setup, settingKey, highSpeedReboundValue, SetupEffectDirection.More, displayName, 1, 0, 50);
            if (!string.IsNullOrWhiteSpace(advice))
            {
                return advice;
            }
        }

        var lowSpeedRebound = AverageClick(
            rearFocused ? setup.LeftRearLowSpeedRebound : setup.LeftFrontLowSpeedRebound,
            rearFocused ? setup.RightRearLowSpeedRebound : setup.RightFrontLowSpeedRebound);
        lowSpeedRebound ??= ReadDamperEntryClick(setup, rearFocused, highSpeed: false, rebound: true);
        if (lowSpeedRebound is { } lowSpeedReboundValue)
        {
            var settingKey = rearFocused ? "rearLsReboundDamping" : "frontLsReboundDamping";
            var displayName = $"{axleLabel} LS rebound damping";
            var advice = CarSetupSemanticsService.Current.BuildStep(setup, settingKey, lowSpeedReboundValue, SetupEffectDirection.More, displayName, 1, 0, 50);
            if (!string.IsNullOrWhiteSpace(advice))
            {
                return advice;
            }
        }

        return "";
    }

    /// <summary>
    /// Has a single candidate, LS compression toward less effect. The service's text is returned as
    /// is, so the caller can still get a blank string when a value was found.
    /// </summary>
    private static string BuildLowSpeedComplianceStepAdvice(SetupSnapshot setup, bool rearFocused)
    {
        if (!CanUseSuspensionSetupAdvice(setup))
        {
            return "";
        }

        var currentLowSpeedCompression = AverageClick(
            rearFocused ? setup.LeftRearLowSpeedCompression : setup.LeftFrontLowSpeedCompression,
            rearFocused ? setup.RightRearLowSpeedCompression : setup.RightFrontLowSpeedCompression);
        currentLowSpeedCompression ??= ReadDamperEntryClick(setup, rearFocused, highSpeed: false, rebound: false);
        if (currentLowSpeedCompression is not { } currentValue)
        {
            return "";
        }

        var axleLabel = rearFocused ? "rear" : "front";
        var settingKey = rearFocused ? "rearLsCompDamping" : "frontLsCompDamping";
        var displayName = $"{axleLabel} LS comp damping";
        // Passes 2 as the step argument here, where the LS compression step in the damper cascades
        // passes 1.
        return CarSetupSemanticsService.Current.BuildStep(
            setup,
            settingKey,
            currentValue,
            SetupEffectDirection.Less,
            displayName,
            2,
            0,
            50);
    }

    /// <summary>
    /// Priority order: drive ramp angle (built locally, in degrees, with a 5° step on 0–90), then
    /// rear clutch plates, then diff preload. The first one that yields non-blank text wins, and
    /// desiredDirection is passed through unchanged to each.
    /// </summary>
    private static string BuildPowerLockingStep(SetupSnapshot setup, SetupEffectDirection desiredDirection)
    {
        if (setup.RearDiffDriveRampAngleDeg is { } driveRampAngle)
        {
            var driveRampStep = BuildNumericSetupStep(
                setup,
                "rearDiffDriveRampAngle",
                driveRampAngle,
                desiredDirection,
                "rear diff drive ramp angle",
                5d,
                0d,
                90d,
                0,
                "deg");
            if (!string.IsNullOrWhiteSpace(driveRampStep))
            {
                return driveRampStep;
            }
        }

        if (setup.RearDiffClutchPlates is { } clutchPlates)
        {
            var clutchDirectionStep = CarSetupSemanticsService.Current.BuildStep(setup, "rearDiffClutchPlates", clutchPlates, desiredDirection, "rear diff clutch plates", 2, 0, 12);
            if (!string.IsNullOrWhiteSpace(clutchDirectionStep))
            {
                return clutchDirectionStep;
            }
        }

        if (setup.DiffPreloadNm is { } preload)
        {
            var preloadDirectionStep = CarSetupSemanticsService.Current.BuildStep(setup, "diffPreload", preload, desiredDirection, "diff preload", 10, 0, 500);
            if (!string.IsNullOrWhiteSpace(preloadDirectionStep))
            {
                // Preload is a torque value, so any " clicks" unit in the service's text is
                // rewritten to " Nm".
                return preloadDirectionStep.Replace(" clicks", " Nm", StringComparison.Ordinal);
            }
        }

        return "";
    }

    /// <summary>
    /// Mirrors BuildPowerLockingStep for the coast side: coast ramp angle, then diff preload.
    /// Clutch plates are not consulted here.
    /// </summary>
    private static string BuildCoastLockingStep(SetupSnapshot setup, SetupEffectDirection desiredDirection)
    {
        if (setup.RearDiffCoastRampAngleDeg is { } coastRampAngle)
        {
            var rampAngleStep = BuildNumericSetupStep(
                setup,
                "rearDiffCoastRampAngle",
                coastRampAngle,
                desiredDirection,
                "rear diff coast ramp angle",
                5d,
                0d,
                90d,
                0,
                "deg");
            if (!string.IsNullOrWhiteSpace(rampAngleStep))
            {
                return rampAngleStep;
            }
        }

        if (setup.DiffPreloadNm is { } preload)
        {
            var preloadDirectionStep = CarSetupSemanticsService.Current.BuildStep(setup, "diffPreload", preload, desiredDirection, "diff preload", 10, 0, 500);
            if (!string.IsNullOrWhiteSpace(preloadDirectionStep))
            {
                return preloadDirectionStep.Replace(" clicks", " Nm", StringComparison.Ordinal);
            }
        }

        return "";
    }

    /// <summary>
    /// The split is a fraction between 0 and 1, stepped by 0.02 with two decimals and no unit. For
    /// example, 0.40 asked for less, on a car where higher means more effect, becomes 0.38.
    /// </summary>
    private static string BuildRearDriveSplitStep(SetupSnapshot setup, SetupEffectDirection desiredDirection)
    {
        if (setup.CenterDiffRearDriveSplit is not { } current)
        {
            return "";
        }

        return BuildNumericSetupStep(
            setup,
            "rearDriveSplit",
            current,
            desiredDirection,
            "rear drive split",
            0.02,
            0,
            1,
            2,
            "");
    }

    /// <summary>
    /// Builds a "Zet … van … naar …" line from car metadata. Fallback name, step and range are used
    /// only where the metadata leaves them blank or unusable. When no metadata exists or its
    /// direction is not a known value, it returns a generic more/less hint that gives no numbers.
    /// </summary>
    private static string BuildNumericSetupStep(
        SetupSnapshot setup,
        string settingKey,
        double currentValue,
        SetupEffectDirection desiredDirection,
        string fallbackDisplayName,
        double fallbackStep,
        double fallbackMin,
        double fallbackMax,
        int decimals,
        string unit)
    {
        var semantic = CarSetupSemanticsService.Current.FindSetting(setup.CarPath, settingKey);
        if (semantic is null || !IsKnownEffectDirection(semantic.HigherValueMeans))
        {
            return $"Maak {fallbackDisplayName} {(desiredDirection == SetupEffectDirection.More ? "meer" : "minder")}. Richting onbekend voor deze auto; controleer in iRacing of hoger of lager meer effect betekent.";
        }

        // A degenerate metadata range, such as Min 0 and Max 0, fails both checks, so both
        // fallback bounds are used. The bounds are not checked on their own.
        var min = semantic.Min < semantic.Max ? semantic.Min : fallbackMin;
        var max = semantic.Max > semantic.Min ? semantic.Max : fallbackMax;
        var step = semantic.Step > 0 ? semantic.Step : fallbackStep;
        var higherMeansMore = semantic.HigherValueMeans.Equals("more_effect", StringComparison.OrdinalIgnoreCase);
        // Sign table: More with higher-means-more gives +1, More with higher-means-less gives -1,
        // and Less flips both. Exactly one step is applied before rounding and clamping.
        var directionSign = desiredDirection == SetupEffectDirection.More
            ? (higherMeansMore ? 1 : -1)
            : (higherMeansMore ? -1 : 1);
        var target = RoundToStep(currentValue + (directionSign * step), step, min, max, decimals);
        // A target within half a unit of the last shown decimal counts as no change. With decimals
        // 0 the tolerance is 0.5, so a ramp angle already at its max of 90 asked for More clamps
        // back to 90, and the method returns "".
        if (Math.Abs(target - currentValue) < Math.Pow(10, -Math.Max(0, decimals)) / 2)
        {
            return "";
        }

        var name = string.IsNullOrWhiteSpace(semantic.DisplayName) ? fallbackDisplayName : semantic.DisplayName;
        var unitSuffix = string.IsNullOrWhiteSpace(unit) ? "" : $" {unit}";
        // Invariant culture keeps the decimal point a dot whatever the machine locale is. Both
        // values use the same F-format precision as the rounding.
        return $"Zet {name} van {currentValue.ToString($"F{decimals}", CultureInfo.InvariantCulture)} naar {target.ToString($"F{decimals}", CultureInfo.InvariantCulture)}{unitSuffix}";
    }

    /// <summary>
    /// Scores suspension impact at roughly 60 Hz across the recording and classifies the track as
    /// rough, smooth or mixed. The first constructor argument marks whether the profile is valid.
    /// Short recordings, and recordings with too few usable scores, return an invalid Mixed profile
    /// with zeros and "Laag".
    /// </summary>
    private static SuspensionRoughnessProfile AnalyzeTrackRoughness(RecordingData recording)
    {
        if (recording.Samples.Count < 120)
        {
            return new SuspensionRoughnessProfile(false, TrackRoughnessKind.Mixed, 0, 0, 0, "Laag");
        }

        var scores = new List<double>();
        var samples = recording.Samples;
        var sampleRate = Math.Max(1u, recording.Header.SampleRateHz);
        // The stride thins the samples to about 60 per second: 360 Hz gives a stride of 6, and 60
        // Hz or below gives 1. A header rate of 0 is treated as 1 to avoid dividing by zero.
        var stride = Math.Max(1, (int)Math.Round(sampleRate / 60.0));
        for (var index = 1; index < samples.Count; index += stride)
        {
            // previous is the sample just before the current one, not the last strided sample, so
            // each score covers a single sample interval.
            var previous = samples[index - 1];
            var current = samples[index];
            if (current.Speed < 18)
            {
                continue;
            }

            // dt is floored at 4 ms to keep the score from blowing up on duplicate timestamps.
            // Gaps over 0.25 s, such as a pause or a time jump, are replaced by one nominal sample
            // period, for example 1/60 s.
            var dt = Math.Max(0.004, ((double)current.ElapsedMicros - previous.ElapsedMicros) / 1_000_000.0);
            if (dt > 0.25)
            {
                dt = 1.0 / sampleRate;
            }

            var score = SuspensionImpactScore(previous, current, dt);
            // Zero, negative, NaN and infinite scores are dropped so they don't distort the
            // percentiles or the ratios.
            if (score <= 0 || double.IsNaN(score) || double.IsInfinity(score))
            {
                continue;
            }

            scores.Add(score);
        }

        // Needs at least 90 usable scores after thinning and the speed filter; otherwise it
        // returns the same invalid profile as for short recordings.
        if (scores.Count < 90)
        {
            return new SuspensionRoughnessProfile(false, TrackRoughnessKind.Mixed, 0, 0, 0, "Laag");
        }

        // The thresholds below are tuned to the 75th and 95th percentiles.
        var p75 = Percentile(scores, 0.75);
        var p95 = Percentile(scores, 0.95);
        // highRatio is the share of scores at or above 0.85, and extremeRatio the share at or
        // above 1.15.
        var highRatio = (double)scores.Count(value => value >= 0.85) / scores.Count;
        var extremeRatio = (double)scores.Count(value => value >= 1.15) / scores.Count;
        // A track is rough either when it has broadly high scores with a heavy tail, or when it
        // has a very high p95 plus at least 8% extreme hits. Rough is checked first, so it wins if
        // both tests pass.
        var rough = (p75 >= 0.50 && p95 >= 1.15 && highRatio >= 0.16) || (p95 >= 1.45 && extremeRatio >= 0.08);
        var smooth = p75 <= 0.18 && p95 <= 0.48 && highRatio <= 0.025;
        var kind = rough
            ? TrackRoughnessKind.Rough
            : smooth
                ? TrackRoughnessKind.Smooth
                : TrackRoughnessKind.Mixed;
        // Confidence is "Hoog" only with 240 or more scores and at least 60 s of recording; any
        // other valid profile gets "Middel".
        var confidence = scores.Count >= 240 && recording.Duration >= TimeSpan.FromSeconds(60)
            ? "Hoog"
            : "Middel";
        return new SuspensionRoughnessProfile(true, kind, p75, p95, highRatio, confidence);
    }

    /// <summary>
    /// Checks all eight damper settings against a target that sits a fixed fraction of the car's
    /// range from the least-effect end. The fractions are lower on rough tracks, so there it flags
    /// over-damping, and elsewhere it flags under-damping.
    /// </summary>
    private static IReadOnlyList<DamperBaselineAdjustment> BuildDamperBaselineAdjustments(SetupSnapshot setup, bool roughTrack)
    {
        var adjustments = new List<DamperBaselineAdjustment>();
        AddDamperBaselineAdjustment(adjustments, setup, "frontHsCompDamping", AverageClick(setup.LeftFrontHighSpeedCompression, setup.RightFrontHighSpeedCompression) ?? ReadDamperEntryClick(setup, false, true, false), "front HS comp damping", roughTrack ? 0.18 : 0.58, roughTrack);
        AddDamperBaselineAdjustment(adjustments, setup, "rearHsCompDamping", AverageClick(setup.LeftRearHighSpeedCompression, setup.RightRearHighSpeedCompression) ?? ReadDamperEntryClick(setup, true, true, false), "rear HS comp damping", roughTrack ? 0.18 : 0.58, roughTrack);
        AddDamperBaselineAdjustment(adjustments, setup, "frontHsReboundDamping", AverageClick(setup.LeftFrontHighSpeedRebound, setup.RightFrontHighSpeedRebound) ?? ReadDamperEntryClick(setup, false, true, true), "front HS rebound damping", roughTrack ? 0.28 : 0.55, roughTrack);
        AddDamperBaselineAdjustment(adjustments, setup, "rearHsReboundDamping", AverageClick(setup.LeftRearHighSpeedRebound, setup.RightRearHighSpeedRebound) ?? ReadDamperEntryClick(setup, true, true, true), "rear HS rebound damping", roughTrack ? 0.28 : 0.55, roughTrack);
        AddDamperBaselineAdjustment(adjustments, setup, "frontLsCompDamping", AverageClick(setup.LeftFrontLowSpeedCompression, setup.RightFrontLowSpeedCompression) ?? ReadDamperEntryClick(setup, false, false, false), "front LS comp damping", roughTrack ? 0.35 : 0.52, roughTrack);
        AddDamperBaselineAdjustment(adjustments, setup, "rearLsCompDamping", AverageClick(setup.LeftRearLowSpeedCompression, setup.RightRearLowSpeedCompression) ?? ReadDamperEntryClick(setup, true, false, false), "rear LS comp damping", roughTrack ? 0.35 : 0.52, roughTrack);
        AddDamperBaselineAdjustment(adjustments, setup, "frontLsReboundDamping", AverageClick(setup.LeftFrontLowSpeedRebound, setup.RightFrontLowSpeedRebound) ?? ReadDamperEntryClick(setup, false, false, true), "front LS rebound damping", roughTrack ? 0.32 : 0.55, roughTrack);
        AddDamperBaselineAdjustment(adjustments, setup, "rearLsReboundDamping", AverageClick(setup.LeftRearLowSpeedRebound, setup.RightRearLowSpeedRebound) ?? ReadDamperEntryClick(setup, true, false, true), "rear LS rebound damping", roughTrack ? 0.32 : 0.55, roughTrack);
        // Sorted by delta, largest first, so the biggest gap comes first.
        return adjustments.OrderByDescending(item => item.Delta).ToList();
    }

    /// <summary>
    /// Adds one entry when the current value is on the wrong side of the range-based target by a
    /// clear margin. It skips silently when the value is unknown, the metadata is missing or
    /// ambiguous, or the range is empty.
    /// </summary>
    private static void AddDamperBaselineAdjustment(
        List<DamperBaselineAdjustment> adjustments,
        SetupSnapshot setup,
        string settingKey,
        int? current,
        string fallbackDisplayName,
        double targetEffectFraction,
        bool roughTrack)
    {
        if (current is not { } currentValue)
        {
            return;
        }

        var semantic = CarSetupSemanticsService.Current.FindSetting(setup.CarPath, settingKey);
        if (semantic is null || !IsKnownEffectDirection(semantic.HigherValueMeans))
        {
            return;
        }

        // Bounds are turned into whole clicks inward (ceil min, floor max). When the metadata
        // range is degenerate they fall back to 0–50.
        var min = semantic.Min < semantic.Max ? (int)Math.Ceiling(semantic.Min) : 0;
        var max = semantic.Max > semantic.Min ? (int)Math.Floor(semantic.Max) : 50;
        var range = max - min;
        if (range <= 0)
        {
            return;
        }

        var higherMeansMore = semantic.HigherValueMeans.Equals("more_effect", StringComparison.OrdinalIgnoreCase);
        // For example, on a 0–50 range with fraction 0.18: if higher means more, the target is 0 +
        // 9 = 9; if higher means less, it is 50 − 9 = 41.
        var rawTarget = higherMeansMore
            ? min + (range * targetEffectFraction)
            : max - (range * targetEffectFraction);
        // The metadata step is rounded to a whole number of at least 1, so a fractional or zero
        // step still gives a usable click grid.
        var target = RoundToStep(rawTarget, Math.Max(1, (int)Math.Round(semantic.Step, MidpointRounding.AwayFromZero)), min, max);
        // On a rough track only over-damped settings are flagged; otherwise only under-damped
        // ones. A setting on the other side of the target is never reported.
        var needsAdjustment = roughTrack
            ? CurrentIsMoreDampedThanTarget(currentValue, target, higherMeansMore)
            : CurrentIsLessDampedThanTarget(currentValue, target, higherMeansMore);
        var delta = Math.Abs(target - currentValue);
        // The gap must reach 4 clicks or a tenth of the range, whichever is larger. On 0–50 that
        // is 5, so a current of 20 against a rough-track target of 9 (delta 11) is added.
        if (!needsAdjustment || delta < Math.Max(4, range / 10))
        {
            return;
        }

        var name = string.IsNullOrWhiteSpace(semantic.DisplayName) ? fallbackDisplayName : semantic.DisplayName;
        adjustments.Add(new DamperBaselineAdjustment(name, currentValue, target, delta));
    }

    /// <summary>
    /// "More damped" depends on the car's direction: with higherMeansMore false, a lower click
    /// count means more damping.
    /// </summary>
    private static bool CurrentIsMoreDampedThanTarget(int current, int target, bool higherMeansMore)
    {
        return higherMeansMore ? current > target : current < target;
    }

    /// <summary>
    /// The mirror image of CurrentIsMoreDampedThanTarget. Equal values count as neither.
    /// </summary>
    private static bool CurrentIsLessDampedThanTarget(int current, int target, bool higherMeansMore)
    {
        return higherMeansMore ? current < target : current > target;
    }

    /// <summary>
    /// Snaps to the integer step grid and then clamps. For example, 9.4 with step 2 → 4.7 → 5 → 10.
    /// Rounding comes before clamping, so an off-grid bound can still be returned.
    /// </summary>
    private static int RoundToStep(double value, int step, int min, int max)
    {
        return Math.Clamp((int)Math.Round(value / step, MidpointRounding.AwayFromZero) * step, min, max);
    }

    /// <summary>
    /// A non-positive step falls back to one unit of the last decimal, such as 0.01 for two
    /// decimals. The final round drops float noise: 0.38000000000000006 becomes 0.38.
    /// </summary>
    private static double RoundToStep(double value, double step, double min, double max, int decimals)
    {
        var effectiveStep = step > 0 ? step : Math.Pow(10, -Math.Max(0, decimals));
        var rounded = Math.Round(value / effectiveStep, MidpointRounding.AwayFromZero) * effectiveStep;
        return Math.Round(Math.Clamp(rounded, min, max), decimals, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Linear interpolation between the closest ranks of a sorted copy. For 0.75 of ten values, the
    /// index is 6.75, so the result is sorted[6] + 0.75·(sorted[7] − sorted[6]). An empty list
    /// gives 0.
    /// </summary>
    private static double Percentile(IReadOnlyList<double> values, double percentile)
    {
        if (values.Count == 0)
        {
            return 0;
        }

        // Sorts a copy, so the caller's list order is left unchanged.
        var sorted = values.Order().ToArray();
        var index = Math.Clamp(percentile, 0, 1) * (sorted.Length - 1);
        var lower = (int)Math.Floor(index);
        var upper = (int)Math.Ceiling(index);
        if (lower == upper)
        {
            return sorted[lower];
        }

        var fraction = index - lower;
        return sorted[lower] + (sorted[upper] - sorted[lower]) * fraction;
    }

    /// <summary>
    /// Only these two strings, in any letter case, count as a known direction; any other metadata
    /// value sends callers to their fallback path.
    /// </summary>
    private static bool IsKnownEffectDirection(string value)
    {
        return value.Equals("more_effect", StringComparison.OrdinalIgnoreCase)
            || value.Equals("less_effect", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Averages both sides, with halves rounded away from zero: 7 and 8 → 7.5 → 8. If one side is
    /// missing the other is used, and if both are missing the result is null.
    /// </summary>
    private static int? AverageClick(int? left, int? right)
    {
        return left is not null && right is not null
            ? (int)Math.Round((left.Value + right.Value) / 2.0, MidpointRounding.AwayFromZero)
            : left ?? right;
    }

    /// <summary>
    /// Finds the first setup entry whose normalized key and display name mention the axle, the
    /// speed stage (full or short form), the direction (full or short form) and damping, and
    /// returns its number rounded to a whole click. Entry order decides which match wins, and null
    /// means none matched or had a number.
    /// </summary>
    private static int? ReadDamperEntryClick(SetupSnapshot setup, bool rearFocused, bool highSpeed, bool rebound)
    {
        var axle = rearFocused ? "rear" : "front";
        var stage = highSpeed ? "highspeed" : "lowspeed";
        var direction = rebound ? "rebound" : "compression";
        var shortDirection = rebound ? "rbd" : "comp";
        var shortStage = highSpeed ? "hs" : "ls";
        foreach (var entry in setup.Entries)
        {
            // Key and name are joined and stripped to lowercase letters and digits, so "LF
            // HS-Comp" and "lfhscomp" are matched the same way.
            var text = NormalizeSetupText($"{entry.Key} {entry.DisplayName}");
            var axleMatch = text.Contains(axle, StringComparison.OrdinalIgnoreCase);
            var stageMatch = text.Contains(stage, StringComparison.OrdinalIgnoreCase) || text.Contains(shortStage, StringComparison.OrdinalIgnoreCase);
            var directionMatch = text.Contains(direction, StringComparison.OrdinalIgnoreCase) || text.Contains(shortDirection, StringComparison.OrdinalIgnoreCase);
            var damperMatch = text.Contains("damper", StringComparison.OrdinalIgnoreCase) || text.Contains("damping", StringComparison.OrdinalIgnoreCase) || text.Contains("damp", StringComparison.OrdinalIgnoreCase);
            if (!axleMatch || !stageMatch || !directionMatch || !damperMatch)
            {
                continue;
            }

            // Commas become dots before the first signed number is taken. For example, "12,5
            // clicks" → 12.5 → 13. An entry that matches but has no number is skipped and the
            // search goes on.
            var match = Regex.Match(entry.ValueText.Replace(',', '.'), @"[+-]?\d+(?:\.\d+)?", RegexOptions.CultureInvariant);
            if (match.Success && double.TryParse(match.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed))
            {
                return (int)Math.Round(parsed, MidpointRounding.AwayFromZero);
            }
        }

        return null;
    }

    /// <summary>
    /// Removes spaces, punctuation and symbols and lowercases with the invariant culture; blank
    /// input gives "".
    /// </summary>
    private static string NormalizeSetupText(string value)
    {
        return string.IsNullOrWhiteSpace(value)
            ? ""
            : new string(value.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());
    }

    /// <summary>
    /// Picks one corner-exit starting change in a fixed order: rear alignment, less power locking,
    /// less rear drive split, a softer rear ARB, one step more traction control, and finally a
    /// generic diff hint. Each candidate is used only when the setup supplies its value and the
    /// step text is non-blank.
    /// </summary>
    private static AdviceCard BuildExitSetupStartPoint(SetupTuningIntent intent)
    {
        var rearAlignmentStep = BuildRearAlignmentExitStep(intent.Setup);
        if (!string.IsNullOrWhiteSpace(rearAlignmentStep))
        {
            return BuildStartPoint(
                rearAlignmentStep,
                "Dominante correcties zitten op corner exit. Rear toe/camber bepaalt hoeveel rust en drive de achteras heeft zodra je gas opbouwt.",
                "Test dit als kleine stap. Meer rear toe-in geeft vaak meer stabiliteit maar kost wat snelheid en bandentemperatuur. Minder negatieve rear camber kan drive helpen, maar te weinig camber kost grip in lange bochten.");
        }

        var powerStep = BuildPowerLockingStep(intent.Setup, desiredDirection: SetupEffectDirection.Less);
        if (!string.IsNullOrWhiteSpace(powerStep))
        {
            return BuildStartPoint(
                powerStep,
                "Dominante correcties zitten op corner exit. Minder power-locking maakt de aandrijving minder agressief bij het oppakken van gas en geeft de achteras meer vrijheid.",
                "Als exit daarna stabieler is maar de auto te lui wordt, draai de stap half terug. Blijft de correctie bij AWD, test daarna minder rear drive split.");
        }

        var splitStep = BuildRearDriveSplitStep(intent.Setup, desiredDirection: SetupEffectDirection.Less);
        if (!string.IsNullOrWhiteSpace(splitStep))
        {
            return BuildStartPoint(
                splitStep,
                "Dominante correcties zitten op corner exit. Minder rear drive split haalt aandrijfbelasting van de achteras en maakt een AWD-auto rustiger op power.",
                "Gebruik dit als de onrust vooral begint zodra je op gas gaat. Draai terug als de auto te veel power-understeer krijgt.");
        }

        if (intent.Setup.RearArb is { } rearArb)
        {
            return BuildStartPoint(
                BuildArbStepAdvice(intent.Setup, rearFocused: true, stiffer: false) ?? $"Zet rear ARB van {rearArb} naar {Math.Max(1, rearArb - 1)}",
                "Dominante correcties zitten op corner exit. Een zachtere rear ARB geeft meer mechanische rear grip bij throttle pickup.",
                "Test of de auto rustiger uit de bocht komt. Als rotatie mid-corner te traag wordt, draai deze stap terug en pak diff preload/power locking aan.");
        }

        // Traction control is considered only above 1.
        if (intent.Setup.TractionControl is { } tractionControl && tractionControl > 1)
        {
            return BuildStartPoint(
                CarSetupSemanticsService.Current.BuildStep(intent.Setup, "tractionControl", tractionControl, SetupEffectDirection.More, "traction control", 1, 0, 12),
                "Dominante correcties zitten op corner exit. Een TC-stap kan helpen als de auto of motorinput de achterbanden hard grip laat verliezen.",
                "Gebruik dit als snelle validatie. Als de auto stabieler wordt maar drive verliest, zet TC terug en los het mechanisch op met diff preload of rear ARB.");
        }

        // The last resort names no value. When drivetrain values exist it gives a general diff
        // hint; otherwise it suggests a fixed 20 Nm preload drop.
        return BuildStartPoint(
            intent.Setup.HasDrivetrainValues ? "Maak de rear diff op power iets minder agressief" : "Zet diff preload 20 Nm lager",
            "Dominante correcties zitten op corner exit. Zonder uitgelezen diffwaarde is dit de meest gerichte eerste test voor power-on overstuur.",
            "Als jouw auto geen diff preload heeft, gebruik de equivalente power-locking stap omlaag zoals drive ramp angle hoger of clutch plates lager.");
    }
}
