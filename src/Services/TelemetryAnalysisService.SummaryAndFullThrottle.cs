/*
 * Builds the Dutch-language text of the telemetry analysis: exit-grip guidance, per-phase guidance
 * and trackmap hints, the dominant pattern, confidence and summary lines, a full-throttle
 * breakdown per lap, and an optional aero-efficiency advice card. The full-throttle share comes
 * from moving samples with a valid lap position, grouped by the completed-lap counter and sorted
 * into a track type by fixed thresholds. BuildStableAeroAdvice only produces a card when that
 * overall share is high enough. Its suggested aero step falls back in turn from a low-drag
 * package, to a rear wing reduction, to a rake change, to generic text.
 */
using System.Globalization;
using SetupAdvisor.Models;

namespace SetupAdvisor.Services;

public sealed partial class TelemetryAnalysisService
{
	private static string BuildExitGripBaseGuidance(SetupTuningIntent intent)
	{
		// Formula Vee returns fixed text before any step is built, so none of the diff, split, ARB
		// or TC steps below are offered for that car.
		if (IsFormulaVee(intent.Setup.CarPath))
			return "Formula Vee heeft geen diff preload, power locking, TC, rear ARB of wing als setupknop. Behandel exit-onrust eerst als rijlijn/gasopbouw of algemene balance; gebruik daarna front ARB diameter, camber/toe, shock setting, rear spring rate en ride height.";

		// The order steps are added in sets their priority: the first entry becomes the primary
		// advice and the rest become follow-up tests.
		var details = new List<string>();
		var powerLocking = BuildPowerLockingStep(intent.Setup, SetupEffectDirection.Less);
		// Lowercased because the step is embedded mid-sentence after "Probeer eerst:".
		if (!string.IsNullOrWhiteSpace(powerLocking)) details.Add(powerLocking.ToLowerInvariant());
		var split = BuildRearDriveSplitStep(intent.Setup, SetupEffectDirection.Less);
		if (!string.IsNullOrWhiteSpace(split)) details.Add(split.ToLowerInvariant());
		// Without a built ARB step, the fallback softens the rear ARB by one and clamps at 1, so 3
		// becomes 2 and 1 stays 1.
		if (intent.Setup.RearArb is { } rearArb)
			details.Add((BuildArbStepAdvice(intent.Setup, true, false) ?? $"zet rear ARB van {rearArb} naar {Math.Max(1, rearArb - 1)}").ToLowerInvariant());
		// Only added when the focus is low-speed corners or exit grip is prioritized; unlike the
		// other steps it is not lowercased.
		var lowSpeedCompliance = BuildLowSpeedComplianceStepAdvice(intent.Setup, true);
		if (!string.IsNullOrWhiteSpace(lowSpeedCompliance) && (intent.CornerSpeedFocus == CornerSpeedFocus.LowSpeed || intent.PrioritizeExitGrip))
			details.Add(lowSpeedCompliance!);
		// Traction control is added last, so it is only the primary advice when no other step was
		// available.
		if (intent.Setup.TractionControl is { } tractionControl)
			details.Add(CarSetupSemanticsService.Current.BuildStep(intent.Setup, "tractionControl", tractionControl, SetupEffectDirection.More, "traction control", 1, 0, 12));

		// No usable setup values produce the generic rear-grip text instead of an empty sentence.
		if (details.Count == 0)
			return "Probeer eerst meer rear grip onder gas: minder diff preload, minder on-throttle locking, minder rear drive split, zachtere rear ARB of iets zachtere rear LS compression. Gebruik TC alleen als snelle check, en alleen met bekende richting voor deze auto.";
		// The first detail is the primary advice; with only one detail there is no second sentence.
		return details.Count == 1
			? $"Probeer eerst: {details[0]}."
			: $"Probeer eerst: {details[0]}. Als dat niet genoeg is, test daarna: {string.Join("; ", details.Skip(1))}.";
	}

