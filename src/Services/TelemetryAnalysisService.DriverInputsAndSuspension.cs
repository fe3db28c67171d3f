/*
 * Scans a recording's telemetry samples for driver-input events, and measures suspension and
 * elevation context around a chosen sample. AnalyzeDriverInputs walks consecutive sample pairs
 * once. For each cornering sample it runs several event detectors, each with its own time
 * cooldown, and records counts and lap-percentage positions. Window helpers scan neighbouring
 * samples by ElapsedMicros to confirm or veto candidates, and they stop at the first sample past
 * the window end, so they rely on timestamps rising with index. Shock-deflection velocities, with
 * suspension force as a fallback, give the impact score these helpers share, and NaN in shock,
 * wheel-speed, altitude or vertical-acceleration channels is treated as missing.
 */
using SetupAdvisor.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SetupAdvisor.Services;

public sealed partial class TelemetryAnalysisService
{
    /// <summary>
    /// Returns counts, positions and trail-braking averages for snap oversteer, jerky throttle,
    /// trail braking, wheel lockups, entry overspeed and abrupt brake release. Each detector
    /// compares the current sample with the previous one using a shared dt.
    /// </summary>
    private static DriverInputStats AnalyzeDriverInputs(RecordingData recording)
    {
        var samples = recording.Samples;
        // If no sample has throttle or brake above 2%, the recording is treated as having no input
        // channels, and stats flagged false with all counts zero are returned.
        var hasInputChannels = samples.Any(sample => sample.Throttle > 0.02f || sample.Brake > 0.02f);
        if (!hasInputChannels)
        {
            return new DriverInputStats(false, 0, 0, 0, 0, 0, Array.Empty<double>(), Array.Empty<double>(), 0, 0, Array.Empty<double>(), Array.Empty<double>(), Array.Empty<double>(), Array.Empty<WheelLockEvent>());
        }

        var snapCount = 0;
        var jerkThrottleCount = 0;
        var abruptBrakeReleaseCount = 0;
        var trailBrakeCount = 0;
        var entryOverspeedCount = 0;
        var totalTrailBrake = 0.0;
        var totalSteer = 0.0;
        var snapPositions = new List<double>();
        var jerkPositions = new List<double>();
        var trailPositions = new List<double>();
        var entryOverspeedPositions = new List<double>();
        var abruptBrakeReleasePositions = new List<double>();
        var wheelEvents = new List<WheelLockEvent>();
        // Each of these holds the ElapsedMicros of the last accepted event of its kind. Because
        // they start at 0, an event at 500_000 µs fails the 650_000 µs snap cooldown.
        var lastSnap = 0uL;
        var lastJerkThrottle = 0uL;
        var lastTrail = 0uL;
        var lastLockup = 0uL;
        var lastEntryOverspeed = 0uL;
        var lastAbruptBrakeRelease = 0uL;
        // Low-power momentum cars get stricter throttle thresholds below, so normal power
        // application on them is not flagged as jerky.
        var lowPowerMomentumCar = IsLowPowerMomentumCar(recording.Header.Car);

        for (var i = 1; i < samples.Count; i++)
        {
            var previous = samples[i - 1];
            var current = samples[i];
            // The timestamps are cast to double before subtracting, so a backwards step gives a
            // negative value, which is floored to 4 ms. Gaps over 250 ms fall back to the nominal
            // period: at 60 Hz this is 1/60 ≈ 0.0167 s, and a rate of 0 is treated as 1 Hz.
            var dt = Math.Max(0.004, ((double)current.ElapsedMicros - previous.ElapsedMicros) / 1_000_000.0);
            if (dt > 0.25)
            {
                dt = 1.0 / Math.Max(1, recording.Header.SampleRateHz);
            }

            var lateralG = Math.Abs(current.LateralAccel);
            var steerAbs = Math.Abs(current.SteeringAngle);
            // All detectors run only while cornering at speed: lateral acceleration above 1.0 or
            // steering above 0.04, and speed not below 10.
            if ((lateralG > 1.0 || steerAbs > 0.04) && !(current.Speed < 10))
            {
                var steerRate = Math.Abs((current.SteeringAngle - previous.SteeringAngle) / dt);
                var steerDelta = Math.Abs(current.SteeringAngle - previous.SteeringAngle);
                var corner = ResolveCornerDirection(current);
                // A snap needs quick steering toward the corner direction, not against it. For
                // example, a 0.05 change over 0.0167 s gives a rate of 3.0, which passes both the
                // 0.045 and 2.0 limits. The candidate is vetoed by a nearby bump reaction and must
                // be followed by an opposite-lock spike.
                if (corner != 0
                    && Math.Sign(current.SteeringAngle) == Math.Sign(corner)
                    && steerDelta > 0.045
                    && steerRate > 2.0
                    && current.Brake < 0.35
                    && current.Throttle < 0.55
                    && lateralG > 1.2
                    && current.ElapsedMicros - lastSnap > 650_000
                    && !HasBumpReactionNear(samples, i, recording.Header.SampleRateHz)
                    && HasOppositeLockSpike(samples, i, recording.Header.SampleRateHz))
                {
                    snapCount++;
                    // The count rises even when LapDistPct is outside 0..1, so a count can exceed
                    // the length of its positions list. Positions are stored as percentages from 0
                    // to 100.
                    if (current.LapDistPct is >= 0 and <= 1)
                    {
                        snapPositions.Add(current.LapDistPct * 100.0);
                    }
                    lastSnap = current.ElapsedMicros;
                }

                var throttleDelta = current.Throttle - previous.Throttle;
                var throttleRate = throttleDelta / dt;
                // Example for a normal car: throttle 0.30 to 0.45 in 1/60 s gives a delta of 0.15
                // and a rate of 9.0, which passes. For a low-power car the same delta fails the
                // 0.18 minimum. The step also counts only if instability follows within 900 ms.
                if (throttleDelta > (lowPowerMomentumCar ? 0.18 : 0.10)
                    && throttleRate > (lowPowerMomentumCar ? 2.7 : 1.8)
                    && current.Throttle > (lowPowerMomentumCar ? 0.55 : 0.25)
                    && current.LongitudinalAccel > (lowPowerMomentumCar ? 0.75f : 0.20f)
                    && lateralG > (lowPowerMomentumCar ? 1.1 : 0.75)
                    && current.ElapsedMicros - lastJerkThrottle > 450_000
                    && HasThrottleInstabilityAfter(samples, i, recording.Header.SampleRateHz, lowPowerMomentumCar))
                {
                    jerkThrottleCount++;
                    if (current.LapDistPct is >= 0 and <= 1)
                    {
                        jerkPositions.Add(current.LapDistPct * 100.0);
                    }
                    lastJerkThrottle = current.ElapsedMicros;
                }

                var steeringDeg = steerAbs * 180.0 / Math.PI;
                // The brake × degrees product is the limit that usually decides. Brake 0.5 at 20°
                // gives 10 and passes, but brake 0.5 at 12° gives 6 and fails, even though both
                // pass the individual brake and steering minimums.
                var brakeAggression = current.Brake * steeringDeg;
                if (current.Brake > 0.45
                    && steeringDeg > 10
                    && brakeAggression > 8.5
                    && lateralG > 1.25
                    && current.LongitudinalAccel < -0.35f
                    && current.ElapsedMicros - lastTrail > 700_000)
                {
                    trailBrakeCount++;
                    // These totals are divided by trailBrakeCount after the loop to give the
                    // average brake and steering angle of accepted trail-brake events.
                    totalTrailBrake += current.Brake;
                    totalSteer += steeringDeg;
                    if (current.LapDistPct is >= 0 and <= 1)
                    {
                        trailPositions.Add(current.LapDistPct * 100.0);
                    }
                    lastTrail = current.ElapsedMicros;
                }

                var lockedWheel = ResolveLockedWheel(current);
                // One cooldown covers all four wheels, so only one lock event is kept per 650 ms
                // whichever wheel locks. Its position is -1 when LapDistPct is out of range.
                if (lockedWheel is not null && current.ElapsedMicros - lastLockup > 650_000)
                {
                    wheelEvents.Add(new WheelLockEvent(lockedWheel, current.LapDistPct is >= 0 and <= 1 ? current.LapDistPct * 100.0 : -1));
                    lastLockup = current.ElapsedMicros;
                }

                // An entry overspeed correction has a cooldown of 1.2 s, tracked separately from the
                // per-wheel lockup cooldown above.
                var isEntryOverspeed = current.Brake < 0.12
                    && current.Throttle < 0.25
                    && current.LongitudinalAccel < -0.8f
                    && lateralG > 8.0
                    && Math.Abs(current.YawRate) > 0.25
                    && HasOppositeLockSpike(samples, i, recording.Header.SampleRateHz)
                    && current.ElapsedMicros - lastEntryOverspeed > 1_200_000;
                if (isEntryOverspeed)
                {
                    entryOverspeedCount++;
                    if (current.LapDistPct is >= 0 and <= 1)
                    {
                        entryOverspeedPositions.Add(current.LapDistPct * 100.0);
                    }
                    lastEntryOverspeed = current.ElapsedMicros;
                }

                // A sudden brake release needs more than 18% brake before the release, a drop of more
                // than 8 points at over 2.4 per second, and a following opposite-lock spike. A
                // suspension impact nearby suppresses it.
                var brakeDrop = previous.Brake - current.Brake;
                // brakeDrop is positive only when brake pressure falls, so rising brake never
                // passes the rate test.
                var brakeReleaseRate = brakeDrop / dt;
                if (previous.Brake > 0.18
                    && brakeDrop > 0.08
                    && brakeReleaseRate > 2.4
                    && current.ElapsedMicros - lastAbruptBrakeRelease > 450_000
                    && !HasSuspensionImpactNear(samples, i, recording.Header.SampleRateHz)
                    && HasOppositeLockSpike(samples, i, recording.Header.SampleRateHz))
                {
                    abruptBrakeReleaseCount++;
                    if (current.LapDistPct is >= 0 and <= 1)
                    {
                        abruptBrakeReleasePositions.Add(current.LapDistPct * 100.0);
                    }
                    lastAbruptBrakeRelease = current.ElapsedMicros;
                }
            }
        }

        // Both averages are 0 when no trail braking was counted, which avoids dividing by zero.
        var avgBrake = trailBrakeCount == 0 ? 0 : totalTrailBrake / trailBrakeCount;
        var avgSteer = trailBrakeCount == 0 ? 0 : totalSteer / trailBrakeCount;

        return new DriverInputStats(true, snapCount, jerkThrottleCount, abruptBrakeReleaseCount, trailBrakeCount, entryOverspeedCount, snapPositions, jerkPositions, avgBrake, avgSteer, trailPositions, entryOverspeedPositions, abruptBrakeReleasePositions, wheelEvents);
    }

