using SetupAdvisor.Models;

namespace SetupAdvisor.Services;

public sealed partial class TelemetryAnalysisService
{
    private static AdviceCard BuildSymptomAdvice(SetupSymptomSelection symptom, SetupTuningIntent intent)
    {
        var setup = intent.Setup;
        var confidence = symptom.Severity >= 4 ? "Hoog" : symptom.Severity >= 2 ? "Middel" : "Richting";

        return symptom.Key switch
        {
            SetupSymptomKey.HighSpeedUndersteer => new AdviceCard
            {
                Priority = "Gevoel",
                Title = "Ervaren: onderstuur in high-speed bochten",
                Summary = BuildHighSpeedUndersteerStep(setup),
                Why = "Pak dit als aero/platform-probleem aan voordat je low-speed mechanische grip wijzigt. Controleer na elke stap topsnelheid en of de achterkant bij entry/exit planted blijft.",
                Confidence = confidence
            },
            SetupSymptomKey.ExitInstability => new AdviceCard
            {
                Priority = "Gevoel",
                Title = "Ervaren: onrust bij bocht exits",
                Summary = BuildExitGripBaseGuidance(intent),
                Why = "Dit wijst meestal naar power-side diff, rear ARB, rear toe/camber, TC of rear low-speed demping. Maak de achterkant rustiger op gas zonder meteen extra wing toe te voegen.",
                Confidence = confidence
            },
            SetupSymptomKey.BrakingInstability or SetupSymptomKey.RearLocking => new AdviceCard
            {
                Priority = "Gevoel",
                Title = "Ervaren: onrust bij aanremmen",
                Summary = BuildBrakeStabilityStep(setup),
                Why = "Begin met brake bias of coast-stabiliteit. Als dit alleen bij trail-braking gebeurt, vergelijk eerst je rem-release voordat je meerdere setupknoppen wijzigt.",
                Confidence = confidence
            },
            SetupSymptomKey.LowStraightLineSpeed => new AdviceCard
            {
                Priority = "Gevoel",
                Title = "Ervaren: te weinig straightline snelheid",
                Summary = BuildTopSpeedSummary(intent),
                Why = "Zoek minder drag als pakket: ride height, aero balance, wing en daarna pas gear ratio's. Verleng gearing alleen als je op het rechte stuk de limiter raakt of te hoog in rpm zit.",
                Confidence = confidence
            },
            SetupSymptomKey.LazyTurnIn => new AdviceCard
            {
                Priority = "Gevoel",
                Title = "Ervaren: te weinig reactie bij insturen",
                Summary = BuildTurnInResponseStep(setup),
                Why = "Maak de neus directer met kleine alignment/ARB/demperstappen. Als de achterkant daarna nerveus wordt, draai de laatste stap terug en zoek stabiliteit achter.",
                Confidence = confidence
            },
            SetupSymptomKey.MidCornerOversteer => new AdviceCard
            {
                Priority = "Gevoel",
                Title = "Ervaren: overstuur mid-corner",
                Summary = BuildMidCornerSetupStartPoint(intent).Summary,
                Why = "Dit is coast-balans: front bite temperen of achterkant rustiger maken met diff coast/preload, rear toe-in, ARB-balans of aero bij snelle bochten.",
                Confidence = confidence
            },
            SetupSymptomKey.CurbInstability => new AdviceCard
            {
                Priority = "Gevoel",
                Title = "Ervaren: onrust over curbs en hobbels",
                Summary = CanUseSuspensionSetupAdvice(setup)
                    ? BuildCurbComplianceStep(setup)
                    : "Deze auto heeft geen suspension/demperknoppen in de database. Gebruik minder curb, meer rijhoogtemarge als die beschikbaar is, of los de onrust op met diff coast/preload als hij vooral bij lift/remmen gebeurt.",
                Why = CanUseSuspensionSetupAdvice(setup)
                    ? "Los dit eerst op met high-speed compression/rebound, bump rubber gap of ride-height marge. Aero en diff maskeren een curb/platformprobleem meestal slecht."
                    : "SetupAdvisor geeft voor deze auto bewust geen suspension-tip. De Audi 90 GTO heeft hier vooral drivetrain-, brake-, tire- en chassis/balance-knoppen.",
                Confidence = confidence
            },
            SetupSymptomKey.PowerUndersteer => new AdviceCard
            {
                Priority = "Gevoel",
                Title = "Ervaren: onderstuur op power",
                Summary = BuildPowerUndersteerStep(setup),
                Why = "Power-understeer komt vaak door te weinig rotatie op gas: diff te locked, front te weinig grip of rear te veel grip/ARB-balans. Test klein, want extra rotatie kan exit-overstuur geven.",
                Confidence = confidence
            },
            SetupSymptomKey.FrontLocking => new AdviceCard
            {
                Priority = "Gevoel",
                Title = "Ervaren: voorwielen blokkeren snel",
                Summary = BuildFrontLockStep(setup),
                Why = "Als vooral front lock optreedt, wil je minder remvraag op de vooras of meer front compliance/grip onder remmen. Controleer dat de achterkant daarna niet loskomt.",
                Confidence = confidence
            },
            SetupSymptomKey.PoorTraction => new AdviceCard
            {
                Priority = "Gevoel",
                Title = "Ervaren: te weinig tractie",
                Summary = BuildTractionStep(setup),
                Why = "Zoek mechanische rear grip voordat je extra aero toevoegt: diff, rear ARB, rear toe/camber en rear low-speed compliance.",
                Confidence = confidence
            },
            SetupSymptomKey.Bottoming => new AdviceCard
            {
                Priority = "Gevoel",
                Title = "Ervaren: bottoming of platform raakt grond",
                Summary = BuildBottomingStep(setup),
                Why = "Bottoming eerst oplossen voordat je balans beoordeelt. Als de auto de grond of bump rubber raakt, klopt de rest van het setupgevoel vaak niet meer.",
                Confidence = confidence
            },
            _ => new AdviceCard
            {
                Priority = "Gevoel",
                Title = "Ervaren setupklacht",
                Summary = "Gebruik de bovenste setup-aanpassing als eerste en vergelijk opnieuw met telemetry.",
                Why = "De handmatige klacht is meegenomen als richting, maar er is geen specifiekere regel gevonden.",
                Confidence = confidence
            }
        };
    }

