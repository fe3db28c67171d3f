/*
 * Turns setup values and recorded telemetry into Dutch-language advice cards. The entry and
 * mid-corner builders try candidate steps in a fixed order and take the first one that applies.
 * Each step helper returns an empty string, or null, when the setup lacks the values it needs,
 * which sends control to the next candidate. Every start-point card is wrapped by BuildStartPoint.
 * The temperature advice averages the settled part of a recording and compares inner and outer
 * tire bands per axle. The pressure advice compares averaged left and right tire data taken from
 * the setup snapshot.
 */
using System.Globalization;
using SetupAdvisor.Models;

namespace SetupAdvisor.Services;

public sealed partial class TelemetryAnalysisService
{
    /// <summary>
    /// Tries four candidates in order and always returns a card: a front alignment stability step,
    /// then brake bias 0.3% forward when the bias is known, then more coast locking, then a fixed
    /// text without numbers. A setup with front toe-out therefore never gets brake bias advice from
    /// here, even when its bias is known.
    /// </summary>
    private static AdviceCard BuildEntrySetupStartPoint(SetupTuningIntent intent)
    {
        // A blank result means the setup has neither front toe-out below -0.05 mm nor averaged
        // front camber below -3.5 deg, so control falls through to brake bias.
        var frontAlignmentStep = BuildFrontAlignmentStabilityStep(intent.Setup);
        if (!string.IsNullOrWhiteSpace(frontAlignmentStep))
        {
            return BuildStartPoint(
                frontAlignmentStep,
                "Dominante correcties zitten bij insturen/remmen. Front toe-out en front camber maken de neus agressiever; dat kan goed zijn voor response, maar te veel front bite maakt de achterkant nerveus.",
                "Test dezelfde entry opnieuw. Wordt de auto te lui of mist hij apex, draai de stap half terug en los de rest op met brake bias of diff coast.");
        }

        // For example, a bias of 56.0% is shown as 56.0% to 56.3%.
        if (intent.Setup.BrakeBiasPercent is { } brakeBiasPercent)
        {
            var newBrakeBias = RoundToTenth(brakeBiasPercent + 0.3);
            return BuildStartPoint(
                $"Zet brake bias van {brakeBiasPercent:F1}% naar {newBrakeBias:F1}%",
                "Dominante correcties zitten bij remmen/entry. Iets meer brake bias naar voren stabiliseert de achterkant bij load transfer.",
                "Doe dit alleen als de rijstijlkaart niet al duidelijk rem-stuur overlap aanwijst. Als front lock toeneemt, stap terug en kijk naar diff coast of rear toe.");
        }

        var coastStep = BuildCoastLockingStep(intent.Setup, SetupEffectDirection.More);
        if (!string.IsNullOrWhiteSpace(coastStep))
        {
            return BuildStartPoint(
                coastStep,
                "Dominante correcties zitten bij remmen/entry. Meer coast-locking houdt de achteras rustiger zodra gas los is en de auto load naar voren krijgt.",
                "Test dezelfde entry opnieuw. Wordt de auto te lui richting apex of krijg je entry-onderstuur, draai de stap half terug.");
        }

        // Reached only when brake bias is unknown and no coast locking step could be built, so the
        // text cannot quote current values.
        return BuildStartPoint(
            "Zet brake bias 0.3% naar voren",
            "Dominante correcties zitten bij remmen/entry. Dit is de kleinste gerichte setup-test voor meer rear stability onder remmen.",
            "Als dit front lock of onderstuur veroorzaakt, draai terug en test diff coast/preload hoger.");
    }

