/*
 * Packs setup values into and out of a recording header's 108-byte reserved block. Value slot i
 * sits at byte 20 + 4*i, a marker word at byte 16 says the slots are populated, and a second
 * marker at byte 72 flags that records hold driver inputs. Missing values travel as sentinels, NaN
 * for floats and int.MinValue for integers, and read back as null. Encode and Decode must use the
 * same slot number for each property.
 */
using System.IO;
using SetupAdvisor.Models;

namespace SetupAdvisor.Services;

public static class RecordingSetupCodec
{
    private const uint Marker = 0x53545550;
    private const int MarkerOffset = 16;
    /// <summary>
    /// Byte 72 is slot 13, which no setup value uses, so this marker never overlaps a value.
    /// </summary>
    private const int DriverInputsMarkerOffset = 72;
    private const uint DriverInputsMarker = 0x4E495244;
    private const int ValuesOffset = 20;

    public static SetupSnapshot Decode(byte[] reserved, string carPath)
    {
        // Under 68 bytes only the car path is set; from 68 bytes up, slots past the end read as
        // null, so 68 bytes hold slots 0 to 11.
        if (reserved.Length < 68)
        {
            return new SetupSnapshot { CarPath = carPath };
        }

        // Without the marker the bytes are not taken as setup data, and every value stays null.
        if (BitConverter.ToUInt32(reserved, MarkerOffset) != Marker)
        {
            return new SetupSnapshot { CarPath = carPath };
        }

        return new SetupSnapshot
        {
            CarPath = carPath,
            RearWingDegrees = ReadFloat(reserved, 0),
            FrontRideHeightAtSpeedMm = ReadFloat(reserved, 1),
            RearRideHeightAtSpeedMm = ReadFloat(reserved, 2),
            FrontDownforcePercent = ReadFloat(reserved, 17),
            LeftFrontRideHeightMm = ReadFloat(reserved, 3),
            RightFrontRideHeightMm = ReadFloat(reserved, 4),
            LeftRearRideHeightMm = ReadFloat(reserved, 5),
            RightRearRideHeightMm = ReadFloat(reserved, 6),
            FrontArb = ReadInt(reserved, 7),
            RearArb = ReadInt(reserved, 8),
            BrakeBiasPercent = ReadFloat(reserved, 9),
            DiffPreloadNm = ReadInt(reserved, 10),
            TractionControl = ReadInt(reserved, 11),
            FrontArbDiameterMm = ReadFloat(reserved, 14),
            RearArbDiameterMm = ReadFloat(reserved, 15),
            FrontToeInMm = ReadFloat(reserved, 16),
            RearToeInMm = ReadFloat(reserved, 12),
            LeftFrontCamberDeg = ReadFloat(reserved, 18),
            RightFrontCamberDeg = ReadFloat(reserved, 19),
            LeftRearCamberDeg = ReadFloat(reserved, 20),
            RightRearCamberDeg = ReadFloat(reserved, 21)
        };
    }

    public static void Encode(BinaryWriter writer, SetupSnapshot setup)
    {
        // Always 108 bytes, the size the loader reads; bytes 0 to 15 stay zero and both markers
        // are set, so written recordings are read as carrying driver inputs.
        var reserved = new byte[108];
        BitConverter.GetBytes(Marker).CopyTo(reserved, MarkerOffset);
        BitConverter.GetBytes(DriverInputsMarker).CopyTo(reserved, DriverInputsMarkerOffset);
        WriteFloat(reserved, 0, setup.RearWingDegrees);
        WriteFloat(reserved, 1, setup.FrontRideHeightAtSpeedMm);
        WriteFloat(reserved, 2, setup.RearRideHeightAtSpeedMm);
        WriteFloat(reserved, 17, setup.FrontDownforcePercent);
        WriteFloat(reserved, 3, setup.LeftFrontRideHeightMm);
        WriteFloat(reserved, 4, setup.RightFrontRideHeightMm);
        WriteFloat(reserved, 5, setup.LeftRearRideHeightMm);
        WriteFloat(reserved, 6, setup.RightRearRideHeightMm);
        WriteInt(reserved, 7, setup.FrontArb);
        WriteInt(reserved, 8, setup.RearArb);
        WriteFloat(reserved, 9, setup.BrakeBiasPercent);
        WriteInt(reserved, 10, setup.DiffPreloadNm);
        WriteInt(reserved, 11, setup.TractionControl);
        WriteFloat(reserved, 14, setup.FrontArbDiameterMm);
        WriteFloat(reserved, 15, setup.RearArbDiameterMm);
        WriteFloat(reserved, 16, setup.FrontToeInMm);
        WriteFloat(reserved, 12, setup.RearToeInMm);
        WriteFloat(reserved, 18, setup.LeftFrontCamberDeg);
        WriteFloat(reserved, 19, setup.RightFrontCamberDeg);
        WriteFloat(reserved, 20, setup.LeftRearCamberDeg);
        WriteFloat(reserved, 21, setup.RightRearCamberDeg);
        writer.Write(reserved);
    }

    public static bool HasDriverInputs(byte[] reserved)
    {
        // The length check keeps BitConverter from reading past the end of a short block.
        return reserved.Length >= DriverInputsMarkerOffset + 4 &&
               BitConverter.ToUInt32(reserved, DriverInputsMarkerOffset) == DriverInputsMarker;
    }

    private static double? ReadFloat(byte[] reserved, int index)
    {
        // A slot that does not fit in the block reads as null instead of throwing.
        if (reserved.Length < ValuesOffset + ((index + 1) * 4))
        {
            return null;
        }

        var value = BitConverter.ToSingle(reserved, ValuesOffset + (index * 4));
        return float.IsNaN(value) ? null : value;
    }

    private static int? ReadInt(byte[] reserved, int index)
    {
        if (reserved.Length < ValuesOffset + ((index + 1) * 4))
        {
            return null;
        }

        var value = BitConverter.ToInt32(reserved, ValuesOffset + (index * 4));
        return value == int.MinValue ? null : value;
    }

    private static void WriteFloat(byte[] reserved, int index, double? value)
    {
        // The double is narrowed to float, so values come back rounded to single precision.
        BitConverter.GetBytes(value is null ? float.NaN : (float)value.Value).CopyTo(reserved, ValuesOffset + (index * 4));
    }

    private static void WriteInt(byte[] reserved, int index, int? value)
    {
        // int.MinValue stands for null, so that value itself cannot be stored.
        BitConverter.GetBytes(value ?? int.MinValue).CopyTo(reserved, ValuesOffset + (index * 4));
    }
}