    private static string BuildHighSpeedUndersteerStep(SetupSnapshot setup)
    {
        var frontAeroStep = BuildHighSpeedFrontAeroPlatformStep(setup);
        if (!string.IsNullOrWhiteSpace(frontAeroStep))
        {
            return frontAeroStep;
        }

        var frontAlignmentStep = BuildFrontAlignmentGripStep(setup);
        if (!string.IsNullOrWhiteSpace(frontAlignmentStep))
        {
            return frontAlignmentStep;
        }

        if (setup.FrontArb is { } frontArb)
        {
            return (BuildArbStepAdvice(setup, rearFocused: false, stiffer: false) ?? $"Zet front ARB van {frontArb} naar {Math.Max(1, frontArb - 1)}")
                + " voor meer mechanische front bite; alleen houden als de snelle bocht beter wordt zonder exit-overstuur.";
        }

        if (setup.RearWingDegrees is { } rearWing)
        {
            return $"Test minder rear aero of meer front platform: rear wing {rearWing:F1} -> {Math.Max(0, RoundToTenth(rearWing - 0.5)):F1} graden, alleen houden als de achterkant stabiel blijft.";
        }

        return "Controleer aero balance: meer front wing/splitter, meer rake/front platform of iets minder rear wing. Als aero niet instelbaar is, test zachtere front ARB, iets meer front camber of iets meer front toe-out.";
    }

