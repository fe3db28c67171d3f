/*
 * Reads live telemetry from the simulator's shared memory map through a read-only view. Connect
 * opens the map, reads the fixed header and, when the status bit is set, indexes the variable
 * descriptors by name. TryReadSample then rereads the header, picks the buffer with the highest
 * tick count and looks up each named variable to build a TelemetrySample. Each value is read at
 * the buffer offset plus the variable's own offset and converted by its type code. EnsureConnected
 * lets ReadSessionInfo and TryReadSample connect on first use, and Dispose drops the view so the
 * next call opens it again.
 */
using SetupAdvisor.Models;
using System.IO.MemoryMappedFiles;
using System.Text;

namespace SetupAdvisor.Services;

public sealed class IrsdkTelemetryClient : IDisposable
{
    private const string MemoryMapName = "Local\\IRSDKMemMapFileName";
    /// <summary>
    /// Bit mask tested against the header's status field; only bit 0 decides whether the variables
    /// are loaded.
    /// </summary>
    private const int ConnectedStatus = 1;
    /// <summary>
    /// Maps a variable name to its descriptor, ignoring case, so "speed" finds "Speed"; only
    /// Connect fills it.
    /// </summary>
    private readonly Dictionary<string, IrsdkVarHeader> _vars = new(StringComparer.OrdinalIgnoreCase);
    private MemoryMappedFile? _memoryMap;
    private MemoryMappedViewAccessor? _accessor;
    /// <summary>
    /// Connect fills this and TryReadSample replaces it on every call; ReadSessionInfo uses
    /// whichever copy is current.
    /// </summary>
    private IrsdkHeader _header;

    public bool Connect()
    {
        // An open view returns at once, without rereading the header or the variable table.
        if (_accessor is not null)
        {
            return true;
        }

        // OpenExisting throws when no map of that name exists, so Connect throws in that case
        // rather than returning false; size 0 in CreateViewAccessor maps to the end of the map.
        _memoryMap = MemoryMappedFile.OpenExisting(MemoryMapName, MemoryMappedFileRights.Read);
        _accessor = _memoryMap.CreateViewAccessor(0, 0, MemoryMappedFileAccess.Read);
        _header = ReadHeader();
        // Stops at this point when the status bit is clear, so the variable table is not loaded;
        // the view is released so that a later call opens it again and loads the variables.
        if ((_header.Status & ConnectedStatus) == 0)
        {
            Dispose();
            return false;
        }

        // Cleared first so descriptors from an earlier connection do not linger.
        _vars.Clear();
        for (var i = 0; i < _header.NumVars; i++)
        {
            // Descriptors sit 144 bytes apart; with a table offset of 1000, the third one (i = 2)
            // starts at 1288.
            var offset = _header.VarHeaderOffset + (i * 144);
            var header = ReadVarHeader(offset);
            var name = ReadFixedString(header.Name);
            // Blank names are skipped, and a repeated name keeps the later descriptor because the
            // indexer overwrites.
            if (!string.IsNullOrWhiteSpace(name))
            {
                _vars[name] = header;
            }
        }

        return true;
    }

    public string ReadSessionInfo()
    {
        EnsureConnected();
        // A negative length becomes an empty array, so nothing is read and an empty string is
        // returned.
        var bytes = new byte[Math.Max(0, _header.SessionInfoLen)];
        _accessor!.ReadArray(_header.SessionInfoOffset, bytes, 0, bytes.Length);
        // Latin1 turns each byte into one character; TrimEnd drops the trailing NUL padding.
        return Encoding.Latin1.GetString(bytes).TrimEnd('\0');
    }

