/*
 * Checks that the setup import reads an exported HTML setup page and finds nothing in a page
 * without one. The test writes an export to disk and imports it. It then compares the typed fields
 * and one generic entry. Last, it imports a page that has no setup sections and checks that no
 * value was found.
 */
using SetupAdvisor.Services;

namespace SetupAdvisor.Tests;

public class SetupHtmlImportTests
{
    [Fact]
    public void Import_ReadsExportedSetupAndFindsNothingInAPageWithoutSetup()
    {
        const string export = """
            <html><body>
            <H2 align="center">C:\Users\driver\Documents\iRacing\setups\ligierjsp320\race.sto<br>ligierjsp320 setup: race<br>track: spa up</H2>
            <H2><U>TIRES / AERO:</U></H2>
            Front RH at speed: <U>30.5 mm</U><br>
            <H2><U>LEFT FRONT:</U></H2>
            Ride height: <U>52.1 mm</U><br>Camber: <U>-3.2 deg</U><br>
            <H2><U>RIGHT FRONT:</U></H2>
            Ride height: <U>52,3 mm</U><br>
            <H2><U>LEFT REAR:</U></H2>
            Ride height: <U>61.0 mm</U><br>
            <H2><U>RIGHT REAR:</U></H2>
            Ride height: <U>61.4 mm</U><br>
            <H2><U>FRONT, BRAKES, LIGHTS:</U></H2>
            ARB setting: <U>3</U><br>Brake pressure bias: <U>52.5%</U><br>
            <H2><U>REAR:</U></H2>
            Wing setting: <U>7.5 degrees</U><br>RARB setting: <U>2</U><br>
            <H2><U>LEFT FRONT DAMPER:</U></H2>
            LS comp damping: <U>4 clicks</U><br>HS comp damping: <U>6 clicks</U><br>
            <H2><U>REAR DAMPERS:</U></H2>
            HS rbd damping: <U>9 clicks</U><br>
            </body></html>
            """;
        // ApplicationData is the folder the test module redirects to a fresh temporary folder, so
        // writing race.htm there leaves the user's own files alone.
        var folder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        var path = Path.Combine(folder, "race.htm");
        File.WriteAllText(path, export);

        // Import takes a file path rather than HTML text, which is why the export has to be
        // written to disk first.
        var setup = new SetupHtmlImportService().Import(path);

        Assert.Equal("ligierjsp320", setup.CarPath);
        Assert.Equal((7.5, 30.5, 52.5), (setup.RearWingDegrees, setup.FrontRideHeightAtSpeedMm, setup.BrakeBiasPercent));
        // The right front ride height is written as "52,3 mm" in the export, so this also checks
        // that a comma decimal separator reads as 52.3.
        Assert.Equal((52.1, 52.3, 61.0, 61.4, -3.2), (setup.LeftFrontRideHeightMm, setup.RightFrontRideHeightMm,
            setup.LeftRearRideHeightMm, setup.RightRearRideHeightMm, setup.LeftFrontCamberDeg));
        Assert.Equal((3, 2), (setup.FrontArb, setup.RearArb));
        // The export has only one "HS rbd damping" line, under REAR DAMPERS, and it is expected to
        // fill both the left and right rear high-speed rebound.
        Assert.Equal((4, 6, 9, 9), (setup.LeftFrontLowSpeedCompression, setup.LeftFrontHighSpeedCompression,
            setup.LeftRearHighSpeedRebound, setup.RightRearHighSpeedRebound));
        // The display name is the section heading without its colon and the field label, both
        // lowercased and joined by " / ". The value text keeps its unit as written.
        Assert.Contains(setup.Entries, entry => entry.DisplayName == "rear / wing setting" && entry.ValueText == "7.5 degrees");

        var emptyPath = Path.Combine(folder, "empty.htm");
        File.WriteAllText(emptyPath, "<html><body><H2>Geen setup</H2><p>Notes: none</p></body></html>");
        // A page with an H2 heading but no underlined setup values must leave HasAnyValue false
        // rather than fail.
        Assert.False(new SetupHtmlImportService().Import(emptyPath).HasAnyValue);
    }
}