    private static string BuildHighSpeedFrontAeroPlatformStep(SetupSnapshot setup)
    {
        if (setup.FrontDownforcePercent is { } frontPercent && setup.FrontRideHeightAtSpeedMm is { } frontRh && setup.RearRideHeightAtSpeedMm is { } rearRh)
        {
            return $"Verschuif aero balance naar voren: mik in de iRacing aero calculator op ongeveer {frontPercent + 0.5:F1}-{frontPercent + 1.0:F1}% front downforce. Begin met Front RH at speed {frontRh:F0} -> {RoundToTenth(Math.Max(0, frontRh - 2.0)):F0} mm of Rear RH at speed {rearRh:F0} -> {RoundToTenth(rearRh + 2.0):F0} mm, en check bottoming/tech inspection.";
        }

        if (setup.FrontRideHeightAtSpeedMm is { } frontOnlyRh)
        {
            return $"Verschuif aero balance naar voren: test Front RH at speed {frontOnlyRh:F0} -> {RoundToTenth(Math.Max(0, frontOnlyRh - 2.0)):F0} mm, alleen houden als de auto niet bottomt of aero-stall krijgt.";
        }

        if (setup.RearRideHeightAtSpeedMm is { } rearOnlyRh)
        {
            return $"Verschuif aero balance naar voren: test Rear RH at speed {rearOnlyRh:F0} -> {RoundToTenth(rearOnlyRh + 2.0):F0} mm en controleer in de aero calculator dat front downforce percentage stijgt.";
        }

        return "";
    }

    private static string BuildBrakeStabilityStep(SetupSnapshot setup)
    {
        if (setup.BrakeBiasPercent is { } brakeBias)
        {
            return $"Zet brake bias van {brakeBias:F1}% naar {RoundToTenth(brakeBias + 0.3):F1}%";
        }

        var coastStep = BuildCoastLockingStep(setup, SetupEffectDirection.More);
        if (!string.IsNullOrWhiteSpace(coastStep))
        {
            return $"Test meer coast-stabiliteit: {coastStep}";
        }

        return "Zet brake bias 0.3% naar voren. Als de auto alleen bij trail-braking loskomt, test daarna diff coast/preload hoger of meer rear toe-in.";
    }

    private static string BuildTurnInResponseStep(SetupSnapshot setup)
    {
        var frontAlignmentStep = BuildFrontAlignmentGripStep(setup);
        if (!string.IsNullOrWhiteSpace(frontAlignmentStep))
        {
            return frontAlignmentStep;
        }

        if (setup.FrontArb is { } frontArb)
        {
            return (BuildArbStepAdvice(setup, rearFocused: false, stiffer: false) ?? $"Zet front ARB van {frontArb} naar {Math.Max(1, frontArb - 1)}")
                + " voor meer mechanische front bite bij insturen";
        }

        var reboundStep = BuildReboundControlStepAdvice(setup, rearFocused: false);
        if (!string.IsNullOrWhiteSpace(reboundStep))
        {
            return $"{reboundStep} voor meer platformcontrole bij de eerste stuurinput";
        }

        return "Test iets meer front toe-out of iets zachtere front ARB. Als de auto daarna nerveus wordt, draai de stap terug.";
    }

    private static string BuildCurbComplianceStep(SetupSnapshot setup)
    {
        var rearCurbStep = BuildCurbDamperStepAdvice(setup, rearFocused: true);
        if (!string.IsNullOrWhiteSpace(rearCurbStep))
        {
            return rearCurbStep;
        }

        var frontCurbStep = BuildCurbDamperStepAdvice(setup, rearFocused: false);
        if (!string.IsNullOrWhiteSpace(frontCurbStep))
        {
            return frontCurbStep;
        }

        return "Maak high-speed compression 1-2 clicks zachter aan de as die de curb raakt. Blijft de klap hard, geef bump rubber gap of ride height 1-2 mm extra marge.";
    }

