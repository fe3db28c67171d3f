/*
 * Checks that a truncated user database file is neither replaced nor rewritten, then saves a
 * one-car database and reads it back through a new service. It then checks how BuildStep turns a
 * wanted effect into a click change. A CarPath of "Test-GT3" finds the car through its alias "test
 * gt3". The car's Min and HigherValueMeans override the bounds and direction passed in.
 */
using SetupAdvisor.Models;
using SetupAdvisor.Services;

namespace SetupAdvisor.Tests;

[Collection("ApplicationData")]
public class CarSetupSemanticsTests
{
    [Fact]
    public void SavedDatabaseLoadsBackAndBuildStepTurnsClicksTheWayTheCarSays()
    {
        // A user file with a syntax error is not replaced by the bundled database.
        var userFile = new CarSetupSemanticsService().UserDatabasePath;
        Directory.CreateDirectory(Path.GetDirectoryName(userFile)!);
        // Truncated JSON: loading still yields cars, and the file keeps exactly the text written
        // here.
        File.WriteAllText(userFile, "{ \"cars\": [ ");
        Assert.NotEmpty(new CarSetupSemanticsService().LoadEditableDatabase().Cars);
        Assert.Equal("{ \"cars\": [ ", File.ReadAllText(userFile));

        new CarSetupSemanticsService().SaveDatabase(new CarSetupSemanticsDatabase
        {
            Version = 1,
            Cars =
            [
                new CarSetupSemantics
                {
                    CarPath = "testcar gt3",
                    Aliases = ["test gt3"],
                    Settings =
                    {
                        ["frontHsCompDamping"] = new SetupSettingSemantics { DisplayName = "front HS comp damping", Min = 0, Max = 50, HigherValueMeans = "less_effect" },
                        ["rearDiffClutchPlates"] = new SetupSettingSemantics { DisplayName = "clutch plates", Min = 2, Max = 8, HigherValueMeans = "more_effect" }
                    }
                }
            ]
        });

        // A new instance reads the file, as the next start of the program does.
        var service = new CarSetupSemanticsService();
        var car = Assert.Single(service.LoadEditableDatabase().Cars);
        Assert.Equal(("testcar gt3", "test gt3"), (car.CarPath, Assert.Single(car.Aliases)));
        // Setting keys are found without regard to case.
        Assert.Equal("less_effect", car.Settings["FRONTHSCOMPDAMPING"].HigherValueMeans);

        var setup = new SetupSnapshot { CarPath = "Test-GT3" };
        // With less_effect, asking for More lowers the value.
        Assert.Equal("Zet front HS comp damping van 20 naar 17 clicks",
            service.BuildStep(setup, "frontHsCompDamping", 20, SetupEffectDirection.More, "fallback", 2, 0, 50));
        // One click above the car's Min of 0, so the step stops at 0.
        Assert.Equal("Zet front HS comp damping van 1 naar 0 clicks",
            service.BuildStep(setup, "frontHsCompDamping", 1, SetupEffectDirection.More, "fallback", 2, 0, 50));
        Assert.Equal("Zet clutch plates van 4 naar 6 clicks",
            service.BuildStep(setup, "rearDiffClutchPlates", 4, SetupEffectDirection.More, "fallback", 2, 0, 12));
        // Less from 3 would go below the car's Min of 2, so it stops at 2 even though the bound
        // passed in is 0.
        Assert.Equal("Zet clutch plates van 3 naar 2 clicks",
            service.BuildStep(setup, "rearDiffClutchPlates", 3, SetupEffectDirection.Less, "fallback", 2, 0, 12));
        // For a car that is not in the database, the text says the direction is unknown instead of
        // giving a click change.
        Assert.Contains("Richting onbekend",
            service.BuildStep(new SetupSnapshot { CarPath = "unknown car" }, "frontHsCompDamping", 20, SetupEffectDirection.More, "front HS comp damping", 2, 0, 50));
    }
}
