/*
 * Turns a summary of where a driver loses control into at most three Dutch setup advice cards.
 * CreateAdvice reads the driving-phase shares, the ABS share, the goals and the current setup from
 * a SetupKnowledgeContext, and derives two car flags from the setup's car path. It then checks a
 * fixed list of scenarios in order and appends a card for each one that fires. Helper methods
 * build the card text; for some cars they compute concrete target values from the snapshot or ask
 * CarSetupSemanticsService.Current for a damper step. When no scenario fires, a single general
 * card is returned instead.
 */
using System.Linq;
using SetupAdvisor.Models;

namespace SetupAdvisor.Services;

public static class SetupKnowledgeService
{
    /// <summary>
    /// Thickest front anti-roll bar diameter for IsFormulaVee cars; BuildFormulaVeeCoastWhy caps
    /// its suggested target at this value and treats anything within 0.01 of it as already maxed.
    /// </summary>
    private const double FormulaVeeMaxFrontArbDiameterMm = 19.05;

    /// <summary>
    /// Scenario checks run in a fixed order and each adds at most one card, so this order decides
    /// which cards survive the final cut to three. Confidence is Hoog or Middel according to a
    /// second, higher share threshold, and goal-driven cards use Richting.
    /// </summary>
    public static IReadOnlyList<AdviceCard> CreateAdvice(SetupKnowledgeContext context)
    {
        var advice = new List<AdviceCard>();
        // Car detection uses only the car path. Every car except the one IsAudi90Gto matches
        // counts as having damper knobs, which changes the wording in several cards and gates the
        // suspension-impact card entirely.
        var isFormulaVee = IsFormulaVee(context.Setup.CarPath);
        var usesDamperKnobs = !IsAudi90Gto(context.Setup.CarPath);

        // Both a minimum count and a share are required, so a high share from one or two braking
        // events does not fire. Example: count 4 with share 0.40 gives Middel, and share 0.50 or
        // more gives Hoog.
        if (context.Braking.Count >= 3 && context.Braking.Share >= 0.34)
        {
            advice.Add(BuildCard(
                "Setup skill",
                "Scenario: verlies van controle onder remmen",
                "De auto wordt vooral onrustig bij remmen of insturen.",
                usesDamperKnobs
                    ? "Test 1 wijziging tegelijk: zet brake bias iets naar voren voor meer rust aan de achterkant. Duikt de auto daarna nog te hard naar voren of breekt hij plots uit, maak de demping iets zachter."
                    : "Test 1 wijziging tegelijk: zet brake bias iets naar voren voor meer rust aan de achterkant. Blijft hij bij lift/remmen los, gebruik daarna coast-ramp/preload in plaats van dempers.",
                context.Braking.Share >= 0.5 ? "Hoog" : "Middel"));
        }

        // ABS share has no count gate; from 0.08 up to just below 0.18 it gives Middel, and 0.18
        // or more gives Hoog.
        if (context.AbsActivationShare >= 0.08)
        {
            advice.Add(BuildCard(
                "Setup skill",
                "Scenario: remmen blokkeren vaak",
                "De remmen grijpen vaak in of blokkeren makkelijk.",
                "Als vooral de voorbanden blokkeren: zet brake bias iets naar achteren. Als alle banden te snel blokkeren: verlaag brake pressure voorzichtig. Gebruik kleine stappen, want te weinig remdruk kost remvermogen.",
                context.AbsActivationShare >= 0.18 ? "Hoog" : "Middel"));
        }

        // For IsFormulaVee cars the advice text is computed from the setup snapshot. That check
        // comes before the damper-knob check, so a car that matches both gets the Formula Vee
        // text.
        if (context.Coasting.Count >= 3 && context.Coasting.Share >= 0.30)
        {
            advice.Add(BuildCard(
                "Setup skill",
                "Scenario: turn-in of lift-off overstuur",
                "Correcties in coast/mid-corner passen bij een auto die roteert zodra rem of gas los is.",
                isFormulaVee
                    ? BuildFormulaVeeCoastWhy(context.Setup)
                    : !usesDamperKnobs
                        ? "Voor overstuur bij insturen/lift: gebruik beschikbare drivetrain-knoppen zoals meer coast-locking via coast ramp angle lager of preload hoger. Gebruik geen demperadvies voor deze auto."
                        : "Voor overstuur bij insturen: maak front ARB iets stijver, verminder front toe-out of maak front springs stijver. Als het vooral gebeurt zodra je gas loslaat: verhoog diff coast locking of diff preload. Bij snelle bochten kan meer rear wing helpen.",
                context.Coasting.Share >= 0.45 ? "Hoog" : "Middel"));
        }

        if (context.Accelerating.Count >= 3 && context.Accelerating.Share >= 0.34)
        {
            // The note starts with a space so it reads as a following sentence when appended, and
            // it is appended only to the two non-Formula Vee texts.
            var exitGripNote = context.PrioritizeExitGrip
                ? " Omdat je exit grip als prioriteit hebt gezet, laat topsnelheid/aero eerst met rust en los low-speed tractie mechanisch op."
                : "";

            advice.Add(BuildCard(
                "Setup skill",
                "Scenario: corner-exit overstuur",
                isFormulaVee ? "Formula Vee heeft geen instelbare diff preload of power locking. Kijk daarom eerst naar rijlijn, griplimiet of mechanische balans." : "De auto wordt vooral onrustig wanneer je uit de bocht op gas gaat.",
                isFormulaVee
                    ? "Gebruik Formula Vee opties: front ARB diameter, brake bias, ride height, camber/toe, shocks en rear spring rate. Begin niet met diff, TC, rear ARB of wing, want die staan niet in deze auto."
                    : !usesDamperKnobs
                        ? "Begin met minder power-locking: drive ramp angle hoger, clutch plates lager, preload lager of minder rear drive split. Gebruik geen rear springs/dempers voor deze auto." + exitGripNote
                        : "Begin met rear ARB zachter, minder diff power locking of zachtere rear springs. Bij mid/high-speed exit: meer rear wing of minder front wing." + exitGripNote,
                context.Accelerating.Share >= 0.5 ? "Hoog" : "Middel"));
        }

        // Skipped when the car has no damper knobs; the count gate here is 2 rather than 3.
        if (usesDamperKnobs && context.SuspensionImpact.Count >= 2 && context.SuspensionImpact.Share >= 0.25)
        {
            advice.Add(BuildCard(
                "Setup skill",
                "Scenario: curb of bump destabiliseert de auto",
                "De onrust valt samen met een klap door de vering, zoals een curb of hobbel.",
                isFormulaVee
                    ? BuildFormulaVeeDamperWhy(context.Setup)
                    : BuildDamperImpactWhy(context.Setup),
                context.SuspensionImpact.Share >= 0.4 ? "Hoog" : "Middel"));
        }

        // Goal-based cards fire regardless of the telemetry, but because they come after the
        // scenario cards, they are the first ones dropped by Take(3).
        if (context.Goal == SetupGoal.TopSpeed)
        {
            advice.Add(BuildCard(
                "Setup skill",
                "Scenario: lage topsnelheid",
                "Voor topsnelheid kijk je eerst naar drag, rijhoogte en vleugel.",
                BuildTopSpeedWhy(context.Setup),
                "Richting"));
        }

        if (context.Goal == SetupGoal.CornerGrip && context.CornerSpeedFocus == CornerSpeedFocus.HighSpeed)
        {
            advice.Add(BuildCard(
                "Setup skill",
                "Scenario: high-speed onderstuur",
                "Bij snelle bochten komt onderstuur vaak door aero-balans of een auto die te laag staat.",
                "Controleer eerst of de auto niet te laag staat. Daarna: meer front wing/front aero of minder rear wing in kleine stappen. Als de achterkant nerveus wordt, stap terug en zoek mechanische front grip via front ARB, front springs of uitlijning.",
                "Richting"));
        }

        // The fallback fires only when no card was added above, so it never appears alongside
        // another card.
        if (advice.Count == 0)
        {
            advice.Add(BuildCard(
                "Setup skill",
                "Algemene setup-prioriteit",
                usesDamperKnobs ? "Begin met de basis: rijhoogte, dempers en aero moeten eerst in een stabiel venster zitten." : "Begin met de basis: banden, rijhoogte/chassis en drivetrain moeten eerst in een stabiel venster zitten.",
                usesDamperKnobs
                    ? "Rijd zo laag mogelijk zonder bodemcontact. Gebruik dempers om de reactie op curbs en insturen te sturen: hogere waarden maken de auto directer, lagere waarden maken hem rustiger. Gebruik daarna pas vleugel/splitter om de balans bij te trimmen."
                    : "Gebruik voor deze auto geen demperpad. Stuur balans via brake bias, camber/toe, ride height en drivetrain: rear drive split, clutch plates, preload en drive/coast ramp angles.",
                "Richting"));
        }

        // Keeps the first three cards in insertion order; when three scenario cards have fired,
        // any goal-based card is cut.
        return advice.Take(3).ToList();
    }

