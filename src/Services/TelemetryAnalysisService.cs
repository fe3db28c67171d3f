/*
 * Turns a telemetry recording into an AnalysisResult. By default it first drops roughly the first
 * one and a half laps as warm-up. It then detects correction events and groups them by driving
 * phase. From these it builds advice cards, splitting them into driving-style cards and setup
 * cards. The setup list starts with a recommended start point, and sometimes a damper baseline
 * card for a clearly rough or smooth track. If the warm-up filter leaves too little usable data, a
 * fixed "no advice" result replaces the whole analysis. Advice text is reflowed with line breaks
 * before recurring Dutch phrases, and the finished result is translated only when the intent asks
 * for English.
 */
using System.IO;
using SetupAdvisor.Models;
using System.Text.RegularExpressions;

namespace SetupAdvisor.Services;

public sealed partial class TelemetryAnalysisService
{
    private const double FormulaVeeMaxFrontArbDiameterMm = 19.05;
    /// <summary>
    /// Measured in laps from the first sample with valid lap data, as completed laps plus lap
    /// fraction. Example: the reference sample is lap 0 at 0.30, so the start is 0.30. A sample at
    /// lap 1, 0.70 scores 1.40 and is dropped. A sample at lap 1, 0.85 scores 1.55 and is kept.
    /// </summary>
    private const double WarmupLapsToIgnore = 1.5;
    private const double CompleteLapStartMaximum = 0.02;
    private const double CompleteLapFinishMinimum = 0.98;

    /// <summary>
    /// A null intent becomes a default SetupTuningIntent. With applyWarmupFilter false, the whole
    /// recording is analysed and no warm-up note is added to the summary.
    /// </summary>
    public AnalysisResult Analyze(RecordingData recording, SetupTuningIntent? intent = null, bool applyWarmupFilter = true)
    {
        intent ??= new SetupTuningIntent();
        var warmSelection = applyWarmupFilter
            ? SelectWarmTelemetry(recording)
            : new WarmTelemetrySelection(HasWarmupFilterData: false, WarmRecording: recording, IgnoredColdSampleCount: 0);

        // Only a filter that had lap data to work with and still left nothing usable yields the
        // cold-tire result. A recording without valid lap data reports HasWarmupFilterData false
        // and is analysed in full.
        if (warmSelection.HasWarmupFilterData && warmSelection.WarmRecording is null)
        {
            return LocalizeResult(BuildColdTireResult(recording, warmSelection), intent);
        }

        var analysisRecording = warmSelection.WarmRecording ?? recording;
        var events = DetectEvents(analysisRecording);
        // The phase breakdown is derived from the detected events and then adjusted for the
        // current setup. The adjusted version feeds every later step.
        var phaseBreakdown = AdjustPhaseBreakdownForSetup(BuildPhaseBreakdown(events), intent.Setup);
        // Card texts are reflowed before the split, so driving-style and setup cards both carry
        // the formatted Summary and Why.
        var adviceCards = NormalizeAdviceCards(BuildAdvice(analysisRecording, events, phaseBreakdown, intent));
        var drivingStyleCards = BuildDrivingStyleCards(adviceCards);
        var fullThrottle = BuildFullThrottleAnalysis(analysisRecording);
        var setupCards = BuildSetupAdviceCards(adviceCards, phaseBreakdown, events, analysisRecording, intent).ToList();
        // The aero card is optional and, when present, always goes last, after the start-point and
        // advice cards.
        if (BuildStableAeroAdvice(fullThrottle, events, analysisRecording, intent) is { } stableAeroCard)
        {
            setupCards.Add(stableAeroCard);
        }

        // The 0.1-minute floor stops the event rate from exploding on very short data. Example: 3
        // events in a 2-second recording give 3 / 0.1 = 30 per minute rather than 90.
        var minutes = Math.Max(0.1, analysisRecording.Duration.TotalMinutes);
        // Multiplying by 3.6 converts metres per second to km/h. Average throws
        // InvalidOperationException if the sample list is empty.
        var avgSpeedKph = analysisRecording.Samples.Average(sample => sample.Speed) * 3.6d;
        // Max throws on an empty sequence, so no events reports a peak severity of 0.
        var peakSeverity = events.Count == 0 ? 0 : events.Max(item => item.PeakSeverity);
        var dominantPattern = DescribeDominantPattern(phaseBreakdown);
        var confidence = BuildConfidenceText(events, analysisRecording.Duration);
        var summary = BuildSummary(analysisRecording, events, phaseBreakdown, avgSpeedKph);
        var trackMap = BuildTrackMap(analysisRecording, events, intent, drivingStyleCards);
        // The note only appears when the filter actually dropped samples. It compares the dropped
        // count with the full, unfiltered sample count.
        if (warmSelection.HasWarmupFilterData && warmSelection.IgnoredColdSampleCount > 0)
        {
            summary += $" Warm-up samples genegeerd: {warmSelection.IgnoredColdSampleCount:N0} van {recording.Samples.Count:N0}.";
        }

        // Title, subtitle and TotalSamples describe the full original recording. Event counts,
        // rates and average speed describe only the warm subset.
        return LocalizeResult(new AnalysisResult
        {
            RecordingTitle = Path.GetFileName(recording.SourcePath),
            RecordingSubtitle = $"{recording.Header.Car} | {recording.Header.Profile} | {recording.Duration:mm\\:ss}",
            SummaryText = summary,
            DominantPattern = dominantPattern,
            ConfidenceText = confidence,
            TotalSamples = recording.Samples.Count,
            CorrectionEvents = events.Count,
            EventRatePerMinute = events.Count / minutes,
            PeakSeverity = peakSeverity,
            AverageSpeedKph = avgSpeedKph,
            PhaseBreakdown = phaseBreakdown,
            AdviceCards = adviceCards,
            DrivingStyleCards = drivingStyleCards,
            SetupAdviceCards = setupCards,
            TrackMap = trackMap,
            FullThrottle = fullThrottle
        }, intent);
    }