    public bool TryReadSample(out TelemetrySample? sample)
    {
        EnsureConnected();
        sample = null;
        // The simulator rotates its buffers every tick, so the tick counts are read afresh.
        _header = ReadHeader();
        var bufferOffset = BestBufferOffset();
        // Zero means no buffer was chosen, for instance when NumBuf is 0, so no sample is
        // produced.
        if (bufferOffset <= 0)
        {
            return false;
        }

        // A missing IsOnTrack variable also reads as false here, which makes every call return
        // false.
        if (!ReadBool(bufferOffset, "IsOnTrack"))
        {
            return false;
        }

        var tick = ReadInt(bufferOffset, "SessionTick");
        var carcassTemps = ReadTireCarcassBands(bufferOffset);

        // Missing variables read as 0 through ReadFloat, ReadInt and ReadDouble but as NaN through
        // the optional readers and tire averages; the force and margin fields are not read from
        // telemetry and start at 0, 1 or false.
        sample = new TelemetrySample
        {
            ElapsedMicros = 0,
            Tick = tick,
            LapCompleted = ReadInt(bufferOffset, "LapCompleted"),
            Speed = ReadFloat(bufferOffset, "Speed"),
            SteeringAngle = ReadFloat(bufferOffset, "SteeringWheelAngle"),
            SteeringTorque = ReadFloat(bufferOffset, "SteeringWheelTorque"),
            VelocityX = ReadFloat(bufferOffset, "VelocityX"),
            VelocityY = ReadFloat(bufferOffset, "VelocityY"),
            LongitudinalAccel = ReadFloat(bufferOffset, "LongAccel"),
            LateralAccel = ReadFloat(bufferOffset, "LatAccel"),
            YawRate = ReadFloat(bufferOffset, "YawRate"),
            Throttle = Clamp01(ReadFloat(bufferOffset, "Throttle")),
            Brake = Clamp01(ReadFloat(bufferOffset, "Brake")),
            Gear = ReadInt(bufferOffset, "Gear"),
            Rpm = ReadFloat(bufferOffset, "RPM"),
            ShiftPowerPct = Clamp01(ReadFloat(bufferOffset, "ShiftPowerPct")),
            LapDistPct = ReadFloat(bufferOffset, "LapDistPct"),
            LatitudeDegrees = ReadDouble(bufferOffset, "Lat"),
            LongitudeDegrees = ReadDouble(bufferOffset, "Lon"),
            AltitudeMeters = ReadOptionalFloat(bufferOffset, "Alt"),
            PitchRadians = ReadOptionalFloat(bufferOffset, "Pitch"),
            VerticalAccel = ReadOptionalFloat(bufferOffset, "VertAccel"),
            AverageTireCarcassTempC = carcassTemps.Average,
            AverageTireSurfaceTempC = ReadAverageTireSurfaceTemp(bufferOffset),
            FrontTireInnerTempC = carcassTemps.FrontInner,
            FrontTireMiddleTempC = carcassTemps.FrontMiddle,
            FrontTireOuterTempC = carcassTemps.FrontOuter,
            RearTireInnerTempC = carcassTemps.RearInner,
            RearTireMiddleTempC = carcassTemps.RearMiddle,
            RearTireOuterTempC = carcassTemps.RearOuter,
            LeftFrontShockDeflection = ReadLatestFloat(bufferOffset, "LFshockDefl_ST", "LFshockDefl"),
            RightFrontShockDeflection = ReadLatestFloat(bufferOffset, "RFshockDefl_ST", "RFshockDefl"),
            LeftRearShockDeflection = ReadLatestFloat(bufferOffset, "LRshockDefl_ST", "LRshockDefl"),
            RightRearShockDeflection = ReadLatestFloat(bufferOffset, "RRshockDefl_ST", "RRshockDefl"),
            CenterFrontShockDeflection = ReadLatestFloat(bufferOffset, "CFshockDefl_ST", "CFshockDefl"),
            LeftFrontWheelSpeed = ReadOptionalFloat(bufferOffset, "LFspeed"),
            RightFrontWheelSpeed = ReadOptionalFloat(bufferOffset, "RFspeed"),
            LeftRearWheelSpeed = ReadOptionalFloat(bufferOffset, "LRspeed"),
            RightRearWheelSpeed = ReadOptionalFloat(bufferOffset, "RRspeed"),
            SteerMargin = 0,
            ResistanceLoad = 0,
            BaseForceNm = 0,
            ResistanceForceNm = 0,
            SuspensionForceNm = 0,
            YawForceNm = 0,
            FinalForceNm = 0,
            ForceLimitNm = 0,
            CrashProtectionScale = 1,
            Clipped = false,
            DetailHeadroomActive = false,
            AbsActive = ReadBool(bufferOffset, "BrakeABSactive")
        };
        return true;
    }

