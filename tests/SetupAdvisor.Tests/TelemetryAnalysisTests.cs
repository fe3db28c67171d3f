/*
 * Runs the .ibt telemetry jobs end to end on recordings that IbtTestFile writes, and checks the
 * Dutch texts, counts and cards in the analysis result. Each test loads a file with the shared
 * loader and analyzes it through the Analyze helper. The tests cover the whole session, a single
 * cut-out lap, an out-lap-only file, an added symptom, files the loader refuses, and the
 * track-roughness baseline at two shock swings.
 */
using SetupAdvisor.Models;
using SetupAdvisor.Services;

namespace SetupAdvisor.Tests;

/// <summary>
/// The .ibt jobs as MainWindow runs them: IbtTelemetryFileService.Load, then Analyze with the
/// intent BuildTuningIntent makes (the recording's setup, the active symptoms, the language).
/// </summary>
[Collection("ApplicationData")]
public class TelemetryAnalysisTests
{
    /// <summary>
    /// A single loader is shared by every test, so Load must not keep state between files.
    /// </summary>
    private static readonly IbtTelemetryFileService Loader = new();

    [Fact]
    public void LoadAndAnalyzeAllLaps_ReadsTheSessionAndFillsEveryView()
    {
        var recording = Loader.Load(IbtTestFile.Write());
        var result = Analyze(recording);

        Assert.Equal("ligierjsp320", recording.Header.Car);
        Assert.Equal("Road America", recording.Header.Profile);
        Assert.StartsWith("ligierjsp320 | Road America | ", result.RecordingSubtitle);
        Assert.Equal("ligierjsp320", recording.Header.Setup.CarPath);
        Assert.Equal(40, recording.Header.Setup.LeftFrontHighSpeedCompression);
        Assert.Equal(40, recording.Header.Setup.RightRearLowSpeedRebound);
        // LapCompleted 2 and 3 stay after the warm-up filter: one braking and one mid-corner correction.
        Assert.Equal(1, result.PhaseBreakdown.Single(item => item.Label == "Remmen").Count);
        Assert.Equal(1, result.PhaseBreakdown.Single(item => item.Label == "Coast / neutraal").Count);
        Assert.NotEmpty(result.AdviceCards);
        Assert.NotEmpty(result.SetupAdviceCards);
        // The corner names come from the track read from the session.
        Assert.Contains(result.DrivingStyleCards, card => card.Why.Contains("Turn 5"));
        // This card is expected when the session analyzes as balanced, as the warm-up-filtered
        // default file does.
        Assert.Contains(result.SetupAdviceCards, card => card.Title == "Stabiel genoeg om aero-efficiency te testen");
        Assert.StartsWith("M ", result.TrackMap.PathData);
        Assert.NotEmpty(result.TrackMap.Markers);
        // N0 formats with the current culture's group separator, so this expected text follows the
        // culture the tests run under.
        Assert.Contains($"Warm-up samples genegeerd: {2160:N0} van {5400:N0}.", result.SummaryText);
    }

    [Fact]
    public void AnalyzePickedLap_CoversThatLapOnly()
    {
        var recording = Loader.Load(IbtTestFile.Write());
        // As BuildSelectedLapRecording cuts out LapCompleted 2 ("Ronde 3" in the lap list): one braking correction.
        var samples = recording.Samples.Where(sample => sample.LapCompleted == 2 && sample.LapDistPct is >= 0f and <= 1f).OrderBy(sample => sample.ElapsedMicros).ToList();
        var lap = new RecordingData
        {
            Header = recording.Header,
            Samples = samples,
            Duration = TimeSpan.FromMicroseconds((long)(samples[^1].ElapsedMicros - samples[0].ElapsedMicros)),
            SourcePath = recording.SourcePath
        };

        // The warm-up filter is turned off so the single lap is not trimmed as a cold start. All
        // of its samples then count, which is what TotalSamples checks.
        var result = Analyze(lap, applyWarmupFilter: false);

        Assert.Equal(IbtTestFile.LapSamples, result.TotalSamples);
        // The subtitle ends with the duration as minutes and seconds.
        Assert.EndsWith("| 00:23", result.RecordingSubtitle);
        Assert.Equal(1, result.CorrectionEvents);
        Assert.Equal(1, result.PhaseBreakdown.Single(item => item.Label == "Remmen").Count);
    }