    private static AnalysisResult LocalizeResult(AnalysisResult result, SetupTuningIntent intent)
    {
        // Any language code other than "en" (case-insensitive), including null, keeps the Dutch
        // text unchanged.
        if (!string.Equals(intent.LanguageCode, "en", StringComparison.OrdinalIgnoreCase))
        {
            return result;
        }

        return AnalysisResultEnglishLocalizer.Translate(result);
    }

    private static WarmTelemetrySelection SelectWarmTelemetry(RecordingData recording)
    {
        // The reference point is the first sample with a non-negative lap counter and a lap
        // fraction between 0 and 1. Earlier samples with invalid lap data are not used as the
        // start.
        var warmupSample = recording.Samples.FirstOrDefault(sample =>
            sample.LapCompleted >= 0 &&
            sample.LapDistPct is >= 0f and <= 1f);
        // Without any valid lap data there is nothing to measure warm-up against, so the recording
        // passes through unfiltered.
        if (warmupSample is null)
        {
            return new WarmTelemetrySelection(HasWarmupFilterData: false, WarmRecording: recording, IgnoredColdSampleCount: 0);
        }

        var initialLapProgress = warmupSample.LapCompleted + warmupSample.LapDistPct;
        var warmSamples = recording.Samples
            .Where(sample => LapProgressSinceStart(sample, initialLapProgress) >= WarmupLapsToIgnore)
            .ToList();
        // The ignored count also includes samples with invalid lap data anywhere in the run,
        // because they always score 0 progress.
        var ignoredCount = recording.Samples.Count - warmSamples.Count;

        // At least two samples are needed to measure a duration, so fewer counts as no usable warm
        // data.
        if (warmSamples.Count < 2)
        {
            return new WarmTelemetrySelection(HasWarmupFilterData: true, WarmRecording: null, ignoredCount);
        }

        // Duration runs from the first to the last kept sample's elapsed time. It is clamped at
        // zero in case the clock runs backwards.
        var warmDuration = TimeSpan.FromMicroseconds(Math.Max(0L, (long)(warmSamples[^1].ElapsedMicros - warmSamples[0].ElapsedMicros)));
        if (warmDuration < MinimumWarmTelemetryDuration)
        {
            return new WarmTelemetrySelection(HasWarmupFilterData: true, WarmRecording: null, ignoredCount);
        }

        // The filtered recording keeps the original header and source path, so titles and car data
        // stay the same.
        var warmRecording = new RecordingData
        {
            Header = recording.Header,
            Samples = warmSamples,
            Duration = warmDuration,
            SourcePath = recording.SourcePath
        };

        return new WarmTelemetrySelection(HasWarmupFilterData: true, WarmRecording: warmRecording, IgnoredColdSampleCount: ignoredCount);
    }