    public void Dispose()
    {
        // The accessor is released before its map, and nulling both lets Connect reopen; _vars and
        // _header stay until the next Connect, and repeated calls are harmless.
        _accessor?.Dispose();
        _memoryMap?.Dispose();
        _accessor = null;
        _memoryMap = null;
    }

    private int BestBufferOffset()
    {
        // Highest tick wins and ties keep the earlier slot; ticks 10, 12, 11 choose the second
        // buffer's offset.
        var bestTick = int.MinValue;
        var bestOffset = 0;
        // Math.Min keeps the index inside the four slots that ReadHeader always fills.
        for (var i = 0; i < Math.Min(_header.NumBuf, 4); i++)
        {
            var buf = _header.VarBuf[i];
            if (buf.TickCount > bestTick)
            {
                bestTick = buf.TickCount;
                bestOffset = buf.BufOffset;
            }
        }

        return bestOffset;
    }

    /// <summary>
    /// A missing variable gives 0; type codes 4, 5 and 2 are read as float, double and int, and any
    /// other code gives 0.
    /// </summary>
    private float ReadFloat(int bufferOffset, string name)
    {
        if (!_vars.TryGetValue(name, out var header))
        {
            return 0;
        }

        var offset = bufferOffset + header.Offset;
        return header.Type switch
        {
            4 => _accessor!.ReadSingle(offset),
            5 => (float)_accessor!.ReadDouble(offset),
            2 => _accessor!.ReadInt32(offset),
            _ => 0
        };
    }

    /// <summary>
    /// Same conversion as ReadFloat, but a missing variable or an unhandled code gives NaN, so
    /// absence stays distinct from a real zero.
    /// </summary>
    private float ReadOptionalFloat(int bufferOffset, string name)
    {
        if (!_vars.TryGetValue(name, out var header))
        {
            return float.NaN;
        }

        var offset = bufferOffset + header.Offset;
        return header.Type switch
        {
            4 => _accessor!.ReadSingle(offset),
            5 => (float)_accessor!.ReadDouble(offset),
            2 => _accessor!.ReadInt32(offset),
            _ => float.NaN
        };
    }

    /// <summary>
    /// Names are tried in order and the first one present decides the result, even if a later one
    /// also exists; when none is present the result is NaN.
    /// </summary>
    private float ReadLatestFloat(int bufferOffset, params string[] names)
    {
        foreach (var name in names)
        {
            if (!_vars.TryGetValue(name, out var header))
            {
                continue;
            }

            // Takes the last array element; a count of 0 or 1 reads element 0.
            var index = Math.Max(0, header.Count - 1);
            // For a float array of count 6, index 5 adds 5 × 4 = 20 bytes to the variable's
            // offset.
            var offset = bufferOffset + header.Offset + index * IrsdkValueSize(header.Type);
            return header.Type switch
            {
                4 => _accessor!.ReadSingle(offset),
                5 => (float)_accessor!.ReadDouble(offset),
                2 => _accessor!.ReadInt32(offset),
                3 => _accessor!.ReadInt32(offset),
                1 => _accessor!.ReadByte(offset) != 0 ? 1f : 0f,
                _ => float.NaN
            };
        }

        return float.NaN;
    }

    /// <summary>
    /// Type 5 stays in double precision here, which the latitude and longitude fields rely on.
    /// </summary>
    private double ReadDouble(int bufferOffset, string name)
    {
        if (!_vars.TryGetValue(name, out var header))
        {
            return 0;
        }

        var offset = bufferOffset + header.Offset;
        return header.Type switch
        {
            4 => _accessor!.ReadSingle(offset),
            5 => _accessor!.ReadDouble(offset),
            2 => _accessor!.ReadInt32(offset),
            _ => 0
        };
    }

