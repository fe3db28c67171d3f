/*
 * Reads a car setup out of a simulator's shared-memory session info text and turns it into a
 * SetupSnapshot. TryReadLiveSetup opens the named memory map read-only, checks a connection bit,
 * copies the session info block out as Latin-1 text and hands it to ReadSetupSnapshot, which can
 * also be used on text from elsewhere. ReadSetupSnapshot first flattens the CarSetup block into
 * keyed entries, then fills each property through a ?? chain: a direct key anywhere in the text,
 * then the last matching indented section, then the flattened entries, each step used only where
 * that property has one. All parsing is regex over lines, case-insensitive, with commas accepted
 * as decimal separators, and no state is kept between calls.
 */
using System.Globalization;
using System.IO.MemoryMappedFiles;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using SetupAdvisor.Models;

namespace SetupAdvisor.Services;

/// <summary>
/// Holds no fields; every parser is static and only TryReadLiveSetup needs an instance, so one
/// instance can be reused or shared freely.
/// </summary>
public sealed class IrsdkSetupService
{
    /// <summary>
    /// OpenExisting only attaches to a mapping some other process has already created; when it is
    /// absent the FileNotFoundException is caught in TryReadLiveSetup.
    /// </summary>
    private const string MemoryMapName = "Local\\IRSDKMemMapFileName";
    /// <summary>
    /// Used as a bit mask against the status int, not compared for equality, so other set bits do
    /// not affect the check.
    /// </summary>
    private const int ConnectedStatus = 1;
    /// <summary>
    /// Multiline lets ^ and $ anchor at every line of the session text, so a key is found at any
    /// depth; IgnoreCase makes key lookups insensitive to the casing in the text.
    /// </summary>
    private static readonly RegexOptions MatchOptions = RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.CultureInvariant;

    /// <summary>
    /// Failures come back as a Failed result with a user message instead of an exception, but only
    /// for a missing map and IO or access errors; any other exception propagates to the caller.
    /// </summary>
    public LiveSetupReadResult TryReadLiveSetup()
    {
        try
        {
            using var map = MemoryMappedFile.OpenExisting(MemoryMapName, MemoryMappedFileRights.Read);
            // A size of 0 makes the view span the whole mapping, so the offsets read below are
            // checked against the full mapped size.
            using var accessor = map.CreateViewAccessor(0, 0, MemoryMappedFileAccess.Read);

            // The lowest bit of the status int at offset 4 is the connection flag. When it is clear,
            // nothing further is read.
            var status = accessor.ReadInt32(4);
            if ((status & ConnectedStatus) == 0)
            {
                return LiveSetupReadResult.Failed("iRacing is niet verbonden met de SDK.");
            }

            // These two header ints are used as the byte length and byte offset of the session
            // info text; both must be positive before anything is copied, so a header that is
            // still zero yields a failure instead of an empty read.
            var sessionInfoLength = accessor.ReadInt32(16);
            var sessionInfoOffset = accessor.ReadInt32(20);
            if (sessionInfoLength <= 0 || sessionInfoOffset <= 0)
            {
                return LiveSetupReadResult.Failed("iRacing SessionInfo bevat nog geen setupdata.");
            }

            var buffer = new byte[sessionInfoLength];
            accessor.ReadArray(sessionInfoOffset, buffer, 0, buffer.Length);
            // Latin-1 maps each byte to exactly one char, so the string has the buffer's length;
            // trailing NUL padding is removed so it does not end up in the last parsed line.
            var sessionInfo = System.Text.Encoding.Latin1.GetString(buffer).TrimEnd('\0');

            var setup = ReadSetupSnapshot(sessionInfo);
            // A snapshot with nothing filled in is reported as a failure rather than as an empty
            // success.
            if (!setup.HasAnyValue)
            {
                return LiveSetupReadResult.Failed("Geen bruikbare CarSetup-waarden gevonden. Open de auto in iRacing en laad de setup in de garage.");
            }

            // ReadString uses only the part after the last colon, so this takes the first
            // TrackDisplayShortName line anywhere in the text, falling back to a fixed label.
            var trackName = ReadString(sessionInfo, "WeekendInfo:TrackDisplayShortName") ?? "live iRacing";
            return LiveSetupReadResult.FromSuccess(setup, trackName);
        }
        catch (FileNotFoundException)
        {
            return LiveSetupReadResult.Failed("iRacing draait niet of de SDK shared memory is nog niet beschikbaar.");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return LiveSetupReadResult.Failed("Live setup kon niet uit iRacing worden gelezen.");
        }
    }