    private static double LapProgressSinceStart(TelemetrySample sample, double initialLapProgress)
    {
        // Invalid lap data scores zero progress, which always falls below WarmupLapsToIgnore and
        // gets the sample filtered out.
        if (sample.LapCompleted < 0 || sample.LapDistPct is < 0f or > 1f)
        {
            return 0;
        }

        // Negative progress, for example when the lap counter reads lower than at the reference
        // sample, is clamped to 0.
        return Math.Max(0, sample.LapCompleted + sample.LapDistPct - initialLapProgress);
    }

    /// <summary>
    /// The same single card fills the advice, driving-style and setup lists. The track map and
    /// full-throttle sections carry explanatory empty states instead of data.
    /// </summary>
    private static AnalysisResult BuildColdTireResult(RecordingData recording, WarmTelemetrySelection warmSelection)
    {
        var phaseBreakdown = BuildPhaseBreakdown(Array.Empty<CorrectionEvent>());
        var card = new AdviceCard
        {
            Priority = "Geen advies",
            Title = "Geen betrouwbaar advies: alleen warm-up/outlap",
            Summary = $"Na het overslaan van de eerste {WarmupLapsToIgnore:F1} ronde bleef minder dan {MinimumWarmTelemetryDuration.TotalSeconds:F0} seconden bruikbare telemetry over.",
            Why = "De eerste ronde tot anderhalve ronde geeft vaak een andere balans door koude banden, lage druk en voorzichtig opbouwen. Setupwijzigingen op basis daarvan zijn misleidend. Rij minimaal 2-3 representatieve push laps en laad daarna de .ibt telemetry opnieuw.",
            Confidence = "Hoog"
        };

        return new AnalysisResult
        {
            RecordingTitle = Path.GetFileName(recording.SourcePath),
            RecordingSubtitle = $"{recording.Header.Car} | {recording.Header.Profile} | {recording.Duration:mm\\:ss}",
            SummaryText = $"Geen setupanalyse uitgevoerd: na de warm-up filter bleef te weinig bruikbare telemetry over. Genegeerde warm-up samples: {warmSelection.IgnoredColdSampleCount:N0} van {recording.Samples.Count:N0}.",
            DominantPattern = "Geen analyse: alleen warm-up/outlap.",
            ConfidenceText = "Geen confidence: onvoldoende representatieve laps.",
            TotalSamples = recording.Samples.Count,
            CorrectionEvents = 0,
            EventRatePerMinute = 0,
            PeakSeverity = 0,
            AverageSpeedKph = recording.Samples.Average(sample => sample.Speed) * 3.6d,
            PhaseBreakdown = phaseBreakdown,
            AdviceCards = [card],
            DrivingStyleCards = [card],
            SetupAdviceCards = [card],
            TrackMap = BuildEmptyTrackMap("Geen trackmap: er is te weinig bruikbare warme telemetrie."),
            FullThrottle = BuildEmptyFullThrottleAnalysis("Geen volgasanalyse: er is te weinig bruikbare warme telemetrie.")
        };
    }

    /// <summary>
    /// Each card is copied with only Summary and Why reflowed; all other fields are carried over as
    /// they are.
    /// </summary>
    private static IReadOnlyList<AdviceCard> NormalizeAdviceCards(IReadOnlyList<AdviceCard> cards)
    {
        return cards
            .Select(card => new AdviceCard
            {
                Priority = card.Priority,
                Title = card.Title,
                Summary = FormatAdviceText(card.Summary),
                Why = FormatAdviceText(card.Why),
                Confidence = card.Confidence,
                MapMarkerGroup = card.MapMarkerGroup,
                MapLapPercents = card.MapLapPercents
            })
            .ToList();
    }

