/*
 * Turns driving-style advice cards and correction events into numbered markers on a track-map
 * canvas, and builds the title, summary and advice text shown for each event marker. Events are
 * thinned by lap-percent bucket and by phase before they are numbered. Markers share one list, and
 * each new position is nudged away from the markers already in it, so the order in which markers
 * are added changes where they land. Event advice is chosen by phase, with a detected elevation
 * change taking priority unless the phase is a gear shift. Setup values are read from snapshot
 * entries by key matching and averaged.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using SetupAdvisor.Models;

namespace SetupAdvisor.Services;

public sealed partial class TelemetryAnalysisService
{
    /// <summary>
    /// Adds one square marker per distinct lap position of each card that has map positions and a
    /// marker group, labelled R1, R2 and so on across all cards. If any card qualifies,
    /// canvasPoints must be non-empty, because First() throws on an empty sequence.
    /// </summary>
    private static void AddDrivingStyleTrackMapMarkers(
        List<TrackMapMarker> markers,
        IReadOnlyList<MapCanvasPoint> canvasPoints,
        IReadOnlyList<AdviceCard> drivingStyleCards)
    {
        // One counter runs across all cards, so labels are unique within one call. It starts at 1
        // however many markers the list already holds.
        var markerNumber = 1;
        foreach (var card in drivingStyleCards.Where(card => card.MapLapPercents.Count > 0 && !string.IsNullOrWhiteSpace(card.MapMarkerGroup)))
        {
            // Drops values outside 0–100, rounds each to an even percent and merges duplicates,
            // keeping at most eight positions per card. Math.Round rounds halves to even: 41.2 →
            // 20.6 → 21 → 42 and 42.7 → 21.35 → 21 → 42 give one marker at 42, while 41 → 20.5 →
            // 20 → 40. Averaging a group of equal keys just returns the key.
            var lapPercents = card.MapLapPercents
                .Where(value => value is >= 0 and <= 100)
                .Select(value => Math.Round(value / 2) * 2)
                .GroupBy(value => value)
                .Select(group => group.Average())
                .Take(8);

            foreach (var lapPercent in lapPercents)
            {
                // Picks the canvas point with the closest lap percent. OrderBy is stable, so on a
                // tie the earlier point in canvasPoints wins.
                var nearest = canvasPoints
                    .OrderBy(point => Math.Abs(point.LapPercent - lapPercent))
                    .First();
                // The overlap check also sees markers added earlier in this same loop, so cards
                // processed first keep their unshifted spot.
                var (offsetX, offsetY) = ResolveMarkerOffset(markers, nearest.X, nearest.Y);

                // Subtracting 9 stores the marker's corner rather than its centre.
                // ResolveMarkerOffset adds 9 back to compare centres, so the two numbers must
                // change together.
                markers.Add(new TrackMapMarker
                {
                    X = nearest.X - 9 + offsetX,
                    Y = nearest.Y - 9 + offsetY,
                    Label = "R" + markerNumber.ToString(CultureInfo.InvariantCulture),
                    Detail = $"{card.Title} rond {lapPercent:F0}% lap",
                    PhaseLabel = "Rijstijl",
                    MarkerKind = "Rijstijl",
                    MarkerGroup = card.MapMarkerGroup,
                    Shape = "Square",
                    Severity = 0,
                    Fill = "#F59E0B",
                    Stroke = "#07111F",
                    StrokeThickness = 2,
                    Opacity = 1,
                    AdviceTitle = $"{card.Title}: rond {lapPercent:F0}% lap",
                    AdviceSummary = FormatAdviceText(card.Summary),
                    AdviceWhy = FormatAdviceText(card.Why),
                    AdviceConfidence = card.Confidence
                });
                markerNumber++;
            }
        }
    }

    /// <summary>
    /// Keeps only events between 0 and 100 percent of the lap. It takes the strongest event per
    /// even-percent bucket and the twelve strongest of those. It then adds the strongest event of
    /// each phase that did not make that cut, so the result can exceed twelve by up to one event
    /// per phase. The final list is ordered by lap position, so marker numbers follow the lap.
    /// </summary>
    private static List<CorrectionEvent> SelectTrackMapMarkerEvents(IReadOnlyList<CorrectionEvent> events)
    {
        var mapped = events
            .Where(item => item.LapPercent is >= 0 and <= 100)
            .ToList();

        // Within a bucket and across buckets, OrderByDescending is stable, so an event that ties
        // on PeakSeverity keeps its input order.
        var selected = mapped
            .GroupBy(item => Math.Round(item.LapPercent / 2) * 2)
            .Select(group => group.OrderByDescending(item => item.PeakSeverity).First())
            .OrderByDescending(item => item.PeakSeverity)
            .Take(12)
            .ToList();

        foreach (var item in mapped
                     .GroupBy(item => item.Phase)
                     .Select(group => group.OrderByDescending(item => item.PeakSeverity).First()))
        {
            // Skips a phase winner that already won its lap bucket, so the same event is not
            // mapped twice.
            if (!selected.Contains(item))
            {
                selected.Add(item);
            }
        }

        // Phase breaks ties between events at the same lap percent, so numbering is repeatable for
        // equal positions.
        return selected
            .OrderBy(item => item.LapPercent)
            .ThenBy(item => item.Phase)
            .ToList();
    }

    /// <summary>
    /// Counts existing markers whose centres lie within 14 units on both axes, a square test rather
    /// than a circle. With none nearby the marker stays put. Otherwise the marker moves 14 units in
    /// a direction of count × 135°. One neighbour gives (−9.9, 9.9), two give (0, −14) and three
    /// give 405° = 45°, or (9.9, 9.9). Counts 1 to 8 give eight different directions, and a ninth
    /// neighbour repeats the first.
    /// </summary>
    private static (double OffsetX, double OffsetY) ResolveMarkerOffset(IReadOnlyList<TrackMapMarker> existingMarkers, double canvasX, double canvasY)
    {
        var nearbyCount = existingMarkers.Count(marker =>
        {
            // Stored markers hold corner coordinates, including any earlier offset, so 9 is added
            // back to get the centre that is compared with the new point.
            var existingX = marker.X + 9;
            var existingY = marker.Y + 9;
            return Math.Abs(existingX - canvasX) < 14 && Math.Abs(existingY - canvasY) < 14;
        });

        if (nearbyCount == 0)
        {
            return (0, 0);
        }

        var angle = nearbyCount * Math.PI * 0.75;
        const double radius = 14;
        return (Math.Cos(angle) * radius, Math.Sin(angle) * radius);
    }

    /// <summary>
    /// Builds the marker title, the plain-language summary, the setup advice and a fourth label.
    /// That label is "Middel" only for suspension impacts; the elevation path sets it to "Hoog" and
    /// every other phase uses "Richting". The location text shows the marker number and the lap
    /// percent rounded to a whole number.
    /// </summary>
    private static MarkerAdvice BuildMarkerAdvice(CorrectionEvent item, int markerNumber, SetupTuningIntent intent)
    {
        var location = $"Punt {markerNumber} rond {item.LapPercent:F0}% lap";
        // An elevation change overrides the phase-specific advice, except at a gear shift, where
        // the shift explanation is kept.
        if (item.TrackElevation.Kind != TrackElevationKind.None && item.Phase != TelemetryPhase.GearShift)
        {
            return BuildTrackElevationMarkerAdvice(item, location, intent);
        }

        // Any phase not listed here, including a coasting phase if one exists, falls through to
        // the mid-corner text.
        return item.Phase switch
        {
            TelemetryPhase.Braking => new MarkerAdvice(
                location + ": remmen of insturen",
                "De auto wordt hier onrustig terwijl je remt of net instuurt.",
                BuildMarkerBrakingAdvice(intent),
                "Richting"),
            TelemetryPhase.Accelerating => new MarkerAdvice(
                location + ": exit op gas",
                BuildMarkerThrottleSummary(item),
                BuildMarkerExitAdvice(intent),
                "Richting"),
            TelemetryPhase.GearShift => new MarkerAdvice(
                location + ": onrust na opschakelen",
                BuildMarkerGearShiftSummary(item),
                BuildMarkerGearShiftAdvice(intent),
                "Richting"),
            TelemetryPhase.SuspensionImpact => new MarkerAdvice(
                location + ": curb of hobbel",
                BuildMarkerSuspensionSummary(item),
                BuildMarkerSuspensionAdvice(intent, item),
                "Middel"),
            _ => new MarkerAdvice(
                location + ": midden in de bocht",
                "De auto wordt hier onrustig zonder duidelijke rem- of gastrigger.",
                BuildMarkerCoastAdvice(intent),
                "Richting")
        };
    }

    /// <summary>
    /// Treats every elevation kind other than Compression as a crest. The summary quotes the
    /// approach and departure grades, then adds a vertical-load sentence and a sentence naming the
    /// input the driver was making. Only a compression with suspected bottoming gets a concrete
    /// setup step; other cases get fixed text that asks for the pattern to repeat before anything
    /// changes.
    /// </summary>
    private static MarkerAdvice BuildTrackElevationMarkerAdvice(CorrectionEvent item, string location, SetupTuningIntent intent)
    {
        var track = item.TrackElevation;
        var compression = track.Kind == TrackElevationKind.Compression;
        var profileText = compression ? "compressie in het baanprofiel" : "crest / licht worden";
        // A magnitude of exactly 2 or less adds no vertical-load sentence.
        var impulse = track.VerticalAccelMagnitude is > 2
            ? " De verticale acceleratie bevestigt een duidelijke verticale belastingverandering."
            : "";
        var combined = item.Phase switch
        {
            TelemetryPhase.Braking => " Er wordt tegelijk geremd of ingestuurd.",
            TelemetryPhase.Accelerating => " Er wordt tegelijk gas opgebouwd.",
            TelemetryPhase.SuspensionImpact => " Er is ook een veringimpact zichtbaar.",
            _ => ""
        };

        var title = location + ": " + profileText;
        // P0 multiplies by 100 and uses the current culture because no format provider is given,
        // so a grade of 0.04 prints as about 4 % with culture-specific spacing.
        var summary =
            $"De correctie valt samen met een hellingswisseling: aanloop {track.ApproachGrade:P0}, uitloop {track.DepartureGrade:P0}." +
            impulse +
            combined;
        string advice;
        if (compression && HasBottomingSuspicion(item))
        {
            // Any bottoming focus other than Rear, including an unresolved one, gets the front
            // bump-rubber advice here.
            advice = ResolveBottomingFocus(item) == SuspensionAxleFocus.Rear
                ? BuildMarkerBumpRubberGapAdvice(intent.Setup, true)
                : BuildMarkerBumpRubberGapAdvice(intent.Setup, false);
        }
        else if (compression)
        {
            advice =
                "Dit punt belast de auto door de baangeometrie. Verander niet direct de dempers op basis van deze ene compressie. " +
                "Komt dit patroon op meerdere compressies terug, controleer dan eerst ride height en bump-rubber marge; pas daarna high-speed demping aan.";
        }
        else
        {
            advice =
                "Hier wordt de auto door de crest kort lichter. Behandel dit niet als een losse setupfout: vergelijk dezelfde correctie met en zonder gas/stuurinput. " +
                "Alleen als de auto ook op andere crests herhaaldelijk grip verliest, is compliance of reboundcontrole een setupkandidaat.";
        }

        return new MarkerAdvice(title, summary, advice, "Hoog");
    }

    private static bool HasBottomingSuspicion(CorrectionEvent item)
    {
        return item.FrontBottomingSuspected || item.RearBottomingSuspected;
    }

    /// <summary>
    /// Builds a bottoming-specific marker titled with the caller's label. A resolved axle gets the
    /// computed bump-rubber step, and an unresolved one gets a generic 1–2 mm suggestion. Every
    /// case then adds a ride-height follow-up.
    /// </summary>
    private static MarkerAdvice BuildBottomingMarkerAdvice(
        CorrectionEvent item,
        string label,
        SetupTuningIntent intent)
    {
        var focus = ResolveBottomingFocus(item);
        var focusText = focus switch
        {
            SuspensionAxleFocus.Front => "voorkant",
            SuspensionAxleFocus.Rear => "achterkant",
            _ => "voor- of achterkant"
        };
        // An unresolved focus still names front in the ride-height follow-up, even though the
        // summary text mentions either axle.
        var axlePrefix = focus == SuspensionAxleFocus.Rear ? "rear" : "front";
        var advice = focus switch
        {
            SuspensionAxleFocus.Front => BuildMarkerBumpRubberGapAdvice(intent.Setup, false),
            SuspensionAxleFocus.Rear => BuildMarkerBumpRubberGapAdvice(intent.Setup, true),
            _ => "Begin met bump rubber gap aan de as die de curb raakt: geef 1-2 mm meer marge. Test dezelfde curb opnieuw."
        };

        return new MarkerAdvice(
            $"{label}: bottoming verdacht rond {item.LapPercent:F0}% lap",
            $"De shockdata wijst erop dat de {focusText} rond deze curb/hobbel kort tegen het einde van de travel of bump rubber kan lopen.",
            advice +
                $" Als dit punt daarna nog hard blijft slaan, test daarna pas {axlePrefix} ride height +1 mm. Wordt de klap zachter, dan was bump rubber gap waarschijnlijk de betere eerste richting.",
            "Richting");
    }

    /// <summary>
    /// With a known brake bias it proposes a step of +0.3 rounded to one decimal, so 56.2 becomes
    /// 56.5. Without one it returns a direction-only suggestion.
    /// </summary>
    private static string BuildMarkerBrakingAdvice(SetupTuningIntent intent)
    {
        if (intent.Setup.BrakeBiasPercent is { } brakeBias)
        {
            var next = RoundToTenth(brakeBias + 0.3);
            return $"Test brake bias {brakeBias:F1}% -> {next:F1}%. Wordt de achterkant rustiger maar krijg je meer onderstuur of front lock, draai deze stap terug.";
        }

        return "Test iets meer brake bias naar voren. Blijft het probleem, kijk daarna naar diff coast/preload, rear toe-in of minder agressieve rear rebound.";
    }

    /// <summary>
    /// Tries each knob in order and returns the first usable step: less power-side diff locking,
    /// then a smaller rear drive split, then a softer rear ARB, then a generic sentence. An empty
    /// or whitespace result from a step builder means that knob is not available.
    /// </summary>
    private static string BuildMarkerExitAdvice(SetupTuningIntent intent)
    {
        var powerLockStep = BuildPowerLockingStep(intent.Setup, SetupEffectDirection.Less);
        if (!string.IsNullOrWhiteSpace(powerLockStep))
        {
            return $"{powerLockStep}. Als de auto rustiger wordt maar te lui uit de bocht komt, draai de stap half terug.";
        }

        var driveSplitStep = BuildRearDriveSplitStep(intent.Setup, SetupEffectDirection.Less);
        if (!string.IsNullOrWhiteSpace(driveSplitStep))
        {
            return $"{driveSplitStep}. Dit maakt een AWD-auto rustiger op power; draai terug als power-understeer toeneemt.";
        }

        if (intent.Setup.RearArb is { } rearArb)
        {
            // If BuildArbStepAdvice returns null, the fallback lowers the current rear ARB by one
            // with a floor of 1, so 4 → 3 and 1 stays 1.
            return
                $"{BuildArbStepAdvice(intent.Setup, true, false) ?? $"Test rear ARB {rearArb} -> {Math.Max(1, rearArb - 1)}"}. " +
                "Als mid-corner daarna te lui wordt, draai terug en kijk naar diff of dempers.";
        }

        return "Test minder agressieve power-side diff of iets meer rear grip. Gebruik TC alleen als snelle check; los het daarna liever mechanisch op.";
    }

    private static string BuildMarkerThrottleSummary(CorrectionEvent item)
    {
        // Up to 0.05 s, including negative values, counts as during throttle build-up, and a
        // larger value is quoted in seconds. A missing value uses a looser wording. PeakThrottle
        // is printed with P0, so a fraction such as 0.85 shows as 85 %.
        var throttle = item.SecondsSinceThrottleBuild is { } seconds
            ? seconds > 0.05
                ? $"ongeveer {item.SecondsSinceThrottleBuild.Value:F1}s na het opbouwen van gas"
                : "tijdens het opbouwen van gas"
            : "bij het opbouwen van gas";
        // A gear of zero or less is left out of the sentence.
        var gear = item.PeakGear > 0 ? $" in versnelling {item.PeakGear}" : "";
        return $"De auto wordt hier onrustig {throttle}. Op het piekmoment staat throttle rond {item.PeakThrottle:P0}{gear}.";
    }

    private static string BuildMarkerGearShiftSummary(CorrectionEvent item)
    {
        // Within ±0.05 s of the shift counts as on the shift. A negative value means before the
        // shift and is printed as its absolute value, so −0.3 reads as 0.3 s before.
        var shiftTiming = item.SecondsSinceGearShift is { } timing
            ? timing switch
            {
                < -0.05 => $"ongeveer {Math.Abs(item.SecondsSinceGearShift.Value):F1}s voor een schakelmoment",
                > 0.05 => $"ongeveer {item.SecondsSinceGearShift.Value:F1}s na een schakelmoment",
                _ => "op het schakelmoment"
            }
            : "rond een schakelmoment";
        var gear = item.PeakGear > 0 ? $" in versnelling {item.PeakGear}" : "";

        return $"Je zit hier al hoog op gas ({item.PeakThrottle:P0}){gear} en de correctie valt {shiftTiming}.";
    }

    /// <summary>
    /// Less power-side locking comes first, then the damper step from BuildDamperStepAdvice with
    /// its flag set to true, then generic driving advice when neither builder returns text.
    /// </summary>
    private static string BuildMarkerGearShiftAdvice(SetupTuningIntent intent)
    {
        var powerLockStep = BuildPowerLockingStep(intent.Setup, SetupEffectDirection.Less);
        if (!string.IsNullOrWhiteSpace(powerLockStep))
        {
            return $"{powerLockStep}. Dit maakt de aandrijving minder fel tijdens de shift. Als de auto daarna te lui uitkomt, draai de stap half terug.";
        }

        var damperStep = BuildDamperStepAdvice(intent.Setup, true);
        if (!string.IsNullOrWhiteSpace(damperStep))
        {
            return $"{damperStep}. Dit kan helpen als de achterkant bij de shift kort ontlast en daarna scherp terugkomt.";
        }

        return "Test minder agressieve power-side diff of iets meer rear grip. Als setupknoppen beperkt zijn: schakel iets rechter of kort iets eerder, zodat de auto minder load heeft tijdens de shift.";
    }

    /// <summary>
    /// Without suspension context it returns one fixed sentence. Otherwise it names the axle the
    /// shock data points to. It adds a lingering-oscillation sentence only when that same axle
    /// bounced at least twice, and a bottoming sentence when either axle is suspected.
    /// </summary>
    private static string BuildMarkerSuspensionSummary(CorrectionEvent item)
    {
        if (!item.HasSuspensionContext)
        {
            return "De correctie valt samen met een klap door de vering.";
        }

        var focus = ResolveSuspensionFocus(item);
        var focusText = focus switch
        {
            SuspensionAxleFocus.Front => "voorkant",
            SuspensionAxleFocus.Rear => "achterkant",
            _ => "voor- en achterkant"
        };
        var bounceText = item.FrontSuspensionBounces >= 2 && focus == SuspensionAxleFocus.Front
            ? " De voorkant blijft daarna ook natrillen."
            : item.RearSuspensionBounces >= 2 && focus == SuspensionAxleFocus.Rear
                ? " De achterkant blijft daarna ook natrillen."
                : "";
        var bottomText = HasBottomingSuspicion(item)
            ? $" Bottoming/bump rubber is verdacht aan de {(ResolveBottomingFocus(item) == SuspensionAxleFocus.Front ? "voorkant" : ResolveBottomingFocus(item) == SuspensionAxleFocus.Rear ? "achterkant" : "auto")}."
            : "";

        return $"De correctie valt samen met een curb/hobbel. De shock-data wijst vooral naar de {focusText}.{bounceText}{bottomText}";
    }

    /// <summary>
    /// Checks the steps in a fixed order. It first returns a knob-free text when the car has no
    /// usable suspension settings. Suspected bottoming on a resolved axle gets bump-rubber advice,
    /// while an unresolved bottoming axle falls through. Repeated bouncing on the focused axle gets
    /// rebound first, with compression as an optional second step. After that comes high-speed
    /// compression, and last a per-axle text saying no step was found.
    /// </summary>
    private static string BuildMarkerSuspensionAdvice(SetupTuningIntent intent, CorrectionEvent item)
    {
        if (!CanUseSuspensionSetupAdvice(intent.Setup))
        {
            return "Deze auto heeft geen bruikbare suspension/demperknoppen in de database. " +
                   "Behandel dit als rijlijn/curbkeuze of gebruik beschikbare balansknoppen zoals diff coast/preload, brake bias of ride height als die in de setup staan.";
        }

        var focus = ResolveSuspensionFocus(item);
        // rearFocused, not focus, picks the axle for the rebound and compression step builders,
        // while the axle words in the text come from focus.
        var rearFocused = IsRearSuspensionFocused(item, focus);
        if (HasBottomingSuspicion(item))
        {
            var bottomingFocus = ResolveBottomingFocus(item);
            if (bottomingFocus == SuspensionAxleFocus.Front)
            {
                return BuildMarkerBumpRubberGapAdvice(intent.Setup, false);
            }
            if (bottomingFocus == SuspensionAxleFocus.Rear)
            {
                return BuildMarkerBumpRubberGapAdvice(intent.Setup, true);
            }
        }

        // An unresolved focus never counts as bouncing, so it skips straight to the compression
        // path.
        var focusedBounce = focus == SuspensionAxleFocus.Front
            ? item.FrontSuspensionBounces >= 2
            : focus == SuspensionAxleFocus.Rear
                ? item.RearSuspensionBounces >= 2
                : false;

        if (focusedBounce)
        {
            var reboundAdvice = BuildReboundControlStepAdvice(intent.Setup, rearFocused);
            if (!string.IsNullOrWhiteSpace(reboundAdvice))
            {
                var axleText = focus == SuspensionAxleFocus.Rear ? "achterkant" : "voorkant";
                var pairedCompressionAdvice = BuildCurbDamperStepAdvice(intent.Setup, rearFocused);
                // The second step is shown only when a compression step exists and differs from
                // the rebound text, so the same advice is not printed twice.
                var secondStep = !string.IsNullOrWhiteSpace(pairedCompressionAdvice)
                    && pairedCompressionAdvice != reboundAdvice
                    ? $"{Environment.NewLine}2. Als de {axleText} daarna nog steeds hard van de curb afstuitert: {pairedCompressionAdvice}."
                    : "";
                return
                    $"1. Voor het natrillen: {reboundAdvice}. Test dezelfde curb opnieuw.{secondStep}" +
                    $"{Environment.NewLine}Houd elke wijziging alleen als die apart verbetering geeft. Draai 1 click terug als de auto te strak of nerveus wordt.";
            }
        }

        // Reached when there was no focused bounce, or when bouncing was seen but no rebound step
        // was available.
        var compressionAdvice = BuildCurbDamperStepAdvice(intent.Setup, rearFocused);
        if (!string.IsNullOrWhiteSpace(compressionAdvice))
        {
            var reboundAdvice = BuildReboundControlStepAdvice(intent.Setup, rearFocused);
            var reboundFollowUp =
                !string.IsNullOrWhiteSpace(reboundAdvice)
                && focus == SuspensionAxleFocus.Front
                && item.FrontSuspensionBounces >= 2
                    ? $" Als de harde klap weg is maar de voorkant nog blijft natrillen, test daarna {reboundAdvice}."
                    : !string.IsNullOrWhiteSpace(reboundAdvice)
                        && focus == SuspensionAxleFocus.Rear
                        && item.RearSuspensionBounces >= 2
                            ? $" Als de harde klap weg is maar de achterkant nog blijft natrillen, test daarna {reboundAdvice}."
                            : "";
            return
                $"{compressionAdvice}. Test dezelfde curb opnieuw.{reboundFollowUp} Als de auto daarna te veel beweegt of aero-onrust krijgt, draai 1 click terug.";
        }

        // The "when focusedBounce" arms are reached only when both the rebound and the compression
        // builders returned nothing for a bouncing axle.
        return focus switch
        {
            SuspensionAxleFocus.Front when focusedBounce =>
                "Front rebound lijkt al aan de grens of is niet veilig te wijzigen volgens de auto database. Test dezelfde curb opnieuw met iets minder curb/stuurhoek.",
            SuspensionAxleFocus.Front =>
                "Front high-speed compression lijkt al aan de grens of is niet veilig te wijzigen volgens de auto database. Test dezelfde curb opnieuw met iets minder curb/stuurhoek.",
            SuspensionAxleFocus.Rear when focusedBounce =>
                "Rear rebound lijkt al aan de grens of is niet veilig te wijzigen volgens de auto database. Test dezelfde curb opnieuw met iets minder curb/stuurhoek.",
            SuspensionAxleFocus.Rear =>
                "Rear high-speed compression lijkt al aan de grens of is niet veilig te wijzigen volgens de auto database. Test dezelfde curb opnieuw met iets minder curb/stuurhoek.",
            _ =>
                "Geen veilige demperstap gevonden in de auto database. Test dezelfde curb opnieuw met iets minder curb/stuurhoek."
        };
    }

    /// <summary>
    /// Reads the current gap as the average of the left and right corner entries, or the axle-level
    /// entry, and suggests adding 2 mm. Left 10 and right 12 give 11, shown as "11 -&gt; 13 mm". If
    /// no gap entry is found, it suggests 1–2 mm without numbers. Ride height and high-speed
    /// compression are offered only as later steps.
    /// </summary>
    private static string BuildMarkerBumpRubberGapAdvice(
        SetupSnapshot setup,
        bool rearFocused)
    {
        var axle = rearFocused ? "rear" : "front";
        var currentGap = rearFocused
            ? AverageSetupEntryValue(setup, "chassisLeftRearBumpRubberGap", "chassisRightRearBumpRubberGap", "rearBumpRubberGap")
            : AverageSetupEntryValue(setup, "chassisLeftFrontBumpRubberGap", "chassisRightFrontBumpRubberGap", "frontBumpRubberGap");
        var nextGap = currentGap is { } value
            ? $"Begin met {axle} bump rubber gap: {value:F0} -> {value + 2:F0} mm"
            : $"Begin met {axle} bump rubber gap: geef 1-2 mm meer marge";

        return
            $"{nextGap}. Dit is de bump-stop marge in iRacing en verandert balans/drag minder dan ride height. " +
            $"Test dezelfde curb opnieuw. Blijft de auto de grond raken, verhoog daarna pas {axle} ride height 1 mm. " +
            $"Raakt hij niet de grond of bump rubber, maak {axle} high-speed compression 1-2 clicks zachter.";
    }

    /// <summary>
    /// Returns the average of the first number found in each matched entry, or null when no key
    /// yields a parsable number. A single match is returned as is, so only a left-side gap gives
    /// that value.
    /// </summary>
    private static double? AverageSetupEntryValue(SetupSnapshot setup, params string[] keys)
    {
        List<double> values = [];
        List<SetupSnapshotEntry> used = [];
        foreach (var key in keys)
        {
            var wanted = NormalizeSetupText(key);
            // Matches on the exact key, or on normalised text contained either way round. A loose
            // match can pick up an entry that is not the one meant. An entry already read for an
            // earlier key is not read again.
            var entry = setup.Entries.Where(item => !used.Contains(item)).FirstOrDefault(item =>
            {
                var haystack = NormalizeSetupText($"{item.Key} {item.DisplayName}");
                return string.Equals(item.Key, key, StringComparison.OrdinalIgnoreCase)
                    || haystack == wanted
                    || haystack.Contains(wanted, StringComparison.OrdinalIgnoreCase)
                    || wanted.Contains(haystack, StringComparison.OrdinalIgnoreCase);
            });
            if (entry is null)
            {
                continue;
            }

            // The entry is marked as used even when its value does not parse, so a later key
            // cannot fall back to it.
            used.Add(entry);
            // Commas become dots before matching, so "12,5 mm" reads as 12.5. A grouped number
            // such as "1,234" would read as 1.234. Only the first signed number in the text is
            // taken.
            var match = Regex.Match(
                entry.ValueText.Replace(',', '.'),
                @"[+-]?\d+(?:\.\d+)?",
                RegexOptions.CultureInvariant);
            if (match.Success && double.TryParse(
                    match.Value,
                    NumberStyles.Float,
                    CultureInfo.InvariantCulture,
                    out var value))
            {
                values.Add(value);
            }
        }

        // Entries that matched but held no number add nothing, so they do not pull the average
        // toward zero.
        return values.Count == 0 ? null : values.Average();
    }
}