    /// <summary>
    /// Returns the label of the wheel that looks locked, or null when there is none. It returns
    /// null below 12% brake or speed 12. Otherwise it takes the wheel with the smallest absolute
    /// speed among those with a value. That wheel counts as locked when it turns at no more than
    /// 15% of vehicle speed: at speed 40 the limit is 6, so a wheel at 5 counts.
    /// </summary>
    private static string? ResolveLockedWheel(TelemetrySample sample)
    {
        if (sample.Brake < 0.12f || sample.Speed < 12f)
        {
            return null;
        }

        var slowestWheel = new[]
        {
            ("linksvoor", sample.LeftFrontWheelSpeed),
            ("rechtsvoor", sample.RightFrontWheelSpeed),
            ("linksachter", sample.LeftRearWheelSpeed),
            ("rechtsachter", sample.RightRearWheelSpeed)
        }.Where(item => !float.IsNaN(item.Item2)).OrderBy(item => Math.Abs(item.Item2)).FirstOrDefault();

        // When all four wheel speeds are NaN, FirstOrDefault gives a default tuple whose name is
        // null. On equal speeds, OrderBy keeps array order, so the earlier wheel in the list wins.
        if (string.IsNullOrEmpty(slowestWheel.Item1))
        {
            return null;
        }

        var speedThreshold = sample.Speed * 0.15f;
        return Math.Abs(slowestWheel.Item2) <= speedThreshold ? slowestWheel.Item1 : null;
    }