    /// <summary>
    /// fallbackCarPath is used only when no CarPath line exists. Tire pressures, tire temps and
    /// damper clicks come only from sections and have no entry fallback. Trace for RearWingDegrees:
    /// a line "WingSetting: 12.5" anywhere gives 12.5; without it the entry
    /// chassisRearRearWingAngle is tried, then tiresAeroAeroBalanceCalcRearWingAngle, else null.
    /// </summary>
    public static SetupSnapshot ReadSetupSnapshot(string sessionInfo, string? fallbackCarPath = null)
    {
        // Parsed once up front because many of the ?? fallbacks below search this same list.
        var setupEntries = ReadSetupEntries(sessionInfo);

        return new SetupSnapshot
        {
            CarPath = ReadString(sessionInfo, "CarPath") ?? fallbackCarPath,
            Entries = setupEntries,
            RearWingDegrees = ReadDouble(sessionInfo, "WingSetting") ?? ReadEntryDouble(setupEntries, "chassisRearRearWingAngle", "tiresAeroAeroBalanceCalcRearWingAngle"),
            FrontRideHeightAtSpeedMm = ReadDouble(sessionInfo, "FrontRhAtSpeed") ?? ReadEntryDouble(setupEntries, "tiresAeroAeroBalanceCalcFrontRhAtSpeed"),
            RearRideHeightAtSpeedMm = ReadDouble(sessionInfo, "RearRhAtSpeed") ?? ReadEntryDouble(setupEntries, "tiresAeroAeroBalanceCalcRearRhAtSpeed"),
            FrontDownforcePercent = ReadEntryDouble(setupEntries, "tiresAeroAeroBalanceCalcFrontDownforce"),
            LeftFrontRideHeightMm = ReadLastSectionDouble(sessionInfo, "LeftFront", "RideHeight") ?? ReadEntryDouble(setupEntries, "chassisLeftFrontRideHeight"),
            RightFrontRideHeightMm = ReadLastSectionDouble(sessionInfo, "RightFront", "RideHeight") ?? ReadEntryDouble(setupEntries, "chassisRightFrontRideHeight"),
            LeftRearRideHeightMm = ReadLastSectionDouble(sessionInfo, "LeftRear", "RideHeight") ?? ReadEntryDouble(setupEntries, "chassisLeftRearRideHeight"),
            RightRearRideHeightMm = ReadLastSectionDouble(sessionInfo, "RightRear", "RideHeight") ?? ReadEntryDouble(setupEntries, "chassisRightRearRideHeight"),
            FrontToeInMm = Average(ReadLastSectionDouble(sessionInfo, "LeftFront", "ToeIn"), ReadLastSectionDouble(sessionInfo, "RightFront", "ToeIn")) ?? ReadEntryDouble(setupEntries, "chassisFrontBrakesTotalToeIn"),
            RearToeInMm = Average(ReadLastSectionDouble(sessionInfo, "LeftRear", "ToeIn"), ReadLastSectionDouble(sessionInfo, "RightRear", "ToeIn")) ?? ReadEntryAverageDouble(setupEntries, "chassisLeftRearToeIn", "chassisRightRearToeIn"),
            LeftFrontCamberDeg = ReadLastSectionDouble(sessionInfo, "LeftFront", "Camber") ?? ReadEntryDouble(setupEntries, "chassisLeftFrontCamber"),
            RightFrontCamberDeg = ReadLastSectionDouble(sessionInfo, "RightFront", "Camber") ?? ReadEntryDouble(setupEntries, "chassisRightFrontCamber"),
            LeftRearCamberDeg = ReadLastSectionDouble(sessionInfo, "LeftRear", "Camber") ?? ReadEntryDouble(setupEntries, "chassisLeftRearCamber"),
            RightRearCamberDeg = ReadLastSectionDouble(sessionInfo, "RightRear", "Camber") ?? ReadEntryDouble(setupEntries, "chassisRightRearCamber"),
            LeftFrontStartingPressureKpa = ReadLastSectionDoubleAny(sessionInfo, ["LeftFrontTire", "LeftFront"], "StartingPressure"),
            RightFrontStartingPressureKpa = ReadLastSectionDoubleAny(sessionInfo, ["RightFrontTire", "RightFront"], "StartingPressure"),
            LeftRearStartingPressureKpa = ReadLastSectionDoubleAny(sessionInfo, ["LeftRearTire", "LeftRear"], "StartingPressure"),
            RightRearStartingPressureKpa = ReadLastSectionDoubleAny(sessionInfo, ["RightRearTire", "RightRear"], "StartingPressure"),
            LeftFrontHotPressureKpa = ReadLastSectionDoubleAny(sessionInfo, ["LeftFrontTire", "LeftFront"], "LastHotPressure"),
            RightFrontHotPressureKpa = ReadLastSectionDoubleAny(sessionInfo, ["RightFrontTire", "RightFront"], "LastHotPressure"),
            LeftRearHotPressureKpa = ReadLastSectionDoubleAny(sessionInfo, ["LeftRearTire", "LeftRear"], "LastHotPressure"),
            RightRearHotPressureKpa = ReadLastSectionDoubleAny(sessionInfo, ["RightRearTire", "RightRear"], "LastHotPressure"),
            LeftFrontLastTemps = ReadLastSectionTireTemps(sessionInfo, ["LeftFrontTire", "LeftFront"], rightSide: false),
            RightFrontLastTemps = ReadLastSectionTireTemps(sessionInfo, ["RightFrontTire", "RightFront"], rightSide: true),
            LeftRearLastTemps = ReadLastSectionTireTemps(sessionInfo, ["LeftRearTire", "LeftRear"], rightSide: false),
            RightRearLastTemps = ReadLastSectionTireTemps(sessionInfo, ["RightRearTire", "RightRear"], rightSide: true),
            FrontArb = ReadInt(sessionInfo, "ArbSetting") ?? ReadEntryInt(setupEntries, "chassisFrontBrakesArbBlades"),
            FrontArbDiameterMm = ReadDouble(sessionInfo, "ArbDiameter"),
            RearArb = ReadInt(sessionInfo, "RarbSetting") ?? ReadEntryInt(setupEntries, "chassisRearArbBlades"),
            RearArbDiameterMm = ReadDouble(sessionInfo, "RarbDiameter"),
            BrakeBiasPercent = ReadDouble(sessionInfo, "BrakePressureBias") ?? ReadEntryDouble(setupEntries, "chassisInCarAdjustmentsBrakePressureBias"),
            DiffPreloadNm = ReadInt(sessionInfo, "DiffPreload")
                ?? ReadLastSectionIntAny(sessionInfo, "RearDiff", "Preload", "DiffPreload")
                ?? ReadEntryInt(setupEntries, "drivetrainRearDiffPreload", "rearDiffPreload", "diffPreload"),
            CenterDiffRearDriveSplit = ReadDouble(sessionInfo, "RearDriveSplit")
                ?? ReadLastSectionDouble(sessionInfo, "CenterDiff", "RearDriveSplit")
                ?? ReadEntryDouble(setupEntries, "drivetrainCenterDiffRearDriveSplit", "centerDiffRearDriveSplit", "rearDriveSplit"),
            RearDiffClutchPlates = ReadInt(sessionInfo, "ClutchPlates")
                ?? ReadLastSectionIntAny(sessionInfo, "RearDiff", "ClutchPlates", "FrictionFaces")
                ?? ReadEntryInt(setupEntries, "drivetrainRearDiffClutchPlates", "rearDiffClutchPlates", "diffFrictionFaces"),
            RearDiffDriveRampAngleDeg = ReadDouble(sessionInfo, "DriveRampAngle")
                ?? ReadLastSectionDouble(sessionInfo, "RearDiff", "DriveRampAngle")
                ?? ReadEntryDouble(setupEntries, "drivetrainRearDiffDriveRampAngle", "rearDiffDriveRampAngle", "driveRampAngle"),
            RearDiffCoastRampAngleDeg = ReadDouble(sessionInfo, "CoastRampAngle")
                ?? ReadLastSectionDouble(sessionInfo, "RearDiff", "CoastRampAngle")
                ?? ReadEntryDouble(setupEntries, "drivetrainRearDiffCoastRampAngle", "rearDiffCoastRampAngle", "coastRampAngle"),
            TractionControl = ReadInt(sessionInfo, "TcSetting") ?? ReadEntryInt(setupEntries, "chassisInCarAdjustmentsTractionControl"),
            LeftFrontLowSpeedCompression = ReadLastSectionIntAny(sessionInfo, "LeftFrontDamper", "LsCompDamping", "LSCompDamping", "LowSpeedCompDamping"),
            RightFrontLowSpeedCompression = ReadLastSectionIntAny(sessionInfo, "RightFrontDamper", "LsCompDamping", "LSCompDamping", "LowSpeedCompDamping"),
            LeftRearLowSpeedCompression = ReadLastSectionIntAny(sessionInfo, "LeftRearDamper", "LsCompDamping", "LSCompDamping", "LowSpeedCompDamping"),
            RightRearLowSpeedCompression = ReadLastSectionIntAny(sessionInfo, "RightRearDamper", "LsCompDamping", "LSCompDamping", "LowSpeedCompDamping"),
            LeftFrontHighSpeedCompression = ReadLastSectionIntAny(sessionInfo, "LeftFrontDamper", "HsCompDamping", "HSCompDamping", "HighSpeedCompDamping"),
            RightFrontHighSpeedCompression = ReadLastSectionIntAny(sessionInfo, "RightFrontDamper", "HsCompDamping", "HSCompDamping", "HighSpeedCompDamping"),
            LeftRearHighSpeedCompression = ReadLastSectionIntAny(sessionInfo, "LeftRearDamper", "HsCompDamping", "HSCompDamping", "HighSpeedCompDamping"),
            RightRearHighSpeedCompression = ReadLastSectionIntAny(sessionInfo, "RightRearDamper", "HsCompDamping", "HSCompDamping", "HighSpeedCompDamping"),
            LeftFrontLowSpeedRebound = ReadLastSectionIntAny(sessionInfo, "LeftFrontDamper", "LsRbdDamping", "LSRbdDamping", "LowSpeedRbdDamping", "LowSpeedReboundDamping"),
            RightFrontLowSpeedRebound = ReadLastSectionIntAny(sessionInfo, "RightFrontDamper", "LsRbdDamping", "LSRbdDamping", "LowSpeedRbdDamping", "LowSpeedReboundDamping"),
            LeftRearLowSpeedRebound = ReadLastSectionIntAny(sessionInfo, "LeftRearDamper", "LsRbdDamping", "LSRbdDamping", "LowSpeedRbdDamping", "LowSpeedReboundDamping"),
            RightRearLowSpeedRebound = ReadLastSectionIntAny(sessionInfo, "RightRearDamper", "LsRbdDamping", "LSRbdDamping", "LowSpeedRbdDamping", "LowSpeedReboundDamping"),
            LeftFrontHighSpeedRebound = ReadLastSectionIntAny(sessionInfo, "LeftFrontDamper", "HsRbdDamping", "HSRbdDamping", "HighSpeedRbdDamping", "HighSpeedReboundDamping"),
            RightFrontHighSpeedRebound = ReadLastSectionIntAny(sessionInfo, "RightFrontDamper", "HsRbdDamping", "HSRbdDamping", "HighSpeedRbdDamping", "HighSpeedReboundDamping"),
            LeftRearHighSpeedRebound = ReadLastSectionIntAny(sessionInfo, "LeftRearDamper", "HsRbdDamping", "HSRbdDamping", "HighSpeedRbdDamping", "HighSpeedReboundDamping"),
            RightRearHighSpeedRebound = ReadLastSectionIntAny(sessionInfo, "RightRearDamper", "HsRbdDamping", "HSRbdDamping", "HighSpeedRbdDamping", "HighSpeedReboundDamping")
        };
    }