    /// <summary>
    /// Fills an AdviceCard from positional arguments; every caller passes Setup skill as the first
    /// argument, which becomes Priority.
    /// </summary>
    private static AdviceCard BuildCard(string priority, string title, string summary, string why, string confidence)
    {
        return new AdviceCard
        {
            Priority = priority,
            Title = title,
            Summary = summary,
            Why = why,
            Confidence = confidence
        };
    }

    /// <summary>
    /// Used for damper-knob cars that are not IsFormulaVee. It asks for a rear-focused step and
    /// appends a retest instruction, or falls back to generic curb advice when no step can be
    /// built.
    /// </summary>
    private static string BuildDamperImpactWhy(SetupSnapshot setup)
    {
        var step = BuildRelativeDamperStep(setup, rearFocused: true);
        if (!string.IsNullOrWhiteSpace(step))
        {
            return step + ". Test dezelfde curb opnieuw. Beweegt de auto daarna te veel, draai de stap terug.";
        }

        return "Deze setup exposeert geen bruikbare damper-clicks aan SetupAdvisor. Maak de auto zachter over curbs met high-speed bump/rebound of iets zachtere mechanische achterkant. Test dezelfde curb opnieuw.";
    }

    /// <summary>
    /// Same pattern for IsFormulaVee cars but with the front dampers; the list of usable options is
    /// appended whether or not a step was built.
    /// </summary>
    private static string BuildFormulaVeeDamperWhy(SetupSnapshot setup)
    {
        var step = BuildRelativeDamperStep(setup, rearFocused: false);
        if (!string.IsNullOrWhiteSpace(step))
        {
            return step + ". Gebruik Formula Vee opties zoals shock setting, ride height, camber/toe en rear spring rate. Maak geen diff/TC/rear-ARB conclusie, want die knoppen zijn hier niet beschikbaar.";
        }

        return "Gebruik Formula Vee opties zoals shock setting, ride height, camber/toe en rear spring rate. Maak geen diff/TC/rear-ARB conclusie, want die knoppen zijn hier niet beschikbaar.";
    }