    /// <summary>
    /// Always returns a card, using the first branch that applies. Rear wing applies only with a
    /// known angle and a HighSpeed focus. After that come front ARB clicks, the front alignment
    /// step, front ARB diameter, a Formula Vee fallback, coast locking, and a fixed text. A known
    /// FrontArb ends the search before the alignment or diameter branches are reached.
    /// </summary>
    private static AdviceCard BuildMidCornerSetupStartPoint(SetupTuningIntent intent)
    {
        if (intent.Setup.RearWingDegrees is { } rearWingDegrees &&
            intent.CornerSpeedFocus == CornerSpeedFocus.HighSpeed)
        {
            // For example, 12.0 deg becomes 12.8 deg; the same step is used at any current angle.
            var newWing = RoundToTenth(rearWingDegrees + 0.8);
            return BuildStartPoint(
                $"Zet rear wing van {rearWingDegrees:F1} naar {newWing:F1}",
                "De correcties zitten rond coast/mid-corner en je focus staat op high speed. Meer rear aero geeft stabiliteit zonder low-speed diffgedrag te maskeren.",
                "Test op dezelfde snelle bochten. Als topsnelheid te veel lijdt of entry onderstuur groeit, stap deels terug en zoek mechanische balans.");
        }

        if (intent.Setup.FrontArb is { } frontArb)
        {
            // The text from BuildArbStepAdvice is preferred; when it returns null, a plain
            // one-step text is used, such as 3 to 4.
            return BuildStartPoint(
                BuildArbStepAdvice(intent.Setup, false, true)
                    ?? $"Zet front ARB van {frontArb} naar {frontArb + 1}",
                "Coast/mid-corner correcties wijzen vaak op te veel front bite of een achteras die niet rustig genoeg blijft. Een stijvere front ARB tempert de rotatie.",
                "Als de auto daarna te veel onderstuurt, draai terug en test rear toe-in, diff coast of diff preload.");
        }

        var frontAlignmentStep = BuildFrontAlignmentStabilityStep(intent.Setup);
        if (!string.IsNullOrWhiteSpace(frontAlignmentStep))
        {
            return BuildStartPoint(
                frontAlignmentStep,
                "Coast/mid-corner correcties wijzen vaak op te veel eerste rotatie. Minder front toe-out tempert de neus zonder meteen aero of veren te veranderen.",
                "Als de auto daarna te veel onderstuurt, draai deze stap terug en werk met rear toe-in, diff coast of ARB-balans.");
        }

        // This branch is skipped when IsFormulaVeeFrontArbAtMaximum reports the diameter as maxed
        // out, which leads to the Formula Vee fallback for those cars.
        if (intent.Setup.FrontArbDiameterMm is { } frontArbDiameterMm &&
            !IsFormulaVeeFrontArbAtMaximum(frontArbDiameterMm))
        {
            // For example, 19.05 mm becomes about 19.6 mm, rounded to a tenth. A Formula Vee target
            // stops at its 19.05 mm maximum. The text shows the current value with two decimals and
            // the target with one, or two when the maximum needs them.
            var newFrontArbDiameter = Math.Min(IsFormulaVee(intent.Setup.CarPath) ? FormulaVeeMaxFrontArbDiameterMm : double.MaxValue, RoundToTenth(frontArbDiameterMm + 0.5));
            return BuildStartPoint(
                $"Zet front ARB diameter van {frontArbDiameterMm:F2} mm naar ongeveer {newFrontArbDiameter:0.0#} mm",
                "Coast/mid-corner correcties wijzen vaak op te veel front bite of een achteras die niet rustig genoeg blijft. Een stijvere front ARB tempert de rotatie.",
                IsFormulaVee(intent.Setup.CarPath)
                    ? "Test dit op dezelfde bochten. Als de auto daarna te veel onderstuurt, draai terug en corrigeer met camber, toe-in of ride height binnen de Formula Vee opties."
                    : "Als de auto daarna te veel onderstuurt, draai terug en test rear toe-in, diff coast of diff preload.");
        }

        // Formula Vee cars end here, so they never receive the coast locking or generic ARB advice
        // below.
        if (IsFormulaVee(intent.Setup.CarPath))
        {
            return BuildFormulaVeeMidCornerFallbackStartPoint(intent.Setup);
        }

        // Only cars that are not Formula Vee reach this point, and only when they have no rear
        // wing match, front ARB clicks, alignment step or usable ARB diameter.
        var coastStep = BuildCoastLockingStep(intent.Setup, SetupEffectDirection.More);
        if (!string.IsNullOrWhiteSpace(coastStep))
        {
            return BuildStartPoint(
                coastStep,
                "Coast/mid-corner correcties wijzen vaak op een achteras die te vrij draait zodra gas los is. Meer coast-locking kan die fase rustiger maken.",
                "Als de auto daarna te veel richting buitenkant duwt of de apex mist, draai de stap half terug.");
        }

        // Last resort when nothing numeric is known; the follow-up names alternatives because the
        // car may lack a front ARB.
        return BuildStartPoint(
            "Zet front ARB 1 klik stijver",
            "Coast/mid-corner correcties wijzen vaak op te agressieve rotatie bij neutraal gas.",
            "Als jouw auto geen front ARB-stap heeft, test diff coast/preload hoger of meer rear aero bij high-speed bochten.");
    }

