/*
 * Parses an iRacing .ibt telemetry file into a RecordingData. Load reads the fixed header, builds
 * a case-insensitive table that maps each variable name to its variable, and takes car and track
 * labels plus a setup snapshot from the session info text. It then walks the file as back-to-back
 * records of BufLen bytes and keeps only records where an on-track flag is set. Each kept record
 * becomes a TelemetrySample through the Read* helpers. All helpers share one BinaryReader and set
 * its Position before each read, so no read depends on where the previous one stopped.
 */
using System.Text;
using System.Text.RegularExpressions;
using SetupAdvisor.Models;

namespace SetupAdvisor.Services;

/// <summary>
/// Reads native iRacing .ibt telemetry files.
/// </summary>
public sealed class IbtTelemetryFileService
{
    /// <summary>
    /// Fields are in the order ReadHeader reads them; VarBufs always holds four entries, read
    /// regardless of NumBuf.
    /// </summary>
    private readonly record struct IbtHeader(
        int Version,
        int Status,
        int TickRate,
        int SessionInfoUpdate,
        int SessionInfoLen,
        int SessionInfoOffset,
        int NumVars,
        int VarHeaderOffset,
        int NumBuf,
        int BufLen,
        IbtVarBuf[] VarBufs);

    /// <summary>
    /// Tick and file offset of one data buffer listed in the header; only Offset is used, to find
    /// where records start.
    /// </summary>
    private readonly record struct IbtVarBuf(int Tick, int Offset);

    /// <summary>
    /// Type code, byte offset inside a record, and element count for one named variable.
    /// </summary>
    private readonly record struct IbtVar(int Type, int Offset, int Count);

    /// <summary>
    /// Carcass temperatures from ReadTireCarcassBands, with an overall mean and front and rear
    /// bands; each value is NaN when no positive reading fed it.
    /// </summary>
    private readonly record struct TireBandTemperatures(
        float Average,
        float FrontInner,
        float FrontMiddle,
        float FrontOuter,
        float RearInner,
        float RearMiddle,
        float RearOuter);

    /// <summary>
    /// Used only as a lower bound when checking the first-record offset; ReadHeader itself consumes
    /// 72 bytes (ten ints plus four offset pairs).
    /// </summary>
    private const int HeaderSize = 112;
    /// <summary>
    /// Stride between variable headers; it equals the 16 + 32 + 64 + 32 bytes that ReadVariables
    /// consumes per entry.
    /// </summary>
    private const int VarHeaderSize = 144;

