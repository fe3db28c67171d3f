/*
 * Finds moments where the driver had to countersteer in a telemetry recording, groups them into
 * correction events and turns them into Dutch advice cards. DetectEvents walks consecutive sample
 * pairs, scores each sample and collects runs of correction samples into builders that are split
 * by phase or by a gap of more than half a second. BuildPhaseBreakdown counts the finished events
 * per phase, and AdjustPhaseBreakdownForSetup rewrites the curb row when the car has no suspension
 * setup. BuildAdvice looks up the phase rows by their label text, so the labels in the breakdown
 * and in BuildAdvice must stay identical. BuildAdvice then adds intent, symptom, driving-style,
 * knowledge, temperature and phase-based cards, in that order.
 */
using System.Linq;
using SetupAdvisor.Models;

namespace SetupAdvisor.Services;

public sealed partial class TelemetryAnalysisService
{
    /// <summary>
    /// Returns the finished correction events in time order. A sample counts as a correction only
    /// when every condition in isCorrection holds; runs of such samples are accumulated in one
    /// builder, and the events are filtered by size and duration at the end.
    /// </summary>
    private static List<CorrectionEvent> DetectEvents(RecordingData recording)
    {
        var events = new List<CorrectionEvent>();
        // The event being accumulated, or null between events. It is closed when a new phase
        // starts, when more than 0.5 s has passed since its last sample, or at the end of the
        // loop.
        CorrectionEventBuilder? current = null;

        var samples = recording.Samples;
        // Times of the latest throttle pickup and gear shift seen so far, in microseconds. They
        // are 0 until the first detection and are passed to ResolvePhase for the fallback phase
        // choice.
        ulong latestThrottlePickupMicros = 0;
        ulong latestGearShiftMicros = 0;
        // Starts at the first positive gear in the recording, or 0 if there is none. Afterwards
        // only positive gears replace it, so non-positive gear readings never become the reference
        // for shift detection.
        int previousGearForShiftDetection = samples.FirstOrDefault(sample => sample.Gear > 0)?.Gear ?? 0;
        // Starts at 1 because every step needs the previous sample for rates and deltas.
        for (var index = 1; index < samples.Count; index++)
        {
            var previous = samples[index - 1];
            var sample = samples[index];
            // Clamps the step to at least 4 ms, so repeated or backwards timestamps never give a
            // zero or negative divisor. For example, two samples with the same timestamp give
            // 0.004 s.
            var deltaSeconds = Math.Max(0.004, ((double)sample.ElapsedMicros - previous.ElapsedMicros) / 1_000_000.0);
            if (deltaSeconds > 0.25)
            {
                // A gap longer than 0.25 s is treated as a dropout and replaced by the nominal
                // sample period. Math.Max(1u, …) keeps a rate of 0 from dividing by zero; at 60 Hz
                // this gives about 0.0167 s.
                deltaSeconds = 1.0 / Math.Max(1u, recording.Header.SampleRateHz);
            }

            if (IsThrottlePickup(previous, sample, deltaSeconds))
            {
                latestThrottlePickupMicros = sample.ElapsedMicros;
            }

            if (IsGearShiftMoment(previous, sample, previousGearForShiftDetection))
            {
                latestGearShiftMicros = sample.ElapsedMicros;
            }

            // Only positive gears are kept, so the shift check on the next sample still compares
            // against the last real gear.
            if (sample.Gear > 0)
            {
                previousGearForShiftDetection = sample.Gear;
            }

            // Signed steering speed per second, based on the clamped delta. Its sign is compared
            // with the corner direction below.
            var steeringRate = (sample.SteeringAngle - previous.SteeringAngle) / deltaSeconds;
            var cornerDirection = ResolveCornerDirection(sample);
            var steeringAbs = Math.Abs(sample.SteeringAngle);
            var steeringRateAbs = Math.Abs(steeringRate);
            var lateralAbs = Math.Abs(sample.LateralAccel);
            var yawAbs = Math.Abs(sample.YawRate);
            var significantCornering = lateralAbs > 3.4 || yawAbs > 0.34;
            // True only when the steering moves against the corner direction, which is what makes
            // it a countersteer. A cornerDirection of 0 or a steering rate of exactly 0 always
            // gives false.
            var wrongDirection = cornerDirection != 0 && Math.Sign(steeringRate) == -Math.Sign(cornerDirection);
            // The 3.0 passed here is the same opposite-lock threshold that the final filter
            // applies to PeakOppositeLockDegrees.
            var correctionToOppositeLock = IsOppositeLock(sample, cornerDirection, 3.0);
            // The 2.25 rate threshold here matches the PeakSteeringRate alternative in the final
            // filter.
            var oscillation = steeringRateAbs > 2.25 && (yawAbs > 0.42 || lateralAbs > 5.0);
            // Weighted score per sample. For example, a rate of 3.0, yaw 0.5 and lateral 6.0 give
            // 0.9 + 1.05 + 0.9 = 2.85, which is below the 3.2 peak that the final filter requires.
            var severity = steeringRateAbs * 0.30 + yawAbs * 2.1 + lateralAbs * 0.15;
            var isCorrection =
                sample.Speed > 12.0f &&
                significantCornering &&
                wrongDirection &&
                steeringAbs > 0.085 &&
                steeringRateAbs > 1.65 &&
                (yawAbs > 0.32 || lateralAbs > 4.0) &&
                (correctionToOppositeLock || oscillation);

            // A quiet sample closes the open event only after more than 0.5 s without corrections,
            // so short pauses inside one slide keep it a single event.
            if (!isCorrection)
            {
                if (current is not null && (double)sample.ElapsedMicros - current.LastSampleMicros > 500_000)
                {
                    // Build may return null; such builders are dropped without adding an event.
                    var finished = current.Build();
                    if (finished is not null)
                    {
                        events.Add(finished);
                    }

                    current = null;
                }

                continue;
            }

            var recentPowerOnShift = FindPowerOnGearShiftNear(samples, index, recording.Header.SampleRateHz);
            var recentThrottleBuild = FindThrottleBuildNear(samples, index, recording.Header.SampleRateHz);
            // Picks the phase by fixed priority: a nearby suspension impact wins, then a power-on
            // gear shift, then a throttle build. ResolvePhase is used only when none of these is
            // found.
            var phase = HasSuspensionImpactNear(samples, index, recording.Header.SampleRateHz)
                ? TelemetryPhase.SuspensionImpact
                : recentPowerOnShift.HasValue
                    ? TelemetryPhase.GearShift
                    : recentThrottleBuild.HasValue
                        ? TelemetryPhase.Accelerating
                        : ResolvePhase(previous, sample, deltaSeconds, recording.Header, latestThrottlePickupMicros, latestGearShiftMicros);
            // The suspension context is analysed only for suspension-impact samples; every other
            // phase gets an empty default context.
            var suspensionContext = phase == TelemetryPhase.SuspensionImpact
                ? AnalyzeSuspensionContextNear(samples, index, recording.Header.SampleRateHz)
                : new SuspensionContext();
            // Elevation context is computed for every correction sample, whatever its phase.
            var trackElevationContext = AnalyzeTrackElevationNear(samples, index);

            // A change of phase starts a new event even without a time gap, so one continuous
            // slide can become two events with different phases.
            if (current is null || (double)sample.ElapsedMicros - current.LastSampleMicros > 500_000 || current.Phase != phase)
            {
                var finished = current?.Build();
                if (finished is not null)
                {
                    events.Add(finished);
                }

                current = new CorrectionEventBuilder(phase, sample.ElapsedMicros);
            }

            // The builder receives every per-sample value, including the nearby shift and throttle
            // findings, and keeps the peaks used by the filter below.
            current.Add(sample, severity, steeringRateAbs, correctionToOppositeLock, cornerDirection, recentPowerOnShift, recentThrottleBuild, suspensionContext, trackElevationContext);
        }

        // Flushes the event that is still open when the samples run out.
        var trailing = current?.Build();
        if (trailing is not null)
        {
            events.Add(trailing);
        }

        // Keeps only events with a peak severity of at least 3.2, at least 8 samples and at least
        // 140 ms duration, plus either 3.0 opposite lock or a 2.25 steering rate. Shorter or
        // milder events are discarded here, after they have been built.
        return events
            .Where(item => item.PeakSeverity >= 3.2 && item.SampleCount >= 8 && item.DurationMicros >= 140_000 &&
                           (item.PeakOppositeLockDegrees >= 3.0 || item.PeakSteeringRate >= 2.25))
            .ToList();
    }