    /// <summary>
    /// Tries damper pairs in a fixed fallback order: high-speed compression, then high-speed
    /// rebound, then low-speed compression. It returns the first non-blank step from
    /// CarSetupSemanticsService.Current.BuildStep. Compression steps ask for
    /// SetupEffectDirection.Less and rebound for More. An empty string means no step, which callers
    /// test with IsNullOrWhiteSpace.
    /// </summary>
    private static string BuildRelativeDamperStep(SetupSnapshot setup, bool rearFocused)
    {
        // Without damper values, no averaging or semantics lookup is attempted.
        if (!setup.HasDamperValues)
        {
            return "";
        }

        var prefix = rearFocused ? "rear" : "front";
        // The left and right clicks of the chosen axle are averaged. A side without a value is
        // ignored, and the pair is skipped only when both sides are missing.
        var hsComp = AverageClick(
            rearFocused ? setup.LeftRearHighSpeedCompression : setup.LeftFrontHighSpeedCompression,
            rearFocused ? setup.RightRearHighSpeedCompression : setup.RightFrontHighSpeedCompression);

        if (hsComp is not null)
        {
            var key = rearFocused ? "rearHsCompDamping" : "frontHsCompDamping";
            // The key picks the setting in the semantics service. A blank result falls through to
            // the rebound pair instead of returning.
            var step = CarSetupSemanticsService.Current.BuildStep(setup, key, hsComp.Value, SetupEffectDirection.Less, $"{prefix} HS comp damping", 2, 0, 50);
            if (!string.IsNullOrWhiteSpace(step))
            {
                return step;
            }
        }

        var hsReb = AverageClick(
            rearFocused ? setup.LeftRearHighSpeedRebound : setup.LeftFrontHighSpeedRebound,
            rearFocused ? setup.RightRearHighSpeedRebound : setup.RightFrontHighSpeedRebound);

        if (hsReb is not null)
        {
            var key = rearFocused ? "rearHsReboundDamping" : "frontHsReboundDamping";
            var step = CarSetupSemanticsService.Current.BuildStep(setup, key, hsReb.Value, SetupEffectDirection.More, $"{prefix} HS rebound damping", 1, 0, 50);
            if (!string.IsNullOrWhiteSpace(step))
            {
                return step;
            }
        }

        var lsComp = AverageClick(
            rearFocused ? setup.LeftRearLowSpeedCompression : setup.LeftFrontLowSpeedCompression,
            rearFocused ? setup.RightRearLowSpeedCompression : setup.RightFrontLowSpeedCompression);

        if (lsComp is not null)
        {
            var key = rearFocused ? "rearLsCompDamping" : "frontLsCompDamping";
            var step = CarSetupSemanticsService.Current.BuildStep(setup, key, lsComp.Value, SetupEffectDirection.Less, $"{prefix} LS comp damping", 1, 0, 50);
            // Low-speed compression is the last resort, so its step is prefixed to say high-speed
            // damping was unavailable; a blank step yields an empty string rather than the prefix
            // alone.
            return string.IsNullOrWhiteSpace(step) ? "" : "Als high-speed damping niet beschikbaar is: " + step;
        }

        return "";
    }