    /// <summary>
    /// Loads a compatible .ibt file.
    /// </summary>
    public RecordingData Load(string path)
    {
        // The stream must be seekable because every helper jumps to absolute positions; the reader
        // owns the stream and closes it.
        using var stream = File.OpenRead(path);
        using var reader = new BinaryReader(stream, Encoding.Latin1, leaveOpen: false);

        var header = ReadHeader(reader);
        // Without variable headers or a positive record length no record can be located or
        // decoded, so the file is rejected before any further reads.
        if (header.VarHeaderOffset <= 0 || header.NumVars <= 0 || header.BufLen <= 0)
        {
            throw new InvalidDataException("Dit bestand is geen geldige iRacing .ibt telemetry file.");
        }

        var variables = ReadVariables(reader, header);
        var sessionInfo = ReadSessionInfo(reader, header);
        // Falls back through two session keys and then the file name, so car is never null; for
        // example, a file named run1.ibt that has neither key gives "run1".
        var car = ReadSessionValue(sessionInfo, "DriverInfo:DriverCarPath")
            ?? ReadSessionValue(sessionInfo, "DriverInfo:DriverCarScreenName")
            ?? Path.GetFileNameWithoutExtension(path);
        var profile = ReadSessionValue(sessionInfo, "WeekendInfo:TrackDisplayShortName")
            ?? ReadSessionValue(sessionInfo, "WeekendInfo:TrackName")
            ?? "iRacing telemetry";
        // The setup snapshot gets the same normalized car label as the recording header.
        var setup = IrsdkSetupService.ReadSetupSnapshot(sessionInfo, NormalizeLabel(car));

        // Takes the largest positive buffer offset from the header; if none is positive, records
        // are assumed to start right after the session info, e.g. offset 1024 plus length 2048
        // gives 3072.
        var firstBufferOffset = header.VarBufs
            .Where(item => item.Offset > 0)
            .Select(item => (long)item.Offset)
            .DefaultIfEmpty(header.SessionInfoOffset + header.SessionInfoLen)
            .Max();

        // An offset inside the header or at or past the end of the file cannot start a record, so
        // the end of the session info is used instead.
        if (firstBufferOffset < HeaderSize || firstBufferOffset >= stream.Length)
        {
            firstBufferOffset = header.SessionInfoOffset + header.SessionInfoLen;
        }

        var samples = new List<TelemetrySample>();
        var tickCounter = 0;

        // Steps one record at a time and stops when a full record no longer fits; with start 3072,
        // BufLen 1000 and a 10000-byte file, records at 3072 through 8072 are read, six in all,
        // and the last 928 bytes are ignored.
        for (long offset = firstBufferOffset; offset + header.BufLen <= stream.Length; offset += header.BufLen)
        {
            // Either variable name counts, and a missing one reads as false; a file with neither
            // flag yields no samples and is rejected below.
            var isOnTrack = ReadBool(reader, variables, offset, "IsOnTrack") || ReadBool(reader, variables, offset, "IsOnTrackCar");
            if (!isOnTrack)
            {
                continue;
            }

            var sessionTime = ReadDouble(reader, variables, offset, "SessionTime");
            // A SessionTime of 12.5 s gives 12,500,000 µs. Without a positive SessionTime, time
            // comes from tickCounter and the tick rate, e.g. sample 120 at 60 Hz gives 2,000,000;
            // a tick rate of zero or less is treated as 1.
            var elapsedMicros = sessionTime > 0
                ? (ulong)(sessionTime * 1_000_000)
                : (ulong)((tickCounter * 1_000_000d) / Math.Max(1, header.TickRate));

            // Read once per record because the returned struct fills seven sample fields.
            var tireBands = ReadTireCarcassBands(reader, variables, offset);
            samples.Add(new TelemetrySample
            {
                ElapsedMicros = elapsedMicros,
                Tick = tickCounter,
                LapCompleted = ReadInt(reader, variables, offset, "LapCompleted"),
                Speed = ReadFloat(reader, variables, offset, "Speed"),
                SteeringAngle = ReadFloat(reader, variables, offset, "SteeringWheelAngle"),
                SteeringTorque = ReadFloat(reader, variables, offset, "SteeringWheelTorque"),
                VelocityX = ReadFloat(reader, variables, offset, "VelocityX"),
                VelocityY = ReadFloat(reader, variables, offset, "VelocityY"),
                LongitudinalAccel = ReadFloat(reader, variables, offset, "LongAccel"),
                LateralAccel = ReadFloat(reader, variables, offset, "LatAccel"),
                YawRate = ReadFloat(reader, variables, offset, "YawRate"),
                Throttle = Clamp01(ReadFloat(reader, variables, offset, "Throttle")),
                Brake = Clamp01(ReadFloat(reader, variables, offset, "Brake")),
                Gear = ReadInt(reader, variables, offset, "Gear"),
                Rpm = ReadFloat(reader, variables, offset, "RPM"),
                ShiftPowerPct = Clamp01(ReadFloat(reader, variables, offset, "ShiftPowerPct")),
                LapDistPct = ReadFloat(reader, variables, offset, "LapDistPct"),
                LatitudeDegrees = ReadDouble(reader, variables, offset, "Lat"),
                LongitudeDegrees = ReadDouble(reader, variables, offset, "Lon"),
                AltitudeMeters = ReadOptionalFloat(reader, variables, offset, "Alt"),
                PitchRadians = ReadOptionalFloat(reader, variables, offset, "Pitch"),
                VerticalAccel = ReadOptionalFloat(reader, variables, offset, "VertAccel"),
                AverageTireCarcassTempC = tireBands.Average,
                AverageTireSurfaceTempC = ReadAverageTireSurfaceTemp(reader, variables, offset),
                FrontTireInnerTempC = tireBands.FrontInner,
                FrontTireMiddleTempC = tireBands.FrontMiddle,
                FrontTireOuterTempC = tireBands.FrontOuter,
                RearTireInnerTempC = tireBands.RearInner,
                RearTireMiddleTempC = tireBands.RearMiddle,
                RearTireOuterTempC = tireBands.RearOuter,
                LeftFrontShockDeflection = ReadLatestFloat(reader, variables, offset, "LFshockDefl_ST", "LFshockDefl"),
                RightFrontShockDeflection = ReadLatestFloat(reader, variables, offset, "RFshockDefl_ST", "RFshockDefl"),
                LeftRearShockDeflection = ReadLatestFloat(reader, variables, offset, "LRshockDefl_ST", "LRshockDefl"),
                RightRearShockDeflection = ReadLatestFloat(reader, variables, offset, "RRshockDefl_ST", "RRshockDefl"),
                CenterFrontShockDeflection = ReadLatestFloat(reader, variables, offset, "CFshockDefl_ST", "CFshockDefl"),
                LeftFrontWheelSpeed = ReadOptionalFloat(reader, variables, offset, "LFspeed"),
                RightFrontWheelSpeed = ReadOptionalFloat(reader, variables, offset, "RFspeed"),
                LeftRearWheelSpeed = ReadOptionalFloat(reader, variables, offset, "LRspeed"),
                RightRearWheelSpeed = ReadOptionalFloat(reader, variables, offset, "RRspeed"),
                SteerMargin = 0f,
                ResistanceLoad = 0f,
                BaseForceNm = 0f,
                ResistanceForceNm = 0f,
                SuspensionForceNm = 0f,
                YawForceNm = 0f,
                FinalForceNm = 0f,
                ForceLimitNm = 0f,
                CrashProtectionScale = 1f,
                Clipped = false,
                DetailHeadroomActive = false,
                AbsActive = ReadBool(reader, variables, offset, "BrakeABSactive")
            });

            // Incremented only for kept on-track records, so Tick and the fallback time count
            // samples, not file records; skipped off-track stretches leave no gap.
            tickCounter++;
        }

        if (samples.Count == 0)
        {
            throw new InvalidDataException("De .ibt file bevat geen bruikbare on-track telemetry samples.");
        }

        // Duration is the last sample time minus the first, not the sample count times the tick
        // interval; Math.Max keeps it from going below zero.
        var duration = TimeSpan.FromMicroseconds(Math.Max(0, (long)(samples[^1].ElapsedMicros - samples[0].ElapsedMicros)));

        // Apart from car, profile, version, sample rate and setup, the header values are constants
        // and are not read from the file.
        return new RecordingData
        {
            SourcePath = path,
            Duration = duration,
            Samples = samples,
            Header = new RecordingHeaderData
            {
                Car = NormalizeLabel(car),
                Driver = "iRacing .ibt",
                Profile = NormalizeLabel(profile),
                Version = (uint)header.Version,
                SampleRateHz = (uint)Math.Max(1, header.TickRate),
                ForceStrength = 0,
                SuspensionTexture = 0,
                SuspensionImpactTexture = 0,
                UndersteerResistance = 0,
                SuspensionDetailPriority = 0,
                CarForceBalance = 100,
                YawRateMultiplier = 0f,
                LateralAccelDivisor = 0f,
                ResistanceGain = 0f,
                SteerMarginBias = 0f,
                WheelbaseMaxTorqueNm = 0f,
                AbsVibration = 0,
                Setup = setup
            }
        };
    }

