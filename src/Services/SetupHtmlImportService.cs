/*
 * Turns a setup sheet exported as HTML into a SetupSnapshot. Sections are found by underlined H2
 * headings of the form "TITLE:". Numbers are read from "Label:" followed by an underlined value
 * inside those sections. Alternate headings and labels are tried in order, and a property stays
 * null when nothing matches. Separately, ReadSetupEntries gathers every label/value pair across
 * all sections into keyed generic entries. The helpers are static and stateless and share only the
 * regex options, so calls can run in any order.
 */
using System.Globalization;
using System.Net;
using System.Text.RegularExpressions;
using SetupAdvisor.Models;

namespace SetupAdvisor.Services;

/// <summary>
/// Holds no instance state, so one instance can import any number of files.
/// </summary>
public sealed class SetupHtmlImportService
{
    /// <summary>
    /// IgnoreCase lets "&lt;h2&gt;" and "&lt;H2&gt;" both match. Singleline lets ".*?" run across
    /// the line breaks inside a section body. CultureInvariant keeps case folding the same on every
    /// machine.
    /// </summary>
    private static readonly RegexOptions MatchOptions = RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant;

    /// <summary>
    /// Reads the whole file at once, so a missing or unreadable file throws here before any
    /// parsing. Each property is then filled on its own, and a failed lookup leaves only that
    /// property null.
    /// </summary>
    public SetupSnapshot Import(string path)
    {
        // Every lookup below works on this one string. Each ReadSection call re-scans it from the
        // start.
        var html = File.ReadAllText(path);
        // A title must match the whole heading text before its colon, so "LEFT FRONT" does not
        // find a "LEFT FRONT TIRE:" heading. When several sections share a title, the tire section
        // is the one that carries a Starting pressure label. The final "" makes every read from
        // that corner return null instead of failing.
        var leftFront = ReadSectionWithLabel(html, "LEFT FRONT TIRE", "Starting pressure")
            ?? ReadSectionWithLabel(html, "LEFT FRONT", "Starting pressure") ?? "";
        var rightFront = ReadSectionWithLabel(html, "RIGHT FRONT TIRE", "Starting pressure")
            ?? ReadSectionWithLabel(html, "RIGHT FRONT", "Starting pressure") ?? "";
        var leftRear = ReadSectionWithLabel(html, "LEFT REAR TIRE", "Starting pressure")
            ?? ReadSectionWithLabel(html, "LEFT REAR", "Starting pressure") ?? "";
        var rightRear = ReadSectionWithLabel(html, "RIGHT REAR TIRE", "Starting pressure")
            ?? ReadSectionWithLabel(html, "RIGHT REAR", "Starting pressure") ?? "";

        // Fallback chains run left to right and stop at the first non-null value. Ride height,
        // camber and toe come from the last section with a corner title. Arb diameters and brake
        // bias search the whole page and take the first match. Damper values use the per-corner
        // section first, then the axle section, so both corners of an axle can get the same value.
        // Front toe prefers a total, then averages the corners. Rear toe is always the corner
        // average.
        return new SetupSnapshot
        {
            CarPath = ReadCarPath(html),
            Entries = ReadSetupEntries(html),
            RearWingDegrees = ReadDoubleAfterLabelAny(ReadSection(html, "REAR"), "Wing setting", "Rear Wing Angle") ?? ReadDoubleAfterLabel(ReadSection(html, "TIRES / AERO"), "Rear Wing Angle"),
            FrontRideHeightAtSpeedMm = ReadDoubleAfterLabel(ReadSection(html, "TIRES / AERO"), "Front RH at speed"),
            RearRideHeightAtSpeedMm = ReadDoubleAfterLabel(ReadSection(html, "TIRES / AERO"), "Rear RH at speed"),
            FrontDownforcePercent = ReadDoubleAfterLabelAny(ReadSection(html, "TIRES / AERO"), "% Front downforce", "Front downforce"),
            LeftFrontRideHeightMm = ReadDoubleAfterLabel(ReadLastSection(html, "LEFT FRONT"), "Ride height"),
            RightFrontRideHeightMm = ReadDoubleAfterLabel(ReadLastSection(html, "RIGHT FRONT"), "Ride height"),
            LeftRearRideHeightMm = ReadDoubleAfterLabel(ReadLastSection(html, "LEFT REAR"), "Ride height"),
            RightRearRideHeightMm = ReadDoubleAfterLabel(ReadLastSection(html, "RIGHT REAR"), "Ride height"),
            FrontToeInMm = ReadDoubleAfterLabelAny(ReadSection(html, "FRONT, BRAKES, LIGHTS"), "Total toe-in", "Toe-in")
                ?? Average(ReadDoubleAfterLabel(ReadLastSection(html, "LEFT FRONT"), "Toe-in"), ReadDoubleAfterLabel(ReadLastSection(html, "RIGHT FRONT"), "Toe-in")),
            RearToeInMm = Average(ReadDoubleAfterLabel(ReadLastSection(html, "LEFT REAR"), "Toe-in"), ReadDoubleAfterLabel(ReadLastSection(html, "RIGHT REAR"), "Toe-in")),
            LeftFrontCamberDeg = ReadDoubleAfterLabel(ReadLastSection(html, "LEFT FRONT"), "Camber"),
            RightFrontCamberDeg = ReadDoubleAfterLabel(ReadLastSection(html, "RIGHT FRONT"), "Camber"),
            LeftRearCamberDeg = ReadDoubleAfterLabel(ReadLastSection(html, "LEFT REAR"), "Camber"),
            RightRearCamberDeg = ReadDoubleAfterLabel(ReadLastSection(html, "RIGHT REAR"), "Camber"),
            LeftFrontStartingPressureKpa = ReadDoubleAfterLabel(leftFront, "Starting pressure"),
            RightFrontStartingPressureKpa = ReadDoubleAfterLabel(rightFront, "Starting pressure"),
            LeftRearStartingPressureKpa = ReadDoubleAfterLabel(leftRear, "Starting pressure"),
            RightRearStartingPressureKpa = ReadDoubleAfterLabel(rightRear, "Starting pressure"),
            LeftFrontHotPressureKpa = ReadDoubleAfterLabel(leftFront, "Last hot pressure"),
            RightFrontHotPressureKpa = ReadDoubleAfterLabel(rightFront, "Last hot pressure"),
            LeftRearHotPressureKpa = ReadDoubleAfterLabel(leftRear, "Last hot pressure"),
            RightRearHotPressureKpa = ReadDoubleAfterLabel(rightRear, "Last hot pressure"),
            LeftFrontLastTemps = ReadTireTempsOmi(leftFront),
            RightFrontLastTemps = ReadTireTempsImo(rightFront),
            LeftRearLastTemps = ReadTireTempsOmi(leftRear),
            RightRearLastTemps = ReadTireTempsImo(rightRear),
            FrontArb = ReadIntAfterLabelAny(ReadSection(html, "FRONT, BRAKES, LIGHTS"), "ARB setting", "ARB blades"),
            FrontArbDiameterMm = ReadDoubleAfterLabel(html, "ARB diameter"),
            RearArb = ReadIntAfterLabelAny(ReadSection(html, "REAR"), "RARB setting", "RARB blades", "ARB blades"),
            RearArbDiameterMm = ReadDoubleAfterLabel(html, "RARB diameter"),
            BrakeBiasPercent = ReadDoubleAfterLabel(html, "Brake pressure bias"),
            DiffPreloadNm = ReadIntAfterLabelAny(ReadSection(html, "GEARS / DIFFERENTIAL"), "Diff preload", "Preload") ?? ReadIntAfterLabel(ReadSection(html, "REAR DIFF"), "Preload"),
            CenterDiffRearDriveSplit = ReadDoubleAfterLabelAny(ReadSection(html, "CENTER DIFF"), "Rear drive split", "Rear drive bias"),
            RearDiffClutchPlates = ReadIntAfterLabelAny(ReadSection(html, "REAR DIFF"), "Clutch plates", "Friction faces"),
            RearDiffDriveRampAngleDeg = ReadDoubleAfterLabelAny(ReadSection(html, "REAR DIFF"), "Drive ramp angle", "Power ramp angle"),
            RearDiffCoastRampAngleDeg = ReadDoubleAfterLabelAny(ReadSection(html, "REAR DIFF"), "Coast ramp angle"),
            TractionControl = ReadIntAfterLabelAny(ReadSection(html, "IN-CAR ADJUSTMENTS"), "TC setting", "Traction control"),
            LeftFrontLowSpeedCompression = ReadIntAfterLabelAny(ReadLastSection(html, "LEFT FRONT DAMPER"), "LS comp damping", "Low speed comp damping") ?? ReadIntAfterLabelAny(ReadLastSection(html, "FRONT DAMPERS"), "LS comp damping", "Low speed comp damping", "Low Speed Compression damping"),
            RightFrontLowSpeedCompression = ReadIntAfterLabelAny(ReadLastSection(html, "RIGHT FRONT DAMPER"), "LS comp damping", "Low speed comp damping") ?? ReadIntAfterLabelAny(ReadLastSection(html, "FRONT DAMPERS"), "LS comp damping", "Low speed comp damping", "Low Speed Compression damping"),
            LeftRearLowSpeedCompression = ReadIntAfterLabelAny(ReadLastSection(html, "LEFT REAR DAMPER"), "LS comp damping", "Low speed comp damping") ?? ReadIntAfterLabelAny(ReadLastSection(html, "REAR DAMPERS"), "LS comp damping", "Low speed comp damping", "Low Speed Compression damping"),
            RightRearLowSpeedCompression = ReadIntAfterLabelAny(ReadLastSection(html, "RIGHT REAR DAMPER"), "LS comp damping", "Low speed comp damping") ?? ReadIntAfterLabelAny(ReadLastSection(html, "REAR DAMPERS"), "LS comp damping", "Low speed comp damping", "Low Speed Compression damping"),
            LeftFrontHighSpeedCompression = ReadIntAfterLabelAny(ReadLastSection(html, "LEFT FRONT DAMPER"), "HS comp damping", "High speed comp damping") ?? ReadIntAfterLabelAny(ReadLastSection(html, "FRONT DAMPERS"), "HS comp damping", "High speed comp damping", "High Speed Compression damping"),
            RightFrontHighSpeedCompression = ReadIntAfterLabelAny(ReadLastSection(html, "RIGHT FRONT DAMPER"), "HS comp damping", "High speed comp damping") ?? ReadIntAfterLabelAny(ReadLastSection(html, "FRONT DAMPERS"), "HS comp damping", "High speed comp damping", "High Speed Compression damping"),
            LeftRearHighSpeedCompression = ReadIntAfterLabelAny(ReadLastSection(html, "LEFT REAR DAMPER"), "HS comp damping", "High speed comp damping") ?? ReadIntAfterLabelAny(ReadLastSection(html, "REAR DAMPERS"), "HS comp damping", "High speed comp damping", "High Speed Compression damping"),
            RightRearHighSpeedCompression = ReadIntAfterLabelAny(ReadLastSection(html, "RIGHT REAR DAMPER"), "HS comp damping", "High speed comp damping") ?? ReadIntAfterLabelAny(ReadLastSection(html, "REAR DAMPERS"), "HS comp damping", "High speed comp damping", "High Speed Compression damping"),
            LeftFrontLowSpeedRebound = ReadIntAfterLabelAny(ReadLastSection(html, "LEFT FRONT DAMPER"), "LS rbd damping", "Low speed rbd damping", "Low speed rebound damping") ?? ReadIntAfterLabelAny(ReadLastSection(html, "FRONT DAMPERS"), "LS rbd damping", "Low speed rbd damping", "Low speed rebound damping"),
            RightFrontLowSpeedRebound = ReadIntAfterLabelAny(ReadLastSection(html, "RIGHT FRONT DAMPER"), "LS rbd damping", "Low speed rbd damping", "Low speed rebound damping") ?? ReadIntAfterLabelAny(ReadLastSection(html, "FRONT DAMPERS"), "LS rbd damping", "Low speed rbd damping", "Low speed rebound damping"),
            LeftRearLowSpeedRebound = ReadIntAfterLabelAny(ReadLastSection(html, "LEFT REAR DAMPER"), "LS rbd damping", "Low speed rbd damping", "Low speed rebound damping") ?? ReadIntAfterLabelAny(ReadLastSection(html, "REAR DAMPERS"), "LS rbd damping", "Low speed rbd damping", "Low speed rebound damping"),
            RightRearLowSpeedRebound = ReadIntAfterLabelAny(ReadLastSection(html, "RIGHT REAR DAMPER"), "LS rbd damping", "Low speed rbd damping", "Low speed rebound damping") ?? ReadIntAfterLabelAny(ReadLastSection(html, "REAR DAMPERS"), "LS rbd damping", "Low speed rbd damping", "Low speed rebound damping"),
            LeftFrontHighSpeedRebound = ReadIntAfterLabelAny(ReadLastSection(html, "LEFT FRONT DAMPER"), "HS rbd damping", "High speed rbd damping", "High speed rebound damping") ?? ReadIntAfterLabelAny(ReadLastSection(html, "FRONT DAMPERS"), "HS rbd damping", "High speed rbd damping", "High speed rebound damping"),
            RightFrontHighSpeedRebound = ReadIntAfterLabelAny(ReadLastSection(html, "RIGHT FRONT DAMPER"), "HS rbd damping", "High speed rbd damping", "High speed rebound damping") ?? ReadIntAfterLabelAny(ReadLastSection(html, "FRONT DAMPERS"), "HS rbd damping", "High speed rbd damping", "High speed rebound damping"),
            LeftRearHighSpeedRebound = ReadIntAfterLabelAny(ReadLastSection(html, "LEFT REAR DAMPER"), "HS rbd damping", "High speed rbd damping", "High speed rebound damping") ?? ReadIntAfterLabelAny(ReadLastSection(html, "REAR DAMPERS"), "HS rbd damping", "High speed rbd damping", "High speed rebound damping"),
            RightRearHighSpeedRebound = ReadIntAfterLabelAny(ReadLastSection(html, "RIGHT REAR DAMPER"), "HS rbd damping", "High speed rbd damping", "High speed rebound damping") ?? ReadIntAfterLabelAny(ReadLastSection(html, "REAR DAMPERS"), "HS rbd damping", "High speed rbd damping", "High speed rebound damping")
        };
    }

