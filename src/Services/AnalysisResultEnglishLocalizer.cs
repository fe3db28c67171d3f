/*
 * Builds an English copy of an analysis result whose display texts are Dutch. The Translate
 * overloads walk the result tree and rebuild each nested object. Most text fields go through
 * TranslateText. Numbers, coordinates, styling, group keys and a few labels are copied across as
 * they are. TranslateText runs in a fixed order: whole Dutch sentences that carry numbers, then
 * lap numbers, then the phrase list from longest to shortest, then patterns for sentences the list
 * has only partly rewritten, and last the decimal-comma and spacing cleanup. The only shared state
 * is the read-only Replacements array, so no call depends on an earlier one.
 */
using System.Text.RegularExpressions;
using SetupAdvisor.Models;

namespace SetupAdvisor.Services;

/// <summary>
/// A static class with no mutable state. Every Translate overload returns a new object and only
/// reads the one it is given. The several Translate overloads differ only in parameter type. In
/// calls such as Select(Translate), the compiler picks the overload that matches the list's element
/// type.
/// </summary>
internal static class AnalysisResultEnglishLocalizer
{
    /// <summary>
    /// Entry point for a whole result. The recording title and subtitle are copied untranslated,
    /// and so are all counts, rates, severity and speed. The summary, dominant pattern and
    /// confidence texts are translated one by one. Each of the four card and phase lists is rebuilt
    /// element by element. The lists and the TrackMap and FullThrottle objects must not be null,
    /// because Select and the nested Translate calls dereference them directly.
    /// </summary>
    public static AnalysisResult Translate(AnalysisResult result)
    {
        // Each text field is translated on its own. A sentence pattern can only match text that
        // sits inside a single field, not text that is split across two fields.
        return new AnalysisResult
        {
            RecordingTitle = result.RecordingTitle,
            RecordingSubtitle = result.RecordingSubtitle,
            SummaryText = TranslateText(result.SummaryText),
            DominantPattern = TranslateText(result.DominantPattern),
            ConfidenceText = TranslateText(result.ConfidenceText),
            TotalSamples = result.TotalSamples,
            CorrectionEvents = result.CorrectionEvents,
            EventRatePerMinute = result.EventRatePerMinute,
            PeakSeverity = result.PeakSeverity,
            AverageSpeedKph = result.AverageSpeedKph,
            PhaseBreakdown = result.PhaseBreakdown.Select(Translate).ToList(),
            AdviceCards = result.AdviceCards.Select(Translate).ToList(),
            DrivingStyleCards = result.DrivingStyleCards.Select(Translate).ToList(),
            SetupAdviceCards = result.SetupAdviceCards.Select(Translate).ToList(),
            TrackMap = Translate(result.TrackMap),
            FullThrottle = Translate(result.FullThrottle)
        };
    }

    /// <summary>
    /// A phase label such as "Remmen" becomes "Braking", and "Midden bocht" becomes "Mid-corner".
    /// Guidance and map hint texts go through the same pipeline. Count, share and average severity
    /// are numbers and pass through unchanged.
    /// </summary>
    private static PhaseBreakdown Translate(PhaseBreakdown item)
    {
        // The returned PhaseBreakdown is a new instance, so the Dutch item in the source list
        // keeps its original text.
        return new PhaseBreakdown
        {
            Label = TranslateText(item.Label),
            Count = item.Count,
            Share = item.Share,
            AverageSeverity = item.AverageSeverity,
            Guidance = TranslateText(item.Guidance),
            MapHint = TranslateText(item.MapHint)
        };
    }

    /// <summary>
    /// Public, so a single advice card can be translated outside a full result. Priority values
    /// such as "Hoog", "Middel" and "Laag" become "High", "Medium" and "Low" through the word list.
    /// </summary>
    public static AdviceCard Translate(AdviceCard card)
    {
        // MapMarkerGroup and MapLapPercents are not translated. TrackMapMarker.MarkerGroup is also
        // copied untranslated, so a card and the markers share the same group values after
        // translation, just as before it.
        return new AdviceCard
        {
            Priority = TranslateText(card.Priority),
            Title = TranslateText(card.Title),
            Summary = TranslateText(card.Summary),
            Why = TranslateText(card.Why),
            Confidence = TranslateText(card.Confidence),
            MapMarkerGroup = card.MapMarkerGroup,
            MapLapPercents = card.MapLapPercents
        };
    }

    /// <summary>
    /// Only the status text is translated. HasMap and PathData are copied as they are, so the drawn
    /// track outline is identical in both languages. Each marker in the list is rebuilt by the
    /// marker overload.
    /// </summary>
    private static TrackMapResult Translate(TrackMapResult trackMap)
    {
        // A status such as "Geen trackmap: er is te weinig bruikbare warme telemetrie." matches a
        // full entry in the phrase list. Longer entries are applied before shorter ones, so the
        // whole sentence is replaced at once and not word by word.
        return new TrackMapResult
        {
            HasMap = trackMap.HasMap,
            StatusText = TranslateText(trackMap.StatusText),
            PathData = trackMap.PathData,
            Markers = trackMap.Markers.Select(Translate).ToList()
        };
    }

    /// <summary>
    /// The marker's own Label, kind, group, shape and every colour, stroke and opacity value are
    /// kept. Only the detail, phase label and the four advice texts are translated.
    /// </summary>
    private static TrackMapMarker Translate(TrackMapMarker marker)
    {
        // The advice texts on a marker go through the same TranslateText as the fields of an
        // AdviceCard, and that method is deterministic. The same Dutch advice therefore yields the
        // same English text on a card and on its marker.
        return new TrackMapMarker
        {
            X = marker.X,
            Y = marker.Y,
            Label = marker.Label,
            Detail = TranslateText(marker.Detail),
            PhaseLabel = TranslateText(marker.PhaseLabel),
            MarkerKind = marker.MarkerKind,
            MarkerGroup = marker.MarkerGroup,
            Shape = marker.Shape,
            Severity = marker.Severity,
            Fill = marker.Fill,
            Stroke = marker.Stroke,
            StrokeThickness = marker.StrokeThickness,
            Opacity = marker.Opacity,
            AdviceTitle = TranslateText(marker.AdviceTitle),
            AdviceSummary = TranslateText(marker.AdviceSummary),
            AdviceWhy = TranslateText(marker.AdviceWhy),
            AdviceConfidence = TranslateText(marker.AdviceConfidence)
        };
    }