    /// <summary>
    /// Checks whether steering points against the corner direction by at least 8° anywhere from 450
    /// ms before to 650 ms after the sample. The start time is clamped to 0 because ElapsedMicros
    /// is unsigned.
    /// </summary>
    private static bool HasOppositeLockSpike(IReadOnlyList<TelemetrySample> samples, int startIndex, uint sampleRateHz)
    {
        var current = samples[startIndex];
        var start = current.ElapsedMicros > 450_000 ? current.ElapsedMicros - 450_000 : 0;
        var end = current.ElapsedMicros + 650_000;
        var maxOppositeLockDegrees = 0.0;
        // The start index backs off 0.45 s worth of samples at the nominal rate, and the time test
        // then trims the window. Samples before that index are never examined, even if their
        // timestamps fall inside the window.
        for (var i = Math.Max(1, startIndex - (int)Math.Ceiling(sampleRateHz * 0.45)); i < samples.Count; i++)
        {
            var sample = samples[i];
            if (sample.ElapsedMicros < start)
            {
                continue;
            }
            if (sample.ElapsedMicros > end)
            {
                break;
            }

            var corner = ResolveCornerDirection(sample);
            if (corner == 0)
            {
                continue;
            }

            var steeringDegrees = sample.SteeringAngle * 180.0 / Math.PI;
            // Math.Sign(0) is 0 and can never equal the negated nonzero corner sign, so centred
            // steering never counts as opposite lock.
            if (Math.Sign(steeringDegrees) == -Math.Sign(corner))
            {
                maxOppositeLockDegrees = Math.Max(maxOppositeLockDegrees, Math.Abs(steeringDegrees));
            }
        }

        return maxOppositeLockDegrees >= 8.0;
    }

