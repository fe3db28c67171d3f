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
    private static readonly string[] DutchWords = ["de", "het", "een", "van", "naar", "je", "wordt", "bij", "en"];
    private static readonly string[] MixedWords = ["frontzichtig", "geMediumde", "righte", "highere", "Pointen", "frontdat"];

    [Fact]
    public void Translate_GivesEnglishCardsWithTheirLineBreaksAndLeavesTheDutchResult()
    {
        var recording = new IbtTelemetryFileService().Load(IbtTestFile.Write());
        // Without a symptom and with one, which adds its "Ervaren: …" card.
        foreach (var symptoms in new SetupSymptomSelection[][] { [], [new() { Key = SetupSymptomKey.CurbInstability, Severity = 3 }] })
        {
            var dutch = new TelemetryAnalysisService().Analyze(recording, new SetupTuningIntent { Symptoms = symptoms, Setup = recording.Header.Setup, LanguageCode = "nl" });
            var dutchTexts = Cards(dutch).Select(card => card.Title + card.Summary + card.Why).Append(dutch.DominantPattern).ToList();

            var english = AnalysisResultEnglishLocalizer.Translate(dutch);

            var shown = Cards(english).SelectMany(card => new[] { card.Title, card.Summary }).Append(english.DominantPattern).Concat(english.PhaseBreakdown.Select(item => item.Label)).ToList();
            Assert.DoesNotContain(shown, text => DutchWords.Any(word => HasWord(text, word)));
            Assert.DoesNotContain(shown.Concat(Cards(english).Select(card => card.Why)).Concat(english.PhaseBreakdown.Select(item => item.MapHint)), text => MixedWords.Any(text.Contains));
            Assert.Equal(Cards(dutch).Select(card => (card.Summary + card.Why).Count(c => c == '\n')), Cards(english).Select(card => (card.Summary + card.Why).Count(c => c == '\n')));
            Assert.Equal(dutchTexts, Cards(dutch).Select(card => card.Title + card.Summary + card.Why).Append(dutch.DominantPattern));
        }
    }

    private static IEnumerable<AdviceCard> Cards(AnalysisResult result) => result.AdviceCards.Concat(result.DrivingStyleCards).Concat(result.SetupAdviceCards);

    private static bool HasWord(string text, string word) => Regex.IsMatch(text, $@"(?<!\w){word}(?!\w)", RegexOptions.IgnoreCase);
}