	private static double RoundToTenth(double value)
	{
		// AwayFromZero turns 2.25 into 2.3, where the default to-even rounding would give 2.2.
		return Math.Round(value, 1, MidpointRounding.AwayFromZero);
	}

	private static string BuildPhaseGuidance(TelemetryPhase phase, int count, double averageSeverity)
	{
		// SuspensionImpact has no calm text here and falls through to "Geen patroon."
		if (count == 0)
		{
			return phase switch
			{
				TelemetryPhase.Braking => "Rustig tijdens remmen.",
				TelemetryPhase.Coasting => "Rustig rond mid-corner.",
				TelemetryPhase.Accelerating => "Rustig op throttle.",
				TelemetryPhase.GearShift => "Geen duidelijke correcties direct na opschakelen gevonden.",
				_ => "Geen patroon."
			};
		}

		// An average severity of exactly 2.3 still counts as the lighter message; only values
		// above it get the strong wording.
		return phase switch
		{
			TelemetryPhase.Braking => averageSeverity > 2.3 ? "Forse entry-correcties. Rear stability onder remmen eerst aanpakken." : "Merkbare entry-correcties. Brake balance en coast-side setup controleren.",
			TelemetryPhase.Coasting => averageSeverity > 2.3 ? "Ook midden in de bocht onrustig. Mechanische balance nalopen." : "Lichte mid-corner nervositeit.",
			TelemetryPhase.Accelerating => averageSeverity > 2.3 ? "Power-on overstuur lijkt duidelijk aanwezig." : "Lichte correcties op throttle. Rear traction kan beter.",
			TelemetryPhase.GearShift => averageSeverity > 2.3 ? "Onrust direct na opschakelen zichtbaar. Aandrijving en rear stability rond exit eerst aanpakken." : "Lichte correcties na opschakelen zichtbaar.",
			TelemetryPhase.SuspensionImpact => averageSeverity > 2.3 ? "Forse curb/suspension impacts. Maak de auto zachter over curbs; bump rubber alleen bij bottoming-driehoek." : "Curb- of bumpgevoeligheid zichtbaar. Niet automatisch als gas/remfout behandelen.",
			_ => "Geen patroon."
		};
	}

	private static string BuildPhaseMapHint(TelemetryPhase phase, IReadOnlyList<CorrectionEvent> phaseEvents)
	{
		if (phaseEvents.Count == 0)
			return "Klik op een fase met correcties om de punten op de trackmap te tonen.";

		// Keeps events with a lap percent of 0 to 100 and takes the four most severe, then
		// re-sorts them by lap position; severities at 80%, 10% and 55% read as "10%, 55%, 80%".
		var hotspots = string.Join(", ", phaseEvents
			.Where(item => item.LapPercent >= 0 && item.LapPercent <= 100)
			.OrderByDescending(item => item.PeakSeverity)
			.Take(4)
			.OrderBy(item => item.LapPercent)
			.Select(item => $"{item.LapPercent:F0}%"));

		var prefix = phase switch
		{
			TelemetryPhase.Braking => "Rem/entry-punten",
			TelemetryPhase.Coasting => "Coast/mid-corner punten",
			TelemetryPhase.Accelerating => "Exit/throttle punten",
			TelemetryPhase.GearShift => "Schakelpunten",
			TelemetryPhase.SuspensionImpact => "Curb/suspension punten",
			_ => "Correctiepunten"
		};

		// Hotspots are empty when every event lies outside the 0 to 100 range, which gives the
		// no-location text.
		if (!string.IsNullOrWhiteSpace(hotspots))
			return $"{prefix} op de trackmap rond {hotspots} lap.";

		return $"{prefix}: aanwezig, maar zonder goede laplocatie.";
	}