    /// <summary>
    /// Rounds half away from zero: clicks 3 and 4 average to 3.5 and give 4, while 3 and 5 give
    /// exactly 4. With one side null the other is returned unchanged, and with both null the result
    /// is null.
    /// </summary>
    private static int? AverageClick(int? left, int? right)
    {
        if (left is not null && right is not null)
        {
            return (int)Math.Round((left.Value + right.Value) / 2.0, MidpointRounding.AwayFromZero);
        }

        return left ?? right;
    }

    private static string BuildFormulaVeeCoastWhy(SetupSnapshot setup)
    {
        // The 0.01 margin stops a value stored just under 19.05 from counting as "not yet maxed".
        // Example: 18.00 mm gives a target of 18.5 mm. The target stops at the maximum, so 18.80 mm
        // suggests 19.05 mm.
        if (setup.FrontArbDiameterMm is double arb && arb < FormulaVeeMaxFrontArbDiameterMm - 0.01)
        {
            var target = Math.Min(FormulaVeeMaxFrontArbDiameterMm, Math.Round(arb + 0.5, 1, MidpointRounding.AwayFromZero));
            // Format 0.0# prints 18.5 as 18.5 and keeps both decimals for the capped 19.05.
            return $"Voor Formula Vee: begin met front ARB diameter van {arb:F2} mm naar ongeveer {target:0.0#} mm. Als dat te veel onderstuur geeft, draai terug en werk daarna met camber, toe-in, shock setting of ride height. Diff preload, rear ARB en wing zijn hier geen geldige setupknoppen.";
        }

        // The ARB is known to be at its thickest setting here.
        if (setup.FrontArbDiameterMm is double && setup.FrontToeInMm is double toe)
        {
            // Moves toe by +0.2 mm, and toe-out no further than 0.0. Examples: -0.5 gives -0.3,
            // -0.1 gives 0.0, and an existing +0.3 gives 0.5.
            var target = Math.Round(toe < -0.05 ? Math.Min(0.0, toe + 0.2) : toe + 0.2, 1, MidpointRounding.AwayFromZero);
            return $"Voor Formula Vee: front ARB staat al op de dikste stand, dus verhoog die niet verder. Zet front toe-in van {toe:F1} mm naar {target:F1} mm om front toe-out te verminderen. Daarna pas shock setting, ride height of rear spring rate testen.";
        }

        // Reached when the diameter is at its maximum but no toe value is known, so the toe change
        // is given only in words.
        if (setup.FrontArbDiameterMm is double)
        {
            return "Voor Formula Vee: front ARB staat al op de dikste stand, dus verhoog die niet verder. Verminder front toe-out met 0.2 mm richting 0.0; daarna pas shock setting, ride height of rear spring rate testen.";
        }

        // Reached only when the front ARB diameter is unknown.
        return "Voor Formula Vee: gebruik front ARB diameter, brake bias, camber/toe, shock setting, rear spring rate en ride height. Diff preload, rear ARB en wing zijn hier geen geldige setupknoppen.";
    }