    /// <summary>
    /// Example: (1.0, 2.0) gives 1.5; (1.0, null) gives 1.0; both null gives null, which lets the
    /// ?? chain for toe move on to the entries.
    /// </summary>
    private static double? Average(double? left, double? right)
    {
        if (left.HasValue && right.HasValue)
        {
            return (left.Value + right.Value) / 2.0;
        }

        return left ?? right;
    }

    /// <summary>
    /// Returns the first line in the whole text whose name is exactly the key followed by a colon,
    /// so "WingSetting" does not hit "RearWingSetting". The number needs a leading digit and has no
    /// exponent: "1,5 mm" becomes "1.5" and parses to 1.5, while ".5" does not match and gives
    /// null.
    /// </summary>
    private static double? ReadDouble(string sessionInfo, string key)
    {
        var match = Regex.Match(
            sessionInfo,
            $@"^\s*{Regex.Escape(key)}:\s*([+-]?\d+(?:[\.,]\d+)?)",
            MatchOptions);

        if (!match.Success)
        {
            return null;
        }

        // The comma is rewritten before parsing with the invariant culture, so the result does not
        // depend on the machine's regional settings.
        return double.TryParse(match.Groups[1].Value.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
            ? value
            : null;
    }

    /// <summary>
    /// The pattern takes a header line "Section:" with nothing after it, then one or more following
    /// lines indented by at least three whitespace chars; the body ends at the first less-indented
    /// line. Every occurrence is scanned and the last one that holds the key wins, so a later
    /// section in the text overrides an earlier one with the same name.
    /// </summary>
    private static double? ReadLastSectionDouble(string sessionInfo, string section, string key)
    {
        double? value = null;
        foreach (Match match in Regex.Matches(
            sessionInfo,
            $@"^\s*{Regex.Escape(section)}:\s*(?<body>(?:\r?\n\s{{3,}}\S.*)+)",
            MatchOptions))
        {
            var parsed = ReadDouble(match.Groups["body"].Value, key);
            if (parsed.HasValue)
            {
                value = parsed;
            }
        }

        return value;
    }

    /// <summary>
    /// Section names are tried in the given order and the first that yields a value wins, e.g.
    /// "LeftFrontTire" before "LeftFront"; the trailing colon in the pattern keeps "LeftFront" from
    /// matching a "LeftFrontTire:" header.
    /// </summary>
    private static double? ReadLastSectionDoubleAny(string sessionInfo, IReadOnlyList<string> sections, string key)
    {
        foreach (var section in sections)
        {
            var value = ReadLastSectionDouble(sessionInfo, section, key);
            if (value.HasValue)
            {
                return value;
            }
        }

        return null;
    }

    /// <summary>
    /// For each section name, takes the last occurrence that has a LastTemps line; a body whose
    /// line yields fewer than three numbers moves on to the next section name.
    /// </summary>
    private static TireTempSnapshot? ReadLastSectionTireTemps(string sessionInfo, IReadOnlyList<string> sections, bool rightSide)
    {
        foreach (var section in sections)
        {
            var body = ReadLastSectionBodyWithKey(sessionInfo, section, "LastTemps");
            if (string.IsNullOrWhiteSpace(body))
            {
                continue;
            }

            var temps = ReadTireTemps(body, rightSide);
            if (temps.HasValue)
            {
                return temps;
            }
        }

        return null;
    }

    /// <summary>
    /// Returns "" when no occurrence qualifies, which the caller treats as not found. The key is
    /// matched as a line prefix, so "LastTemps" also matches LastTempsOMI and LastTempsIMO lines.
    /// </summary>
    private static string ReadLastSectionBodyWithKey(string sessionInfo, string section, string keyPrefix)
    {
        string latestBody = "";
        foreach (Match match in Regex.Matches(
            sessionInfo,
            $@"^\s*{Regex.Escape(section)}:\s*(?<body>(?:\r?\n\s{{3,}}\S.*)+)",
            MatchOptions))
        {
            var body = match.Groups["body"].Value;
            if (Regex.IsMatch(body, $@"^\s*{Regex.Escape(keyPrefix)}", MatchOptions))
            {
                latestBody = body;
            }
        }

        return latestBody;
    }

    /// <summary>
    /// Only the first LastTemps line of the body is read, with or without an OMI or IMO suffix.
    /// </summary>
    private static TireTempSnapshot? ReadTireTemps(string sectionBody, bool rightSide)
    {
        var match = Regex.Match(
            sectionBody,
            @"^\s*LastTemps(?:OMI|IMO)?:\s*(?<value>.+?)\s*$",
            MatchOptions);

        if (!match.Success)
        {
            return null;
        }

        // Commas become dots before number extraction: "78C, 80C, 82C" becomes "78C. 80C. 82C" and
        // yields 78, 80 and 82, since a dot not followed by a digit is not taken as a fraction.
        var temps = Regex.Matches(match.Groups["value"].Value.Replace(',', '.'), @"[+-]?\d+(?:\.\d+)?", MatchOptions)
            .Select(item => double.TryParse(item.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : double.NaN)
            .Where(value => !double.IsNaN(value))
            .ToArray();

        // Fewer than three numbers gives null; numbers beyond the third are ignored.
        if (temps.Length < 3)
        {
            return null;
        }

        // The right side passes the three values in reverse order: [a, b, c] becomes
        // TireTempSnapshot(c, b, a), while the left side keeps (a, b, c).
        return rightSide
            ? new TireTempSnapshot(temps[2], temps[1], temps[0])
            : new TireTempSnapshot(temps[0], temps[1], temps[2]);
    }

    /// <summary>
    /// Takes only the integer digits, so "3.5" matches "3" and returns 3, truncating, unlike
    /// ReadEntryInt which rounds; digits beyond the int range fail TryParse and give null.
    /// </summary>
    private static int? ReadInt(string sessionInfo, string key)
    {
        var match = Regex.Match(
            sessionInfo,
            $@"^\s*{Regex.Escape(key)}:\s*([+-]?\d+)",
            MatchOptions);

        return match.Success && int.TryParse(match.Groups[1].Value, out var value)
            ? value
            : null;
    }

    /// <summary>
    /// Keys are tried in order; for each, only the first matching entry is checked, and the first
    /// number in its ValueText is used, e.g. "-1,2 mm" gives -1.2. An entry with no number moves on
    /// to the next key rather than ending the search.
    /// </summary>
    private static double? ReadEntryDouble(IReadOnlyList<SetupSnapshotEntry> entries, params string[] keys)
    {
        foreach (var key in keys)
        {
            var entry = entries.FirstOrDefault(item => EntryMatchesKey(item, key));
            if (entry is null)
            {
                continue;
            }

            var match = Regex.Match(entry.ValueText, @"([+-]?\d+(?:[\.,]\d+)?)", MatchOptions);
            if (match.Success && double.TryParse(match.Groups[1].Value.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
            {
                return value;
            }
        }

        return null;
    }

    /// <summary>
    /// Each key is looked up independently and the found values are averaged: left 1.0 and right
    /// 2.0 give 1.5, a single found side gives that value, none gives null.
    /// </summary>
    private static double? ReadEntryAverageDouble(IReadOnlyList<SetupSnapshotEntry> entries, params string[] keys)
    {
        var values = new List<double>();
        foreach (var key in keys)
        {
            var value = ReadEntryDouble(entries, key);
            if (value.HasValue)
            {
                values.Add(value.Value);
            }
        }

        return values.Count == 0 ? null : values.Average();
    }

    /// <summary>
    /// Rounds away from zero, so 2.5 gives 3 and -2.5 gives -3.
    /// </summary>
    private static int? ReadEntryInt(IReadOnlyList<SetupSnapshotEntry> entries, params string[] keys)
    {
        var value = ReadEntryDouble(entries, keys);
        return value is null ? null : (int)Math.Round(value.Value, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// An exact case-insensitive key match wins; otherwise both sides are reduced to a canonical
    /// identity, and the entry's key and display name are joined first so words from either can
    /// decide it. A blank identity never matches, so empty keys cannot equate to each other.
    /// </summary>
    private static bool EntryMatchesKey(SetupSnapshotEntry entry, string key)
    {
        if (string.Equals(entry.Key, key, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        var requestedIdentity = CanonicalEntryIdentity(key);
        if (string.IsNullOrWhiteSpace(requestedIdentity))
        {
            return false;
        }

        return CanonicalEntryIdentity(entry.Key + " " + entry.DisplayName) == requestedIdentity;
    }

    /// <summary>
    /// Lowercases and keeps only letters and digits, then maps the string to a fixed identity by
    /// substring tests in the order written, where the first rule that hits wins. Example:
    /// "chassisLeftFrontRideHeight" normalizes to "chassisleftfrontrideheight", contains
    /// "rideheight" and "leftfront", and yields "leftfrontrideheight", the same as an entry whose
    /// text mentions "left front" and "ride height".
    /// </summary>
    private static string CanonicalEntryIdentity(string value)
    {
        var normalized = string.IsNullOrWhiteSpace(value)
            ? ""
            : new string(value.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());

        if (string.IsNullOrWhiteSpace(normalized))
        {
            return "";
        }

        // Axle flags; the corner flags below are checked before these in every branch, so a corner
        // word always beats a bare front or rear.
        var hasFront = normalized.Contains("front", StringComparison.OrdinalIgnoreCase)
            || normalized.Contains("leftfront", StringComparison.OrdinalIgnoreCase)
            || normalized.Contains("rightfront", StringComparison.OrdinalIgnoreCase);
        var hasRear = normalized.Contains("rear", StringComparison.OrdinalIgnoreCase)
            || normalized.Contains("leftrear", StringComparison.OrdinalIgnoreCase)
            || normalized.Contains("rightrear", StringComparison.OrdinalIgnoreCase)
            || normalized.Contains("rarb", StringComparison.OrdinalIgnoreCase);
        var hasLeftFront = normalized.Contains("leftfront", StringComparison.OrdinalIgnoreCase);
        var hasRightFront = normalized.Contains("rightfront", StringComparison.OrdinalIgnoreCase);
        var hasLeftRear = normalized.Contains("leftrear", StringComparison.OrdinalIgnoreCase);
        var hasRightRear = normalized.Contains("rightrear", StringComparison.OrdinalIgnoreCase);

        // Both spellings map to one identity, so a key named after either finds an entry named
        // after the other.
        if (normalized.Contains("rearwingangle", StringComparison.OrdinalIgnoreCase)
            || normalized.Contains("wingsetting", StringComparison.OrdinalIgnoreCase))
        {
            return "rearwing";
        }

        // Checked before the ride height rule, so "tiresAeroAeroBalanceCalcFrontRhAtSpeed" becomes
        // "frontrhatspeed" and never a corner ride height.
        if (normalized.Contains("frontrhatspeed", StringComparison.OrdinalIgnoreCase))
        {
            return "frontrhatspeed";
        }

        if (normalized.Contains("rearrhatspeed", StringComparison.OrdinalIgnoreCase))
        {
            return "rearrhatspeed";
        }

        if (normalized.Contains("frontdownforce", StringComparison.OrdinalIgnoreCase))
        {
            return "frontdownforce";
        }

        // Without any side or axle word the normalized string is returned unchanged, so only an
        // identical string will match.
        if (normalized.Contains("rideheight", StringComparison.OrdinalIgnoreCase))
        {
            return hasLeftFront ? "leftfrontrideheight"
                : hasRightFront ? "rightfrontrideheight"
                : hasLeftRear ? "leftrearrideheight"
                : hasRightRear ? "rightrearrideheight"
                : hasFront ? "frontrideheight"
                : hasRear ? "rearrideheight"
                : normalized;
        }

        // Checked before the general toe rule, so "chassisFrontBrakesTotalToeIn" becomes
        // "fronttoein" even though it names no corner.
        if (normalized.Contains("totaltoein", StringComparison.OrdinalIgnoreCase))
        {
            return "fronttoein";
        }

        if (normalized.Contains("toein", StringComparison.OrdinalIgnoreCase))
        {
            return hasLeftFront ? "leftfronttoein"
                : hasRightFront ? "rightfronttoein"
                : hasLeftRear ? "leftreartoein"
                : hasRightRear ? "rightreartoein"
                : hasFront ? "fronttoein"
                : hasRear ? "reartoein"
                : normalized;
        }

        if (normalized.Contains("camber", StringComparison.OrdinalIgnoreCase))
        {
            return hasLeftFront ? "leftfrontcamber"
                : hasRightFront ? "rightfrontcamber"
                : hasLeftRear ? "leftrearcamber"
                : hasRightRear ? "rightrearcamber"
                : hasFront ? "frontcamber"
                : hasRear ? "rearcamber"
                : normalized;
        }

        // Any rear flag, including "rarb", gives the rear identity: "chassisRearArbBlades" becomes
        // "rearbsetting", while "chassisFrontBrakesArbBlades" has no rear word and becomes
        // "frontarbsetting".
        if (normalized.Contains("arbblades", StringComparison.OrdinalIgnoreCase)
            || normalized.Contains("arbsetting", StringComparison.OrdinalIgnoreCase))
        {
            return hasRear ? "rearbsetting" : "frontarbsetting";
        }

        if (normalized.Contains("brakepressurebias", StringComparison.OrdinalIgnoreCase))
        {
            return "brakebias";
        }

        if (normalized.Contains("tractioncontrol", StringComparison.OrdinalIgnoreCase)
            || normalized.Contains("tcsetting", StringComparison.OrdinalIgnoreCase))
        {
            return "tractioncontrol";
        }

        if (normalized.Contains("diffpreload", StringComparison.OrdinalIgnoreCase))
        {
            return "diffpreload";
        }

        if (normalized.Contains("reardrivesplit", StringComparison.OrdinalIgnoreCase)
            || normalized.Contains("reardrivebias", StringComparison.OrdinalIgnoreCase))
        {
            return "reardrivesplit";
        }

        if (normalized.Contains("clutchplates", StringComparison.OrdinalIgnoreCase)
            || normalized.Contains("frictionfaces", StringComparison.OrdinalIgnoreCase))
        {
            return "diffclutchplates";
        }

        if (normalized.Contains("driverampangle", StringComparison.OrdinalIgnoreCase)
            || normalized.Contains("powerrampangle", StringComparison.OrdinalIgnoreCase))
        {
            return "diffdriverampangle";
        }

        if (normalized.Contains("coastrampangle", StringComparison.OrdinalIgnoreCase))
        {
            return "diffcoastrampangle";
        }

        // Strings hitting no rule keep their normalized form, which then matches only the same
        // letters and digits.
        return normalized;
    }

    /// <summary>
    /// Keys are tried in order and the first key found in any occurrence of the section wins; a
    /// later key is not consulted even if a later section occurrence holds it.
    /// </summary>
    private static int? ReadLastSectionIntAny(string sessionInfo, string section, params string[] keys)
    {
        foreach (var key in keys)
        {
            var value = ReadLastSectionInt(sessionInfo, section, key);
            if (value.HasValue)
            {
                return value;
            }
        }

        return null;
    }

    /// <summary>
    /// Same section scan as ReadLastSectionDouble, with the last occurrence that holds the key
    /// winning, but values are read with ReadInt and so are truncated to their integer digits.
    /// </summary>
    private static int? ReadLastSectionInt(string sessionInfo, string section, string key)
    {
        int? value = null;
        foreach (Match match in Regex.Matches(
            sessionInfo,
            $@"^\s*{Regex.Escape(section)}:\s*(?<body>(?:\r?\n\s{{3,}}\S.*)+)",
            MatchOptions))
        {
            var parsed = ReadInt(match.Groups["body"].Value, key);
            if (parsed.HasValue)
            {
                value = parsed;
            }
        }

        return value;
    }

    /// <summary>
    /// Only the last colon-separated segment of the path is searched, e.g.
    /// "WeekendInfo:TrackDisplayShortName" looks for "TrackDisplayShortName" anywhere in the text;
    /// the rest of the first matching line is returned with quotes and spaces trimmed from both
    /// ends.
    /// </summary>
    private static string? ReadString(string sessionInfo, string path)
    {
        var key = path.Split(':', StringSplitOptions.RemoveEmptyEntries).LastOrDefault() ?? path;
        var match = Regex.Match(
            sessionInfo,
            $@"^\s*{Regex.Escape(key)}:\s*(.+?)\s*$",
            MatchOptions);

        return match.Success ? match.Groups[1].Value.Trim('"', ' ') : null;
    }

    /// <summary>
    /// Flattens the indented CarSetup block into one entry per leaf line, starting after the first
    /// bare "CarSetup:" line and stopping at the first non-blank line with no indentation. Example:
    /// "CarSetup:" / " Chassis:" / "  LeftFront:" / "   RideHeight: 52.0 mm" gives key
    /// "chassisLeftFrontRideHeight", display name "chassis / left front / ride height" and value
    /// "52.0 mm". Without a CarSetup line the list is empty.
    /// </summary>
    private static IReadOnlyList<SetupSnapshotEntry> ReadSetupEntries(string sessionInfo)
    {
        var lines = sessionInfo.Replace("\r\n", "\n").Split('\n');
        var start = Array.FindIndex(lines, line => Regex.IsMatch(line, @"^\s*CarSetup:\s*$", MatchOptions));
        if (start < 0)
        {
            return Array.Empty<SetupSnapshotEntry>();
        }

        // Stack of open headers with their indentation, used to build the path of each leaf.
        var path = new List<(int Indent, string Name)>();
        var result = new List<SetupSnapshotEntry>();
        var seenKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        for (var index = start + 1; index < lines.Length; index++)
        {
            var line = lines[index];
            if (string.IsNullOrWhiteSpace(line))
            {
                continue;
            }

            // Indentation is counted in characters, so a tab counts the same as one space.
            var indent = line.TakeWhile(char.IsWhiteSpace).Count();
            if (indent == 0)
            {
                break;
            }

            var match = Regex.Match(
                line,
                @"^\s*(?<name>[A-Za-z][A-Za-z0-9_]*):\s*(?<value>.*?)\s*$",
                MatchOptions);

            // Lines that do not look like "name: value" are skipped without popping the header
            // stack.
            if (!match.Success)
            {
                continue;
            }

            var name = match.Groups["name"].Value.Trim();
            var value = match.Groups["value"].Value.Trim().Trim('"');
            // Drops every header at the same or deeper indentation, so a sibling header replaces
            // the previous one and a shallower line closes nested ones.
            path.RemoveAll(item => item.Indent >= indent);

            // A name with no value is a header; this check comes before the ignore list, so an
            // ignored name without a value still becomes a header.
            if (string.IsNullOrWhiteSpace(value))
            {
                path.Add((indent, name));
                continue;
            }

            if (IsIgnoredSetupEntry(name))
            {
                continue;
            }

            var fullPath = path.Select(item => item.Name).Append(name).ToArray();
            var key = BuildSetupEntryKey(fullPath);
            // The set ignores case and the first entry for a key is kept; later duplicates, such
            // as a repeated leaf under an identically named header, are dropped.
            if (string.IsNullOrWhiteSpace(key) || !seenKeys.Add(key))
            {
                continue;
            }

            result.Add(new SetupSnapshotEntry
            {
                Key = key,
                DisplayName = BuildSetupEntryDisplayName(fullPath),
                ValueText = value
            });
        }

        return result;
    }

    /// <summary>
    /// Joins the path as camelCase: non-alphanumerics are removed, the first char of the first part
    /// is lowercased and every later part is capitalized, so ["Chassis", "LeftFront",
    /// "Ride_Height"] gives "chassisLeftFrontRideHeight". Parts that clean to nothing are skipped,
    /// and an empty first part gives "".
    /// </summary>
    private static string BuildSetupEntryKey(IReadOnlyList<string> path)
    {
        static string Clean(string value)
            => new(value.Where(char.IsLetterOrDigit).ToArray());

        if (path.Count == 0)
        {
            return "";
        }

        var first = Clean(path[0]);
        if (string.IsNullOrWhiteSpace(first))
        {
            return "";
        }

        var key = char.ToLowerInvariant(first[0]) + first[1..];
        foreach (var part in path.Skip(1).Select(Clean).Where(part => !string.IsNullOrWhiteSpace(part)))
        {
            key += char.ToUpperInvariant(part[0]) + part[1..];
        }

        return key;
    }

    /// <summary>
    /// Each path part is split into lowercase words and the parts are joined with " / ".
    /// </summary>
    private static string BuildSetupEntryDisplayName(IReadOnlyList<string> path)
        => string.Join(" / ", path.Select(SplitPascalCase));

    /// <summary>
    /// Underscores become spaces, a space is put before every uppercase letter except at the start,
    /// and the result is lowercased: "RideHeight" gives "ride height".
    /// </summary>
    private static string SplitPascalCase(string value)
        => Regex.Replace(value.Replace('_', ' '), "(?<!^)([A-Z])", " $1", RegexOptions.CultureInvariant).Trim().ToLowerInvariant();

    /// <summary>
    /// These names never become entries; hot pressures and last temps are still read straight from
    /// the sections by ReadSetupSnapshot, so they remain in the snapshot.
    /// </summary>
    private static bool IsIgnoredSetupEntry(string name)
        => name.Equals("UpdateCount", StringComparison.OrdinalIgnoreCase)
        || name.Equals("LastHotPressure", StringComparison.OrdinalIgnoreCase)
        || name.Equals("LastTempsOMI", StringComparison.OrdinalIgnoreCase)
        || name.Equals("LastTempsIMO", StringComparison.OrdinalIgnoreCase)
        || name.Equals("TreadRemaining", StringComparison.OrdinalIgnoreCase);
}