	private static string DescribeDominantPattern(IReadOnlyList<PhaseBreakdown> phaseBreakdown)
	{
		// Ties on count go to the higher average severity; First requires at least one breakdown
		// entry.
		var dominant = phaseBreakdown.OrderByDescending(item => item.Count).ThenByDescending(item => item.AverageSeverity).First();
		if (dominant.Count == 0)
			return "Geen dominant instabiliteitspatroon gevonden.";

		return $"{dominant.Label} domineert met {dominant.Count} correctie-events ({dominant.Share:P0} van totaal).";
	}

	private static string BuildConfidenceText(IReadOnlyList<CorrectionEvent> events, TimeSpan duration)
	{
		// Both the event count and the duration must pass a tier; 10 events over 2 minutes only
		// reaches the medium tier.
		if (events.Count >= 8 && duration.TotalMinutes >= 2.5)
			return "Hoge zekerheid: genoeg duidelijke momenten over meerdere bochten.";
		if (events.Count >= 4 && duration.TotalMinutes >= 1.5)
			return "Middelmatige zekerheid: bruikbaar patroon, maar nog geen grote sample.";
		return "Lage zekerheid: korte of rustige sessie, neem nog een langere run op.";
	}

	private static string BuildSummary(RecordingData recording, IReadOnlyList<CorrectionEvent> events, IReadOnlyList<PhaseBreakdown> phaseBreakdown, double averageSpeedKph)
	{
		if (events.Count == 0)
		{
			// The escaped colon is needed in the custom TimeSpan format; mm:ss shows no hours.
			return $"Geen duidelijke tegenstuurclustering gevonden in {recording.Duration:mm\\:ss} telemetry. Gemiddelde snelheid {averageSpeedKph:F0} km/h.";
		}

		// Uses the same ordering as DescribeDominantPattern, so both texts name the same phase.
		var dominant = phaseBreakdown.OrderByDescending(item => item.Count).ThenByDescending(item => item.AverageSeverity).First();
		return $"{events.Count} duidelijke correctiemomenten gevonden. Het patroon zit vooral bij {dominant.Label.ToLowerInvariant()} met een gemiddelde zwaarte van {dominant.AverageSeverity:F1}.";
	}

	private static FullThrottleAnalysis BuildFullThrottleAnalysis(RecordingData recording)
	{
		// Only samples above speed 8 with a lap fraction between 0 and 1 count; fewer than 20
		// gives the empty analysis.
		var validSamples = recording.Samples.Where(sample => sample.Speed > 8 && sample.LapDistPct is >= 0 and <= 1).ToList();
		if (validSamples.Count < 20)
			return BuildEmptyFullThrottleAnalysis("Geen volgasanalyse: er zijn te weinig rijdende samples.");

		var laps = BuildLapFullThrottleMetrics(recording, validSamples);
		// Share is full-throttle samples over valid samples; the Max guard cannot matter here
		// because at least 20 samples passed.
		var overallShare = validSamples.Count(IsFullThrottleSample) / (double)Math.Max(1, validSamples.Count);
		var trackType = ClassifyFullThrottleTrack(overallShare);

		// When no lap qualifies as complete, a single "Sessie" row carries the overall share.
		return new FullThrottleAnalysis
		{
			SummaryText = $"Volgas over deze analyse: {overallShare:P0}. Baantype: {trackType}.",
			TrackType = trackType,
			OverallShare = overallShare,
			Laps = laps.Count > 0 ? laps : [new LapFullThrottleMetric { Label = "Sessie", IsFastest = false, FullThrottleText = overallShare.ToString("P0", CultureInfo.CurrentCulture), TrackType = trackType }]
		};
	}