    /// <summary>
    /// Called only for Formula Vee cars whose front ARB diameter step is not available. It builds a
    /// toe card with numbers when front toe is known, and a generic text otherwise.
    /// </summary>
    private static AdviceCard BuildFormulaVeeMidCornerFallbackStartPoint(SetupSnapshot setup)
    {
        if (setup.FrontToeInMm is { } frontToeInMm)
        {
            // The stability step has already taken any toe-out below -0.05 mm, so the toe here is
            // at -0.05 mm or above and moves 0.2 mm further towards toe-in.
            var newFrontToeInMm = RoundToTenth(frontToeInMm + 0.2);
            // For example, a toe of 0.0 mm is shown as 0.0 mm to 0.2 mm.
            return BuildStartPoint(
                $"Zet front toe-in van {frontToeInMm:F1} mm naar {newFrontToeInMm:F1} mm",
                "De Formula Vee front ARB staat al op de dikste stand, dus daar is geen extra stabiliteitsstap meer beschikbaar. Minder front toe-out tempert de eerste rotatie zonder diff, rear ARB of aero nodig te hebben.",
                "Test dit op dezelfde mid-corner momenten. Als de auto te lui wordt of niet meer wil insturen, draai de toe-stap terug en kijk daarna naar shock setting, ride height of rear spring rate.");
        }

        // Used when the snapshot has no front toe value, so the follow-up asks for a loaded or
        // imported setup.
        return BuildStartPoint(
            "Verminder front toe-out met 0.2 mm richting 0.0",
            "De Formula Vee front ARB staat al op de dikste stand, dus daar is geen extra stabiliteitsstap meer beschikbaar. Minder front toe-out is de volgende geldige knop om coast/mid-corner rotatie te temperen.",
            "Laad live setup of importeer setup HTML om de exacte front toe-in waarde in het advies te krijgen. Test daarna pas shock setting, ride height of rear spring rate.");
    }

    /// <summary>
    /// Prefers rear toe: for example, 1.0 mm becomes 1.2 mm, which is more toe-in. Without toe it
    /// uses averaged rear camber: for example, -2.5 deg becomes -2.3 deg, which is less negative.
    /// It returns an empty string when neither value is available, and callers treat that as no
    /// step.
    /// </summary>
    private static string BuildRearAlignmentExitStep(SetupSnapshot setup)
    {
        if (setup.RearToeInMm is { } rearToeInMm)
        {
            var newRearToeInMm = RoundToTenth(rearToeInMm + 0.2);
            return $"Zet rear toe-in van {rearToeInMm:F1} mm naar {newRearToeInMm:F1} mm";
        }

        if (Average(setup.LeftRearCamberDeg, setup.RightRearCamberDeg) is { } rearCamberDeg)
        {
            var newRearCamberDeg = RoundToTenth(rearCamberDeg + 0.2);
            return $"Maak rear camber iets minder negatief: van {rearCamberDeg:F1} naar {newRearCamberDeg:F1} deg";
        }

        return "";
    }

    /// <summary>
    /// Toe is checked before camber. Toe below -0.05 mm moves 0.2 mm towards zero but is capped at
    /// 0, so -0.5 becomes -0.3 and -0.1 becomes 0.0. Averaged camber below -3.5 deg moves 0.1
    /// towards zero, so -4.0 becomes -3.9. Toe between -0.05 and 0 counts as neutral. Any other
    /// case gives an empty string.
    /// </summary>
    private static string BuildFrontAlignmentStabilityStep(SetupSnapshot setup)
    {
        if (setup.FrontToeInMm is { } frontToeInMm && frontToeInMm < -0.05d)
        {
            var newFrontToeInMm = RoundToTenth(Math.Min(0d, frontToeInMm + 0.2));
            return $"Verminder front toe-out: zet front toe-in van {frontToeInMm:F1} mm naar {newFrontToeInMm:F1} mm";
        }

        if (Average(setup.LeftFrontCamberDeg, setup.RightFrontCamberDeg) is { } frontCamberDeg && frontCamberDeg < -3.5d)
        {
            var newFrontCamberDeg = RoundToTenth(frontCamberDeg + 0.1d);
            return $"Maak front camber heel iets minder agressief: van {frontCamberDeg:F1} naar {newFrontCamberDeg:F1} deg";
        }

        return "";
    }