    private static IbtHeader ReadHeader(BinaryReader reader)
    {
        // The header sits at the start of the file, so the position is reset before reading.
        reader.BaseStream.Position = 0;
        var version = reader.ReadInt32();
        var status = reader.ReadInt32();
        var tickRate = reader.ReadInt32();
        var sessionInfoUpdate = reader.ReadInt32();
        var sessionInfoLen = reader.ReadInt32();
        var sessionInfoOffset = reader.ReadInt32();
        var numVars = reader.ReadInt32();
        var varHeaderOffset = reader.ReadInt32();
        var numBuf = reader.ReadInt32();
        var bufLen = reader.ReadInt32();

        // Four buffer entries are read unconditionally, each as a tick followed by an offset.
        var bufs = new IbtVarBuf[4];
        for (var index = 0; index < bufs.Length; index++)
        {
            bufs[index] = new IbtVarBuf(reader.ReadInt32(), reader.ReadInt32());
        }

        return new IbtHeader(
            version,
            status,
            tickRate,
            sessionInfoUpdate,
            sessionInfoLen,
            sessionInfoOffset,
            numVars,
            varHeaderOffset,
            numBuf,
            bufLen,
            bufs);
    }

    private static Dictionary<string, IbtVar> ReadVariables(BinaryReader reader, IbtHeader header)
    {
        // Names match regardless of case; a repeated name keeps the later entry's type, offset and
        // count.
        var variables = new Dictionary<string, IbtVar>(StringComparer.OrdinalIgnoreCase);
        for (var index = 0; index < header.NumVars; index++)
        {
            // Position is set from the index on every pass, so the skipped fields below only need
            // to be consumed, not parsed.
            reader.BaseStream.Position = header.VarHeaderOffset + (index * VarHeaderSize);
            var type = reader.ReadInt32();
            var offset = reader.ReadInt32();
            var count = reader.ReadInt32();
            // The skipped 4, 64 and 32 bytes are not used; only type, offset, count and name are
            // kept.
            _ = reader.ReadBytes(4);
            var name = ReadFixedAscii(reader, 32);
            _ = reader.ReadBytes(64);
            _ = reader.ReadBytes(32);

            // Entries with a blank name are dropped, so they can never be looked up.
            if (!string.IsNullOrWhiteSpace(name))
            {
                variables[name] = new IbtVar(type, offset, count);
            }
        }

        return variables;
    }