    /// <summary>
    /// Takes the text between a "&lt;br&gt;" inside an H2 heading and the word "setup:". For
    /// example, "&lt;H2&gt;Sheet&lt;br&gt;cars/foo setup: x&lt;/H2&gt;" gives "cars/foo". The
    /// result is trimmed and HTML-decoded, or null when no heading fits.
    /// </summary>
    private static string? ReadCarPath(string html)
    {
        var titleMatch = Regex.Match(
            html,
            @"<H2[^>]*>.*?<br>\s*(?<car>[^<\r\n]+?)\s+setup:",
            MatchOptions);

        return titleMatch.Success ? WebUtility.HtmlDecode(titleMatch.Groups["car"].Value.Trim()) : null;
    }

    /// <summary>
    /// The result is independent of the typed properties that Import reads. Each underlined value
    /// becomes an entry whose key joins the section and label.
    /// </summary>
    private static IReadOnlyList<SetupSnapshotEntry> ReadSetupEntries(string html)
    {
        var entries = new List<SetupSnapshotEntry>();
        // Case-insensitive, so two labels that differ only in case in one section collapse into
        // the first entry seen.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // A section body runs lazily up to the next underlined H2 heading, "</body>" or the end of
        // the text. A section name cannot contain "<" or ":".
        var sectionMatches = Regex.Matches(
            html,
            @"<H2>\s*<U>\s*(?<section>[^<:]+):\s*</U>\s*</H2>(?<body>.*?)(?=<H2>\s*<U>|</body>|$)",
            MatchOptions);

        foreach (Match sectionMatch in sectionMatches)
        {
            var section = CleanText(sectionMatch.Groups["section"].Value);
            // The NOTES section is skipped in full.
            if (string.IsNullOrWhiteSpace(section) || section.Equals("NOTES", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var body = sectionMatch.Groups["body"].Value;
            // A label is the run of text before a colon that contains no tag characters or line
            // breaks. This keeps it from swallowing earlier markup.
            var fieldMatches = Regex.Matches(
                body,
                @"(?<label>[^:<>\r\n]+):\s*<U>\s*(?<value>.*?)\s*</U>",
                MatchOptions);

            foreach (Match fieldMatch in fieldMatches)
            {
                var label = CleanText(fieldMatch.Groups["label"].Value);
                // Inner tags in the value become spaces before decoding, so nested markup cannot
                // join the words around it.
                var value = CleanText(StripTags(fieldMatch.Groups["value"].Value));
                // Labels that IsIgnoredSetupEntry lists are dropped here, as are blank labels and
                // blank values.
                if (string.IsNullOrWhiteSpace(label) || string.IsNullOrWhiteSpace(value) || IsIgnoredSetupEntry(label))
                {
                    continue;
                }

                var key = BuildSetupEntryKey(section, label);
                // An empty key means the section name held no letters or digits. A repeated key
                // keeps only its first value.
                if (string.IsNullOrWhiteSpace(key) || !seen.Add(key))
                {
                    continue;
                }

                entries.Add(new SetupSnapshotEntry
                {
                    Key = key,
                    DisplayName = $"{section.ToLowerInvariant()} / {label.ToLowerInvariant()}",
                    ValueText = value
                });
            }
        }

        return entries;
    }

    /// <summary>
    /// Returns the first section with this exact title, or "" if there is none. Callers can then
    /// pass the result straight to the Read helpers, which return null on "".
    /// </summary>
    private static string ReadSection(string html, string title)
    {
        var match = Regex.Match(html, SectionPattern(title), MatchOptions);
        return match.Success ? match.Groups["body"].Value : "";
    }

    /// <summary>
    /// Returns the last section with this title. `^1` indexes from the end of the match collection.
    /// </summary>
    private static string ReadLastSection(string html, string title)
    {
        var matches = Regex.Matches(html, SectionPattern(title), MatchOptions);
        return matches.Count == 0 ? "" : matches[^1].Groups["body"].Value;
    }

    /// <summary>
    /// Returns the first section with this title whose body has the label followed by a colon, or
    /// null. The null lets Import chain "??" through other titles.
    /// </summary>
    private static string? ReadSectionWithLabel(string html, string title, string label)
    {
        foreach (Match match in Regex.Matches(html, SectionPattern(title), MatchOptions))
        {
            var body = match.Groups["body"].Value;
            // Whitespace may sit between the label and its colon. The label is escaped, so
            // characters such as "%" or "/" match literally.
            if (Regex.IsMatch(body, Regex.Escape(label) + @"\s*:", MatchOptions))
            {
                return body;
            }
        }

        return null;
    }

    /// <summary>
    /// The title is followed by a colon, which makes the match exact up to it. The lookahead stops
    /// a body without consuming the next heading, so the next match can still start there.
    /// </summary>
    private static string SectionPattern(string title) =>
        @"<H2>\s*<U>\s*" + Regex.Escape(title) + @":\s*</U>\s*</H2>(?<body>.*?)(?=<H2>\s*<U>|</body>|$)";

    private static double? ReadDoubleAfterLabel(string html, string label)
    {
        // The number must come right after the label's colon and an opening U tag, with only
        // whitespace in between. The label must not continue a longer word, so "ARB diameter" does
        // not read "RARB diameter". Only the first match is read. A decimal comma is accepted and
        // turned into a point before invariant parsing, so "27,5" gives 27.5.
        var match = Regex.Match(html, @"(?<!\w)" + Regex.Escape(label) + @":\s*<U>\s*([+-]?\d+(?:[\.,]\d+)?)", MatchOptions);
        return match.Success && double.TryParse(match.Groups[1].Value.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
            ? value
            : null;
    }

    /// <summary>
    /// Tries the labels in the order given and returns the first value found. With no labels, the
    /// result is null.
    /// </summary>
    private static double? ReadDoubleAfterLabelAny(string html, params string[] labels)
    {
        foreach (var label in labels)
        {
            var value = ReadDoubleAfterLabel(html, label);
            if (value is not null)
            {
                return value;
            }
        }

        return null;
    }

    /// <summary>
    /// Follows the same shape as ReadDoubleAfterLabel. Nothing is checked before the label, and the
    /// number ends at the first non-digit, so an underlined "3.5" yields 3.
    /// </summary>
    private static int? ReadIntAfterLabel(string html, string label)
    {
        var match = Regex.Match(html, Regex.Escape(label) + @":\s*<U>\s*([+-]?\d+)", MatchOptions);
        return match.Success && int.TryParse(match.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)
            ? value
            : null;
    }

    /// <summary>
    /// The integer counterpart of ReadDoubleAfterLabelAny, with the same first-hit-wins order.
    /// </summary>
    private static int? ReadIntAfterLabelAny(string html, params string[] labels)
    {
        foreach (var label in labels)
        {
            var value = ReadIntAfterLabel(html, label);
            if (value is not null)
            {
                return value;
            }
        }

        return null;
    }

    /// <summary>
    /// Left corners list temps outer, middle, inner. They pass straight through, and only the first
    /// three numbers are used.
    /// </summary>
    private static TireTempSnapshot? ReadTireTempsOmi(string html)
    {
        var values = ReadNumbersAfterLabel(html, "Last temps O M I");
        return values.Length >= 3 ? new TireTempSnapshot(values[0], values[1], values[2]) : null;
    }

    /// <summary>
    /// Right corners list inner, middle, outer. The numbers are reversed so the snapshot gets the
    /// same order as the left side. For example, "80 85 90" gives (90, 85, 80).
    /// </summary>
    private static TireTempSnapshot? ReadTireTempsImo(string html)
    {
        var values = ReadNumbersAfterLabel(html, "Last temps I M O");
        return values.Length >= 3 ? new TireTempSnapshot(values[2], values[1], values[0]) : null;
    }

    /// <summary>
    /// Returns an empty array when the label is absent. Callers then treat fewer than three numbers
    /// as no reading.
    /// </summary>
    private static double[] ReadNumbersAfterLabel(string html, string label)
    {
        // The value text runs until "Tread remaining:", the next "<H2" or the end of the text.
        // This lets it span several tags.
        var match = Regex.Match(
            html,
            Regex.Escape(label) + @":\s*(?<value>.*?)(?=Tread remaining:|<H2|$)",
            MatchOptions);

        if (!match.Success)
        {
            return [];
        }

        // Tags become spaces, which keeps "<U>80</U><U>85</U>" as two numbers. Commas become
        // points before the number scan.
        var valueText = StripTags(match.Groups["value"].Value).Replace(',', '.');
        // Any NaN from a failed parse is filtered out, so the array holds only parsed numbers.
        return Regex.Matches(valueText, @"[+-]?\d+(?:\.\d+)?", MatchOptions)
            .Select(item => double.TryParse(item.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : double.NaN)
            .Where(value => !double.IsNaN(value))
            .ToArray();
    }

    /// <summary>
    /// Both present gives the mean, for example 1.5 and 2.5 give 2. One present gives that one, and
    /// neither gives null.
    /// </summary>
    private static double? Average(double? left, double? right)
    {
        if (left is not null && right is not null)
        {
            return (left.Value + right.Value) / 2;
        }

        return left ?? right;
    }

    /// <summary>
    /// Builds a camel-style key. Only the section's first character is lowercased and the rest
    /// keeps its case. For example, "TIRES / AERO" and "Front RH at speed" give
    /// "tIRESAEROFrontRHatspeed".
    /// </summary>
    private static string BuildSetupEntryKey(string section, string label)
    {
        // Keeps only letters and digits, so spaces, slashes and punctuation vanish from the key.
        static string CleanIdentifier(string value) =>
            new(value.Where(char.IsLetterOrDigit).ToArray());

        var parts = new[] { section, label };
        var cleanedParts = parts.Select(CleanIdentifier).ToArray();
        var first = cleanedParts[0];
        if (string.IsNullOrWhiteSpace(first))
        {
            return "";
        }

        // `first` is non-empty here because the check above returned early on empty.
        var result = $"{char.ToLowerInvariant(first[0])}{first[1..]}";
        foreach (var part in cleanedParts.Skip(1).Where(part => !string.IsNullOrWhiteSpace(part)))
        {
            // A label that cleans to empty is skipped, leaving the key as just the section part.
            // The seen set then keeps only the first such entry.
            result += $"{char.ToUpperInvariant(part[0])}{part[1..]}";
        }

        return result;
    }

    /// <summary>
    /// Decodes HTML entities, maps a remaining "&amp;apos;" and non-breaking spaces, then trims.
    /// This leaves labels and section names comparable as plain text.
    /// </summary>
    private static string CleanText(string value) =>
        WebUtility.HtmlDecode(value)
            .Replace("&apos;", "'", StringComparison.OrdinalIgnoreCase)
            .Replace("\u00A0", " ")
            .Trim();

    /// <summary>
    /// Each tag is replaced by one space, not removed, so text on either side stays apart. Callers
    /// trim or split around these spaces.
    /// </summary>
    private static string StripTags(string value) =>
        Regex.Replace(value, @"<.*?>", " ", MatchOptions);

    private static bool IsIgnoredSetupEntry(string label) =>
        label.Equals("Last hot pressure", StringComparison.OrdinalIgnoreCase)
        || label.StartsWith("Last temps", StringComparison.OrdinalIgnoreCase)
        || label.Equals("Tread remaining", StringComparison.OrdinalIgnoreCase)
        || label.Equals("Corner weight", StringComparison.OrdinalIgnoreCase);
}