    /// <summary>
    /// Builds one summary row per phase, holding its count, its share of all events, the mean peak
    /// severity and Dutch guidance and map texts.
    /// </summary>
    private static IReadOnlyList<PhaseBreakdown> BuildPhaseBreakdown(IReadOnlyList<CorrectionEvent> events)
    {
        // With no events it returns five fixed zero rows whose labels are written out literally,
        // so BuildAdvice can still find every label it looks up.
        if (events.Count == 0)
        {
            return new[]
            {
                new PhaseBreakdown { Label = "Remmen", Count = 0, Share = 0, AverageSeverity = 0, Guidance = "Geen duidelijke rem-instabiliteit gevonden.", MapHint = "Geen rempunten op de trackmap." },
                new PhaseBreakdown { Label = "Coast / neutraal", Count = 0, Share = 0, AverageSeverity = 0, Guidance = "Geen relevante midden-bocht correcties gevonden.", MapHint = "Geen coast/mid-corner punten op de trackmap." },
                new PhaseBreakdown { Label = "Accelereren", Count = 0, Share = 0, AverageSeverity = 0, Guidance = "Geen duidelijke power-on correcties gevonden.", MapHint = "Geen exitpunten op de trackmap." },
                new PhaseBreakdown { Label = "Opschakelen", Count = 0, Share = 0, AverageSeverity = 0, Guidance = "Geen duidelijke correcties direct na opschakelen gevonden.", MapHint = "Geen schakelmomenten op de trackmap." },
                new PhaseBreakdown { Label = "Curb / suspension", Count = 0, Share = 0, AverageSeverity = 0, Guidance = "Geen curb- of suspension-impact patroon gevonden.", MapHint = "Geen curb/suspension punten op de trackmap." }
            };
        }

        // One row per phase except Unknown. BuildAdvice expects the labels from PhaseLabel to
        // include "Remmen", "Coast / neutraal", "Accelereren" and "Curb / suspension".
        return Enum.GetValues<TelemetryPhase>().Where(phase => phase != TelemetryPhase.Unknown)
            .Select(phase =>
            {
                // Share is this phase's fraction of all events; for example, 2 of 8 events gives
                // 0.25. Guidance has three levels: none, one or two ("trend"), and three or more
                // ("meerdere").
                var phaseEvents = events.Where(item => item.Phase == phase).ToList();
                return new PhaseBreakdown
                {
                    Label = PhaseLabel(phase),
                    Count = phaseEvents.Count,
                    Share = events.Count == 0 ? 0 : phaseEvents.Count / (double)events.Count,
                    AverageSeverity = phaseEvents.Count == 0 ? 0 : phaseEvents.Average(item => item.PeakSeverity),
                    Guidance = phaseEvents.Count switch
                    {
                        0 => $"Geen duidelijk patroon in {PhaseLabel(phase).ToLowerInvariant()}.",
                        >= 3 => $"{PhaseLabel(phase)} geeft meerdere grote oversturingsmomenten. Dat wijst naar onbalans in die fase.",
                        _ => $"Er is wel een trend zichtbaar in {PhaseLabel(phase).ToLowerInvariant()}, maar nog niet overtuigend genoeg voor alleen dit type fix."
                    },
                    MapHint = phaseEvents.Count == 0
                        ? $"Geen {PhaseLabel(phase).ToLowerInvariant()}-punten op de trackmap."
                        : $"{phaseEvents.Count} {(phaseEvents.Count == 1 ? "correctiemoment" : "correctiemomenten")} in {PhaseLabel(phase).ToLowerInvariant()}."
                };
            }).ToList();
    }