	private static List<LapFullThrottleMetric> BuildLapFullThrottleMetrics(RecordingData recording, IReadOnlyList<TelemetrySample> validSamples)
	{
		// The highest lap counter seen; the key check below drops that lap, so the last lap in the
		// recording never counts as complete.
		var lastRecordedLap = validSamples.Where(sample => sample.LapCompleted >= 0).Select(sample => sample.LapCompleted).DefaultIfEmpty(-1).Max();
		// A lap needs at least max(30, 10 × sample rate) samples (600 at 60 Hz), must span from
		// near the start to near the finish, and must last 20 seconds or more; lap time is the
		// span between its first and last sample.
		var lapMetrics = validSamples
			.Where(sample => sample.LapCompleted >= 0)
			.GroupBy(sample => sample.LapCompleted)
			.Select(group => new
			{
				group,
				LapSamples = group.OrderBy(sample => sample.ElapsedMicros).ToList()
			})
			.Select(item => new
			{
				item.group,
				item.LapSamples,
				MinDist = item.LapSamples.Min(sample => sample.LapDistPct),
				MaxDist = item.LapSamples.Max(sample => sample.LapDistPct),
				LapTime = TimeSpan.FromMicroseconds(Math.Max(0L, (long)(item.LapSamples[^1].ElapsedMicros - item.LapSamples[0].ElapsedMicros)))
			})
			.Where(item => item.LapSamples.Count >= Math.Max(30, recording.Header.SampleRateHz * 10) && item.MinDist <= CompleteLapStartMaximum && item.MaxDist >= CompleteLapFinishMinimum && item.group.Key < lastRecordedLap)
			.Where(item => item.LapTime >= TimeSpan.FromSeconds(20))
			.Select(item => (LapIndex: item.group.Key, LapTime: item.LapTime, FullThrottleShare: item.LapSamples.Count(IsFullThrottleSample) / (double)Math.Max(1, item.LapSamples.Count)))
			.OrderBy(item => item.LapIndex)
			.ToList();

		// Zero when no lap qualifies, which keeps every lap from being marked fastest.
		var fastest = lapMetrics.Count == 0 ? TimeSpan.Zero : lapMetrics.Min(item => item.LapTime);

		return lapMetrics.Select(item =>
		{
			// Every lap that ties the fastest time is marked; the label shows the counter plus
			// one.
			var isFastest = fastest > TimeSpan.Zero && item.LapTime == fastest;
			    return new LapFullThrottleMetric
			{
				Label = isFastest ? $"Ronde {item.LapIndex + 1} - {item.LapTime:mm\\:ss\\.fff} - snelste" : $"Ronde {item.LapIndex + 1} - {item.LapTime:mm\\:ss\\.fff}",
				FullThrottleText = item.FullThrottleShare.ToString("P0", CultureInfo.CurrentCulture),
				TrackType = ClassifyFullThrottleTrack(item.FullThrottleShare),
				IsFastest = isFastest
			};
		}).ToList();
	}

	private static bool IsFullThrottleSample(TelemetrySample sample)
	{
		// Valid samples between speed 8 and 12 count toward the denominator but can never be full
		// throttle.
		return sample.Throttle >= 0.98f && sample.Brake <= 0.03f && sample.Speed > 12f;
	}

	private static string ClassifyFullThrottleTrack(double fullThrottleShare)
	{
		// With thresholds at 0.58 and 0.45, a share of 0.50 gives medium-downforce.
		if (fullThrottleShare >= 0.58)
			return "veel volgas / low-downforce gevoelig";
		if (fullThrottleShare >= 0.45)
			return "medium-downforce";
		return "meer bochtgericht / high-downforce";
	}

	/// <summary>
	/// The zero share also makes BuildStableAeroAdvice return null, since it is below 0.45.
	/// </summary>
	private static FullThrottleAnalysis BuildEmptyFullThrottleAnalysis(string summary)
	{
		return new FullThrottleAnalysis
		{
			SummaryText = summary,
			TrackType = "Onbekend",
			OverallShare = 0,
			Laps = Array.Empty<LapFullThrottleMetric>()
		};
	}