    /// <summary>
    /// The opposite of the stability step: it makes camber more negative, or toe more towards
    /// toe-out, within the car's setting range. Toe is tried only when camber is unknown or already
    /// at its lowest allowed value. It returns an empty string when neither value can move.
    /// </summary>
    private static string BuildFrontAlignmentGripStep(SetupSnapshot setup)
    {
        if (Average(setup.LeftFrontCamberDeg, setup.RightFrontCamberDeg) is { } frontCamberDeg)
        {
            var newFrontCamberDeg = BuildLowerNumericTarget(setup, frontCamberDeg, 0.1d, "frontCamber", "leftFrontCamber", "rightFrontCamber");
            if (newFrontCamberDeg is not null)
            {
                return $"Voor meer front grip in snelle/loadrijke bochten: test front camber van {frontCamberDeg:F1} naar {newFrontCamberDeg.Value:F1} deg";
            }
        }

        if (setup.FrontToeInMm is { } frontToeInMm)
        {
            var newFrontToeInMm = BuildLowerNumericTarget(setup, frontToeInMm, 0.2d, "frontToeIn", "leftFrontToeIn", "rightFrontToeIn");
            if (newFrontToeInMm is not null)
            {
                return $"Voor scherper insturen: test iets meer front toe-out, front toe-in {frontToeInMm:F1} -> {newFrontToeInMm.Value:F1} mm";
            }
        }

        return "";
    }

    /// <summary>
    /// Without range metadata, or with an empty range, the value simply drops by the fallback step
    /// with no bound. Otherwise the car's step, if positive, is clamped into Min..Max. For example,
    /// -3.0 with step 0.1 and Min -3.5 gives -3.1. Null means the clamped target is not at least
    /// 0.005 below the current value, for example at -3.5 or below Min.
    /// </summary>
    private static double? BuildLowerNumericTarget(SetupSnapshot setup, double currentValue, double fallbackStep, params string[] settingKeys)
    {
        var setting = FindFirstSetting(setup, settingKeys);
        if (setting is null || setting.Max <= setting.Min)
        {
            return RoundToTenth(currentValue - fallbackStep);
        }

        var step = setting.Step > 0 ? setting.Step : fallbackStep;
        // Clamping can also push a value below Min up to Min; the check below then returns null
        // rather than suggesting an increase.
        var target = RoundToTenth(Math.Clamp(currentValue - step, setting.Min, setting.Max));
        return target < currentValue - 0.005 ? target : null;
    }

    /// <summary>
    /// Keys are tried in the order given, so the combined key such as frontCamber wins over the
    /// per-side keys. It returns null when no key matches the car.
    /// </summary>
    private static SetupSettingSemantics? FindFirstSetting(SetupSnapshot setup, params string[] settingKeys)
    {
        foreach (var settingKey in settingKeys)
        {
            var setting = CarSetupSemanticsService.Current.FindSetting(setup.CarPath, settingKey);
            if (setting is not null)
            {
                return setting;
            }
        }

        return null;
    }

