/*
 * Builds a .sshrec file with SetupAdvisorRecordingService's non-public WriteHeader and
 * WriteRecord, called through reflection. It then loads the file with RecordingFileService and
 * analyses it. The first test checks the header, a sample in the middle and the round trip of the
 * setup values. The second expects InvalidDataException for a changed first byte and for a version
 * byte of 5. The GPS, tyre, shock and wheel channels are NaN, so the analysis builds no track map.
 */
using System.Reflection;
using System.Text;
using SetupAdvisor.Models;
using SetupAdvisor.Services;

namespace SetupAdvisor.Tests;

[Collection("ApplicationData")]
public class RecordingFileTests
{
    [Fact]
    public void Load_ReadsRecordingWithSamplesAndSetupAndAnalyzeRunsOnIt()
    {
        var setup = new SetupSnapshot
        {
            CarPath = "ligierjsp320", RearWingDegrees = 7.5, LeftFrontRideHeightMm = 52.25, RightRearRideHeightMm = 61.5,
            FrontArb = 3, RearArb = 2, BrakeBiasPercent = 54.5, FrontToeInMm = -1.5, RearToeInMm = 0.75, RightRearCamberDeg = -2.25
        };
        // 900 records, each 16,667 µs apart: 900 × 16,667 ≈ 15.0 s at 60 Hz.
        var path = WriteRecording(setup, 900);

        var recording = new RecordingFileService().Load(path);

        Assert.Equal((4u, "ligierjsp320", 60u), (recording.Header.Version, recording.Header.Car, recording.Header.SampleRateHz));
        Assert.Equal(900, recording.Samples.Count);
        // Sample 450 sits at LapDistPct 450 / 900 = 0.5.
        var sample = recording.Samples[450];
        // The driver-inputs marker makes those two slots the pedals, so they are not steer margin and resistance load too.
        Assert.Equal((450, 0.5f, 0.25f, 0f, 0f, 0.5f, 120f), (sample.Tick, sample.Throttle, sample.Brake, sample.SteerMargin, sample.ResistanceLoad, sample.LapDistPct, sample.AltitudeMeters));
        var decoded = recording.Header.Setup;
        Assert.Equal((7.5, 52.25, 61.5, 54.5, -1.5, 0.75, -2.25), (decoded.RearWingDegrees, decoded.LeftFrontRideHeightMm, decoded.RightRearRideHeightMm,
            decoded.BrakeBiasPercent, decoded.FrontToeInMm, decoded.RearToeInMm, decoded.RightRearCamberDeg));
        // TractionControl was never set on the snapshot, so it reads back as null.
        Assert.Equal((3, 2, null), (decoded.FrontArb, decoded.RearArb, decoded.TractionControl));

        // As LoadRecording does for "all laps": the recording has no laps and no GPS.
        var analysis = new TelemetryAnalysisService().Analyze(recording, new SetupTuningIntent { Setup = decoded }, applyWarmupFilter: true);

        Assert.Equal(900, analysis.TotalSamples);
        Assert.False(analysis.TrackMap.HasMap);
    }

    [Fact]
    public void Load_RefusesWrongMagicAndUnknownVersion()
    {
        var path = WriteRecording(new SetupSnapshot(), 10);
        var bytes = File.ReadAllBytes(path);

        // Changing the first byte breaks the file's magic.
        bytes[0] = (byte)'X';
        File.WriteAllBytes(path, bytes);
        Assert.Throws<InvalidDataException>(() => new RecordingFileService().Load(path));

        // The first byte is put back, so only the version byte at offset 8 is wrong.
        bytes[0] = (byte)'S';
        bytes[8] = 5;
        File.WriteAllBytes(path, bytes);
        Assert.Throws<InvalidDataException>(() => new RecordingFileService().Load(path));
    }

    // Writes the file with SetupAdvisorRecordingService's own header and record writers; only the
    // shared-memory reading is left out.
    private static string WriteRecording(SetupSnapshot setup, int count)
    {
        // A Guid in the name gives each run a file of its own.
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), $"SetupAdvisor_{Guid.NewGuid():N}.sshrec");
        // UTF-8 is the encoding the BinaryWriter uses for any strings the header writes.
        using var writer = new BinaryWriter(File.Create(path), Encoding.UTF8);
        Invoke("WriteHeader", writer, setup);
        for (var i = 0; i < count; i++)
        {
            // The timestamp is i × 16,667 µs, one tick at 60 Hz.
            Invoke("WriteRecord", writer, Sample(i, count), (ulong)i * 16_667);
        }

        return path;
    }

    /// <summary>
    /// Finds a non-public static method by name. If the name is missing, the null result makes the
    /// call throw NullReferenceException, and exceptions inside the method arrive wrapped in
    /// TargetInvocationException.
    /// </summary>
    private static void Invoke(string name, params object[] arguments) =>
        typeof(SetupAdvisorRecordingService).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, arguments);

    /// <summary>
    /// Speed, steering, lateral acceleration and yaw follow one sine of period 2π × 40 ≈ 251
    /// samples, so they rise and fall together. LapDistPct climbs from 0 toward 1 across the file.
    /// Tyre, shock and wheel channels are NaN, and both GPS coordinates are NaN.
    /// </summary>
    private static TelemetrySample Sample(int i, int count) => new()
    {
        ElapsedMicros = 0, Tick = i, LapCompleted = 0, Gear = 4, Rpm = 7000, ShiftPowerPct = 0,
        Speed = 40f + (float)(15 * Math.Sin(i / 40.0)), SteeringAngle = (float)(0.3 * Math.Sin(i / 40.0)), SteeringTorque = 5,
        VelocityX = 40, VelocityY = 0.5f, LongitudinalAccel = 2, LateralAccel = (float)(12 * Math.Sin(i / 40.0)), YawRate = (float)(0.4 * Math.Sin(i / 40.0)),
        Throttle = 0.5f, Brake = 0.25f, LapDistPct = (float)i / count, LatitudeDegrees = double.NaN, LongitudeDegrees = double.NaN,
        AltitudeMeters = 120, PitchRadians = 0.01f, VerticalAccel = 9.81f,
        AverageTireCarcassTempC = float.NaN, AverageTireSurfaceTempC = float.NaN, FrontTireInnerTempC = float.NaN, FrontTireMiddleTempC = float.NaN,
        FrontTireOuterTempC = float.NaN, RearTireInnerTempC = float.NaN, RearTireMiddleTempC = float.NaN, RearTireOuterTempC = float.NaN,
        LeftFrontShockDeflection = float.NaN, RightFrontShockDeflection = float.NaN, LeftRearShockDeflection = float.NaN,
        RightRearShockDeflection = float.NaN, CenterFrontShockDeflection = float.NaN, LeftFrontWheelSpeed = float.NaN,
        RightFrontWheelSpeed = float.NaN, LeftRearWheelSpeed = float.NaN, RightRearWheelSpeed = float.NaN,
        SteerMargin = 0, ResistanceLoad = 0, BaseForceNm = 0, ResistanceForceNm = 0, SuspensionForceNm = 0, YawForceNm = 0,
        FinalForceNm = 0, ForceLimitNm = 0, CrashProtectionScale = 1, Clipped = false, DetailHeadroomActive = false, AbsActive = false
    };
}