    /// <summary>
    /// A float value is cast, which truncates toward zero, so 2.7 becomes 2 and -2.7 becomes -2.
    /// </summary>
    private int ReadInt(int bufferOffset, string name)
    {
        if (!_vars.TryGetValue(name, out var header))
        {
            return 0;
        }

        var offset = bufferOffset + header.Offset;
        return header.Type switch
        {
            2 => _accessor!.ReadInt32(offset),
            4 => (int)_accessor!.ReadSingle(offset),
            _ => 0
        };
    }

    /// <summary>
    /// Nonzero bytes or ints count as true; a missing variable or any other type code gives false.
    /// </summary>
    private bool ReadBool(int bufferOffset, string name)
    {
        if (!_vars.TryGetValue(name, out var header))
        {
            return false;
        }

        var offset = bufferOffset + header.Offset;
        return header.Type switch
        {
            1 => _accessor!.ReadByte(offset) != 0,
            2 => _accessor!.ReadInt32(offset) != 0,
            _ => false
        };
    }

    /// <summary>
    /// Byte widths used only to step through arrays in ReadLatestFloat; unknown codes are treated
    /// as 4 bytes.
    /// </summary>
    private static int IrsdkValueSize(int type)
    {
        return type switch
        {
            1 => 1,
            2 or 3 or 4 => 4,
            5 => 8,
            _ => 4
        };
    }

    private TireBandTemperatures ReadTireCarcassBands(int bufferOffset)
    {
        var lfCl = ReadDouble(bufferOffset, "LFtempCL");
        var lfCm = ReadDouble(bufferOffset, "LFtempCM");
        var lfCr = ReadDouble(bufferOffset, "LFtempCR");
        var rfCl = ReadDouble(bufferOffset, "RFtempCL");
        var rfCm = ReadDouble(bufferOffset, "RFtempCM");
        var rfCr = ReadDouble(bufferOffset, "RFtempCR");
        var lrCl = ReadDouble(bufferOffset, "LRtempCL");
        var lrCm = ReadDouble(bufferOffset, "LRtempCM");
        var lrCr = ReadDouble(bufferOffset, "LRtempCR");
        var rrCl = ReadDouble(bufferOffset, "RRtempCL");
        var rrCm = ReadDouble(bufferOffset, "RRtempCM");
        var rrCr = ReadDouble(bufferOffset, "RRtempCR");
        // The overall average takes all twelve readings; each band pairs a left tire's CR reading
        // with the right tire's CL reading, or the reverse, and middles pair CM with CM.
        return new TireBandTemperatures(
            AveragePositive(lfCl, lfCm, lfCr, rfCl, rfCm, rfCr, lrCl, lrCm, lrCr, rrCl, rrCm, rrCr),
            AveragePositive(lfCr, rfCl),
            AveragePositive(lfCm, rfCm),
            AveragePositive(lfCl, rfCr),
            AveragePositive(lrCr, rrCl),
            AveragePositive(lrCm, rrCm),
            AveragePositive(lrCl, rrCr));
    }

    /// <summary>
    /// Zero and negative values are dropped, and missing variables, which read as 0, drop out the
    /// same way: (80, 0) averages to 80, (80, 84) to 82, and (0, 0) gives NaN.
    /// </summary>
    private static float AveragePositive(params double[] values)
    {
        var positive = values.Where(value => value > 0).ToArray();
        return positive.Length == 0 ? float.NaN : (float)positive.Average();
    }