    private static string BuildPowerUndersteerStep(SetupSnapshot setup)
    {
        var rearDriveStep = BuildRearDriveSplitStep(setup, SetupEffectDirection.More);
        if (!string.IsNullOrWhiteSpace(rearDriveStep))
        {
            return $"{rearDriveStep} voor meer rotatie op throttle; draai terug als exit-overstuur of wheelspin toeneemt";
        }

        var lockingStep = BuildPowerLockingStep(setup, SetupEffectDirection.Less);
        if (!string.IsNullOrWhiteSpace(lockingStep))
        {
            return $"Test minder locking op power: {lockingStep}";
        }

        if (setup.FrontArb is { } frontArb)
        {
            return (BuildArbStepAdvice(setup, rearFocused: false, stiffer: false) ?? $"Zet front ARB van {frontArb} naar {Math.Max(1, frontArb - 1)}")
                + " voor meer front grip op throttle";
        }

        return "Test meer rear drive split of minder power-side diff locking. Als de auto daarna te los wordt op exit, draai terug.";
    }

    private static string BuildFrontLockStep(SetupSnapshot setup)
    {
        if (setup.BrakeBiasPercent is { } brakeBias)
        {
            return $"Zet brake bias van {brakeBias:F1}% naar {RoundToTenth(brakeBias - 0.3):F1}%";
        }

        return "Zet brake bias 0.3% naar achteren of verlaag brake pressure licht. Als rear lock ontstaat, draai terug.";
    }

    private static string BuildWheelLockBrakeBiasStep(SetupSnapshot setup, IReadOnlyList<string> wheels)
    {
        var frontOnly = wheels.All(wheel => wheel.EndsWith("voor", StringComparison.OrdinalIgnoreCase));
        var rearOnly = wheels.All(wheel => wheel.EndsWith("achter", StringComparison.OrdinalIgnoreCase));
        if (setup.BrakeBiasPercent is not { } brakeBias || (!frontOnly && !rearOnly))
        {
            return "Rem iets langer rechtuit en bouw daarna de remdruk af terwijl je instuurt.";
        }

        var proposedBias = RoundToTenth(brakeBias + (frontOnly ? -0.1 : 0.1));
        var direction = frontOnly ? "naar achteren" : "naar voren";
        return $"Test brake bias {brakeBias:F1}% -> {proposedBias:F1}% (1 click {direction}).";
    }

    private static string BuildTractionStep(SetupSnapshot setup)
    {
        var rearAlignmentExitStep = BuildRearAlignmentExitStep(setup);
        if (!string.IsNullOrWhiteSpace(rearAlignmentExitStep))
        {
            return rearAlignmentExitStep;
        }

        var lockingStep = BuildPowerLockingStep(setup, SetupEffectDirection.Less);
        if (!string.IsNullOrWhiteSpace(lockingStep))
        {
            return lockingStep;
        }

        var rearDriveStep = BuildRearDriveSplitStep(setup, SetupEffectDirection.Less);
        if (!string.IsNullOrWhiteSpace(rearDriveStep))
        {
            return rearDriveStep;
        }

        if (setup.RearArb is { } rearArb)
        {
            return BuildArbStepAdvice(setup, rearFocused: true, stiffer: false) ?? $"Zet rear ARB van {rearArb} naar {Math.Max(1, rearArb - 1)}";
        }

        var lowSpeedComplianceStep = BuildLowSpeedComplianceStepAdvice(setup, rearFocused: true);
        if (!string.IsNullOrWhiteSpace(lowSpeedComplianceStep))
        {
            return lowSpeedComplianceStep;
        }

        return "Test meer mechanische rear grip: minder diff preload/power locking, minder rear drive split, rear ARB zachter, iets meer rear toe-in of meer rear low-speed compliance.";
    }

    private static string BuildBottomingStep(SetupSnapshot setup)
    {
        var frontRideHeight = Average(setup.LeftFrontRideHeightMm, setup.RightFrontRideHeightMm);
        var rearRideHeight = Average(setup.LeftRearRideHeightMm, setup.RightRearRideHeightMm);

        if (frontRideHeight is not null && rearRideHeight is not null)
        {
            return $"Geef platformmarge: front ride height {frontRideHeight:F1} -> {frontRideHeight.Value + 1:F1} mm of rear ride height {rearRideHeight:F1} -> {rearRideHeight.Value + 1:F1} mm aan de as die raakt.";
        }

        return "Verhoog ride height 1 mm aan de as die raakt of geef bump rubber gap 1-2 mm extra marge. Daarna opnieuw controleren op aero balance.";
    }