    /// <summary>
    /// With a hot inside the averaged camber moves 0.1 deg towards zero, for example -3.0 to -2.9.
    /// Otherwise it moves 0.1 deg more negative. The lowercase fallback texts are worded to sit
    /// inside the "Begin met" sentence of the temperature card.
    /// </summary>
    private static string BuildFrontCamberTemperatureStep(SetupSnapshot setup, bool insideHot)
    {
        if (Average(setup.LeftFrontCamberDeg, setup.RightFrontCamberDeg) is { } frontCamberDeg)
        {
            var newFrontCamberDeg = RoundToTenth(insideHot ? frontCamberDeg + 0.1 : frontCamberDeg - 0.1);
            return insideHot
                ? $"Maak front camber iets minder negatief: van {frontCamberDeg:F1} naar {newFrontCamberDeg:F1} deg"
                : $"Maak front camber iets negatiever: van {frontCamberDeg:F1} naar {newFrontCamberDeg:F1} deg";
        }

        return insideHot
            ? "probeer eerst minder negatieve front camber"
            : "probeer eerst iets meer negatieve front camber";
    }

    /// <summary>
    /// Same rule as the front version, applied to the averaged rear camber.
    /// </summary>
    private static string BuildRearCamberTemperatureStep(SetupSnapshot setup, bool insideHot)
    {
        if (Average(setup.LeftRearCamberDeg, setup.RightRearCamberDeg) is { } rearCamberDeg)
        {
            var newRearCamberDeg = RoundToTenth(insideHot ? rearCamberDeg + 0.1 : rearCamberDeg - 0.1);
            return insideHot
                ? $"Maak rear camber iets minder negatief: van {rearCamberDeg:F1} naar {newRearCamberDeg:F1} deg"
                : $"Maak rear camber iets negatiever: van {rearCamberDeg:F1} naar {newRearCamberDeg:F1} deg";
        }

        return insideHot
            ? "probeer eerst minder negatieve rear camber"
            : "probeer eerst iets meer negatieve rear camber";
    }