    /// <summary>
    /// The summary and the track type label are translated, and the overall share stays numeric. A
    /// track type such as "veel volgas / low-downforce gevoelig" is replaced whole by "lots of full
    /// throttle / low-downforce sensitive", because that longer entry runs before any shorter word
    /// in it.
    /// </summary>
    private static FullThrottleAnalysis Translate(FullThrottleAnalysis fullThrottle)
    {
        // The Laps list is rebuilt through the lap overload, so every lap label and track type in
        // it is translated separately.
        return new FullThrottleAnalysis
        {
            SummaryText = TranslateText(fullThrottle.SummaryText),
            TrackType = TranslateText(fullThrottle.TrackType),
            OverallShare = fullThrottle.OverallShare,
            Laps = fullThrottle.Laps.Select(Translate).ToList()
        };
    }

    /// <summary>
    /// A lap label of the form "Ronde 4" becomes "Lap 4" through the lap-number patterns in
    /// TranslateText. FullThrottleText is copied untranslated, and IsFastest keeps its flag.
    /// </summary>
    private static LapFullThrottleMetric Translate(LapFullThrottleMetric lap)
    {
        // TrackType here uses the same phrase entries as FullThrottleAnalysis.TrackType, so a lap
        // and the whole analysis show matching English labels.
        return new LapFullThrottleMetric
        {
            Label = TranslateText(lap.Label),
            FullThrottleText = lap.FullThrottleText,
            TrackType = TranslateText(lap.TrackType),
            IsFastest = lap.IsFastest
        };
    }