    private static void AddIntentAdvice(List<AdviceCard> cards, RecordingData recording, SetupTuningIntent intent)
    {
        switch (intent.Goal)
        {
            case SetupGoal.TopSpeed:
                cards.Add(new AdviceCard
                {
                    Priority = "Doel",
                    Title = "Top speed / lage drag",
                    Summary = BuildTopSpeedSummary(intent),
                    Why = "Lagere rijhoogte verlaagt meestal drag, maar minder rake kan de aero balance naar achteren schuiven en high-speed onderstuur geven. Doe daarom eerst een beperkte ride-height stap, check tech inspection, en test opnieuw voordat je wing verlaagt.",
                    Confidence = "Richting"
                });
                break;

            case SetupGoal.CornerGrip:
                cards.Add(new AdviceCard
                {
                    Priority = "Doel",
                    Title = BuildCornerGripTitle(intent.CornerSpeedFocus),
                    Summary = BuildCornerGripSummary(recording, intent),
                    Why = "Voor high-speed grip: gebruik het max-downforce venster uit de iRacing Tires/Aero tab en behoud aero balance bij elke vleugelwijziging. Voor low-speed exit: verander niet blind aero; begin met tractie en stabiliteit aan de achteras.",
                    Confidence = "Richting"
                });
                break;
        }
    }

    private static string BuildCornerGripTitle(CornerSpeedFocus focus)
    {
        return focus switch
        {
            CornerSpeedFocus.LowSpeed => "Meer low-speed grip",
            CornerSpeedFocus.HighSpeed => "Meer high-speed grip",
            _ => "Meer corner grip"
        };
    }

    private static string BuildTopSpeedSummary(SetupTuningIntent intent)
    {
        if (IsFormulaVee(intent.Setup.CarPath))
        {
            return "Voor Formula Vee topsnelheid: houd de auto stabiel en minimaliseer sleep via geldige opties zoals ride height en alignment. Er is geen wing- of diff-knop om dit op te lossen; voorkom vooral overstuurcorrecties die snelheid kosten.";
        }

        var lowDragAeroStep = BuildLowDragAeroPackageStep(intent.Setup, intent.PrioritizeExitGrip ? 0.5 : 1.0);
        if (!string.IsNullOrWhiteSpace(lowDragAeroStep))
        {
            return lowDragAeroStep;
        }

        var rhStep = BuildTopSpeedRideHeightAdvice(intent.Setup);
        if (!string.IsNullOrWhiteSpace(rhStep))
        {
            return rhStep;
        }

        if (intent.Setup.RearWingDegrees is { } rearWing)
        {
            var suggestedWing = RoundToTenth(Math.Max(0, rearWing - (intent.PrioritizeExitGrip ? 0.8 : 1.5)));
            return $"De ride height lijkt al beperkt of niet uitgelezen. Zet dan als tweede stap rear wing van {rearWing:F1} degrees naar {suggestedWing:F1} degrees. Test daarna of high-speed entry/exit nog stabiel genoeg blijft.";
        }

        return "Laad live setup uit iRacing om garage ride heights en wing uit te lezen. Voor meer top speed: eerst de auto lager waar tech inspection dat toestaat, daarna pas minder wing.";
    }