    /// <summary>
    /// Returns null when the recording lacks enough settled tire data, or when neither axle crosses
    /// a camber threshold. Both axle summaries are always listed, even when only one axle triggers
    /// the advice.
    /// </summary>
    private static AdviceCard? BuildAlignmentTemperatureAdvice(
        RecordingData recording,
        IReadOnlyList<PhaseBreakdown> phaseBreakdown,
        SetupTuningIntent intent)
    {
        var tireProfile = BuildTireBandProfile(recording);

        if (tireProfile is null)
        {
            return null;
        }

        var tireInfo = tireProfile.Value;

        // First throws InvalidOperationException when a label is absent, so phaseBreakdown must
        // contain all three phase labels.
        var braking = phaseBreakdown.First(item => item.Label == "Remmen");
        var coast = phaseBreakdown.First(item => item.Label == "Coast / neutraal");
        var acceleration = phaseBreakdown.First(item => item.Label == "Accelereren");
        // Front evidence only chooses the follow-up text. Rear evidence also gates the outside-hot
        // rear trigger.
        var hasFrontEvidence = braking.Count + coast.Count >= 3;
        var hasRearEvidence = acceleration.Count >= 3;
        List<string> summaryLines =
        [
            BuildTireTemperatureDeltaText("Voor", tireInfo.FrontInner, tireInfo.FrontMiddle, tireInfo.FrontOuter, 10d),
            BuildTireTemperatureDeltaText("Achter", tireInfo.RearInner, tireInfo.RearMiddle, tireInfo.RearOuter, 10d)
        ];
        var frontInnerOuter = tireInfo.FrontInner - tireInfo.FrontOuter;
        var frontOuterInner = tireInfo.FrontOuter - tireInfo.FrontInner;
        var rearInnerOuter = tireInfo.RearInner - tireInfo.RearOuter;
        var rearOuterInner = tireInfo.RearOuter - tireInfo.RearInner;
        // The larger of a difference and its negation is the absolute spread, which decides which
        // axle is named first when both trigger.
        var frontPrimaryAbsolute = Math.Max(frontInnerOuter, frontOuterInner);
        var rearPrimaryAbsolute = Math.Max(rearInnerOuter, rearOuterInner);
        // An inside-hot spread of 11C or more always triggers. An outside-hot spread needs only
        // 6C, but counts only with a HighSpeed focus at the front, or at least 3 acceleration
        // samples at the rear. For example, front inner 95C and outer 82C give 13C, which
        // triggers.
        var frontNeedsCamber = frontInnerOuter >= 11d ||
                               (frontOuterInner >= 6d && intent.CornerSpeedFocus == CornerSpeedFocus.HighSpeed);
        var rearNeedsCamber = rearInnerOuter >= 11d ||
                              (rearOuterInner >= 6d && hasRearEvidence);
        var matchingSignals = 0;

        if (frontNeedsCamber)
        {
            matchingSignals++;
        }

        if (rearNeedsCamber)
        {
            matchingSignals++;
        }

        string step;
        string followUp;
        // When the spreads are equal the front step goes first. In each helper call a tie between
        // inside and outside counts as inside hot.
        if (frontNeedsCamber && rearNeedsCamber)
        {
            var frontStep = BuildFrontCamberTemperatureStep(intent.Setup, frontInnerOuter >= frontOuterInner);
            var rearStep = BuildRearCamberTemperatureStep(intent.Setup, rearInnerOuter >= rearOuterInner);
            var firstStep = frontPrimaryAbsolute >= rearPrimaryAbsolute ? frontStep : rearStep;
            var secondStep = frontPrimaryAbsolute >= rearPrimaryAbsolute ? rearStep : frontStep;
            step = $"{firstStep}. Pak daarna ook de andere as mee: {secondStep}";
            followUp = "Omdat voor en achter allebei buiten de window zitten, is dit eerder een algemene camber-check dan een puur voor- of achterprobleem. Bij twijfel test je de grootste afwijking eerst en de andere as in de volgende run.";
        }
        else if (frontNeedsCamber)
        {
            step = BuildFrontCamberTemperatureStep(intent.Setup, frontInnerOuter >= frontOuterInner);
            followUp = hasFrontEvidence
                ? "Als de auto daarna nog te scherp instuurt, verminder pas daarna front toe-out."
                : "Controleer daarna of de voorbanden dichter bij elkaar komen zonder dat de auto lui wordt.";
        }
        else if (rearNeedsCamber)
        {
            step = BuildRearCamberTemperatureStep(intent.Setup, rearInnerOuter >= rearOuterInner);
            followUp = hasRearEvidence
                ? "Als de auto op power daarna nog grip verliest, test pas daarna iets meer rear toe-in."
                : "Controleer daarna of de achterbanden dichter bij elkaar komen zonder exit-grip te verliezen.";
        }
        else
        {
            return null;
        }

        // Confidence is Middel only when both axles trigger; a single-axle card is marked
        // Richting.
        return new AdviceCard
        {
            Priority = "Middel",
            Title = "Toe/camber check via bandtemperatuur",
            Summary = string.Join(Environment.NewLine, summaryLines),
            Why = $"Begin met: {step}. Camber is hier de eerste knop omdat het temperatuurverschil tussen binnen- en buitenkant te groot is. {followUp} Toe gebruik je daarna alleen als de auto nog te scherp instuurt of op exit instabiel blijft.",
            Confidence = matchingSignals >= 2 ? "Middel" : "Richting"
        };
    }

    /// <summary>
    /// Each band is rounded to a whole degree, with halves going away from zero, before
    /// subtracting. For example, 91.6/88.0/80.5 becomes 92/88/81, giving 11C, which is over a 10C
    /// limit. The comparison includes the limit itself, and the quoted 5-10C text stays fixed
    /// whatever limit is passed.
    /// </summary>
    private static string BuildTireTemperatureDeltaText(
        string axle,
        double inner,
        double middle,
        double outer,
        double preferredMaximumDeltaC)
    {
        var innerC = (int)Math.Round(inner, MidpointRounding.AwayFromZero);
        var middleC = (int)Math.Round(middle, MidpointRounding.AwayFromZero);
        var outerC = (int)Math.Round(outer, MidpointRounding.AwayFromZero);
        var signedInnerMinusOuter = innerC - outerC;
        var absCurrent = Math.Abs(signedInnerMinusOuter);
        // A zero difference is reported as the inside being 0C warmer.
        var warmerSide = signedInnerMinusOuter >= 0
            ? $"de binnenkant is {absCurrent}C warmer dan de buitenkant"
            : $"de buitenkant is {absCurrent}C warmer dan de binnenkant";
        var marginStatus = absCurrent <= preferredMaximumDeltaC
            ? "Dat zit binnen de richtwaarde van ongeveer 5-10C."
            : "Dat is groter dan de richtwaarde van ongeveer 5-10C.";
        return $"{axle}banden: binnen/midden/buiten {innerC}/{middleC}/{outerC}C; {warmerSide}. {marginStatus}";
    }