    private static string ReadSessionInfo(BinaryReader reader, IbtHeader header)
    {
        // Missing session info yields an empty string, so every ReadSessionValue lookup returns
        // null and Load falls back.
        if (header.SessionInfoLen <= 0 || header.SessionInfoOffset <= 0)
        {
            return "";
        }

        reader.BaseStream.Position = header.SessionInfoOffset;
        var bytes = reader.ReadBytes(header.SessionInfoLen);
        // Trailing NUL padding is stripped so it does not end up in the last value.
        return Encoding.Latin1.GetString(bytes).TrimEnd('\0');
    }

    private static string? ReadSessionValue(string sessionInfo, string key)
    {
        // Only the text after the last colon is searched for, so "WeekendInfo:TrackName" matches
        // the first "TrackName:" in the text whatever section it sits in; the value runs to the
        // end of that line.
        var match = Regex.Match(sessionInfo, Regex.Escape(key.Split(':')[^1]) + @":\s*(?<value>[^\r\n]+)");
        // Whitespace is trimmed first and then double quotes, so a value written as "abc" with
        // quotes and spaces comes back as abc.
        return match.Success ? match.Groups["value"].Value.Trim().Trim('"') : null;
    }

    private static float ReadFloat(BinaryReader reader, IReadOnlyDictionary<string, IbtVar> variables, long recordOffset, string name)
    {
        // Uses the same lookup and decoding as ReadDouble, narrowed to float, so a missing
        // variable reads as 0.
        return (float)ReadDouble(reader, variables, recordOffset, name);
    }