    private static string BuildTopSpeedRideHeightAdvice(SetupSnapshot setup)
    {
        var frontRh = Average(setup.LeftFrontRideHeightMm, setup.RightFrontRideHeightMm);
        var rearRh = Average(setup.LeftRearRideHeightMm, setup.RightRearRideHeightMm);
        if (frontRh is null && rearRh is null)
        {
            return "";
        }

        var frontLow = frontRh is not null && frontRh.Value <= 50.7;
        var rearLow = rearRh is not null && rearRh.Value <= 50.7;
        if (frontLow && rearRh is not null && rearRh.Value > 52.0)
        {
            var step = Math.Min(5.0, rearRh.Value - 50.0);
            var target = Math.Max(50.0, Math.Round(rearRh.Value - step, 1));
            return $"Voor meer top speed zonder aero-calculator data: laat de voorkant staan, want front ride height is al {frontRh:F1} mm en zit dicht bij de minimum. Zet rear ride height van {rearRh:F1} mm naar ongeveer {target:F1} mm. Test of de aero balance niet te ver naar achteren schuift.";
        }

        if (!frontLow && frontRh is not null)
        {
            var step = Math.Min(2.0, frontRh.Value - 50.0);
            var target = Math.Max(50.0, Math.Round(frontRh.Value - step, 1));
            return $"Voor meer top speed zonder aero-calculator data: zet front ride height eerst van {frontRh:F1} mm naar ongeveer {target:F1} mm en check tech inspection. Als balans slechter wordt, draai terug en werk met wing/rake in plaats van de hele auto lager.";
        }

        if (frontLow && rearLow)
        {
            return "Voor meer top speed: ride height staat voor en achter al dicht bij de minimum, dus verlaag de auto niet verder. Gebruik daarna pas een kleine wing-stap omlaag en behoud aero balance met RH at speed/rake.";
        }

        return "";
    }

    private static double? Average(double? left, double? right)
    {
        if (left is not null && right is not null)
        {
            return (left.Value + right.Value) / 2.0;
        }

        return left ?? right;
    }

    private static string BuildLowDragAeroPackageStep(SetupSnapshot setup, double wingStepDegrees)
    {
        if (setup.RearWingDegrees is not { } rearWing ||
            setup.FrontRideHeightAtSpeedMm is not { } frontRh ||
            setup.RearRideHeightAtSpeedMm is not { } rearRh)
        {
            return "";
        }

        var boundedStep = Math.Min(Math.Max(0.5, wingStepDegrees), 1.5);
        var minWing = GetRearWingMinimum(setup);
        if (minWing is null)
        {
            return "";
        }

        var lowerWing = RoundToTenth(Math.Max(minWing.Value, rearWing - boundedStep));
        if (lowerWing >= rearWing - 0.01)
        {
            return "";
        }

        var frontAtSpeed = RoundToTenth(frontRh + (1.5 * boundedStep));
        var rearAtSpeed = RoundToTenth(Math.Max(0.0, rearRh - (5.0 * boundedStep)));
        var balanceText = setup.FrontDownforcePercent is { } frontPercent
            ? $" Houd % front downforce ongeveer rond {frontPercent:F1}%."
            : " Check daarna in de iRacing aero calculator dat % front downforce ongeveer gelijk blijft.";

        return $"Test rear wing {rearWing:F1} -> {lowerWing:F1} graden en behoud aero balance met een van deze compensaties: Front RH at speed {frontRh:F0} -> {frontAtSpeed:F0} mm of Rear RH at speed {rearRh:F0} -> {rearAtSpeed:F0} mm.{balanceText} Houd de wijziging alleen als topsnelheid stijgt zonder extra correcties en de achterkant planted blijft.";
    }

    private static double? GetRearWingMinimum(SetupSnapshot setup)
    {
        foreach (var key in new[] { "rearWing", "rearWingAngle", "aEROSETTINGSRearwingangle", "rEARRearWingAngle" })
        {
            var semantics = CarSetupSemanticsService.Current.FindSetting(setup.CarPath, key);
            if (semantics is not null && semantics.Max > semantics.Min)
            {
                return semantics.Min;
            }
        }

        return null;
    }

