/*
 * Parses a binary telemetry recording into a RecordingData. Load checks an 8-byte magic, reads a
 * fixed 380-byte header, validates the version and record size, then reads fixed-size records
 * until less than one full record remains. The header's 108-byte reserved block goes to
 * RecordingSetupCodec, which decodes the setup snapshot and reports whether the brake and throttle
 * slots hold driver inputs. Fields the format does not carry get NaN, -1 or zero, and a malformed
 * or empty file ends in an InvalidDataException.
 */
using System.IO;
using System.Text;
using SetupAdvisor.Models;

namespace SetupAdvisor.Services;

public sealed class RecordingFileService
{
    private static readonly byte[] ExpectedMagic = "SSHREC1\0"u8.ToArray();

    public RecordingData Load(string path)
    {
        // The reader and stream are disposed on return or throw; BinaryReader reads little-endian,
        // as BinaryWriter writes.
        using var stream = File.OpenRead(path);
        using var reader = new BinaryReader(stream);

        var magic = reader.ReadBytes(8);
        if (!magic.SequenceEqual(ExpectedMagic))
        {
            throw new InvalidDataException("Dit bestand is geen geldige SSHffb recording.");
        }

        var version = reader.ReadUInt32();
        var headerSize = reader.ReadUInt32();
        var recordSize = reader.ReadUInt32();
        var sampleRateHz = reader.ReadUInt32();
        // An 8-byte field read only to keep the position aligned; its value is discarded.
        _ = reader.ReadUInt64();
        var car = ReadFixedString(reader, 64);
        var driver = ReadFixedString(reader, 64);
        var profile = ReadFixedString(reader, 64);
        var force = reader.ReadInt32();
        var texture = reader.ReadInt32();
        var impactRaw = reader.ReadInt32();
        // Zero in the impact slot falls back to the texture value: texture 40 with impact 0 gives
        // 40, and impact 25 gives 25.
        var impactTexture = impactRaw == 0 ? texture : impactRaw;
        var understeer = reader.ReadInt32();
        var suspensionDetailPriority = reader.ReadInt32();
        var carForceBalance = reader.ReadInt32();
        var yawMultiplier = reader.ReadSingle();
        var lateralDivisor = reader.ReadSingle();
        var resistanceGain = reader.ReadSingle();
        var steerMarginBias = reader.ReadSingle();
        var wheelbaseMaxTorqueNm = reader.ReadSingle();
        var absVibration = reader.ReadInt32();
        // The header adds up to 380 bytes: 8 magic + 16 for four uint32 + 8 skipped + 192 for
        // three strings + 24 for six ints + 20 for five floats + 4 + these 108 bytes.
        var reserved = reader.ReadBytes(108);
        var hasDriverInputs = RecordingSetupCodec.HasDriverInputs(reserved);
        // These checks run after the whole fixed header is read, so a file shorter than 380 bytes
        // fails with an end-of-stream error first.
        if (version is < 1 or > 4)
        {
            throw new InvalidDataException($"Recordingversie {version} wordt niet ondersteund.");
        }

        // Record size must equal what the loop consumes: 88 bytes for versions 1 to 3, and 100 for
        // version 4, which appends three floats.
        if (headerSize < 380 || (version <= 3 && recordSize != 88) || (version >= 4 && recordSize != 100))
        {
            throw new InvalidDataException("Onbekende SSHffb recording-layout.");
        }

        // Extra header bytes are skipped so that records start right after headerSize bytes.
        if (headerSize > 380)
        {
            reader.ReadBytes((int)headerSize - 380);
        }

        var samples = new List<TelemetrySample>();
        // A trailing partial record is ignored rather than raising an end-of-stream error.
        while (stream.Position + recordSize <= stream.Length)
        {
            var elapsedMicros = reader.ReadUInt64();
            var tick = reader.ReadInt32();
            var speed = reader.ReadSingle();
            var steering = reader.ReadSingle();
            var steeringTorque = reader.ReadSingle();
            var velocityX = reader.ReadSingle();
            var velocityY = reader.ReadSingle();
            var longitudinal = reader.ReadSingle();
            var lateral = reader.ReadSingle();
            var yaw = reader.ReadSingle();
            var brake = reader.ReadSingle();
            var throttle = reader.ReadSingle();
            var baseForceNm = reader.ReadSingle();
            var resistanceForceNm = reader.ReadSingle();
            var suspensionForceNm = reader.ReadSingle();
            var yawForceNm = reader.ReadSingle();
            var finalForceNm = reader.ReadSingle();
            var forceLimitNm = reader.ReadSingle();
            var crashProtectionScale = reader.ReadSingle();
            var clipped = reader.ReadByte() != 0;
            var detailHeadroomActive = reader.ReadByte() != 0;
            var absActive = reader.ReadByte() != 0;
            // -1 marks lap distance as unknown before version 3, where these 5 bytes are padding;
            // NaN below likewise marks values that only version 4 records have.
            var lapDistPct = -1f;
            if (version >= 3)
            {
                lapDistPct = reader.ReadSingle();
                _ = reader.ReadByte();
            }
            else
            {
                _ = reader.ReadBytes(5);
            }

            var altitudeMeters = float.NaN;
            var pitchRadians = float.NaN;
            var verticalAccel = float.NaN;
            if (version >= 4)
            {
                altitudeMeters = reader.ReadSingle();
                pitchRadians = reader.ReadSingle();
                verticalAccel = reader.ReadSingle();
            }

            // Without the driver-input marker, the brake and throttle slots carry steer margin and
            // resistance load, so they go to those properties and the pedals become 0; with the
            // marker they are clamped to 0..1 and the other two are 0.
            samples.Add(new TelemetrySample
            {
                ElapsedMicros = elapsedMicros,
                Tick = tick,
                LapCompleted = -1,
                Speed = speed,
                SteeringAngle = steering,
                SteeringTorque = steeringTorque,
                VelocityX = velocityX,
                VelocityY = velocityY,
                LongitudinalAccel = longitudinal,
                LateralAccel = lateral,
                YawRate = yaw,
                Throttle = hasDriverInputs ? Clamp01(throttle) : 0f,
                Brake = hasDriverInputs ? Clamp01(brake) : 0f,
                Gear = 0,
                Rpm = 0f,
                ShiftPowerPct = 0f,
                LapDistPct = lapDistPct,
                LatitudeDegrees = double.NaN,
                LongitudeDegrees = double.NaN,
                AltitudeMeters = altitudeMeters,
                PitchRadians = pitchRadians,
                VerticalAccel = verticalAccel,
                AverageTireCarcassTempC = float.NaN,
                AverageTireSurfaceTempC = float.NaN,
                FrontTireInnerTempC = float.NaN,
                FrontTireMiddleTempC = float.NaN,
                FrontTireOuterTempC = float.NaN,
                RearTireInnerTempC = float.NaN,
                RearTireMiddleTempC = float.NaN,
                RearTireOuterTempC = float.NaN,
                LeftFrontShockDeflection = float.NaN,
                RightFrontShockDeflection = float.NaN,
                LeftRearShockDeflection = float.NaN,
                RightRearShockDeflection = float.NaN,
                CenterFrontShockDeflection = float.NaN,
                LeftFrontWheelSpeed = float.NaN,
                RightFrontWheelSpeed = float.NaN,
                LeftRearWheelSpeed = float.NaN,
                RightRearWheelSpeed = float.NaN,
                SteerMargin = hasDriverInputs ? 0f : brake,
                ResistanceLoad = hasDriverInputs ? 0f : throttle,
                BaseForceNm = baseForceNm,
                ResistanceForceNm = resistanceForceNm,
                SuspensionForceNm = suspensionForceNm,
                YawForceNm = yawForceNm,
                FinalForceNm = finalForceNm,
                ForceLimitNm = forceLimitNm,
                CrashProtectionScale = crashProtectionScale,
                Clipped = clipped,
                DetailHeadroomActive = detailHeadroomActive,
                AbsActive = absActive
            });
        }

        // Rejecting an empty list also guarantees that samples[0] and samples[^1] exist below.
        if (samples.Count == 0)
        {
            throw new InvalidDataException("De recording bevat geen telemetry-samples.");
        }

        // A header sample rate of 0 becomes 60 Hz. If timestamps went backwards the ulong
        // difference wraps, and the cast plus Math.Max yield zero: first 1000 and last 900 wrap to
        // 2^64 - 100, cast to -100, and clamp to 0.
        return new RecordingData
        {
            Header = new RecordingHeaderData
            {
                Car = NormalizeLabel(car),
                Driver = NormalizeLabel(driver),
                Profile = NormalizeLabel(profile),
                Version = version,
                SampleRateHz = sampleRateHz == 0 ? 60u : sampleRateHz,
                ForceStrength = force,
                SuspensionTexture = texture,
                SuspensionImpactTexture = impactTexture,
                UndersteerResistance = understeer,
                SuspensionDetailPriority = suspensionDetailPriority,
                CarForceBalance = carForceBalance,
                YawRateMultiplier = yawMultiplier,
                LateralAccelDivisor = lateralDivisor,
                ResistanceGain = resistanceGain,
                SteerMarginBias = steerMarginBias,
                WheelbaseMaxTorqueNm = wheelbaseMaxTorqueNm,
                AbsVibration = absVibration,
                Setup = RecordingSetupCodec.Decode(reserved, NormalizeLabel(car))
            },
            Samples = samples,
            Duration = TimeSpan.FromMicroseconds(Math.Max(0L, (long)(samples[^1].ElapsedMicros - samples[0].ElapsedMicros))),
            SourcePath = path
        };
    }

    /// <summary>
    /// Reads exactly length bytes to stay aligned, decodes UTF-8 up to the first NUL (all bytes if
    /// there is none) and trims whitespace.
    /// </summary>
    private static string ReadFixedString(BinaryReader reader, int length)
    {
        var bytes = reader.ReadBytes(length);
        var end = Array.IndexOf(bytes, (byte)0);
        var count = end >= 0 ? end : bytes.Length;
        return Encoding.UTF8.GetString(bytes, 0, count).Trim();
    }

    /// <summary>
    /// Blank labels get a fixed placeholder, so header text is never empty.
    /// </summary>
    private static string NormalizeLabel(string value)
    {
        return string.IsNullOrWhiteSpace(value) ? "Onbekend" : value;
    }

    /// <summary>
    /// NaN becomes 0 and every other value is clamped into 0..1.
    /// </summary>
    private static float Clamp01(float value)
    {
        if (float.IsNaN(value))
        {
            return 0f;
        }

        return Math.Clamp(value, 0f, 1f);
    }
}
