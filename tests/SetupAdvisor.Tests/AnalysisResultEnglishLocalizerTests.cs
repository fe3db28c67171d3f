using System.Text.RegularExpressions;
using SetupAdvisor.Models;
using SetupAdvisor.Services;

namespace SetupAdvisor.Tests;

/// <summary>
/// Switching to English: the analysis of the test recording goes through
/// AnalysisResultEnglishLocalizer.Translate, as TelemetryAnalysisService does for the language "en".
/// </summary>
[Collection("ApplicationData")]
public class AnalysisResultEnglishLocalizerTests
{
    private static readonly string[] DutchWords = ["de", "het", "een", "van", "naar", "je", "wordt", "bij", "en", "deze", "tijdens", "om", "blijft", "geef", "binnen", "controleer"];
    private static readonly string[] MixedWords = ["frontzichtig", "geMediumde", "righte", "highere", "Pointen", "frontdat"];

    // Tyre pressures and last temperatures (left 10C warmer), a rear ARB with options, brake bias
    // and TC, and no dampers: the reported symptoms then give their setup steps and fallbacks.
    private static readonly string FullSetup = " Tires:\n"
        + string.Concat(from side in new[] { ("Left", 150, 90), ("Right", 140, 80) } from axle in new[] { "Front", "Rear" }
            select $"  {side.Item1}{axle}:\n   StartingPressure: {side.Item2} kPa\n   LastHotPressure: {side.Item2 + 20} kPa\n   LastTempsOMI: {side.Item3}C, {side.Item3}C, {side.Item3}C\n")
        + " Chassis:\n  Rear:\n   ArbOptions: Small\n   ArbBlades: 45\n  InCarAdjustments:\n   BrakePressureBias: 52.8%\n   TractionControl: 5\n";

    [Fact]
    public void Translate_GivesEnglishCardsWithTheirLineBreaksAndLeavesTheDutchResult()
    {
        SetupSymptomSelection[] reported = [.. new[] { SetupSymptomKey.CurbInstability, SetupSymptomKey.ExitInstability, SetupSymptomKey.BrakingInstability }
            .Select(key => new SetupSymptomSelection { Key = key, Severity = 3 })];
        // The dampers-only and the full setup, each without a symptom and with the reported ones, which add their "Ervaren: …" cards.
        foreach (var recording in new[] { IbtTestFile.Write(), IbtTestFile.Write(carSetup: FullSetup) }.Select(new IbtTelemetryFileService().Load))
        foreach (var symptoms in new[] { [], reported })
        {
            var dutch = new TelemetryAnalysisService().Analyze(recording, new SetupTuningIntent { Symptoms = symptoms, Setup = recording.Header.Setup, LanguageCode = "nl" });
            var dutchTexts = Cards(dutch).Select(card => card.Title + card.Summary + card.Why).Append(dutch.DominantPattern).ToList();

            var english = AnalysisResultEnglishLocalizer.Translate(dutch);

            var shown = Cards(english).SelectMany(card => new[] { card.Title, card.Summary }).Append(english.DominantPattern).Concat(english.PhaseBreakdown.SelectMany(item => new[] { item.Label, item.MapHint })).ToList();
            Assert.DoesNotContain(shown, text => DutchWords.Any(word => HasWord(text, word)));
            Assert.DoesNotContain(shown.Concat(Cards(english).Select(card => card.Why)).Concat(english.PhaseBreakdown.Select(item => item.MapHint)), text => MixedWords.Any(text.Contains));
            Assert.Equal(Cards(dutch).Select(card => (card.Summary + card.Why).Count(c => c == '\n')), Cards(english).Select(card => (card.Summary + card.Why).Count(c => c == '\n')));
            Assert.Equal(dutchTexts, Cards(dutch).Select(card => card.Title + card.Summary + card.Why).Append(dutch.DominantPattern));
        }
    }

    private static IEnumerable<AdviceCard> Cards(AnalysisResult result) => result.AdviceCards.Concat(result.DrivingStyleCards).Concat(result.SetupAdviceCards);

    private static bool HasWord(string text, string word) => Regex.IsMatch(text, $@"(?<!\w){word}(?!\w)", RegexOptions.IgnoreCase);
}