    /// <summary>
    /// A zeroed row with the fixed map hint "no setup advice". BuildAdvice passes it to the
    /// knowledge service in place of the real curb row when suspension advice cannot be used.
    /// </summary>
    private static PhaseBreakdown EmptyPhase(string label, string guidance) => new()
    {
        Label = label,
        Count = 0,
        Share = 0,
        AverageSeverity = 0,
        Guidance = guidance,
        MapHint = "Geen setupadvies voor deze fase."
    };

    /// <summary>
    /// Returns the breakdown unchanged when the car supports suspension advice. Otherwise it copies
    /// the "Curb / suspension" row with the same count, share and severity, and replaces its
    /// guidance with a driving-line hint. The map hint is kept when the count is 0.
    /// </summary>
    private static IReadOnlyList<PhaseBreakdown> AdjustPhaseBreakdownForSetup(
        IReadOnlyList<PhaseBreakdown> phaseBreakdown,
        SetupSnapshot setup)
    {
        if (CanUseSuspensionSetupAdvice(setup))
        {
            return phaseBreakdown;
        }

        return phaseBreakdown.Select(item => item.Label == "Curb / suspension"
            ? new PhaseBreakdown
            {
                Label = item.Label,
                Count = item.Count,
                Share = item.Share,
                AverageSeverity = item.AverageSeverity,
                Guidance = "Curb/bumpgevoeligheid zichtbaar, maar deze auto heeft geen suspension setup-knoppen in de database. Gebruik dit als rijlijn/curbkeuze-signaal, niet als demperadvies.",
                MapHint = item.Count == 0 ? item.MapHint : "Curb/bump-punten zichtbaar; geen suspension setupadvies voor deze auto."
            }
            : item).ToList();
    }