    private static string FormatAdviceText(string? text)
    {
        // Empty text and text that already contains a newline are returned untouched, so already
        // formatted text is not split twice and null passes straight through.
        if (string.IsNullOrWhiteSpace(text) || text.Contains('\n', StringComparison.Ordinal))
        {
            return text!;
        }

        var formatted = text;
        // Each phrase includes its leading space so it only matches mid-sentence. The space is
        // swapped for a line break. Example: "Zet X. Test daarna Y" becomes "Zet X." and "Test
        // daarna Y" on separate lines.
        foreach (var splitPoint in new[]
        {
            " Test daarna ",
            " Test dezelfde ",
            " Test exact ",
            " Als dat ",
            " Als de auto ",
            " Als front ",
            " Als topsnelheid ",
            " Blijft ",
            " Wordt ",
            " Houd ",
            " Controleer na ",
            " Bij een bottoming",
            " Daarna ",
            " Gebruik daarna "
        })
        {
            formatted = formatted.Replace(splitPoint, Environment.NewLine + splitPoint.TrimStart(), StringComparison.Ordinal);
        }

        // A semicolon plus whitespace becomes a line break only when an imperative verb follows.
        // The lookahead keeps the verb itself. Example: "verlaag preload; test opnieuw" becomes
        // "verlaag preload" and "test opnieuw" on separate lines.
        formatted = Regex.Replace(
            formatted,
            @";\s+(?=(zet|test|maak|verhoog|verlaag|verminder|controleer|gebruik)\b)",
            Environment.NewLine,
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        return formatted;
    }

    /// <summary>
    /// Collects the cards with priority "Rijstijl". When there are none, it returns a single
    /// placeholder card, so the driving-style list is never empty.
    /// </summary>
    private static IReadOnlyList<AdviceCard> BuildDrivingStyleCards(IReadOnlyList<AdviceCard> adviceCards)
    {
        var cards = new List<AdviceCard>();

        foreach (var card in adviceCards)
        {
            if (string.Equals(card.Priority, "Rijstijl", StringComparison.OrdinalIgnoreCase))
            {
                cards.Add(card);
            }
        }

        if (cards.Count > 0)
        {
            return cards;
        }

        return
        [
            new AdviceCard
            {
                Priority = "Rijstijl",
                Title = "Geen harde rijstijltrigger gevonden",
                Summary = "De analyse vond geen herhaalde rem-stuur overlap of gasopbouw die direct gevolgd werd door duidelijke onbalans.",
                Why = "Dat betekent niet dat de ronde perfect is, maar de grootste correctiecluster lijkt eerder uit balans, griplimiet of setup te komen dan uit een duidelijke inputfout. Vergelijk dit na een nieuwe run met dezelfde setup.",
                Confidence = "Richting"
            }
        ];
    }

    /// <summary>
    /// Takes exactly the cards the driving-style list leaves out. The returned order is the
    /// optional damper baseline, then the start point, then the remaining advice cards in their
    /// original order.
    /// </summary>
    private static IReadOnlyList<AdviceCard> BuildSetupAdviceCards(IReadOnlyList<AdviceCard> adviceCards, IReadOnlyList<PhaseBreakdown> phaseBreakdown, IReadOnlyList<CorrectionEvent> events, RecordingData recording, SetupTuningIntent intent)
    {
        var cards = new List<AdviceCard>();
        foreach (var card in adviceCards)
        {
            if (!string.Equals(card.Priority, "Rijstijl", StringComparison.OrdinalIgnoreCase))
            {
                cards.Add(card);
            }
        }

        var roughnessBaseline = BuildTrackRoughnessBaselineAdvice(recording, intent);
        var startPoint = BuildSetupStartPoint(cards, phaseBreakdown, events, intent);
        return roughnessBaseline is null
            ? [startPoint, .. cards]
            : [roughnessBaseline, startPoint, .. cards];
    }

    private static AdviceCard? BuildTrackRoughnessBaselineAdvice(RecordingData recording, SetupTuningIntent intent)
    {
        // A baseline needs suspension advice to be allowed for this setup and at least some damper
        // values or setup entries to adjust.
        if (!CanUseSuspensionSetupAdvice(intent.Setup) ||
            (!intent.Setup.HasDamperValues && intent.Setup.Entries.Count == 0))
        {
            return null;
        }

        var roughness = AnalyzeTrackRoughness(recording);
        // Mixed tracks and thin data produce no baseline card.
        if (!roughness.HasEnoughData || roughness.Kind == TrackRoughnessKind.Mixed)
        {
            return null;
        }

        // Only Mixed and thin data are excluded above, so any roughness kind other than Rough is
        // treated and worded as smooth.
        var rough = roughness.Kind == TrackRoughnessKind.Rough;
        var adjustments = BuildDamperBaselineAdjustments(intent.Setup, rough);
        if (adjustments.Count == 0)
        {
            return null;
        }

        // Lists at most six damper steps; when more exist, one extra line tells the driver to
        // follow with the rest gradually.
        var adjustmentText = string.Join(Environment.NewLine, adjustments
            .Take(6)
            .Select(item => $"- {item.DisplayName}: {item.Current} -> {item.Target} clicks"));
        var remainder = adjustments.Count > 6
            ? Environment.NewLine + "- Daarna pas de overige vergelijkbare dempers in dezelfde richting, niet alles tegelijk."
            : "";
        var label = rough ? "hobbelig" : "smooth";
        var firstRead = rough
            ? "Geef de dempers eerst meer compliance voordat je curbs of losse bochten gaat finetunen."
            : "Zet de dempers eerst terug naar een strakker startgebied voordat je losse bochten gaat finetunen.";
        var nextStep = rough
            ? "Rijd daarna een nieuwe sessie met deze baseline. Vanaf die run gebruikt de tool weer kleine curb/corner-specifieke demperstappen."
            : "Rijd daarna een nieuwe sessie met deze baseline. Vanaf die run gebruikt de tool weer kleine correcties voor balans en individuele hobbels.";

        return new AdviceCard
        {
            Priority = "Startpunt",
            Title = rough ? "Rough-track baseline voor dempers" : "Smooth-track baseline voor dempers",
            Summary = $"De hele baan leest als {label}, niet alleen een losse curb. De huidige demperstand staat duidelijk buiten een passend startgebied.",
            Why = $"{firstRead}{Environment.NewLine}{adjustmentText}{remainder}{Environment.NewLine}{nextStep}",
            Confidence = roughness.Confidence
        };
    }

    /// <summary>
    /// The dominant phase is the one with the most events, with ties broken by higher average
    /// severity. First requires the breakdown to contain at least one row.
    /// </summary>
    private static AdviceCard BuildSetupStartPoint(IReadOnlyList<AdviceCard> setupCards, IReadOnlyList<PhaseBreakdown> phaseBreakdown, IReadOnlyList<CorrectionEvent> events, SetupTuningIntent intent)
    {
        var dominant = phaseBreakdown
            .OrderByDescending(item => item.Count)
            .ThenByDescending(item => item.AverageSeverity)
            .First();

        // Fallback order: a concrete card built from current setup values, then the first "Hoog"
        // or "Setup skill" card, then any card, then a generic "measure again" card.
        var concreteStartPoint = BuildConcreteSetupStartPoint(dominant, events, intent);
        if (concreteStartPoint is not null)
        {
            return concreteStartPoint;
        }

        // These are the non-driving-style advice cards. The roughness baseline is added only
        // afterwards, so it can never be picked here.
        var actionableCard = setupCards.FirstOrDefault(card => card.Priority is "Hoog" or "Setup skill")
            ?? setupCards.FirstOrDefault();
        if (actionableCard is not null)
        {
            return new AdviceCard
            {
                Priority = "Startpunt",
                Title = "Begin met deze setup-aanpassing",
                Summary = "Er is geen huidige setupwaarde beschikbaar, dus gebruik de eerste concrete richting uit de advieskaart hieronder.",
                Why = "Eerste richting: " + actionableCard.Why + " Test 1 wijziging en laad daarna opnieuw telemetry.",
                Confidence = actionableCard.Confidence
            };
        }

        return new AdviceCard
        {
            Priority = "Startpunt",
            Title = "Begin met opnieuw meten",
            Summary = "Er is geen duidelijke setup-wijziging met genoeg vertrouwen gevonden.",
            Why = dominant.Count == 0
                ? "Rijd een langere stint met dezelfde setup en laad daarna de iRacing .ibt telemetry. Zonder herhaald patroon is setup aanpassen vooral gokken."
                : "Het dominante patroon zit bij " + dominant.Label.ToLowerInvariant() + ", maar de setup-richting is nog te onzeker. Verzamel eerst een vergelijkbare run of wijzig maximaal 1 kleine stap.",
            Confidence = "Laag"
        };
    }

    private static AdviceCard? BuildConcreteSetupStartPoint(PhaseBreakdown dominant, IReadOnlyList<CorrectionEvent> events, SetupTuningIntent intent)
    {
        // A dominant phase with zero events means the whole run had no corrections, so no concrete
        // setup step is proposed.
        if (dominant.Count == 0)
        {
            return null;
        }

        // Labels are matched as exact strings. Unknown labels, and curb impacts on setups where
        // suspension advice is not allowed, return null so the caller falls back.
        return dominant.Label switch
        {
            "Accelereren" => BuildExitSetupStartPoint(intent),
            "Opschakelen" => BuildGearShiftSetupStartPoint(intent),
            "Remmen" => BuildEntrySetupStartPoint(intent),
            "Coast / neutraal" => BuildMidCornerSetupStartPoint(intent),
            "Curb / suspension" => CanUseSuspensionSetupAdvice(intent.Setup)
                ? BuildSuspensionImpactStartPoint(intent, events)
                : null,
            _ => null
        };
    }

    /// <summary>
    /// Tries each option in turn: a less aggressive power-locking step first, then a lower diff
    /// preload, then a rear damper step, and finally a generic text when the setup offers none of
    /// these.
    /// </summary>
    private static AdviceCard BuildGearShiftSetupStartPoint(SetupTuningIntent intent)
    {
        var locking = BuildPowerLockingStep(intent.Setup, SetupEffectDirection.Less);
        if (!string.IsNullOrWhiteSpace(locking))
        {
            return BuildStartPoint(
                locking,
                "De correcties vallen vaak vlak na opschakelen met veel gas. Dan is de power-side aandrijving vaak te agressief tijdens de korte load-wissel.",
                "Test dezelfde exit opnieuw. Wordt de auto rustiger maar mist hij drive, draai de stap half terug.");
        }

        if (intent.Setup.DiffPreloadNm is { } preload)
        {
            // Preload drops by 20 Nm but never below zero. Example: 60 Nm becomes 40 Nm, while 15
            // Nm becomes 0 Nm.
            var target = Math.Max(0, preload - 20);
            return BuildStartPoint(
                $"Zet diff preload van {preload} Nm naar {target} Nm",
                "De correcties vallen vaak vlak na opschakelen met veel gas. Dan komt de onrust eerder door de aandrijving tijdens de shift dan door het eerste gasmoment.",
                "Test dezelfde exit opnieuw. Wordt de auto rustiger maar mist hij drive, ga 10 Nm terug omhoog.");
        }

        var damper = BuildDamperStepAdvice(intent.Setup, rearFocused: true);
        return !string.IsNullOrWhiteSpace(damper)
            ? BuildStartPoint(
                damper,
                "De correcties vallen vaak vlak na opschakelen met veel gas. Een iets rustigere achterkant kan de korte load-wissel beter opvangen.",
                "Test dezelfde exit opnieuw. Als de auto daarna te veel beweegt, draai 1 click terug.")
            : BuildStartPoint(
                "Maak de aandrijving op power iets rustiger",
                "De correcties vallen vaak vlak na opschakelen met veel gas. Dit is geen gewone gas-opbouwfout.",
                "Test minder agressieve power-side diff of iets meer rear grip. Als setupknoppen beperkt zijn, schakel iets rechter of iets eerder.");
    }

    /// <summary>
    /// A concrete suspension event drives marker-specific advice first. Without one, Formula Vee
    /// gets a damper step that is not rear-focused, and every other car gets a rear-focused curb
    /// damper step.
    /// </summary>
    private static AdviceCard BuildSuspensionImpactStartPoint(SetupTuningIntent intent, IReadOnlyList<CorrectionEvent> events)
    {
        var representative = SelectRepresentativeSuspensionSetupEvent(events);
        if (representative is not null)
        {
            var markerAdvice = BuildMarkerSuspensionAdvice(intent, representative);
            var axle = ResolveSuspensionFocus(representative) switch
            {
                SuspensionAxleFocus.Front => "voorkant",
                SuspensionAxleFocus.Rear => "achterkant",
                _ => "as die de klap krijgt"
            };
            // Two or more bounces on either axle point to settling after the hit, so the text puts
            // rebound ahead of compression.
            var reason = representative.FrontSuspensionBounces >= 2 || representative.RearSuspensionBounces >= 2
                ? $"Dominante curb/suspension correcties laten natrillen zien aan de {axle}. Daarom krijgt rebound voorrang boven compression."
                : $"Dominante curb/suspension correcties vallen samen met een klap aan de {axle}.";

            return BuildStartPoint(
                markerAdvice,
                reason,
                "Test dezelfde curb opnieuw. Verander daarna pas compression, bump rubber gap of ride height als de harde klap blijft.");
        }

        if (IsFormulaVee(intent.Setup.CarPath))
        {
            var curbDamperStep = BuildCurbDamperStepAdvice(intent.Setup, rearFocused: false);
            return BuildStartPoint(
                string.IsNullOrWhiteSpace(curbDamperStep) ? "Test shock setting en ride height rond curbs" : curbDamperStep,
                "Dominante correcties vallen samen met curb/suspension impacts. Bij Formula Vee zijn shocks, ride height, camber/toe en rear spring rate de geldige knoppen; diff, TC, rear ARB en wing bestaan hier niet als oplossing.",
                "Begin met minder agressieve shock setting of iets meer ride-height marge als de auto op de curb grip verliest of wegstuitert. Test exact dezelfde curb opnieuw.");
        }

        var damper = BuildCurbDamperStepAdvice(intent.Setup, rearFocused: true);
        return BuildStartPoint(
            string.IsNullOrWhiteSpace(damper) ? "Maak de auto zachter over curbs" : damper,
            "Dominante correcties vallen samen met curb/suspension impacts. Dit is eerder platformcontrole dan een pure gas/remfout.",
            "Test eerst high-speed compression/rebound 1-2 clicks zachter aan de as die de klap krijgt. Bij een bottoming-driehoek: verhoog bump rubber gap of ride height marge.");
    }

    /// <summary>
    /// Only suspension-impact events that carry suspension context qualify; with none, the caller
    /// falls back to car-specific advice.
    /// </summary>
    private static CorrectionEvent? SelectRepresentativeSuspensionSetupEvent(IReadOnlyList<CorrectionEvent> events)
    {
        var suspensionEvents = events
            .Where(item => item.Phase == TelemetryPhase.SuspensionImpact)
            .Where(item => item.HasSuspensionContext)
            .ToList();
        if (suspensionEvents.Count == 0)
        {
            return null;
        }

        // Sorting on a boolean descending puts bouncing events first, with severity only breaking
        // ties. Example: a bouncing event with severity 0.4 wins over a single hit with severity
        // 0.9.
        return suspensionEvents
            .OrderByDescending(item => item.FrontSuspensionBounces >= 2 || item.RearSuspensionBounces >= 2)
            .ThenByDescending(item => item.PeakSeverity)
            .First();
    }
}