    private static float ReadOptionalFloat(BinaryReader reader, IReadOnlyDictionary<string, IbtVar> variables, long recordOffset, string name)
    {
        // Unlike ReadFloat, a missing variable gives NaN, which lets later code tell an absent
        // channel from a real zero.
        return variables.ContainsKey(name)
            ? ReadFloat(reader, variables, recordOffset, name)
            : float.NaN;
    }

    private static float ReadLatestFloat(BinaryReader reader, IReadOnlyDictionary<string, IbtVar> variables, long recordOffset, params string[] names)
    {
        // Names are tried in order and the first one present decides the result, even if its type
        // code is unhandled and yields NaN.
        foreach (var name in names)
        {
            if (!variables.TryGetValue(name, out var variable))
            {
                continue;
            }

            // Reads the last array element instead of the first; e.g. Count 6 with type 4 reads 4
            // bytes at 20 past the variable's offset, and Count 0 or 1 reads element 0.
            var index = Math.Max(0, variable.Count - 1);
            reader.BaseStream.Position = recordOffset + variable.Offset + (index * IbtValueSize(variable.Type));
            return variable.Type switch
            {
                1 => reader.ReadByte() != 0 ? 1 : 0,
                2 => reader.ReadInt32(),
                3 => reader.ReadInt32(),
                4 => reader.ReadSingle(),
                5 => (float)reader.ReadDouble(),
                _ => float.NaN
            };
        }

        // NaN when none of the names exists.
        return float.NaN;
    }

    private static int ReadInt(BinaryReader reader, IReadOnlyDictionary<string, IbtVar> variables, long recordOffset, string name)
    {
        // The double is truncated toward zero, e.g. 3.9 becomes 3.
        return (int)ReadDouble(reader, variables, recordOffset, name);
    }

    /// <summary>
    /// Always reads element 0 at recordOffset plus the variable's offset; a missing name or an
    /// unhandled type code gives 0.
    /// </summary>
    private static double ReadDouble(BinaryReader reader, IReadOnlyDictionary<string, IbtVar> variables, long recordOffset, string name)
    {
        if (!variables.TryGetValue(name, out var variable))
        {
            return 0;
        }

        reader.BaseStream.Position = recordOffset + variable.Offset;
        return variable.Type switch
        {
            1 => reader.ReadByte() != 0 ? 1 : 0,
            2 => reader.ReadInt32(),
            3 => reader.ReadInt32(),
            4 => reader.ReadSingle(),
            5 => reader.ReadDouble(),
            _ => 0
        };
    }

    /// <summary>
    /// Any non-zero value counts as true for the handled types; float and double values count only
    /// when their magnitude exceeds that type's epsilon.
    /// </summary>
    private static bool ReadBool(BinaryReader reader, IReadOnlyDictionary<string, IbtVar> variables, long recordOffset, string name)
    {
        if (!variables.TryGetValue(name, out var variable))
        {
            return false;
        }

        reader.BaseStream.Position = recordOffset + variable.Offset;
        return variable.Type switch
        {
            1 => reader.ReadByte() != 0,
            2 => reader.ReadInt32() != 0,
            3 => reader.ReadInt32() != 0,
            4 => Math.Abs(reader.ReadSingle()) > float.Epsilon,
            5 => Math.Abs(reader.ReadDouble()) > double.Epsilon,
            _ => false
        };
    }

    /// <summary>
    /// Element size in bytes for each type code, used only to index array elements in
    /// ReadLatestFloat; unhandled codes assume 4.
    /// </summary>
    private static int IbtValueSize(int type)
    {
        return type switch
        {
            1 => 1,
            2 => 4,
            3 => 4,
            4 => 4,
            5 => 8,
            _ => 4
        };
    }