    /// <summary>
    /// Cards appear in the order they are added: intent, symptoms, driving style, knowledge,
    /// alignment temperature and tire pressure, then the phase-based cards.
    /// </summary>
    private static IReadOnlyList<AdviceCard> BuildAdvice(
        RecordingData recording,
        IReadOnlyList<CorrectionEvent> events,
        IReadOnlyList<PhaseBreakdown> phaseBreakdown,
        SetupTuningIntent intent)
    {
        var cards = new List<AdviceCard>();
        // First throws when a label is missing, so the breakdown must always contain these four
        // rows.
        var brakingPhase = phaseBreakdown.First(item => item.Label == "Remmen");
        var coastingPhase = phaseBreakdown.First(item => item.Label == "Coast / neutraal");
        var acceleratingPhase = phaseBreakdown.First(item => item.Label == "Accelereren");
        var suspensionPhase = phaseBreakdown.First(item => item.Label == "Curb / suspension");
        // The dominant row has the highest event count, with ties broken by the higher average
        // severity; every row in the breakdown takes part.
        var biggestPhase = phaseBreakdown.OrderByDescending(item => item.Count).ThenByDescending(item => item.AverageSeverity).First();
        var usesSuspensionAdvice = CanUseSuspensionSetupAdvice(intent.Setup);
        var suspensionIsDominant = biggestPhase.Label == "Curb / suspension" && biggestPhase.Count > 0;

        AddIntentAdvice(cards, recording, intent);
        AddSymptomAdvice(cards, intent);
        AddDrivingStyleAdvice(cards, recording, brakingPhase, acceleratingPhase, suspensionPhase);

        // The knowledge service gets an empty curb row when the car has no suspension setup. The
        // ABS share is the fraction of samples with ABS active, and Math.Max(1, …) turns an empty
        // sample list into 0 instead of a division by zero.
        IEnumerable<AdviceCard> knowledgeCards = SetupKnowledgeService.CreateAdvice(new SetupKnowledgeContext
        {
            Braking = brakingPhase,
            Coasting = coastingPhase,
            Accelerating = acceleratingPhase,
            SuspensionImpact = usesSuspensionAdvice ? suspensionPhase : EmptyPhase("Curb / suspension", "Deze auto heeft geen suspension setup-knoppen in de database."),
            AbsActivationShare = recording.Samples.Count(sample => sample.AbsActive) / (double)Math.Max(1, recording.Samples.Count),
            Goal = intent.Goal,
            CornerSpeedFocus = intent.CornerSpeedFocus,
            PrioritizeExitGrip = intent.PrioritizeExitGrip,
            Setup = intent.Setup
        });
        // Removes the generic curb scenario card, matched by its exact title, when curb impact is
        // already the dominant phase or the car has no suspension setup. The filter is lazy and
        // runs when AddRange enumerates it.
        if (suspensionIsDominant || !usesSuspensionAdvice)
        {
            knowledgeCards = knowledgeCards.Where(card => !string.Equals(card.Title, "Scenario: curb of bump destabiliseert de auto", StringComparison.Ordinal));
        }

        cards.AddRange(knowledgeCards);

        var alignmentTemperatureCard = BuildAlignmentTemperatureAdvice(recording, phaseBreakdown, intent);
        if (alignmentTemperatureCard is not null)
        {
            cards.Add(alignmentTemperatureCard);
        }

        var tirePressureCard = BuildTirePressureTemperatureAdvice(intent.Setup);
        if (tirePressureCard is not null)
        {
            cards.Add(tirePressureCard);
        }

        // The temperature and knowledge cards are added before this check, so they still appear when no
        // correction events were found.
        if (events.Count == 0)
        {
            cards.Add(new AdviceCard
            {
                Priority = "Laag",
                Title = "Geen harde setup-ingreep nodig",
                Summary = "Deze telemetrie laat geen duidelijk patroon van forse stuurcorrecties zien.",
                Why = "Rij nog een langere sessie met een paar duidelijke remzones en exits op gas als je de setup verder wilt aanscherpen.",
                Confidence = "Middel"
            });
            // The early return also skips the damper-test card, whose conditions would otherwise
            // hold with zero events.
            return cards;
        }

        // The braking card needs at least 3 braking events and at least as many as accelerating
        // events. The accelerating card below needs strictly more, so the two never appear
        // together.
        if (brakingPhase.Count >= acceleratingPhase.Count && brakingPhase.Count >= 3)
        {
            cards.Add(new AdviceCard
            {
                Priority = "Hoog",
                Title = "Meer rear stability op entry",
                Summary = "De meeste correcties gebeuren tijdens remmen of turn-in. Dat wijst op een achterkant die te licht of te los wordt bij load transfer naar voren.",
                Why = "Begin met meer remstabiliteit: brake bias iets naar voren, meer rear toe-in, minder agressieve rear rebound of een zachtere rear ARB. Bij diff-auto's helpt vaak meer coast locking.",
                Confidence = brakingPhase.Share >= 0.5 ? "Hoog" : "Middel"
            });
        }

        if (acceleratingPhase.Count > brakingPhase.Count && acceleratingPhase.Count >= 3)
        {
            cards.Add(new AdviceCard
            {
                Priority = "Hoog",
                Title = intent.PrioritizeExitGrip ? "Exit grip eerst oplossen" : "Meer tractie op throttle",
                Summary = "De correcties clusteren bij accelereren uit de bocht. Dat past bij power-on overstuur of een diff/rear axle die te agressief oppakt.",
                Why = BuildExitGripGuidance(intent),
                Confidence = acceleratingPhase.Share >= 0.5 ? "Hoog" : "Middel"
            });
        }

        // Adds a secondary exit hint whenever any accelerating event exists but another phase is
        // the largest. It can therefore appear together with the braking card.
        if (acceleratingPhase.Count > 0 && biggestPhase.Label != "Accelereren")
        {
            var exitStart = BuildExitSetupStartPoint(intent);
            cards.Add(new AdviceCard
            {
                Priority = "Richting",
                Title = "Ook zichtbaar: onrust op corner exit",
                Summary = exitStart.Summary,
                Why = exitStart.Why,
                Confidence = acceleratingPhase.Count >= 2 ? "Middel" : "Richting"
            });
        }

        // Offers a damper test only when suspension advice is usable, there are fewer than 2 curb
        // events, and the setup and recording both contain damper data.
        if (usesSuspensionAdvice && suspensionPhase.Count < 2 && intent.Setup.HasDamperValues && HasUsableShockData(recording))
        {
            var damperStepAdvice = BuildDamperStepAdvice(intent.Setup, rearFocused: true);
            // When BuildDamperStepAdvice returns null or whitespace, a generic 1-2 click
            // suggestion is used. Otherwise its text is followed by a note that this is a relative
            // step.
            cards.Add(new AdviceCard
            {
                Priority = "Middel",
                Title = "Damper-test voor curb-onrust beschikbaar",
                Summary = "Deze .ibt bevat damperwaarden en veringsdata. De analyse vond geen dominant curb-patroon, maar je kunt wel een gerichte damper-test doen.",
                Why = string.IsNullOrWhiteSpace(damperStepAdvice)
                    ? "Gebruik een kleine relatieve wijziging op deze auto: maak high-speed compression of rebound 1-2 clicks zachter aan de as die over de curb losschiet. Test dezelfde curb opnieuw en draai terug als de auto te veel beweegt."
                    : damperStepAdvice + ". Dit is geen universele damperwaarde; het is een kleine relatieve stap vanaf jouw huidige setup. Test exact dezelfde exit-curb opnieuw en draai terug als de auto te veel platformbeweging krijgt.",
                Confidence = "Richting"
            });
        }

        // Both limits must hold. For example, 3 coasting events out of 8 (0.375) qualify, but 3
        // out of 9 (0.333) do not.
        if (coastingPhase.Count >= 3 && coastingPhase.Share >= 0.34)
        {
            var midStart = BuildMidCornerSetupStartPoint(intent);
            cards.Add(new AdviceCard
            {
                Priority = "Middel",
                Title = "Maak de auto rustiger midden in de bocht",
                Summary = midStart.Summary,
                Why = midStart.Why,
                Confidence = "Middel"
            });
        }

        return cards;
    }