	private static AdviceCard? BuildStableAeroAdvice(FullThrottleAnalysis fullThrottle, IReadOnlyList<CorrectionEvent> events, RecordingData recording, SetupTuningIntent intent)
	{
		// Uses the same 0.45 threshold as medium-downforce, so a cornering-type track never gets
		// this card.
		if (fullThrottle.OverallShare < 0.45 || recording.Samples.Count < 20)
			return null;

		// The 0.1-minute floor keeps the density finite; 5 events in 4 minutes gives 1.25 per
		// minute, which is stable if the peak is at most 6.2.
		var minutes = Math.Max(0.1, recording.Duration.TotalMinutes);
		var correctionDensity = events.Count / minutes;
		var peakSeverity = events.Count == 0 ? 0 : events.Max(item => item.PeakSeverity);
		var stableEnough = events.Count <= 2 || (correctionDensity <= 1.8 && peakSeverity <= 6.2);
		// A top-speed goal still gets the card when the run is unstable, but with confidence
		// "Laag".
		if (!stableEnough && intent.Goal != SetupGoal.TopSpeed)
			return null;

		var step = BuildAeroEfficiencyStep(intent.Setup);
		return new AdviceCard
		{
			Priority = "Richting",
			Title = "Stabiel genoeg om aero-efficiency te testen",
			Summary = $"Je rijdt {fullThrottle.OverallShare:P0} van deze analyse volgas. Dat past bij {fullThrottle.TrackType}. Als de baseline te veilig voelt, mag je snelheid zoeken.",
			Why = $"{step} Test dit als losse aero-package wijziging. Het doel is meer snelheid zonder de aero balance te verliezen. Als rear entry of snelle exits losser worden, was de stap te groot of is de compensatie verkeerd.",
			Confidence = stableEnough ? "Middel" : "Laag"
		};
	}

	private static string BuildAeroEfficiencyStep(SetupSnapshot setup)
	{
		var lowDragPackage = BuildLowDragAeroPackageStep(setup, 1.0);
		if (!string.IsNullOrWhiteSpace(lowDragPackage))
			return lowDragPackage;

		if (setup.RearWingDegrees is { } rearWing)
		{
			// Takes 0.8 off the wing, clamped at 0 and rounded to a tenth: 5.0 becomes 4.2.
			var newRear = RoundToTenth(Math.Max(0, rearWing - 0.8));
			var frontValue = setup.FrontDownforcePercent is { } front
				? $" Probeer % front downforce rond {front:F1}% te houden."
				: "";

			return $"Begin met iets minder rear wing: van {rearWing:F1} naar ongeveer {newRear:F1}, maar doe dit niet blind.{frontValue} Controleer de iRacing aero calculator en compenseer met RH at speed/rake als de balans verschuift.";
		}

		var rake = BuildRakeStep(setup);
		if (!string.IsNullOrWhiteSpace(rake))
			return rake;

		return "Begin met een kleine aero-efficiency stap: 1 klik minder rear wing of iets meer rake als deze auto dat toelaat.";
	}

	private static string BuildRakeStep(SetupSnapshot setup)
	{
		var frontRh = AverageNullable(setup.LeftFrontRideHeightMm, setup.RightFrontRideHeightMm);
		var rearRh = AverageNullable(setup.LeftRearRideHeightMm, setup.RightRearRideHeightMm);
		// An empty string tells BuildAeroEfficiencyStep to move on to the generic text.
		if (frontRh is null || rearRh is null)
			return "";

		// Adds 1 mm to the rear average, for example 62.35 becomes 63.4.
		var newRearRh = RoundToTenth(rearRh.Value + 1.0);
		return $"Rear wing is niet duidelijk uitgelezen. Test dan iets meer rake: verhoog de rear ride height gemiddeld van {rearRh.Value:F1} naar ongeveer {newRearRh:F1} mm, of verlaag de voorkant heel klein als de auto dat technisch toelaat.";
	}

	private static double? AverageNullable(double? left, double? right)
	{
		// With one side missing, the other side is used alone; with both missing the result is
		// null.
		if (left is not null && right is not null)
			return (left.Value + right.Value) / 2.0;
		return left ?? right;
	}
}