    [Fact]
    public void AnalyzeOutLapOnly_GivesTheColdTyreResult()
    {
        var result = Analyze(Loader.Load(IbtTestFile.Write(outLapOnly: true)));

        Assert.Equal("Geen betrouwbaar advies: alleen warm-up/outlap", Assert.Single(result.SetupAdviceCards).Title);
        // Every sample of an out-lap-only file is ignored, so only the single cold-tyre card is
        // left.
        Assert.Contains($"Genegeerde warm-up samples: {720:N0} van {720:N0}.", result.SummaryText);
    }

    [Fact]
    public void AnalyzeWithSymptom_AddsItsSetupCard()
    {
        var recording = Loader.Load(IbtTestFile.Write());

        var plain = Analyze(recording).SetupAdviceCards.Select(card => card.Title);
        var withSymptom = Analyze(recording, symptom: SetupSymptomKey.MidCornerOversteer).SetupAdviceCards.Select(card => card.Title);

        // Except yields titles present with the symptom and absent without it, so exactly one new
        // card may appear and every plain card must stay.
        Assert.Equal(["Ervaren: overstuur mid-corner"], withSymptom.Except(plain));

        // A Formula Vee with its front ARB at the maximum and no toe-out: the toe goes further towards toe-in.
        var formulaVee = new SetupSnapshot { CarPath = "formulavee", FrontArbDiameterMm = 19.05, FrontToeInMm = 0.0 };
        // Passing a setup here replaces the recording's own setup in the intent, so the advice
        // follows the Formula Vee values.
        Assert.StartsWith("Zet front toe-in van 0.0 mm naar 0.2 mm", Analyze(recording, symptom: SetupSymptomKey.MidCornerOversteer, setup: formulaVee)
            .SetupAdviceCards.Single(card => card.Title == "Ervaren: overstuur mid-corner").Summary);
    }

    [Fact]
    public void Load_RefusesANonIbtFileAndOneWithoutOnTrackRecords()
    {
        // A 256-byte file that only carries the .ibt extension must be refused with
        // InvalidDataException.
        var notIbt = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid():N}.ibt");
        File.WriteAllBytes(notIbt, new byte[256]);

        Assert.Contains("geen geldige", Assert.Throws<InvalidDataException>(() => Loader.Load(notIbt)).Message);
        // A valid file whose records are all off track must also be refused, with a message naming
        // on-track.
        Assert.Contains("on-track", Assert.Throws<InvalidDataException>(() => Loader.Load(IbtTestFile.Write(onTrack: false))).Message);
    }

    [Fact]
    public void TrackRoughnessBaseline_ComesForASmoothTrackAndNotForAMixedOne()
    {
        // The local function returns only the baseline card titles, so one call per shock swing
        // shows which baseline, if any, appears.
        static IEnumerable<string> Baselines(double shockSwing) => Analyze(Loader.Load(IbtTestFile.Write(shockSwing: shockSwing)))
            .SetupAdviceCards.Where(card => card.Title.Contains("-track baseline")).Select(card => card.Title);

        Assert.Equal(["Smooth-track baseline voor dempers"], Baselines(0.002));
        // At the larger swing no baseline card is expected at all.
        Assert.Empty(Baselines(0.02));
    }

    /// <summary>
    /// Builds the intent with a balanced goal, both corner-speed focuses, Dutch text and at most
    /// one symptom at severity 3. The setup defaults to the recording's own setup unless a test
    /// passes one.
    /// </summary>
    private static AnalysisResult Analyze(RecordingData recording, bool applyWarmupFilter = true, SetupSymptomKey? symptom = null, SetupSnapshot? setup = null)
    {
        return new TelemetryAnalysisService().Analyze(recording, new SetupTuningIntent
        {
            Goal = SetupGoal.Balanced,
            CornerSpeedFocus = CornerSpeedFocus.Both,
            Symptoms = symptom is { } key ? [new SetupSymptomSelection { Key = key, Severity = 3 }] : [],
            Setup = setup ?? recording.Header.Setup,
            LanguageCode = "nl"
        }, applyWarmupFilter);
    }
}
