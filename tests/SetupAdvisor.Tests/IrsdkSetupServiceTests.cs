/*
 * Feeds session YAML to ReadSetupSnapshot and checks which CarSetup values it picks up: the car
 * path from the driver list, the wing, the four ride heights, both anti-roll bars and damper
 * clicks per corner. Units such as degrees, mm and clicks are stripped, leaving plain numbers. A
 * session without a CarSetup block gives a snapshot with no values.
 */
using SetupAdvisor.Services;

namespace SetupAdvisor.Tests;

public class IrsdkSetupServiceTests
{
    [Fact]
    public void ReadSetupSnapshot_ReadsCarSetupBlockAndIsEmptyWithoutOne()
    {
        // The front ARB comes from ArbSetting under Front and the rear ARB from RarbSetting under
        // Rear. The right rear damper lists only two of its four settings, and only those two are
        // checked.
        const string session = """
            DriverInfo:
             DriverCarIdx: 0
             Drivers:
             - CarIdx: 0
               CarPath: mx5 mx52016
            CarSetup:
             UpdateCount: 1
             TiresAero:
              AeroSettings:
               WingSetting: 7.5 degrees
             Chassis:
              Front:
               ArbSetting: 3
              LeftFront:
               RideHeight: 52.1 mm
              RightFront:
               RideHeight: 52.3 mm
              LeftRear:
               RideHeight: 61.0 mm
              RightRear:
               RideHeight: 61.4 mm
              Rear:
               RarbSetting: 2
             Dampers:
              LeftFrontDamper:
               LsCompDamping: 4 clicks
               HsCompDamping: 6 clicks
               LsRbdDamping: 5 clicks
               HsRbdDamping: 7 clicks
              RightRearDamper:
               LsCompDamping: 3 clicks
               HsRbdDamping: 9 clicks
            """;

        var setup = IrsdkSetupService.ReadSetupSnapshot(session);

        Assert.True(setup.HasAnyValue);
        Assert.Equal("mx5 mx52016", setup.CarPath);
        Assert.Equal(7.5, setup.RearWingDegrees);
        Assert.Equal(52.1, setup.LeftFrontRideHeightMm);
        Assert.Equal(52.3, setup.RightFrontRideHeightMm);
        Assert.Equal(61.0, setup.LeftRearRideHeightMm);
        Assert.Equal(61.4, setup.RightRearRideHeightMm);
        Assert.Equal(3, setup.FrontArb);
        Assert.Equal(2, setup.RearArb);
        Assert.Equal(4, setup.LeftFrontLowSpeedCompression);
        Assert.Equal(6, setup.LeftFrontHighSpeedCompression);
        Assert.Equal(5, setup.LeftFrontLowSpeedRebound);
        Assert.Equal(7, setup.LeftFrontHighSpeedRebound);
        Assert.Equal(3, setup.RightRearLowSpeedCompression);
        Assert.Equal(9, setup.RightRearHighSpeedRebound);

        // Only WeekendInfo is present, so HasAnyValue is false.
        var empty = IrsdkSetupService.ReadSetupSnapshot("WeekendInfo:\n TrackName: spa\n");
        Assert.False(empty.HasAnyValue);
    }
}