    private static string BuildCornerGripSummary(RecordingData recording, SetupTuningIntent intent)
    {
        if (IsFormulaVee(intent.Setup.CarPath))
        {
            if (intent.Setup.FrontArbDiameterMm is { } formulaVeeFrontDiameter)
            {
                return $"Voor Formula Vee corner grip: gebruik eerst front ARB diameter rond {formulaVeeFrontDiameter:F2} mm als balance-knop. Kleiner geeft meer front bite/rotatie, groter tempert overstuur. Controleer daarna camber, toe-in, shock setting, rear spring rate en ride height.";
            }

            return "Voor Formula Vee corner grip: gebruik front ARB diameter, camber, toe-in, shock setting, rear spring rate en ride height. Diff preload, rear ARB, TC en wing zijn geen geldige setupknoppen voor deze auto.";
        }

        if (intent.CornerSpeedFocus == CornerSpeedFocus.HighSpeed)
        {
            var averageFrontRh = Average(intent.Setup.LeftFrontRideHeightMm, intent.Setup.RightFrontRideHeightMm);
            var averageRearRh = Average(intent.Setup.LeftRearRideHeightMm, intent.Setup.RightRearRideHeightMm);
            if (averageFrontRh is not null && averageRearRh is not null)
            {
                return $"Voor meer high-speed grip: verlaag rear ride height niet verder voor topsnelheid. Houd rear ride height rond {averageRearRh:F1} mm of verhoog hem in kleine stappen als de auto te veel onderstuurt op snelheid. Gebruik daarna pas meer wing als high-speed grip nog tekortkomt.";
            }
        }

        if (intent.CornerSpeedFocus == CornerSpeedFocus.HighSpeed && intent.Setup.RearWingDegrees is { } wing)
        {
            var suggestedWing = RoundToTenth(wing + 0.8);
            return $"Zet rear wing van {wing:F1} degrees naar {suggestedWing:F1} degrees voor meer high-speed grip. Controleer daarna aero balance en ride-height venster in iRacing.";
        }

        if (intent.Setup.RearArb is { } rearArb)
        {
            return $"{BuildArbStepAdvice(intent.Setup, rearFocused: true, stiffer: false) ?? $"Zet rear ARB van {rearArb} naar {Math.Max(1, rearArb - 1)}"} voor meer rear grip. Als de auto daarna lui wordt op rotatie, draai een halve stap terug via ARB/front balance.";
        }

        return "Vul rear wing of rear ARB in bij Huidige setup om een exacte stap te krijgen. Richting: high-speed grip via wing/aero, low-speed grip via ARB, diff, veren, toe en TC.";
    }

    private static string BuildBalancedSummary(SetupTuningIntent intent)
    {
        if (IsFormulaVee(intent.Setup.CarPath))
        {
            return "Gebruik de bovenste setup-aanpassing als eerste. Die is gebaseerd op het dominante patroon in deze telemetry. Test daarna opnieuw voordat je een tweede Formula Vee knop zoals front ARB diameter, brake bias, ride height, camber/toe, shocks of rear spring rate aanraakt.";
        }

        return "Gebruik de bovenste setup-aanpassing als eerste. Die is gebaseerd op het dominante patroon in deze telemetry. Test daarna opnieuw voordat je een tweede knop zoals brake bias, diff, ARB, veren, toe, TC of aero aanraakt.";
    }

    private static string BuildExitGripGuidance(SetupTuningIntent intent)
    {
        var baseGuidance = BuildExitGripBaseGuidance(intent);
        if (!intent.PrioritizeExitGrip)
        {
            return baseGuidance;
        }

        return intent.CornerSpeedFocus switch
        {
            CornerSpeedFocus.LowSpeed => baseGuidance
                + " Omdat je low-speed exit grip prioriteit geeft, laat aero grotendeels met rust en focus op diff, rear axle compliance en throttle/TC.",
            CornerSpeedFocus.HighSpeed => baseGuidance
                + " Omdat je high-speed exit grip prioriteit geeft, controleer daarna pas vleugel en ride-height balance binnen het max-downforce venster uit de iRacing Tires/Aero tab.",
            _ => baseGuidance
                + " Omdat exit grip prioriteit heeft, splits de test: low-speed mechanisch oplossen, high-speed daarna met aero balance en vleugel controleren."
        };
    }
}