    /// <summary>
    /// Looks up to 900 ms after the throttle step for signs that the car became unstable. Unlike
    /// HasOppositeLockSpike, opposite lock here is judged by the direction the steering is moving,
    /// its rate, not by the angle's sign. Rear slip needs high yaw, lateral load and throttle at
    /// the same time.
    /// </summary>
    private static bool HasThrottleInstabilityAfter(IReadOnlyList<TelemetrySample> samples, int startIndex, uint sampleRateHz, bool lowPowerMomentumCar)
    {
        var end = samples[startIndex].ElapsedMicros + 900_000;
        for (var i = startIndex + 1; i < samples.Count && samples[i].ElapsedMicros <= end; i++)
        {
            var previous = samples[i - 1];
            var current = samples[i];
            var dt = Math.Max(0.004, ((double)current.ElapsedMicros - previous.ElapsedMicros) / 1_000_000.0);
            if (dt > 0.25)
            {
                dt = 1.0 / Math.Max(1, sampleRateHz);
            }

            var steeringRate = (current.SteeringAngle - previous.SteeringAngle) / dt;
            var absSteeringRate = Math.Abs(steeringRate);
            var absSteeringAngle = Math.Abs(current.SteeringAngle);
            var absLateralG = Math.Abs(current.LateralAccel);
            var absYawRate = Math.Abs(current.YawRate);
            var corner = ResolveCornerDirection(current);

            // Samples with a suspension impact nearby give no evidence, so a correction caused by
            // a bump is not counted. This runs a full impact window scan for every forward sample.
            if (HasSuspensionImpactNear(samples, i, sampleRateHz))
            {
                continue;
            }

            var oppositeLock = corner != 0
                && Math.Sign(steeringRate) == -Math.Sign(corner)
                && absSteeringRate > (lowPowerMomentumCar ? 0.9 : 0.65)
                && absSteeringAngle > (lowPowerMomentumCar ? 0.065 : 0.045)
                && (absYawRate > (lowPowerMomentumCar ? 0.34 : 0.24) || absLateralG > (lowPowerMomentumCar ? 2.2 : 1.5));
            var rearSlip = absYawRate > (lowPowerMomentumCar ? 0.62 : 0.48)
                && absLateralG > (lowPowerMomentumCar ? 2.0 : 1.35)
                && current.Throttle > (lowPowerMomentumCar ? 0.65 : 0.35);

            // The first qualifying sample ends the scan, so a later calm stretch cannot undo an
            // earlier detection.
            if (oppositeLock || rearSlip)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// True when any sample has at least one of the five shock-deflection channels present. An
    /// empty sample list gives false.
    /// </summary>
    private static bool HasUsableShockData(RecordingData recording) =>
        recording.Samples.Any(sample =>
            !float.IsNaN(sample.LeftFrontShockDeflection)
            || !float.IsNaN(sample.RightFrontShockDeflection)
            || !float.IsNaN(sample.LeftRearShockDeflection)
            || !float.IsNaN(sample.RightRearShockDeflection)
            || !float.IsNaN(sample.CenterFrontShockDeflection));

    /// <summary>
    /// Finds the largest pair-wise impact score from 180 ms before to 320 ms after the sample, and
    /// reports an impact at 1.0 or more. A shock velocity of 0.32 deflection units per second alone
    /// reaches 1.0.
    /// </summary>
    private static bool HasSuspensionImpactNear(IReadOnlyList<TelemetrySample> samples, int startIndex, uint sampleRateHz)
    {
        var start = samples[startIndex].ElapsedMicros > 180_000 ? samples[startIndex].ElapsedMicros - 180_000 : 0;
        var end = samples[startIndex].ElapsedMicros + 320_000;
        var maxImpact = 0.0;
        for (var i = Math.Max(1, startIndex - (int)Math.Ceiling(sampleRateHz * 0.20)); i < samples.Count; i++)
        {
            var sample = samples[i];
            if (sample.ElapsedMicros < start)
            {
                continue;
            }
            if (sample.ElapsedMicros > end)
            {
                break;
            }

            var previous = samples[i - 1];
            var dt = Math.Max(0.004, ((double)sample.ElapsedMicros - previous.ElapsedMicros) / 1_000_000.0);
            if (dt > 0.25)
            {
                dt = 1.0 / Math.Max(1, sampleRateHz);
            }

            maxImpact = Math.Max(maxImpact, SuspensionImpactScore(previous, sample, dt));
        }

        return maxImpact >= 1.0;
    }

    /// <summary>
    /// A strict impact in the short window is enough. Otherwise it looks 800 ms back and 150 ms
    /// ahead, and needs both a milder impact of at least 0.65 and vertical acceleration of at least
    /// 12. The two peaks may come from different samples: an impact of 0.7 at −600 ms and vertical
    /// 13 at −200 ms still return true.
    /// </summary>
    private static bool HasBumpReactionNear(IReadOnlyList<TelemetrySample> samples, int startIndex, uint sampleRateHz)
    {
        if (HasSuspensionImpactNear(samples, startIndex, sampleRateHz))
        {
            return true;
        }

        var start = samples[startIndex].ElapsedMicros > 800_000 ? samples[startIndex].ElapsedMicros - 800_000 : 0;
        var end = samples[startIndex].ElapsedMicros + 150_000;
        var maxImpact = 0.0;
        var maxVerticalAccel = 0.0;
        for (var i = Math.Max(1, startIndex - (int)Math.Ceiling(sampleRateHz * 0.85)); i < samples.Count; i++)
        {
            var sample = samples[i];
            if (sample.ElapsedMicros < start)
            {
                continue;
            }
            if (sample.ElapsedMicros > end)
            {
                break;
            }

            var previous = samples[i - 1];
            var dt = Math.Max(0.004, ((double)sample.ElapsedMicros - previous.ElapsedMicros) / 1_000_000.0);
            if (dt > 0.25)
            {
                dt = 1.0 / Math.Max(1, sampleRateHz);
            }

            maxImpact = Math.Max(maxImpact, SuspensionImpactScore(previous, sample, dt));
            if (!float.IsNaN(sample.VerticalAccel))
            {
                maxVerticalAccel = Math.Max(maxVerticalAccel, Math.Abs(sample.VerticalAccel));
            }
        }

        return maxImpact >= 0.65 && maxVerticalAccel >= 12.0;
    }

    /// <summary>
    /// Covers the window from 0.22 s before to 1.25 s after the sample. It takes the peak front
    /// shock velocity (left, right and centre) and the peak rear shock velocity, plus per-sample
    /// left/right average travel for front and rear. These travel series feed the bounce count and
    /// the bottoming test.
    /// </summary>
    private static SuspensionContext AnalyzeSuspensionContextNear(IReadOnlyList<TelemetrySample> samples, int startIndex, uint sampleRateHz)
    {
        const double eventBeforeSeconds = 0.22;
        const double eventAfterSeconds = 1.25;
        var start = samples[startIndex].ElapsedMicros > (ulong)(eventBeforeSeconds * 1_000_000) ? samples[startIndex].ElapsedMicros - (ulong)(eventBeforeSeconds * 1_000_000) : 0;
        var end = samples[startIndex].ElapsedMicros + (ulong)(eventAfterSeconds * 1_000_000);
        var maxFrontVelocity = 0.0;
        var maxRearVelocity = 0.0;
        var frontTravel = new List<double>();
        var rearTravel = new List<double>();

        // The index back-off of 0.25 s slightly exceeds the 0.22 s window, so at the nominal rate
        // the first in-window sample is reached and the extra ones are skipped by time.
        for (var i = Math.Max(1, startIndex - (int)Math.Ceiling(sampleRateHz * 0.25)); i < samples.Count; i++)
        {
            var sample = samples[i];
            if (sample.ElapsedMicros < start)
            {
                continue;
            }
            if (sample.ElapsedMicros > end)
            {
                break;
            }

            var previous = samples[i - 1];
            var dt = Math.Max(0.004, ((double)sample.ElapsedMicros - previous.ElapsedMicros) / 1_000_000.0);
            if (dt > 0.25)
            {
                dt = 1.0 / Math.Max(1, sampleRateHz);
            }

            var flVelocity = ShockVelocity(previous.LeftFrontShockDeflection, sample.LeftFrontShockDeflection, dt);
            var frVelocity = ShockVelocity(previous.RightFrontShockDeflection, sample.RightFrontShockDeflection, dt);
            var centerFrontVelocity = ShockVelocity(previous.CenterFrontShockDeflection, sample.CenterFrontShockDeflection, dt);
            var rlVelocity = ShockVelocity(previous.LeftRearShockDeflection, sample.LeftRearShockDeflection, dt);
            var rrVelocity = ShockVelocity(previous.RightRearShockDeflection, sample.RightRearShockDeflection, dt);

            maxFrontVelocity = Math.Max(maxFrontVelocity, MaxFiniteMagnitude(flVelocity, frVelocity, centerFrontVelocity));
            maxRearVelocity = Math.Max(maxRearVelocity, MaxFiniteMagnitude(rlVelocity, rrVelocity));
            AddPairAverage(frontTravel, sample.LeftFrontShockDeflection, sample.RightFrontShockDeflection);
            AddPairAverage(rearTravel, sample.LeftRearShockDeflection, sample.RightRearShockDeflection);
        }

        // The peaks are never negative, so this means every shock channel was missing or
        // motionless. In that case default is returned, whose flag is false, unlike the true
        // passed on success.
        if (maxFrontVelocity <= 0 && maxRearVelocity <= 0)
        {
            return default;
        }

        var frontBounces = CountSuspensionBounces(frontTravel);
        var rearBounces = CountSuspensionBounces(rearTravel);
        // The raw peak shock velocity is passed as impactScore, so the 1.65 cut-off in
        // IsBottomingSuspected applies to velocity and not to the scaled SuspensionImpactScore.
        return new SuspensionContext(
            true,
            maxFrontVelocity,
            maxRearVelocity,
            frontBounces,
            rearBounces,
            IsBottomingSuspected(frontTravel, maxFrontVelocity),
            IsBottomingSuspected(rearTravel, maxRearVelocity));
    }

    /// <summary>
    /// Classifies the ground around a sample as a compression or a crest. It steps outward at least
    /// 0.45 s each way, or to the list ends, and compares the altitude slope before and after. It
    /// returns default when altitude is missing, either side could not move, or less than 8 of
    /// integrated distance lies on either side.
    /// </summary>
    private static TrackElevationContext AnalyzeTrackElevationNear(IReadOnlyList<TelemetrySample> samples, int centerIndex)
    {
        const double minDistanceMeters = 8;
        const double minTimeSeconds = 0.45;
        var center = samples[centerIndex];
        if (float.IsNaN(center.AltitudeMeters))
        {
            return default;
        }

        var preIndex = centerIndex;
        while (preIndex > 0 && center.ElapsedMicros - samples[preIndex].ElapsedMicros < (ulong)(minTimeSeconds * 1_000_000))
        {
            preIndex--;
        }

        var postIndex = centerIndex;
        while (postIndex < samples.Count - 1 && samples[postIndex].ElapsedMicros - center.ElapsedMicros < (ulong)(minTimeSeconds * 1_000_000))
        {
            postIndex++;
        }

        var pre = samples[preIndex];
        var post = samples[postIndex];
        if (float.IsNaN(pre.AltitudeMeters) || float.IsNaN(post.AltitudeMeters) || preIndex == centerIndex || postIndex == centerIndex)
        {
            return default;
        }

        var distancePre = EstimateTravelDistance(samples, preIndex, centerIndex);
        var distancePost = EstimateTravelDistance(samples, centerIndex, postIndex);
        if (distancePre < minDistanceMeters || distancePost < minDistanceMeters)
        {
            return default;
        }

        // Example: a drop of 0.5 over 10 gives an approach slope of −0.05. A rise of 0.1 over 10
        // gives an exit slope of 0.01, which is not below −0.010, so the sample is classified as a
        // compression.
        var approachSlope = (center.AltitudeMeters - pre.AltitudeMeters) / distancePre;
        var exitSlope = (post.AltitudeMeters - center.AltitudeMeters) / distancePost;
        // Compression means the approach falls at least 3.5% (3.5 m per 100 m) and the exit is
        // roughly level or rising. Crest is the mirror case, with a rising approach and an exit
        // no steeper than 1%.
        var kind = approachSlope <= -0.035 && exitSlope >= -0.010
            ? TrackElevationKind.Compression
            : approachSlope >= 0.035 && exitSlope <= 0.010
                ? TrackElevationKind.Crest
                : TrackElevationKind.None;
        if (kind == TrackElevationKind.None)
        {
            return default;
        }

        // Vertical acceleration is stored as a magnitude, or as null when that channel is missing.
        return new TrackElevationContext(true, kind, approachSlope, exitSlope, float.IsNaN(center.VerticalAccel) ? null : Math.Abs(center.VerticalAccel));
    }

    /// <summary>
    /// Integrates speed over time by trapezoids between the two indices. For example, speeds 30 and
    /// 32 over 0.02 s add 0.62. Pairs with a non-positive gap or a gap over 0.10 s add nothing, so
    /// dropouts shorten the total instead of inflating it.
    /// </summary>
    private static double EstimateTravelDistance(IReadOnlyList<TelemetrySample> samples, int fromIndex, int toIndex)
    {
        var distance = 0.0;
        for (var i = Math.Max(1, fromIndex + 1); i <= toIndex; i++)
        {
            var previous = samples[i - 1];
            var current = samples[i];
            var dt = ((double)current.ElapsedMicros - previous.ElapsedMicros) / 1_000_000.0;
            if (dt <= 0 || dt > 0.10)
            {
                continue;
            }

            distance += (previous.Speed + current.Speed) / 2.0 * dt;
        }

        return distance;
    }

    /// <summary>
    /// Flags bottoming when travel has at least 8 points, the impact value is at least 1.65, and
    /// the range is at least 0.004. At least 8% of points must then sit in the top 8% of the range,
    /// and the peak must be at least 1.35 times the mean magnitude. Example: min 0.02 and max 0.06
    /// put the high band at 0.0568 and above.
    /// </summary>
    private static bool IsBottomingSuspected(IReadOnlyList<double> travel, double impactScore)
    {
        if (travel.Count < 8 || impactScore < 1.65)
        {
            return false;
        }

        var min = travel.Min();
        var max = travel.Max();
        var range = max - min;
        if (range < 0.004)
        {
            return false;
        }

        var highThreshold = max - range * 0.08;
        var highFraction = travel.Count(value => value >= highThreshold) / (double)travel.Count;
        var peakOverAverage = Math.Abs(max) / Math.Max(0.0001, travel.Average(value => Math.Abs(value)));
        return highFraction >= 0.08 && peakOverAverage >= 1.35;
    }

    /// <summary>
    /// Uses the shock-based score when it is positive. Otherwise it falls back to suspension force.
    /// Example: force going from 2.0 to 3.0 gives max(1.0/1.15, 3.0/2.75) ≈ 1.09. Motionless but
    /// present shocks also fall through to force.
    /// </summary>
    private static double SuspensionImpactScore(TelemetrySample previous, TelemetrySample current, double dt)
    {
        var shockImpact = ShockDeflectionImpactScore(previous, current, dt);
        if (shockImpact > 0)
        {
            return shockImpact;
        }

        var forceChange = Math.Abs(current.SuspensionForceNm - previous.SuspensionForceNm);
        var absoluteForce = Math.Abs(current.SuspensionForceNm);
        if (forceChange <= 0 && absoluteForce <= 0)
        {
            return 0;
        }

        return Math.Max(forceChange / 1.15, absoluteForce / 2.75);
    }

    /// <summary>
    /// Scores one sample step as the larger of peak velocity / 0.32 and the stronger front or rear
    /// left/right mean / 0.24, plus an imbalance bonus capped at 0.65. Example: fl 0.2, fr 0.1,
    /// others missing gives 0.625 + 0.1/0.55 ≈ 0.81. The centre channel counts only toward the
    /// peak.
    /// </summary>
    private static double ShockDeflectionImpactScore(TelemetrySample previous, TelemetrySample current, double dt)
    {
        var fl = ShockVelocity(previous.LeftFrontShockDeflection, current.LeftFrontShockDeflection, dt);
        var fr = ShockVelocity(previous.RightFrontShockDeflection, current.RightFrontShockDeflection, dt);
        var rl = ShockVelocity(previous.LeftRearShockDeflection, current.LeftRearShockDeflection, dt);
        var rr = ShockVelocity(previous.RightRearShockDeflection, current.RightRearShockDeflection, dt);
        var center = ShockVelocity(previous.CenterFrontShockDeflection, current.CenterFrontShockDeflection, dt);
        var valid = new[] { fl, fr, rl, rr, center }.Where(value => !double.IsNaN(value)).ToArray();
        // Returns 0 when every channel is missing, which makes SuspensionImpactScore use
        // suspension force instead.
        if (valid.Length == 0)
        {
            return 0;
        }

        var maxVelocity = valid.Max(Math.Abs);
        var frontSymmetricSwing = PairAverageMagnitude(fl, fr);
        var rearSymmetricSwing = PairAverageMagnitude(rl, rr);
        var wheelImbalance = Math.Max(PairDifferenceMagnitude(fl, fr), PairDifferenceMagnitude(rl, rr));
        return Math.Max(maxVelocity / 0.32, Math.Max(frontSymmetricSwing, rearSymmetricSwing) / 0.24) + Math.Min(0.65, wheelImbalance / 0.55);
    }

    /// <summary>
    /// Returns NaN when either reading is missing, so callers can tell a missing value from zero
    /// motion. dt is floored at 4 ms again for direct callers.
    /// </summary>
    private static double ShockVelocity(float previous, float current, double dt)
    {
        if (float.IsNaN(previous) || float.IsNaN(current))
        {
            return double.NaN;
        }

        return (current - previous) / Math.Max(0.004, dt);
    }

    /// <summary>
    /// A pair with a missing side contributes 0 rather than NaN, so it cannot win the Math.Max
    /// comparisons in the score.
    /// </summary>
    private static double PairAverageMagnitude(double left, double right)
    {
        if (double.IsNaN(left) || double.IsNaN(right))
        {
            return 0;
        }

        return Math.Abs((left + right) / 2.0);
    }

    private static double PairDifferenceMagnitude(double left, double right)
    {
        if (double.IsNaN(left) || double.IsNaN(right))
        {
            return 0;
        }

        return Math.Abs(left - right);
    }

    /// <summary>
    /// Ignores NaN values and returns 0 when every value is missing.
    /// </summary>
    private static double MaxFiniteMagnitude(params double[] values)
    {
        var max = 0.0;
        foreach (var value in values)
        {
            if (!double.IsNaN(value))
            {
                max = Math.Max(max, Math.Abs(value));
            }
        }

        return max;
    }

    /// <summary>
    /// Adds a value only when both sides are present, so the list can be shorter than the window
    /// and its gaps close up.
    /// </summary>
    private static void AddPairAverage(List<double> values, float left, float right)
    {
        if (float.IsNaN(left) || float.IsNaN(right))
        {
            return;
        }

        values.Add((left + right) / 2.0);
    }

    /// <summary>
    /// Counts direction reversals in a travel series, ignoring steps smaller than max(0.0006, 16%
    /// of range). Ignored steps do not move the reference point, so slow drift builds up until it
    /// crosses the deadband. Two reversals make one bounce: 0, 0.01, 0, 0.01, 0 gives 3 reversals
    /// and therefore 1 bounce.
    /// </summary>
    private static int CountSuspensionBounces(IReadOnlyList<double> travel)
    {
        if (travel.Count < 5)
        {
            return 0;
        }

        var min = travel.Min();
        var max = travel.Max();
        var range = max - min;
        if (range < 0.001)
        {
            return 0;
        }

        var deadband = Math.Max(0.0006, range * 0.16);
        var previous = travel[0];
        var lastDirection = 0;
        var reversals = 0;
        for (var i = 1; i < travel.Count; i++)
        {
            var delta = travel[i] - previous;
            var direction = Math.Abs(delta) < deadband ? 0 : Math.Sign(delta);
            if (direction == 0)
            {
                continue;
            }

            if (lastDirection != 0 && direction != lastDirection)
            {
                reversals++;
            }

            lastDirection = direction;
            previous = travel[i];
        }

        return reversals / 2;
    }

    /// <summary>
    /// The lap positions passed here are the 0–100 percentages collected by the detectors above.
    /// </summary>
    private static string FormatLapLocations(IReadOnlyList<double> lapPercents, RecordingHeaderData header) =>
        TrackCornerLookup.FormatLocations(lapPercents, header);

    /// <summary>
    /// Adds one advice card for each of up to five symptoms with positive severity, highest first.
    /// Ties keep their original order because OrderByDescending is stable.
    /// </summary>
    private static void AddSymptomAdvice(List<AdviceCard> cards, SetupTuningIntent intent)
    {
        foreach (var symptom in intent.Symptoms.Where(item => item.Severity > 0).OrderByDescending(item => item.Severity).Take(5))
        {
            cards.Add(BuildSymptomAdvice(symptom, intent));
        }
    }
}