    /// <summary>
    /// Returns null unless enough comparable samples exist, then averages each of the six bands
    /// over the later two thirds.
    /// </summary>
    private static TireBandProfile? BuildTireBandProfile(RecordingData recording)
    {
        // Filtering runs over the whole recording, so the kept samples need not be consecutive in
        // time.
        var comparableSamples = recording.Samples
            .Where(sample =>
                sample.Speed > 20f &&
                !float.IsNaN(sample.FrontTireInnerTempC) &&
                !float.IsNaN(sample.FrontTireMiddleTempC) &&
                !float.IsNaN(sample.FrontTireOuterTempC) &&
                !float.IsNaN(sample.RearTireInnerTempC) &&
                !float.IsNaN(sample.RearTireMiddleTempC) &&
                !float.IsNaN(sample.RearTireOuterTempC))
            .ToList();

        // The required count is ten times the sample rate, with a floor of 60. For example, 60 Hz
        // needs 600 samples, while at 5 Hz the floor of 60 applies.
        if (comparableSamples.Count < Math.Max(60, recording.Header.SampleRateHz * 10))
        {
            return null;
        }

        // The first third is dropped as warm-up, using integer division: with 600 samples the
        // first 200 are skipped and 400 are averaged.
        var settledSamples = comparableSamples
            .Skip(comparableSamples.Count / 3)
            .ToList();

        if (settledSamples.Count == 0)
        {
            return null;
        }

        return new TireBandProfile(
            settledSamples.Average(sample => sample.FrontTireInnerTempC),
            settledSamples.Average(sample => sample.FrontTireMiddleTempC),
            settledSamples.Average(sample => sample.FrontTireOuterTempC),
            settledSamples.Average(sample => sample.RearTireInnerTempC),
            settledSamples.Average(sample => sample.RearTireMiddleTempC),
            settledSamples.Average(sample => sample.RearTireOuterTempC));
    }