    /// <summary>
    /// Translates one text field in several passes over the whole string. Each pass works on the
    /// output of the one before it, so the order of the passes matters. The returned text also has
    /// its decimal commas and spacing normalised, even when no Dutch word in it was found.
    /// </summary>
    private static string? TranslateText(string? text)
    {
        // Null, empty and whitespace-only input skips every pass.
        if (string.IsNullOrWhiteSpace(text))
        {
            // The value is returned exactly as given: null stays null, and whitespace is not
            // trimmed, unlike the trimmed result of the other path.
            return text;
        }

        // The sentence patterns run first because they match the raw Dutch wording. Once the word
        // list has run, pieces such as "van" become "of", "rond" becomes "around" and "Wordt de
        // auto" becomes "If the car becomes", and those full sentences no longer match.
        var translated = TranslateDynamicPhrases(text);

        // This maps a lap number to "lap N", and a capitalised one to "Lap N". It runs before the
        // word list, which would otherwise have turned "Ronde" into "Lap" already.
        translated = Regex.Replace(
            translated,
            @"\bronde\s+(\d+)\b",
            "lap $1",
            RegexOptions.CultureInvariant);

        // Runs with IgnoreCase, but lowercase "ronde 3" has already been handled by the
        // case-sensitive step before it. In practice it catches "Ronde 3" and other
        // capitalisations such as "RONDE 7", and each becomes "Lap 3" or "Lap 7".
        translated = Regex.Replace(
            translated,
            @"\bRonde\s+(\d+)",
            "Lap $1",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        // OrderByDescending is a stable sort, so entries of equal length keep their array order,
        // and the sorted order is computed again on each call. Longest-first lets "Vergelijking
        // met vorige telemetry" become "Comparison with previous telemetry" whole. Shorter first,
        // "Vergelijking" would already have produced "Comparison met vorige telemetry". An entry
        // listed twice, such as "voor", runs a second time but finds no whole word left.
        foreach (var (dutch, english) in Replacements.OrderByDescending(item => item.Dutch.Length))
        {
            // The match ignores case and is limited to whole words, so a short entry such as
            // "voor" is not replaced inside a longer word such as "voordat". The English side is
            // inserted as written, whatever the case of the matched text. Entries whose two sides
            // are the same, and entries that do not occur at all, are skipped before any pattern
            // is built, so the text keeps its own case there.
            if (dutch == english || !translated.Contains(dutch, StringComparison.OrdinalIgnoreCase))
            {
                // Contains is a plain substring test. An entry found only inside a longer word,
                // such as "voor" in "voordat", still goes on to the regex, which then finds no
                // whole-word match and leaves the text as it was.
                continue;
            }

            // Lookarounds are used in place of \b because many entries start or end with
            // punctuation, such as "Probeer eerst:" or "Geen patroon.". After a full stop followed
            // by a space there is no \b boundary, so \b would fail there. Regex.Escape makes
            // characters such as "." and "(" literal. The English side is a replacement pattern,
            // so a "$" in it would be read as a substitution token.
            translated = Regex.Replace(
                translated,
                $@"(?<!\w){Regex.Escape(dutch)}(?!\w)",
                english,
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        }

        // "keer" has no entry of its own in the word list, so a count followed by "keer" is still
        // Dutch at this point. For example "4 keer" becomes "4 times". Where a longer entry
        // beginning with "keer" has matched, the number already reads "N times" and this step
        // finds nothing.
        translated = Regex.Replace(
            translated,
            @"\b(\d+)\s+keer\b",
            "$1 times",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        // Handles the unstable-after-throttle sentence in a form where the opening and "rond" are
        // already English but the middle is still Dutch. Its output is the same text as the first
        // pattern in TranslateDynamicPhrases. The seconds capture may hold a decimal comma, and
        // the digit-comma step further down turns it into a dot.
        translated = Regex.Replace(
            translated,
            @"The car becomes unstable here ongeveer (?<seconds>[\d.,]+)s na het opbouwen van gas\. Op het piekmoment staat throttle around (?<throttle>\d+)% in versnelling (?<gear>\d+)\.",
            "The car becomes unstable here about ${seconds}s after throttle application. Peak throttle is about ${throttle}% in gear ${gear}.",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        // This is the diff preload sentence after the word list has partly rewritten it ("als de
        // auto" to "If the car", "Wordt de auto" to "If the car becomes", "lui" to "lazy"). The
        // output is identical to the matching pattern in TranslateDynamicPhrases, so both routes
        // give the same text.
        translated = Regex.Replace(
            translated,
            @"Test diff preload (?<current>[-\d.,]+) Nm -> (?<target>[-\d.,]+) Nm If the car vooral grip verliest zodra rem en gas los zijn\.(?<gap>\s+)If the car becomes te lazy, ga (?<step>[-\d.,]+) Nm terug\.",
            "Test diff preload from ${current} Nm to ${target} Nm if the car mainly loses grip once brake and throttle are released.${gap}If the car becomes too lazy, go back ${step} Nm.",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        // This is the settings pattern for text where "zet" has already become "Set" and "van" has
        // become "of". The lazy setting group takes the shortest name before " of <number>
        // <unit>". For example, "Set rear ARB of 3 mm naar 2 mm" becomes "Set rear ARB from 3 mm
        // to 2 mm". Units are mm, Nm, %, clicks and degrees ("graden" after the word list); the
        // unit after the current value may be left out, as in "of 40 naar 37 clicks", and "%" may
        // follow the number directly.
        translated = Regex.Replace(
            translated,
            @"\bSet (?<setting>.+?) of (?<current>[-\d.,]+)(?<unit> ?(?:mm|Nm|%|clicks|degrees))? naar (?<target>[-\d.,]+)(?<targetUnit> ?(?:mm|Nm|%|clicks|degrees))",
            "Set ${setting} from ${current}${unit} to ${target}${targetUnit}",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        // Only a comma with a digit on both sides is changed, so a decimal comma in any captured
        // value becomes a dot: "1,5 mm" becomes "1.5 mm" and "-2,5%" becomes "-2.5%". A comma
        // followed by a space, as in a list, is left alone. This runs after all sentence patterns,
        // so their captured numbers are normalised too.
        translated = Regex.Replace(translated, @"(?<=\d),(?=\d)", ".", RegexOptions.CultureInvariant);
        // Whitespace before a comma or full stop is removed when no word follows the mark. This
        // cleans up gaps left by the replacements, so "lap 3 ." becomes "lap 3.", while "Deze
        // .ibt" keeps its space.
        translated = Regex.Replace(translated, @"\s+([,.])(?!\w)", "$1", RegexOptions.CultureInvariant);
        // Runs of two or more spaces or tabs are collapsed to one space. Line breaks are kept,
        // because the analysis breaks card texts into lines.
        translated = Regex.Replace(translated, @"[^\S\r\n]{2,}", " ", RegexOptions.CultureInvariant);
        // Trim also removes any leading or trailing line breaks. The result can therefore differ
        // from the input even when nothing in it was Dutch.
        return translated.Trim();
    }

    /// <summary>
    /// Rewrites whole Dutch sentences that carry measured values. A fixed phrase entry cannot match
    /// these, because the numbers change from run to run. Each pattern copies its numbers through
    /// named groups, and the translated text then continues through the rest of TranslateText.
    /// </summary>
    private static string TranslateDynamicPhrases(string text)
    {
        // "De auto wordt hier onrustig ongeveer 0,4s na het opbouwen van gas. Op het piekmoment
        // staat throttle rond 85% in versnelling 3." becomes "The car becomes unstable here about
        // 0,4s after throttle application. Peak throttle is about 85% in gear 3.", and the comma
        // becomes a dot later. The throttle and gear captures accept digits only, so a value such
        // as "85,5%" does not match here and is left to the later passes.
        var translated = Regex.Replace(
            text,
            @"De auto wordt hier onrustig ongeveer (?<seconds>[\d.,]+)s na het opbouwen van gas\. Op het piekmoment staat throttle rond (?<throttle>\d+)% in versnelling (?<gear>\d+)\.",
            "The car becomes unstable here about ${seconds}s after throttle application. Peak throttle is about ${throttle}% in gear ${gear}.",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        // The current and target captures allow a minus sign, so negative values such as "-2,5%"
        // are kept. The analysis puts a line break before "Wordt"; the gap keeps it.
        translated = Regex.Replace(
            translated,
            @"Test brake bias (?<current>[-\d.,]+)% -> (?<target>[-\d.,]+)%\.(?<gap>\s+)Wordt de achterkant rustiger maar krijg je meer onderstuur of front lock, draai deze stap terug\.",
            "Test brake bias from ${current}% to ${target}%.${gap}If the rear becomes calmer but you get more understeer or front lock, revert this step.",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        // The step value comes from the text, not from a constant. The fixed sentence in
        // Replacements that says "add 10 Nm back" is a separate entry. The analysis puts a line
        // break before "Wordt"; the gap keeps it.
        translated = Regex.Replace(
            translated,
            @"Test diff preload (?<current>[-\d.,]+) Nm -> (?<target>[-\d.,]+) Nm als de auto vooral grip verliest zodra rem en gas los zijn\.(?<gap>\s+)Wordt de auto te lui, ga (?<step>[-\d.,]+) Nm terug\.",
            "Test diff preload from ${current} Nm to ${target} Nm if the car mainly loses grip once brake and throttle are released.${gap}If the car becomes too lazy, go back ${step} Nm.",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        // The lookbehind stops "zet" from matching at the end of a longer word. The setting name
        // may contain only word characters, spaces, slashes and hyphens, and is matched lazily up
        // to " van <number>". The unit after the current value may be left out, as in "van 40
        // naar 37 clicks" or "van 45 naar 60 graden", and "%" may follow the number directly, as
        // in "van 52.8% naar 53.1%".
        translated = Regex.Replace(
            translated,
            @"(?<!\w)zet (?<setting>[\w /-]+?) van (?<current>[-\d.,]+)(?<unit> ?(?:mm|Nm|%|clicks|graden))? naar (?<target>[-\d.,]+)(?<targetUnit> ?(?:mm|Nm|%|clicks|graden))",
            "Set ${setting} from ${current}${unit} to ${target}${targetUnit}",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        // Both captures are lazy, so each stops at the first ". " that is followed by the expected
        // phrase. A first step that contains its own full stop, such as "2.5", ends the capture
        // early and the sentence will not match. The captured text stays in Dutch at this point;
        // the word list translates it afterwards. The analysis breaks this text into lines (before
        // "Als dat" and between the next steps), so the captures run across line breaks and the
        // gap keeps the break. A single step has no second sentence; the word list translates it.
        translated = Regex.Replace(
            translated,
            @"Probeer eerst: (?<first>.+?)\.(?<gap>\s+)Als dat niet genoeg is, test daarna: (?<next>.*?)\.",
            "Try first: ${first}.${gap}If that is not enough, then test: ${next}.",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Singleline);

        // The text is returned with Dutch still in any part no pattern matched, and in the
        // captured "Try first" steps. TranslateText passes it on to the lap-number, word-list and
        // cleanup steps.
        return translated;
    }

    /// <summary>
    /// This is the Dutch-to-English phrase list used after the sentence patterns. The order here
    /// does not decide priority, because TranslateText sorts the entries by Dutch length. Entries
    /// whose two sides are identical are skipped, so they leave the text's own capitalisation.
    /// </summary>
    private static readonly (string Dutch, string English)[] Replacements =
    [
        ("Geen advies", "No advice"),
        ("Probeer eerst:", "Try first:"),
        ("Geen betrouwbaar advies: alleen warm-up/outlap", "No reliable advice: warm-up/outlap only"),
        ("Geen setupanalyse uitgevoerd", "No setup analysis performed"),
        ("Geen analyse: alleen warm-up/outlap.", "No analysis: warm-up/outlap only."),
        ("Geen confidence: onvoldoende representatieve laps.", "No confidence: not enough representative laps."),
        ("Geen trackmap: er is te weinig bruikbare warme telemetrie.", "No track map: there is not enough usable warm telemetry."),
        ("Geen volgasanalyse: er is te weinig bruikbare warme telemetrie.", "No full-throttle analysis: there is not enough usable warm telemetry."),
        ("Geen volgasanalyse: er zijn te weinig rijdende samples.", "No full-throttle analysis: there are too few driving samples."),
        ("Geen trackmap beschikbaar: deze telemetrie bevat geen bruikbare GPS-posities.", "No track map available: this telemetry has no usable GPS positions."),
        ("Trackmap gemaakt uit GPS op een representatieve ronde. Er zijn geen duidelijke correctiemarkers om te tonen.", "Track map built from GPS on a representative lap. There are no clear correction markers to show."),
        ("Trackmap gemaakt uit GPS op een representatieve ronde. Markers tonen de", "Track map built from GPS on a representative lap. Markers show the"),
        ("duidelijkste plekken met correcties", "clearest correction points"),
        ("Warm-up samples genegeerd", "Warm-up samples ignored"),
        ("van", "of"),
        ("Na het overslaan van de eerste", "After skipping the first"),
        ("ronde bleef minder dan", "lap, less than"),
        ("seconden bruikbare telemetry over", "seconds of usable telemetry remained"),
        ("De eerste ronde tot anderhalve ronde geeft vaak een andere balans door koude banden, lage druk en voorzichtig opbouwen.", "The first lap to lap and a half often has a different balance due to cold tires, low pressure, and cautious build-up."),
        ("Setupwijzigingen op basis daarvan zijn misleidend.", "Setup changes based on that are misleading."),
        ("Rij minimaal 2-3 representatieve push laps en laad daarna de .ibt telemetry opnieuw.", "Drive at least 2-3 representative push laps and then load the .ibt telemetry again."),
        ("De snelste ronde werd", "The fastest lap became"),
        ("sneller", "faster"),
        ("langzamer", "slower"),
        ("De snelste ronde bleef vrijwel gelijk", "The fastest lap stayed almost the same"),
        ("Er is geen betrouwbare snelste ronde gevonden", "No reliable fastest lap was found"),
        ("de auto werd onrustiger", "the car became less stable"),
        ("de auto werd rustiger", "the car became calmer"),
        ("de stabiliteit bleef ongeveer gelijk", "stability stayed about the same"),
        ("correcties/min", "corrections/min"),
        ("topsnelheid bleef vrijwel gelijk rond", "top speed stayed almost the same around"),
        ("topsnelheid ging", "top speed went"),
        ("omhoog", "up"),
        ("omlaag", "down"),
        ("Vergelijking", "Comparison"),
        ("Vergelijking met vorige telemetry", "Comparison with previous telemetry"),
        ("Uitgelezen setupwijzigingen", "Detected setup changes"),
        ("Ik zie geen duidelijke setupwijziging in de uitgelezen setupdata.", "I do not see a clear setup change in the detected setup data."),
        ("Primaire setupwijziging", "Primary setup change"),
        ("lager gezet", "lowered"),
        ("hoger gezet", "raised"),
        ("anders gezet", "changed differently"),
        ("voor", "front"),
        ("achter", "rear"),
        ("Toe/camber kunnen daardoor automatisch meeschuiven; ik behandel die niet als losse hoofdwijziging.", "Toe/camber can shift automatically because of this; I do not treat those as separate main changes."),
        ("Deze wijziging lijkt geen winst", "This change does not look like a gain"),
        ("de balans is verstoord zonder duidelijke topsnelheid erbij", "the balance is disturbed without a clear top-speed gain"),
        ("Je hebt wat snelheid gekocht", "You bought some speed"),
        ("maar de ronde werd niet sneller omdat de auto meer correcties vraagt", "but the lap did not get faster because the car asks for more corrections"),
        ("Deze richting lijkt te werken", "This direction seems to work"),
        ("zonder duidelijke stabiliteitsstraf", "without a clear stability penalty"),
        ("Er is wel snelheid bijgekomen", "There is some speed gain"),
        ("maar nog geen duidelijke rondetijdwinst", "but no clear lap-time gain yet"),
        ("Check of je die winst niet terugbetaalt in bochten of remzones.", "Check that you are not paying that gain back in corners or braking zones."),
        ("Gebruik dit als richting en vergelijk liefst nog een run met dezelfde fuel/trackcondities.", "Use this as direction and preferably compare another run with the same fuel/track conditions."),
        ("Als de oude balans goed voelde en je alleen minder drag zoekt", "If the old balance felt good and you are only looking for less drag"),
        ("verander niet zomaar de hele auto omlaag", "do not blindly lower the whole car"),
        ("maar test een aero-combinatie", "but test an aero combination"),
        ("% front downforce ging van", "% front downforce went from"),
        ("Richtlijn uit de iRacing aero calculator", "Guideline from the iRacing aero calculator"),
        ("bij 1 graad minder rear wing houd je aero balance ongeveer gelijk door Front RH at speed ongeveer 1,5 mm hoger te zetten of Rear RH at speed ongeveer 5,0 mm lager te zetten", "with 1 degree less rear wing you keep aero balance roughly equal by setting Front RH at speed about 1.5 mm higher or Rear RH at speed about 5.0 mm lower"),
        ("Daarna alleen houden als de achterkant planted blijft.", "Only keep it if the rear remains planted."),
        ("duidelijke correctiemomenten gevonden", "clear correction moments found"),
        ("Het patroon zit vooral bij", "The pattern is mostly in"),
        ("met een gemiddelde zwaarte van", "with an average severity of"),
        ("Deze telemetrie laat geen duidelijk patroon van forse stuurcorrecties zien.", "This telemetry does not show a clear pattern of major steering corrections."),
        ("Geen duidelijke tegenstuurclustering gevonden", "No clear counter-steer clustering found"),
        ("telemetry. Gemiddelde snelheid", "telemetry. Average speed"),
        ("Gemiddelde snelheid", "Average speed"),
        ("Hoge zekerheid: genoeg duidelijke momenten over meerdere bochten.", "High confidence: enough clear moments across multiple corners."),
        ("Middelmatige zekerheid: bruikbaar patroon, maar nog geen grote sample.", "Medium confidence: usable pattern, but not a large sample yet."),
        ("Lage zekerheid: korte of rustige sessie, neem nog een langere run op.", "Low confidence: short or calm session, record a longer run."),
        ("Geen patroon.", "No pattern."),
        ("Geen dominant instabiliteitspatroon gevonden.", "No dominant instability pattern found."),
        ("correctiemoment in", "correction moment in"),
        ("correctiemomenten in", "correction moments in"),
        ("domineert met", "dominates with"),
        ("correctie-events", "correction events"),
        ("van totaal", "of total"),
        ("Klik op een fase met correcties om de punten op de trackmap te tonen.", "Click a phase with corrections to show the points on the track map."),
        ("Geen rempunten op de trackmap.", "No braking points on the track map."),
        ("Geen exitpunten op de trackmap.", "No exit points on the track map."),
        ("Geen schakelmomenten op de trackmap.", "No shift points on the track map."),
        ("Geen remmen-punten op de trackmap.", "No braking points on the track map."),
        ("Geen coast / neutraal-punten op de trackmap.", "No coast / neutral points on the track map."),
        ("Geen accelereren-punten op de trackmap.", "No accelerating points on the track map."),
        ("Geen opschakelen-punten op de trackmap.", "No upshift points on the track map."),
        ("Geen curb / suspension-punten op de trackmap.", "No curb / suspension points on the track map."),
        ("Geen relevante midden-bocht correcties gevonden.", "No relevant mid-corner corrections found."),
        ("Geen duidelijke rem-instabiliteit gevonden.", "No clear braking instability found."),
        ("Geen duidelijke power-on correcties gevonden.", "No clear power-on corrections found."),
        ("Geen duidelijke correcties direct na opschakelen gevonden.", "No clear corrections directly after upshifts found."),
        ("op de trackmap rond", "on the track map around"),
        ("aanwezig, maar zonder goede laplocatie", "present, but without a good lap location"),
        ("Correctiepunten", "Correction points"),
        ("Rem/entry-punten", "Brake/entry points"),
        ("Coast/mid-corner punten", "Coast/mid-corner points"),
        ("Curb/suspension punten", "Curb/suspension points"),
        ("Schakelpunten", "Shift points"),
        ("Accelereren", "Accelerating"),
        ("Remmen", "Braking"),
        ("Midden bocht", "Mid-corner"),
        ("Opschakelen", "Upshifting"),
        ("Curb / suspension", "Curb / suspension"),
        ("Coast / neutraal", "Coast / neutral"),
        ("Correctie", "Correction"),
        ("Onbekend", "Unknown"),
        ("Hoog", "High"),
        ("Middel", "Medium"),
        ("Laag", "Low"),
        ("Richting", "Direction"),
        ("Rijstijl", "Driving style"),
        ("Setup skill", "Setup skill"),
        ("Setup", "Setup"),
        ("Startpunt", "Starting point"),
        ("Doel", "Goal"),
        ("Gevoel", "Feel"),
        ("Ervaren setupklacht", "Reported setup symptom"),
        ("Ervaren: onderstuur in high-speed bochten", "Reported: understeer in high-speed corners"),
        ("Ervaren: onrust bij bocht exits", "Reported: instability on corner exits"),
        ("Ervaren: onrust bij aanremmen", "Reported: instability under braking"),
        ("Ervaren: te weinig straightline snelheid", "Reported: too little straight-line speed"),
        ("Ervaren: te weinig reactie bij insturen", "Reported: too little response at turn-in"),
        ("Ervaren: overstuur mid-corner", "Reported: mid-corner oversteer"),
        ("Ervaren: onrust over curbs en hobbels", "Reported: instability over curbs and bumps"),
        ("Ervaren: onderstuur op power", "Reported: understeer on power"),
        ("Ervaren: voorwielen blokkeren snel", "Reported: front wheels lock quickly"),
        ("Ervaren: te weinig tractie", "Reported: too little traction"),
        ("Ervaren: bottoming of platform raakt grond", "Reported: bottoming or the platform touches the ground"),
        ("Begin met deze setup-aanpassing", "Start with this setup adjustment"),
        ("Begin met opnieuw meten", "Start by measuring again"),
        ("Er is geen huidige setupwaarde beschikbaar", "There is no current setup value available"),
        ("gebruik de eerste concrete richting uit de advieskaart hieronder", "use the first concrete direction from the advice card below"),
        ("Eerste richting", "First direction"),
        ("Test 1 wijziging en laad daarna opnieuw telemetry", "Test one change and then reload telemetry"),
        ("Er is geen duidelijke setup-wijziging met genoeg vertrouwen gevonden.", "No clear setup change was found with enough confidence."),
        ("Rijd een langere stint met dezelfde setup", "Drive a longer stint with the same setup"),
        ("Zonder herhaald patroon is setup aanpassen vooral gokken.", "Without a repeated pattern, setup tuning is mostly guessing."),
        ("Het dominante patroon zit bij", "The dominant pattern is in"),
        ("maar de setup-richting is nog te onzeker", "but the setup direction is still too uncertain"),
        ("Verzamel eerst een vergelijkbare run of wijzig maximaal 1 kleine stap.", "First collect a comparable run or change at most one small step."),
        ("Geen harde rijstijltrigger gevonden", "No clear driving style trigger found"),
        ("De analyse vond geen herhaalde rem-stuur overlap of gasopbouw die direct gevolgd werd door duidelijke onbalans.", "The analysis found no repeated brake-steer overlap or throttle build-up directly followed by clear imbalance."),
        ("Dat betekent niet dat de ronde perfect is", "That does not mean the lap is perfect"),
        ("de grootste correctiecluster lijkt eerder uit balans, griplimiet of setup te komen dan uit een duidelijke inputfout", "the largest correction cluster seems more likely to come from balance, grip limit, or setup than from a clear input mistake"),
        ("Vergelijk dit na een nieuwe run met dezelfde setup.", "Compare this after a new run with the same setup."),
        ("keer volgde na snelle gasopbouw toch een correctie of onrust. Het is geen dominant patroon, maar deze momenten zijn wel rijstijl en niet setup.", "times were followed by a correction or instability after a fast throttle build-up. This is not a dominant pattern, but these moments are driving style rather than setup."),
        ("Je hoeft niet overal trager op gas. Let vooral op deze specifieke exits: gas pas sneller openen wanneer stuurhoek afneemt en de achterkant niet meer geladen is. Een setupwijziging kan dit maskeren, maar lost deze inputfouten niet op.", "You do not need to be slower on throttle everywhere. Focus on these exits: open the throttle faster only as steering angle reduces and the rear is no longer loaded. A setup change can mask this, but it will not fix the input error."),
        ("keer rem je nog behoorlijk hard terwijl je ook gaat insturen. Gemiddeld in die momenten:", "times you are still braking fairly hard while beginning to turn in. Average in those moments:"),
        ("Normale trail-braking is prima, maar hier combineer je herhaaldelijk veel remdruk met insturen. Rem iets eerder of laat de rem sneller los voordat je meer stuurhoek toevoegt. Dan hoeven de voorbanden minder hard tegelijk te remmen en te sturen.", "Normal trail braking is fine, but here you repeatedly combine high brake pressure with turn-in. Brake slightly earlier or release the brake sooner before adding more steering angle. This reduces the combined braking and steering demand on the front tires."),
        ("keer moest je kort tegensturen nadat de auto bij entry/mid-corner te veel rotatie of laterale load kreeg.", "times you had to make a brief counter-steer correction after the car had too much rotation or lateral load at entry/mid-corner."),
        ("Dit is een coureursfout, geen setupfix: eerder of iets harder rechtuit remmen, daarna rustiger insturen. Bij een crest/heuvel wordt de auto lichter, dus neem daar minder entry speed mee en wacht met extra stuurhoek tot de auto weer geladen is.", "This is a driving input issue, not a setup fix: brake earlier or a little harder in a straight line, then turn in more smoothly. At a crest the car becomes lighter, so carry less entry speed and wait to add steering angle until the car is loaded again."),
        ("snelle stuurbewegingen werden kort gevolgd door een correctie.", "fast steering movements were shortly followed by a correction."),
        ("Bouw stuurhoek rustiger op en wacht met extra stuur tot de auto is geladen.", "Build steering angle more smoothly and wait to add steering until the car is loaded."),
        ("Blijft de onrust daarna, kijk pas naar de setup.", "Only look at setup if the instability remains afterwards."),
        ("keer volgde kort na snelle gasopbouw een correctie of duidelijke exit-onrust. Snelle gasopbouw zonder onbalans telt niet mee.", "times a correction or clear exit instability followed shortly after a fast throttle build-up. Fast throttle application without imbalance is not counted."),
        ("keer was er veel remdruk terwijl je al betekenisvol instuurde. Niet vaak genoeg voor de hoofdoorzaak, wel iets om scherp op te blijven.", "times there was high brake pressure while you were already turning in noticeably. Not often enough to be the main cause, but something to stay sharp on."),
        ("snelle remreleases werden gevolgd door onrust bij insturen.", "fast brake releases were followed by instability at turn-in."),
        ("snelle remrelease werd gevolgd door onrust bij insturen.", "fast brake release was followed by instability at turn-in."),
        ("Er is ook een sterk curb/suspension patroon zichtbaar. Vergelijk dezelfde exits zonder curb of met minder curb; blijft de onbalans dan weg, maak de auto eerst zachter over curbs met high-speed demping.", "There is also a strong curb/suspension pattern. Compare the same exits without the curb or with less curb; if the imbalance disappears, first make the car softer over curbs with high-speed damping."),
        ("Van 0 naar 100% binnen een seconde kan prima zijn als de auto recht genoeg staat of grip over heeft. Deze kaart kijkt daarom naar gevolgschade: snelle throttle plus onbalans erna. Bouw gas in die bochten vloeiender op tot de stuurhoek afneemt; blijft het daarna gebeuren, kijk pas naar diff preload/power locking, rear ARB, TC of rear ride height.", "Going from 0 to 100% within a second can be fine when the car is straight enough or has spare grip. This card therefore looks for the consequence: fast throttle followed by imbalance. Apply the throttle more progressively in those corners until steering angle reduces; only then consider diff preload/power locking, rear ARB, TC or rear ride height if it continues."),
        ("De auto wordt vooral onrustig wanneer je uit de bocht op gas gaat.", "The car becomes unstable mainly when you apply throttle on corner exit."),
        ("Begin met rear ARB zachter, minder diff power locking of zachtere rear springs. Bij mid/high-speed exit: meer rear wing of minder front wing.", "Start with a softer rear ARB, less diff power locking or softer rear springs. For mid/high-speed exits: add rear wing or reduce front wing."),
        ("Omdat je exit grip als prioriteit hebt gezet, laat topsnelheid/aero eerst met rust en los low-speed tractie mechanisch op.", "Because you selected exit grip as the priority, leave top speed/aero alone first and solve low-speed traction mechanically."),
        ("Dominante correcties zitten op corner exit. Rear toe/camber bepaalt hoeveel rust en drive de achteras heeft zodra je gas opbouwt.", "Dominant corrections occur on corner exit. Rear toe/camber determines how much stability and drive the rear axle has as you apply throttle."),
        ("Test dit als kleine stap. Meer rear toe-in geeft vaak meer stabiliteit maar kost wat snelheid en bandentemperatuur. Minder negatieve rear camber kan drive helpen, maar te weinig camber kost grip in lange bochten.", "Test this as a small step. More rear toe-in often adds stability but costs some speed and tire temperature. Less negative rear camber can help drive, but too little camber costs grip in long corners."),
        ("Dominante correcties zitten op corner exit. Minder preload maakt de diff minder agressief bij het oppakken van gas en geeft de achteras meer vrijheid.", "Dominant corrections occur on corner exit. Less preload makes the differential less aggressive as you pick up the throttle and gives the rear axle more freedom."),
        ("Als exit daarna stabieler is maar de auto te lui wordt, ga 10 Nm terug omhoog.", "If the exit becomes more stable but the car feels too lazy, add 10 Nm back."),
        ("Blijft de correctie, test daarna rear ARB zachter of TC lager/hoger afhankelijk van wielspin.", "If the correction remains, then test a softer rear ARB or adjust TC depending on wheelspin."),
        ("Dominante correcties zitten op corner exit. Een zachtere rear ARB geeft meer mechanische rear grip bij throttle pickup.", "Dominant corrections occur on corner exit. A softer rear ARB gives more mechanical rear grip at throttle pickup."),
        ("Test of de auto rustiger uit de bocht komt. Als rotatie mid-corner te traag wordt, draai deze stap terug en pak diff preload/power locking aan.", "Check whether the car exits the corner more calmly. If mid-corner rotation becomes too slow, revert this step and address diff preload/power locking."),
        ("Dominante correcties zitten op corner exit. Een TC-stap kan helpen als de auto of motorinput de achterbanden hard grip laat verliezen.", "Dominant corrections occur on corner exit. A TC step can help when the car or engine input makes the rear tires lose grip abruptly."),
        ("Gebruik dit als snelle validatie.", "Use this as a quick validation."),
        ("Als de auto stabieler wordt maar drive verliest, zet TC terug en los het mechanisch op met diff preload of rear ARB.", "If the car becomes more stable but loses drive, revert TC and solve it mechanically with diff preload or rear ARB."),
        ("Als jouw auto geen diff preload heeft, gebruik de equivalente power-locking stap omlaag of zet rear ARB 1 klik zachter.", "If your car has no diff preload, use the equivalent lower power-locking step or soften the rear ARB by one click."),
        ("Scenario: corner-exit overstuur", "Scenario: corner-exit oversteer"),
        ("Scenario: verlies van controle onder remmen", "Scenario: loss of control under braking"),
        ("Scenario: remmen blokkeren vaak", "Scenario: frequent brake lockups"),
        ("blokkeert bij remmen", "locks under braking"),
        ("lockupmoment gevonden tijdens remmen.", "lockup moment found under braking."),
        ("lockupmomenten gevonden tijdens remmen.", "lockup moments found under braking."),
        ("Ook zichtbaar: onrust op corner exit", "Also visible: instability on corner exit"),
        ("Scenario: turn-in of lift-off overstuur", "Scenario: turn-in or lift-off oversteer"),
        ("Scenario: curb of bump destabiliseert de auto", "Scenario: curb or bump destabilises the car"),
        ("Scenario: lage topsnelheid", "Scenario: low top speed"),
        ("Scenario: high-speed onderstuur", "Scenario: high-speed understeer"),
        ("Algemene setup-prioriteit", "General setup priority"),
        ("Begin met de basis: rijhoogte, dempers en aero moeten eerst in een stabiel venster zitten.", "Start with the basics: ride height, dampers and aero must first be within a stable operating window."),
        ("Damper-test voor curb-onrust beschikbaar", "Damper test for curb instability available"),
        ("Deze .ibt bevat damperwaarden en veringsdata. De analyse vond geen dominant curb-patroon, maar je kunt wel een gerichte damper-test doen.", "This .ibt contains damper values and suspension data. The analysis found no dominant curb pattern, but you can run a targeted damper test."),
        ("baseline voor dempers", "baseline for dampers"),
        ("De hele baan leest als", "The whole track reads as"),
        ("niet alleen een losse curb. De huidige demperstand staat duidelijk buiten een passend startgebied.", "not just a single curb. The current damper settings are clearly outside a suitable starting range."),
        ("Zet brake bias 0.3% naar voren", "Move brake bias 0.3% forward"),
        ("Als de auto alleen bij trail-braking loskomt, test daarna diff coast/preload hoger of meer rear toe-in.", "If the car only breaks loose under trail braking, then test higher diff coast/preload or more rear toe-in."),
        ("Rijd zo laag mogelijk zonder bodemcontact. Gebruik dempers om de reactie op curbs en insturen te sturen: hogere waarden maken de auto directer, lagere waarden maken hem rustiger.", "Run as low as possible without bottoming. Use dampers to tune the response over curbs and at turn-in: higher values make the car more direct, lower values make it calmer."),
        ("Gebruik daarna pas vleugel/splitter om de balans bij te trimmen.", "Only then use wing/splitter to trim the balance."),
        ("Minder negatieve rear camber", "Less negative rear camber"),
        ("Meest voorkomende trackposities:", "Most common track positions:"),
        ("Voor deze track is nog geen bochtnaam-map beschikbaar; op de trackmap worden rijstijlpunten als vierkantjes getoond wanneer GPS beschikbaar is.", "No corner-name map is available for this track yet; driving-style points are shown as squares on the track map when GPS is available."),
        ("Meest voorkomende plekken:", "Most common locations:"),
        ("Geen trackpositie beschikbaar in deze telemetry.", "No track position is available in this telemetry."),
        ("Punt", "Point"),
        ("Significante rem-stuur overlap", "Significant brake-steer overlap"),
        ("Let op: enkele rem-stuur overlap momenten", "Watch: some brake-steer overlap moments"),
        ("Let op: rem loslaten te abrupt", "Watch: brake release too abrupt"),
        ("Let op: te agressieve gasopbouw", "Watch: throttle build-up too aggressive"),
        ("Eerst oplossen: rem loslaten te abrupt", "Solve first: brake release too abrupt"),
        ("Eerst oplossen: te agressieve gasopbouw", "Solve first: throttle build-up too aggressive"),
        ("Eerst oplossen: te agressieve stuurinput", "Solve first: steering input too aggressive"),
        ("Te hard de bocht in", "Too much entry speed"),
        ("Bouw stuurhoek rustiger op", "Build steering angle more smoothly"),
        ("Rem iets langer rechtuit", "Brake a little longer in a straight line"),
        ("Laat de laatste remdruk vloeiender los", "Release the final brake pressure more smoothly"),
        ("Normale trail-braking is prima", "Normal trail braking is fine"),
        ("veel remdruk met insturen", "high brake pressure with steering"),
        ("snelle gasopbouw", "fast throttle build-up"),
        ("gasopbouw", "throttle build-up"),
        ("stuurinput", "steering input"),
        ("stuurhoek", "steering angle"),
        ("remdruk", "brake pressure"),
        ("aanremmen", "braking"),
        ("insturen", "turn-in"),
        ("bocht", "corner"),
        ("bochten", "corners"),
        ("exit", "exit"),
        ("exits", "exits"),
        ("curb", "curb"),
        ("curbs", "curbs"),
        ("hobbel", "bump"),
        ("hobbels", "bumps"),
        ("achterkant", "rear"),
        ("voorkant", "front"),
        ("voor- en achterkant", "front and rear"),
        ("voor- of achterkant", "front or rear"),
        ("voor", "front"),
        ("achter", "rear"),
        ("linksvoor", "left front"),
        ("rechtsvoor", "right front"),
        ("linksachter", "left rear"),
        ("rechtsachter", "right rear"),
        ("links", "left"),
        ("rechts", "right"),
        ("Bandenspanning links/rechts controleren", "Check left/right tire pressures"),
        ("Toe/camber check via bandtemperatuur", "Toe/camber check using tire temperature"),
        ("Dat is groter dan de richtwaarde van ongeveer 5-10C.", "That is larger than the target window of about 5-10C."),
        ("Dat zit binnen de richtwaarde van ongeveer 5-10C.", "That is within the target window of about 5-10C."),
        ("binnenkant", "inside"),
        ("buitenkant", "outside"),
        ("warmer dan", "warmer than"),
        ("Voorbanden: binnen/midden/buiten", "Front tires: inside/middle/outside"),
        ("Achterbanden: binnen/midden/buiten", "Rear tires: inside/middle/outside"),
        ("de binnenkant is", "the inside is"),
        ("de buitenkant is", "the outside is"),
        ("warmer dan de binnenkant", "warmer than the inside"),
        ("warmer dan de buitenkant", "warmer than the outside"),
        ("Dat is duidelijk genoeg om als track-specifieke pressure split te testen, maar niet om links/rechts gelijk te trekken.", "That is clear enough to test as a track-specific pressure split, but not to even out left/right."),
        ("Maak front camber iets negatiever", "Make front camber slightly more negative"),
        ("Maak front camber iets minder negatief", "Make front camber slightly less negative"),
        ("Maak rear camber iets negatiever", "Make rear camber slightly more negative"),
        ("Maak rear camber iets minder negatief", "Make rear camber slightly less negative"),
        ("Verminder front toe-out", "Reduce front toe-out"),
        ("Zet front toe-in", "Set front toe-in"),
        ("Zet rear toe-in", "Set rear toe-in"),
        ("Brake balance", "Brake balance"),
        ("Meer rear stability op entry", "More rear stability on entry"),
        ("Meer tractie op throttle", "More traction on throttle"),
        ("De correcties clusteren bij accelereren uit de bocht. Dat past bij power-on overstuur of een diff/rear axle die te agressief oppakt.", "The corrections cluster while accelerating out of the corner. This matches power-on oversteer or a diff/rear axle that engages too aggressively."),
        ("De auto wordt hier onrustig terwijl je remt of net instuurt.", "The car becomes unstable here while braking or just beginning to turn in."),
        ("Probeer eerst meer rear grip onder gas: minder diff preload, minder on-throttle locking, minder rear drive split, zachtere rear ARB of iets zachtere rear LS compression. Gebruik TC alleen als snelle check, en alleen met bekende richting voor deze auto.", "First try more rear grip on throttle: less diff preload, less on-throttle locking, less rear drive split, a softer rear ARB or slightly softer rear low-speed compression. Use TC only as a quick check and only when the direction is known for this car."),
        ("Richting onbekend voor deze auto", "Direction is unknown for this car"),
        ("controleer in iRacing of hoger of lager meer effect betekent.", "check in iRacing whether higher or lower has more effect."),
        ("Maak traction control meer.", "Increase traction control."),
        ("Maak traction control minder.", "Reduce traction control."),
        ("Meer high-speed grip", "More high-speed grip"),
        ("Meer low-speed grip", "More low-speed grip"),
        ("Top speed / lage drag", "Top speed / low drag"),
        ("Stabiel genoeg om aero-efficiency te testen", "Stable enough to test aero efficiency"),
        ("Maak de auto zachter over curbs", "Make the car softer over curbs"),
        ("Maak de auto rustiger midden in de bocht", "Calm the car down mid-corner"),
        ("Maak de aandrijving op power iets rustiger", "Calm the drivetrain slightly on power"),
        ("Maak de neus directer", "Make the front more direct"),
        ("Begin met", "Start with"),
        ("Test daarna", "Then test"),
        ("Test dezelfde", "Test the same"),
        ("Test exact dezelfde", "Test the exact same"),
        ("Controleer daarna", "Then check"),
        ("Gebruik daarna", "Then use"),
        ("Houd de wijziging alleen als", "Only keep the change if"),
        ("Wordt de auto", "If the car becomes"),
        ("Blijft de", "If the"),
        ("Als de auto", "If the car"),
        ("Als dit", "If this"),
        ("Als jouw auto geen", "If your car has no"),
        ("Dit is", "This is"),
        ("Dit wijst meestal naar", "This usually points to"),
        ("Dominante correcties zitten", "Dominant corrections are"),
        ("Dominante correcties vallen samen met", "Dominant corrections coincide with"),
        ("De correcties zitten", "The corrections are"),
        ("De correcties vallen vaak", "The corrections often occur"),
        ("De meeste correcties gebeuren", "Most corrections happen"),
        ("De meeste correcties gebeuren tijdens remmen of turn-in. Dat wijst op een achterkant die te licht of te los wordt bij load transfer naar voren.", "Most corrections happen under braking or at turn-in. That points to a rear that becomes too light or too loose as load transfers forward."),
        ("De auto wordt hier onrustig", "The car becomes unstable here"),
        ("De correctie valt samen met", "The correction coincides with"),
        ("Power-on overstuur lijkt duidelijk aanwezig.", "Power-on oversteer seems clearly present."),
        ("Power-understeer komt vaak door", "Power understeer often comes from"),
        ("Zoek mechanische rear grip", "Find mechanical rear grip"),
        ("Zoek minder drag als pakket", "Find less drag as a package"),
        ("Lagere rijhoogte verlaagt meestal drag", "Lower ride height usually reduces drag"),
        ("Controleer aero balance", "Check aero balance"),
        ("Verschuif aero balance naar voren", "Move aero balance forward"),
        ("rear wing", "rear wing"),
        ("ride height", "ride height"),
        ("brake bias", "brake bias"),
        ("diff preload", "diff preload"),
        ("traction control", "traction control"),
        ("front ARB", "front ARB"),
        ("rear ARB", "rear ARB"),
        ("ARB blades", "ARB blades"),
        ("ARB options", "ARB options"),
        ("ARB options blijft", "ARB options stays"),
        ("Dit is de bump-stop marge in iRacing en verandert balans/drag minder dan ride height.", "This is the bump-stop margin in iRacing and changes balance/drag less than ride height."),
        ("Blijft de auto de grond raken, verhoog daarna pas", "If the car still touches the ground, only then raise"),
        ("Raakt hij niet de grond of bump rubber, maak", "If it does not touch the ground or bump rubber, make"),
        ("Maak high-speed compression 1-2 clicks zachter aan de as die de curb raakt.", "Make high-speed compression 1-2 clicks softer on the axle that hits the curb."),
        ("Blijft de klap hard, geef bump rubber gap of ride height 1-2 mm extra marge.", "If the impact stays hard, give bump rubber gap or ride height 1-2 mm extra margin."),
        ("graden", "degrees"),
        ("naar voren", "forward"),
        ("naar achteren", "rearward"),
        ("zachter", "softer"),
        ("stijver", "stiffer"),
        ("lager", "lower"),
        ("hoger", "higher"),
        ("minder", "less"),
        ("meer", "more"),
        ("rustiger", "calmer"),
        ("lui", "lazy"),
        ("nerveus", "nervous"),
        ("onrustig", "unstable"),
        ("onderstuur", "understeer"),
        ("overstuur", "oversteer"),
        ("tractie", "traction"),
        ("topsnelheid", "top speed"),
        ("Volgas over deze analyse", "Full throttle over this analysis"),
        ("Baantype", "Track type"),
        ("Je rijdt", "You drive"),
        ("van deze analyse volgas", "of this analysis at full throttle"),
        ("Dat past bij", "That matches"),
        ("Als de baseline te veilig voelt, mag je snelheid zoeken.", "If the baseline feels too safe, you can look for speed."),
        ("veel volgas / low-downforce gevoelig", "lots of full throttle / low-downforce sensitive"),
        ("medium-downforce", "medium-downforce"),
        ("meer bochtgericht / high-downforce", "more corner-focused / high-downforce"),
        ("Sessie", "Session"),
        ("Ronde", "Lap"),
        ("snelste", "fastest"),
        ("rond", "around"),
        ("lap", "lap"),
        ("op gas", "on throttle"),
        ("midden in de bocht", "mid-corner"),
        ("remmen of insturen", "braking or turn-in"),
        ("onrust na opschakelen", "instability after upshift"),
        ("curb of hobbel", "curb or bump"),
        ("exit op gas", "throttle exit"),
        ("compressie in het baanprofiel", "compression in the track profile"),
        ("crest / licht worden", "crest / going light")
    ];
}