    /// <summary>
    /// Same rule as AveragePositive over the twelve surface readings: only positive values count,
    /// and none gives NaN.
    /// </summary>
    private float ReadAverageTireSurfaceTemp(int bufferOffset)
    {
        var values = new[]
        {
            "LFtempL", "LFtempM", "LFtempR",
            "RFtempL", "RFtempM", "RFtempR",
            "LRtempL", "LRtempM", "LRtempR",
            "RRtempL", "RRtempM", "RRtempR"
        }.Select(name => ReadDouble(bufferOffset, name))
          .Where(value => value > 0)
          .ToArray();

        return values.Length == 0 ? float.NaN : (float)values.Average();
    }

    private static float Clamp01(float value)
    {
        // Math.Clamp passes NaN through unchanged, so NaN is mapped to 0 first; otherwise 1.02
        // becomes 1 and -0.1 becomes 0.
        if (float.IsNaN(value))
        {
            return 0;
        }

        return Math.Clamp(value, 0, 1);
    }

    private void EnsureConnected()
    {
        // Connects lazily; a clear status bit becomes InvalidOperationException, and exceptions
        // thrown inside Connect pass through unchanged.
        if (_accessor is null && !Connect())
        {
            throw new InvalidOperationException("iRacing SDK is niet beschikbaar.");
        }
    }

    private IrsdkHeader ReadHeader()
    {
        var acc = _accessor;
        var buffers = new IrsdkVarBuf[4];
        for (var i = 0; i < buffers.Length; i++)
        {
            // The buffer descriptors start at byte 48 and are 16 bytes each: tick count, offset
            // and two padding ints, four slots in all.
            var pos = 48 + (i * 16);
            buffers[i] = new IrsdkVarBuf(acc!.ReadInt32(pos), acc.ReadInt32(pos + 4));
        }

        // Ten ints at 4-byte steps, offsets 0 to 36, in the same order as the IrsdkHeader fields.
        return new IrsdkHeader(
            acc!.ReadInt32(0),
            acc.ReadInt32(4),
            acc.ReadInt32(8),
            acc.ReadInt32(12),
            acc.ReadInt32(16),
            acc.ReadInt32(20),
            acc.ReadInt32(24),
            acc.ReadInt32(28),
            acc.ReadInt32(32),
            acc.ReadInt32(36),
            buffers);
    }

    private IrsdkVarHeader ReadVarHeader(long offset)
    {
        var acc = _accessor;
        var nameBytes = new byte[32];
        // Type, offset and count are the first three ints; the name is 32 bytes starting at byte
        // 16, and bytes 12 to 15 are not read.
        acc!.ReadArray(offset + 16, nameBytes, 0, nameBytes.Length);
        return new IrsdkVarHeader(
            acc.ReadInt32(offset),
            acc.ReadInt32(offset + 4),
            acc.ReadInt32(offset + 8),
            nameBytes);
    }

    /// <summary>
    /// The name ends at the first NUL, or uses all the bytes when there is none, and is decoded as
    /// ASCII.
    /// </summary>
    private static string ReadFixedString(byte[] bytes)
    {
        var length = Array.IndexOf(bytes, (byte)0);
        if (length < 0)
        {
            length = bytes.Length;
        }

        return Encoding.ASCII.GetString(bytes, 0, length);
    }

    private readonly record struct IrsdkVarBuf(int TickCount, int BufOffset);
    /// <summary>
    /// A readonly snapshot of the header fields; VarBuf always holds four descriptors, whatever
    /// NumBuf says.
    /// </summary>
    private readonly record struct IrsdkHeader(
        int Ver,
        int Status,
        int TickRate,
        int SessionInfoUpdate,
        int SessionInfoLen,
        int SessionInfoOffset,
        int NumVars,
        int VarHeaderOffset,
        int NumBuf,
        int BufLen,
        IrsdkVarBuf[] VarBuf);
    private readonly record struct IrsdkVarHeader(int Type, int Offset, int Count, byte[] Name);
    /// <summary>
    /// Per-band carcass averages in °C; any band without a positive reading is NaN.
    /// </summary>
    private readonly record struct TireBandTemperatures(
        float Average,
        float FrontInner,
        float FrontMiddle,
        float FrontOuter,
        float RearInner,
        float RearMiddle,
        float RearOuter);
}