    /// <summary>
    /// Adds driver-input cards before any setup advice and returns without cards when the recording
    /// has no usable input data. Each card carries a marker group and lap percentages for the track
    /// map.
    /// </summary>
    private static void AddDrivingStyleAdvice(
        List<AdviceCard> cards,
        RecordingData recording,
        PhaseBreakdown braking,
        PhaseBreakdown accelerating,
        PhaseBreakdown suspensionImpact)
    {
        var inputs = AnalyzeDriverInputs(recording);
        if (!inputs.HasInputData)
        {
            return;
        }

        // The threshold scales with session length at 1.5 events per minute, with a minimum of 3;
        // for example a 4-minute session gives 6.
        var patternEventThreshold = Math.Max(3, (int)Math.Ceiling(recording.Duration.TotalMinutes * 1.5));

        // Any aggressive-steering event gives a card; its confidence rises from "Richting" to
        // "Middel" once the count reaches the pattern threshold.
        if (inputs.AggressiveSteeringEvents > 0)
        {
            // The formatted lap locations are appended to the end of the Why text.
            var locations = FormatLapLocations(inputs.AggressiveSteeringLapPercents, recording.Header);
            cards.Add(new AdviceCard
            {
                Priority = "Rijstijl",
                Title = "Eerst oplossen: te agressieve stuurinput",
                Summary = $"{inputs.AggressiveSteeringEvents} snelle stuurbewegingen werden kort gevolgd door een correctie.",
                Why = "Bouw stuurhoek rustiger op en wacht met extra stuur tot de auto is geladen. Blijft de onrust daarna, kijk pas naar de setup." + locations,
                Confidence = inputs.AggressiveSteeringEvents >= patternEventThreshold ? "Middel" : "Richting",
                MapMarkerGroup = "driver-steering",
                MapLapPercents = inputs.AggressiveSteeringLapPercents
            });
        }

        if (inputs.ThrottleImbalanceEvents >= patternEventThreshold)
        {
            // Curb-led means at least 2 curb events and no fewer than the accelerating events. In
            // that case confidence stays "Middel" and the advice points to curbs first.
            var stronglyCurbLed = suspensionImpact.Count >= 2 && suspensionImpact.Count >= accelerating.Count;
            // "Hoog" needs twice the threshold or an accelerating share of at least 0.45; for
            // example, with a threshold of 6 that means 12 throttle events.
            var confidence = !stronglyCurbLed && (inputs.ThrottleImbalanceEvents >= patternEventThreshold * 2 || accelerating.Share >= 0.45) ? "Hoog" : "Middel";
            var locations = FormatLapLocations(inputs.ThrottleImbalanceLapPercents, recording.Header);
            cards.Add(new AdviceCard
            {
                Priority = "Rijstijl",
                Title = "Eerst oplossen: te agressieve gasopbouw",
                Summary = $"{inputs.ThrottleImbalanceEvents} keer volgde kort na snelle gasopbouw een correctie of duidelijke exit-onrust. Snelle gasopbouw zonder onbalans telt niet mee.",
                Why = stronglyCurbLed
                    ? "Er is ook een sterk curb/suspension patroon zichtbaar. Vergelijk dezelfde exits zonder curb of met minder curb; blijft de onbalans dan weg, maak de auto eerst zachter over curbs met high-speed demping." + locations
                    : "Van 0 naar 100% binnen een seconde kan prima zijn als de auto recht genoeg staat of grip over heeft. Deze kaart kijkt daarom naar gevolgschade: snelle throttle plus onbalans erna. Bouw gas in die bochten vloeiender op tot de stuurhoek afneemt; blijft het daarna gebeuren, kijk pas naar diff preload/power locking, rear ARB, TC of rear ride height." + locations,
                Confidence = confidence,
                MapMarkerGroup = "driver-throttle",
                MapLapPercents = inputs.ThrottleImbalanceLapPercents
            });
        }
        else if (inputs.ThrottleImbalanceEvents > 0)
        {
            var locations = FormatLapLocations(inputs.ThrottleImbalanceLapPercents, recording.Header);
            // Below the pattern threshold: don't warn about a pattern, but
            // point the driver at these specific momentum spots so the details
            // are still available.
            cards.Add(new AdviceCard
            {
                Priority = "Rijstijl",
                Title = "Let op: te agressieve gasopbouw",
                Summary = $"{inputs.ThrottleImbalanceEvents} keer volgde na snelle gasopbouw toch een correctie of onrust. Het is geen dominant patroon, maar deze momenten zijn wel rijstijl en niet setup.",
                Why = "Je hoeft niet overal trager op gas. Let vooral op deze specifieke exits: gas pas sneller openen wanneer stuurhoek afneemt en de achterkant niet meer geladen is. Een setupwijziging kan dit maskeren, maar lost deze inputfouten niet op." + locations,
                Confidence = "Laag",
                MapMarkerGroup = "driver-throttle",
                MapLapPercents = inputs.ThrottleImbalanceLapPercents
            });
        }

        if (inputs.WheelLockEvents.Count > 0)
        {
            // Wheel labels are deduplicated without regard to case and joined with " en ". The
            // first character is then upper-cased to start the card title.
            var lockingWheels = inputs.WheelLockEvents
                .Select(item => item.WheelLabel)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            var lockingWheelLabel = string.Join(" en ", lockingWheels);
            lockingWheelLabel = char.ToUpperInvariant(lockingWheelLabel[0]) + lockingWheelLabel.Substring(1);

            // Negative lap percents are left out of the map markers, while the summary still
            // counts every lock-up.
            cards.Add(new AdviceCard
            {
                Priority = "Rijstijl",
                Title = $"{lockingWheelLabel} blokkeert bij remmen",
                Summary = $"{inputs.WheelLockEvents.Count} lockupmoment{(inputs.WheelLockEvents.Count == 1 ? "" : "en")} gevonden tijdens remmen.",
                Why = BuildWheelLockBrakeBiasStep(recording.Header.Setup, lockingWheels) + " Test daarna hetzelfde rempunt opnieuw. Komt de achterkant los of blokkeert die eerder, draai de stap terug.",
                Confidence = "Hoog",
                MapMarkerGroup = "driver-wheel-lock",
                MapLapPercents = inputs.WheelLockEvents.Select(item => item.LapPercent).Where(value => value >= 0).ToList()
            });
        }

        // Brake-steer uses its own threshold of one event per minute, with a minimum of 2; a
        // 4.5-minute session gives 5.
        var brakeSteerEventThreshold = Math.Max(2, (int)Math.Ceiling(recording.Duration.TotalMinutes));
        if (inputs.BrakingWhileTurningEvents >= brakeSteerEventThreshold)
        {
            // Here "Hoog" needs only a braking share of 0.12, far below the 0.45 used for brake
            // release.
            var confidence = inputs.BrakingWhileTurningEvents >= brakeSteerEventThreshold * 2 || braking.Share >= 0.12 ? "Hoog" : "Middel";
            var locations = FormatLapLocations(inputs.BrakingWhileTurningLapPercents, recording.Header);
            cards.Add(new AdviceCard
            {
                Priority = "Rijstijl",
                Title = "Significante rem-stuur overlap",
                Summary = $"{inputs.BrakingWhileTurningEvents} keer rem je nog behoorlijk hard terwijl je ook gaat insturen. Gemiddeld in die momenten: {inputs.AverageTurningBrake:P0} remdruk en {inputs.AverageTurningSteeringDegrees:F0} graden stuurhoek.",
                Why = "Normale trail-braking is prima, maar hier combineer je herhaaldelijk veel remdruk met insturen. Rem iets eerder of laat de rem sneller los voordat je meer stuurhoek toevoegt. Dan hoeven de voorbanden minder hard tegelijk te remmen en te sturen." + locations,
                Confidence = confidence,
                MapMarkerGroup = "driver-brake-steer",
                MapLapPercents = inputs.BrakingWhileTurningLapPercents
            });
        }
        else if (inputs.BrakingWhileTurningEvents > 0)
        {
            var locations = FormatLapLocations(inputs.BrakingWhileTurningLapPercents, recording.Header);
            cards.Add(new AdviceCard
            {
                Priority = "Rijstijl",
                Title = "Let op: enkele rem-stuur overlap momenten",
                Summary = $"{inputs.BrakingWhileTurningEvents} keer was er veel remdruk terwijl je al betekenisvol instuurde. Niet vaak genoeg voor de hoofdoorzaak, wel iets om scherp op te blijven.",
                Why = "Deze momenten los je niet op met diff, wing of dempers. Rem daar iets eerder of laat de remdruk sneller zakken voordat je meer stuurhoek toevoegt. Trail-braking mag, maar niet met veel remkracht plus veel stuur tegelijk." + locations,
                Confidence = "Laag",
                MapMarkerGroup = "driver-brake-steer",
                MapLapPercents = inputs.BrakingWhileTurningLapPercents
            });
        }

        // Uses the shared pattern threshold; below it, a single low-confidence card is added for
        // any count above zero.
        if (inputs.AbruptBrakeReleaseEvents >= patternEventThreshold)
        {
            var confidence = inputs.AbruptBrakeReleaseEvents >= patternEventThreshold * 2 || braking.Share >= 0.45 ? "Hoog" : "Middel";
            cards.Add(new AdviceCard
            {
                Priority = "Rijstijl",
                Title = "Eerst oplossen: rem loslaten te abrupt",
                Summary = $"{inputs.AbruptBrakeReleaseEvents} snelle remreleases werden gevolgd door onrust bij insturen.",
                Why = "Laat de laatste remdruk vloeiender los terwijl je instuurt. Blijft de auto daarna onrustig, kijk pas naar brake bias of diff coast." + FormatLapLocations(inputs.AbruptBrakeReleaseLapPercents, recording.Header),
                Confidence = confidence,
                MapMarkerGroup = "driver-brake-release",
                MapLapPercents = inputs.AbruptBrakeReleaseLapPercents
            });
        }
        else if (inputs.AbruptBrakeReleaseEvents > 0)
        {
            cards.Add(new AdviceCard
            {
                Priority = "Rijstijl",
                Title = "Let op: rem loslaten te abrupt",
                Summary = $"{inputs.AbruptBrakeReleaseEvents} snelle remrelease werd gevolgd door onrust bij insturen.",
                Why = "Laat de laatste remdruk hier vloeiender los voordat je extra stuurhoek geeft." + FormatLapLocations(inputs.AbruptBrakeReleaseLapPercents, recording.Header),
                Confidence = "Laag",
                MapMarkerGroup = "driver-brake-release",
                MapLapPercents = inputs.AbruptBrakeReleaseLapPercents
            });
        }

        // A single overspeed event is enough for a card; two or more raise the confidence to
        // "Middel".
        if (inputs.EntryOverspeedCorrectionEvents > 0)
        {
            var locations = FormatLapLocations(inputs.EntryOverspeedLapPercents, recording.Header);
            cards.Add(new AdviceCard
            {
                Priority = "Rijstijl",
                Title = "Te hard de bocht in",
                Summary = $"{inputs.EntryOverspeedCorrectionEvents} keer moest je kort tegensturen nadat de auto bij entry/mid-corner te veel rotatie of laterale load kreeg.",
                Why = "Dit is een coureursfout, geen setupfix: eerder of iets harder rechtuit remmen, daarna rustiger insturen. Bij een crest/heuvel wordt de auto lichter, dus neem daar minder entry speed mee en wacht met extra stuurhoek tot de auto weer geladen is." + locations,
                Confidence = inputs.EntryOverspeedCorrectionEvents >= 2 ? "Middel" : "Laag",
                MapMarkerGroup = "driver-entry-speed",
                MapLapPercents = inputs.EntryOverspeedLapPercents
            });
        }
    }
}