    /// <summary>
    /// Each side combines its front and rear tire data through BuildTireSideInfo. It returns null
    /// when either side is incomplete, or when both the average temperature difference and the hot
    /// pressure difference are under 8.
    /// </summary>
    private static AdviceCard? BuildTirePressureTemperatureAdvice(SetupSnapshot setup)
    {
        var left = BuildTireSideInfo(
            setup.LeftFrontStartingPressureKpa,
            setup.LeftRearStartingPressureKpa,
            setup.LeftFrontHotPressureKpa,
            setup.LeftRearHotPressureKpa,
            setup.LeftFrontLastTemps,
            setup.LeftRearLastTemps);

        var right = BuildTireSideInfo(
            setup.RightFrontStartingPressureKpa,
            setup.RightRearStartingPressureKpa,
            setup.RightFrontHotPressureKpa,
            setup.RightRearHotPressureKpa,
            setup.RightFrontLastTemps,
            setup.RightRearLastTemps);

        if (left is null || right is null)
        {
            return null;
        }

        var leftInfo = left.Value;
        var rightInfo = right.Value;
        var leftTemp = leftInfo.AverageTempC;
        var rightTemp = rightInfo.AverageTempC;
        var tempDelta = leftTemp - rightTemp;
        var absTempDelta = Math.Abs(tempDelta);
        var absHotPressureDelta = Math.Abs(leftInfo.HotPressureKpa - rightInfo.HotPressureKpa);

        // A large hot pressure difference alone is enough to continue, even when both sides show
        // equal temperatures.
        if (absTempDelta < 8d &&
            absHotPressureDelta < 8d)
        {
            return null;
        }

        // The warmer side comes from the sign of the temperature difference, so a difference of
        // exactly zero treats the right side as warmer.
        var warmerSide = tempDelta > 0 ? "links" : "rechts";
        var coolerSide = tempDelta > 0 ? "rechts" : "links";
        var warmerInfo = tempDelta > 0 ? leftInfo : rightInfo;
        var coolerInfo = tempDelta > 0 ? rightInfo : leftInfo;
        var startDelta = warmerInfo.StartingPressureKpa - coolerInfo.StartingPressureKpa;
        var hotDelta = warmerInfo.HotPressureKpa - coolerInfo.HotPressureKpa;

        string why;
        // The difference is taken as the warmer side minus the cooler side, so a cooler side with
        // higher starting pressure gives a negative value and also lands here. For example, left
        // 180 kPa against right 174 kPa gives 6, which selects the middle branch.
        if (startDelta < 2.0)
        {
            why = $"De warmere {warmerSide}e kant heeft nog geen duidelijke hogere startdruk. Test voorzichtig +1 kPa/click op {warmerSide} en vergelijk dezelfde stint opnieuw.";
        }
        else if (startDelta <= 8.0)
        {
            why = $"De warmere {warmerSide}e kant staat al {startDelta:F0} kPa hoger koud. Dat kan kloppen op een baan die die kant zwaar belast. Test hooguit +1 of -1 kPa rond deze waarde en kies op rondetijd plus stabiliteit.";
        }
        else
        {
            why = $"De warmere {warmerSide}e kant staat al {startDelta:F0} kPa hoger koud en {hotDelta:F0} kPa hoger warm. Voeg niet blind meer druk toe; kijk eerst of camber, aero balance of rijstijl de band blijft overbelasten.";
        }

        // ToTitleCase follows the current culture and capitalizes the side name at the start of
        // the sentence.
        var summary = string.Join(Environment.NewLine,
        [
            $"Links: start/hot {leftInfo.StartingPressureKpa:F0}/{leftInfo.HotPressureKpa:F0} kPa, gemiddelde last temp {leftTemp:F0}C.",
            $"Rechts: start/hot {rightInfo.StartingPressureKpa:F0}/{rightInfo.HotPressureKpa:F0} kPa, gemiddelde last temp {rightTemp:F0}C.",
            $"{CultureInfo.CurrentCulture.TextInfo.ToTitleCase(warmerSide)} is {absTempDelta:F0}C warmer dan {coolerSide}. Dat is duidelijk genoeg om als track-specifieke pressure split te testen, maar niet om links/rechts gelijk te trekken."
        ]);

        // Confidence rises to Middel from a 12C temperature difference; the 8 kPa pressure trigger
        // alone never raises it.
        return new AdviceCard
        {
            Priority = "Richting",
            Title = "Bandenspanning links/rechts controleren",
            Summary = summary,
            Why = $"{why} Gebruik dit als A/B-test: verander alleen druk, rij vergelijkbare laps en behoud de wijziging alleen als de auto sneller of stabieler wordt.",
            Confidence = absTempDelta >= 12.0 ? "Middel" : "Richting"
        };
    }

    /// <summary>
    /// Combines the front and rear values of one side into three averages. A missing temperature
    /// snapshot passes null into Average through the null-conditional access. It returns null when
    /// any of the three averages is null.
    /// </summary>
    private static TireSideInfo? BuildTireSideInfo(
        double? frontStartingPressureKpa,
        double? rearStartingPressureKpa,
        double? frontHotPressureKpa,
        double? rearHotPressureKpa,
        TireTempSnapshot? frontTemps,
        TireTempSnapshot? rearTemps)
    {
        var startingPressureKpa = Average(frontStartingPressureKpa, rearStartingPressureKpa);
        var hotPressureKpa = Average(frontHotPressureKpa, rearHotPressureKpa);
        var averageTempC = Average(
            frontTemps?.AverageC,
            rearTemps?.AverageC);

        if (startingPressureKpa is null || hotPressureKpa is null || averageTempC is null)
        {
            return null;
        }

        return new TireSideInfo(
            startingPressureKpa.Value,
            hotPressureKpa.Value,
            averageTempC.Value);
    }

    /// <summary>
    /// Every start-point card shares this fixed priority, title and Hoog confidence; Why joins the
    /// reason and the next step with a single space.
    /// </summary>
    private static AdviceCard BuildStartPoint(string summary, string reason, string nextStep)
    {
        return new AdviceCard
        {
            Priority = "Startpunt",
            Title = "Begin met deze setup-aanpassing",
            Summary = summary,
            Why = $"{reason} {nextStep}",
            Confidence = "Hoog"
        };
    }
}