    /// <summary>
    /// Formula Vee is checked before the wing, so its wing value is never used. Otherwise the wing
    /// drops by 0.8 degrees, rounded to one decimal and floored at zero: 3.0 gives 2.2, and 0.5
    /// gives 0.0.
    /// </summary>
    private static string BuildTopSpeedWhy(SetupSnapshot setup)
    {
        if (IsFormulaVee(setup.CarPath))
        {
            return "Voor Formula Vee: zoek topsnelheid niet in wing, diff of TC. Gebruik geldige opties zoals ride height en alignment, en voorkom vooral exit- of mid-corner correcties die snelheid meenemen naar het rechte stuk kosten.";
        }

        if (setup.RearWingDegrees is double wing)
        {
            var target = Math.Max(0.0, Math.Round(wing - 0.8, 1, MidpointRounding.AwayFromZero));
            return $"Als ride height al technisch veilig staat: verlaag rear wing van {wing:F1} naar ongeveer {target:F1}. Als gearing beschikbaar is in de setup, verleng daarna pas de hoogste versnelling. Test of high-speed entry en exit stabiel blijven.";
        }

        return "Zet ride height zo laag mogelijk zonder bodemcontact of aero stall. Als de auto daarna nog te traag is op rechte stukken: reduceer wing values in kleine stappen of verleng gear ratios. Controleer na elke stap high-speed stabiliteit.";
    }

    /// <summary>
    /// Case-insensitive substring test on the car path for the spaced and unspaced spellings; null
    /// or blank paths never match.
    /// </summary>
    private static bool IsFormulaVee(string car)
    {
        if (string.IsNullOrWhiteSpace(car))
        {
            return false;
        }

        return car.Contains("formula vee", StringComparison.OrdinalIgnoreCase)
            || car.Contains("formulavee", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsAudi90Gto(string car)
    {
        if (string.IsNullOrWhiteSpace(car))
        {
            return false;
        }

        // Keeps only letters and digits and lowercases them, so spaces, dashes, underscores and
        // case in the path do not affect either substring match.
        var normalized = new string(car.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());
        return normalized.Contains("audi90gto", StringComparison.OrdinalIgnoreCase)
            || normalized.Contains("audi90quattrogto", StringComparison.OrdinalIgnoreCase);
    }
}

/// <summary>
/// Input for CreateAdvice. All members are required and init-only, so each one is set when the
/// object is created. Each PhaseBreakdown is read for Count and Share, and Setup supplies both the
/// car path and the values used in computed targets.
/// </summary>
public sealed class SetupKnowledgeContext
{
    public required PhaseBreakdown Braking { get; init; }
    public required PhaseBreakdown Coasting { get; init; }
    public required PhaseBreakdown Accelerating { get; init; }
    public required PhaseBreakdown SuspensionImpact { get; init; }
    public required double AbsActivationShare { get; init; }
    public required SetupGoal Goal { get; init; }
    public required CornerSpeedFocus CornerSpeedFocus { get; init; }
    public required bool PrioritizeExitGrip { get; init; }
    public required SetupSnapshot Setup { get; init; }
}
