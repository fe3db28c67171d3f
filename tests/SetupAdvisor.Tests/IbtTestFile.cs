using System.Text;

namespace SetupAdvisor.Tests;

/// <summary>
/// Writes a small .ibt in the layout IbtTelemetryFileService reads: a 112-byte header (buffer
/// offset at byte 52), 144-byte variable headers, the session YAML and 60 Hz records. The car
/// (ligierjsp320, dampers at 40 clicks) drives an out-lap from half a lap, three flying laps of 24 s
/// on a GPS circle and a quarter lap. Two corners per lap: Turn 5 at 31% and Canada Corner at 80%.
/// Steering corrections (0.3 s against the corner, then back), by LapCompleted: under braking at
/// Turn 5 in 1 and 2, mid-corner on the coast at Canada Corner in 0 (the out-lap), 1 and 3.
/// The left front wheel locks under braking, and every tyre's inside runs 12C warmer
/// than its outside.
/// </summary>
internal static class IbtTestFile
{
    public const int LapSamples = 1440;
    private const int OutLapStart = LapSamples / 2;

    private static readonly (string Name, int Type)[] Variables =
    [
        ("SessionTime", 5), ("IsOnTrack", 1), ("LapCompleted", 2), ("LapDistPct", 4), ("Speed", 4),
        ("SteeringWheelAngle", 4), ("LatAccel", 4), ("LongAccel", 4), ("YawRate", 4), ("Throttle", 4),
        ("Brake", 4), ("Gear", 2), ("RPM", 4), ("Lat", 5), ("Lon", 5),
        ("LFshockDefl", 4), ("RFshockDefl", 4), ("LRshockDefl", 4), ("RRshockDefl", 4),
        ("LFspeed", 4), ("RFspeed", 4), ("LRspeed", 4), ("RRspeed", 4),
        .. from tyre in new[] { "LF", "RF", "LR", "RR" } from band in new[] { "CL", "CM", "CR" } select (tyre + "temp" + band, 4)
    ];

    private static readonly string DamperSetup = " Dampers:\n" + string.Concat(
        from corner in new[] { "LeftFront", "RightFront", "LeftRear", "RightRear" }
        select $"  {corner}Damper:\n   LsCompDamping: 40 clicks\n   HsCompDamping: 40 clicks\n   LsRbdDamping: 40 clicks\n   HsRbdDamping: 40 clicks\n");

    private static readonly (int Lap, int Corner)[] Corrections = [(0, 1), (1, 0), (1, 1), (2, 0), (3, 1)];

    /// <summary>
    /// shockSwing is the shock travel amplitude in metres at 1 Hz: 0.002 reads as a smooth track,
    /// 0.02 as a mixed one. carSetup replaces the CarSetup body, which by default holds the dampers.
    /// </summary>
    public static string Write(bool outLapOnly = false, bool onTrack = true, double shockSwing = 0.002, string? carSetup = null)
    {
        var session = "---\nWeekendInfo:\n TrackName: roadamerica full\n TrackDisplayShortName: Road America\n"
            + "DriverInfo:\n DriverCarIdx: 0\n DriverCarPath: ligierjsp320\nCarSetup:\n UpdateCount: 1\n" + (carSetup ?? DamperSetup) + "...\n";
        var sessionBytes = Encoding.Latin1.GetBytes(session);
        var sizes = Variables.Select(item => item.Type switch { 1 => 1, 5 => 8, _ => 4 }).ToArray();
        var bufLen = sizes.Sum();
        var varHeaderOffset = 112;
        var sessionOffset = varHeaderOffset + Variables.Length * 144;
        var bufferOffset = sessionOffset + sessionBytes.Length;
        var records = (outLapOnly ? LapSamples : LapSamples * 4 + LapSamples / 4) - OutLapStart;

        var path = Path.Combine(Path.GetTempPath(), "SetupAdvisor.Tests", $"{Guid.NewGuid():N}.ibt");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var writer = new BinaryWriter(File.Create(path));
        foreach (var value in new[] { 2, 1, 60, 1, sessionBytes.Length, sessionOffset, Variables.Length, varHeaderOffset, 1, bufLen, 0, 0, records, bufferOffset })
        {
            writer.Write(value);
        }

        writer.Write(new byte[112 - 56]);
        var offset = 0;
        for (var index = 0; index < Variables.Length; index++)
        {
            writer.Write(Variables[index].Type);
            writer.Write(offset);
            writer.Write(1);
            writer.Write(0);
            writer.Write(Encoding.ASCII.GetBytes(Variables[index].Name.PadRight(32, '\0')));
            writer.Write(new byte[96]);
            offset += sizes[index];
        }

        writer.Write(sessionBytes);
        for (var tick = OutLapStart; tick < records + OutLapStart; tick++)
        {
            var values = Sample(tick, onTrack, shockSwing);
            for (var index = 0; index < Variables.Length; index++)
            {
                switch (Variables[index].Type)
                {
                    case 1: writer.Write(values[index] != 0); break;
                    case 2: writer.Write((int)values[index]); break;
                    case 4: writer.Write((float)values[index]); break;
                    default: writer.Write(values[index]); break;
                }
            }
        }

        return path;
    }

    private static double[] Sample(int tick, bool onTrack, double shockSwing)
    {
        var lap = tick / LapSamples;
        var pct = tick % LapSamples / (double)LapSamples;
        var time = 100 + tick / 60.0;
        double speed = 45, steer = 0, lat = 0, longAccel = 0.5, yaw = 0, throttle = 1, brake = 0;
        for (var corner = 0; corner < 2; corner++)
        {
            // j counts samples from the turn-in: 96 samples of braking before it, 90 in the corner,
            // braking on for the first 30 of them and a light throttle after.
            var j = tick % LapSamples - (corner == 0 ? 446 : 1152);
            if (j is < -96 or >= 90)
            {
                continue;
            }

            (speed, throttle, brake, longAccel) = j < 30 ? (25.0, 0.0, j < 0 ? 0.7 : 0.5, j < 0 ? -9.0 : -4.0) : (25.0, 0.2, 0.0, 0.0);
            if (j >= 0)
            {
                (lat, yaw, steer) = (8, 0.5, 0.15);
                var start = corner == 0 ? 4 : 50;
                if (Corrections.Contains((lap, corner)) && j >= start && j <= start + 36)
                {
                    steer = 0.15 - 0.05 * Math.Min(j - start, start + 36 - j);
                }
            }
        }

        var angle = 2 * Math.PI * pct;
        var shock = 0.05 + shockSwing * Math.Sin(2 * Math.PI * time);
        return
        [
            time, onTrack ? 1 : 0, lap, pct, speed, steer, lat, longAccel, yaw, throttle, brake, 4, 7000,
            43.8 + 300 / 110540.0 * Math.Cos(angle), -87.99 + 300 / 80300.0 * Math.Sin(angle),
            shock, shock, shock, shock, brake > 0 ? 0 : speed, speed, speed, speed,
            80, 85, 92, 92, 85, 80, 80, 85, 92, 92, 85, 80
        ];
    }
}