    /// <summary>
    /// All twelve carcass readings go through ReadDouble, so a missing channel reads 0 and
    /// AveragePositive then drops it.
    /// </summary>
    private static TireBandTemperatures ReadTireCarcassBands(BinaryReader reader, IReadOnlyDictionary<string, IbtVar> variables, long recordOffset)
    {
        var lfCl = ReadDouble(reader, variables, recordOffset, "LFtempCL");
        var lfCm = ReadDouble(reader, variables, recordOffset, "LFtempCM");
        var lfCr = ReadDouble(reader, variables, recordOffset, "LFtempCR");
        var rfCl = ReadDouble(reader, variables, recordOffset, "RFtempCL");
        var rfCm = ReadDouble(reader, variables, recordOffset, "RFtempCM");
        var rfCr = ReadDouble(reader, variables, recordOffset, "RFtempCR");
        var lrCl = ReadDouble(reader, variables, recordOffset, "LRtempCL");
        var lrCm = ReadDouble(reader, variables, recordOffset, "LRtempCM");
        var lrCr = ReadDouble(reader, variables, recordOffset, "LRtempCR");
        var rrCl = ReadDouble(reader, variables, recordOffset, "RRtempCL");
        var rrCm = ReadDouble(reader, variables, recordOffset, "RRtempCM");
        var rrCr = ReadDouble(reader, variables, recordOffset, "RRtempCR");

        // The overall average uses all twelve readings; each band pairs one left-tire reading with
        // the mirrored right-tire reading, e.g. FrontInner averages left-front CR with right-front
        // CL.
        return new TireBandTemperatures(
            AveragePositive(lfCl, lfCm, lfCr, rfCl, rfCm, rfCr, lrCl, lrCm, lrCr, rrCl, rrCm, rrCr),
            AveragePositive(lfCr, rfCl),
            AveragePositive(lfCm, rfCm),
            AveragePositive(lfCl, rfCr),
            AveragePositive(lrCr, rrCl),
            AveragePositive(lrCm, rrCm),
            AveragePositive(lrCl, rrCr));
    }

    private static float AveragePositive(params double[] values)
    {
        // Zero, negative and NaN values are all excluded, since NaN > 0 is false; e.g. 80, 0 and
        // 90 average to 85, and all zeros give NaN.
        var positive = values.Where(value => value > 0).ToArray();
        return positive.Length == 0 ? float.NaN : (float)positive.Average();
    }

    private static float ReadAverageTireSurfaceTemp(BinaryReader reader, IReadOnlyDictionary<string, IbtVar> variables, long recordOffset)
    {
        // Applies the same filter as AveragePositive to the twelve surface readings, so missing
        // channels do not drag the mean toward zero.
        var temps = new[]
        {
            "LFtempL", "LFtempM", "LFtempR",
            "RFtempL", "RFtempM", "RFtempR",
            "LRtempL", "LRtempM", "LRtempR",
            "RRtempL", "RRtempM", "RRtempR"
        }
        .Select(name => ReadDouble(reader, variables, recordOffset, name))
        .Where(value => value > 0)
        .ToArray();

        return temps.Length == 0 ? float.NaN : (float)temps.Average();
    }

    private static string ReadFixedAscii(BinaryReader reader, int length)
    {
        var bytes = reader.ReadBytes(length);
        // The name ends at the first NUL byte, or takes the whole field if there is none; e.g.
        // "Speed" followed by zero padding yields "Speed".
        var terminator = Array.IndexOf(bytes, (byte)0);
        var valueLength = terminator >= 0 ? terminator : bytes.Length;
        return Encoding.ASCII.GetString(bytes, 0, valueLength).Trim();
    }

    private static float Clamp01(float value)
    {
        // NaN is mapped to 0 here because Math.Clamp would return NaN unchanged.
        if (float.IsNaN(value))
        {
            return 0f;
        }

        return Math.Clamp(value, 0f, 1f);
    }

    private static string NormalizeLabel(string? value)
    {
        // A null or blank label is replaced by one fixed fallback word; any other value is
        // returned unchanged and untrimmed.
        return string.IsNullOrWhiteSpace(value) ? "Onbekend" : value;
    }
}
