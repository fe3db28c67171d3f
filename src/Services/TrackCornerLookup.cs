/*
 * Turns a list of lap-position percentages into a short Dutch text naming the most frequent
 * places. FormatLocations resolves a corner table from the header's profile and car text, then
 * maps each percentage to a named corner or, failing that, to a rounded 2% bucket. It then groups
 * and counts the buckets and keeps the top four. Corner tables live in one static,
 * case-insensitive dictionary keyed by "track|layout" strings that is never written after
 * initialization.
 */
using SetupAdvisor.Models;

namespace SetupAdvisor.Services;

public static class TrackCornerLookup
{
    /// <summary>
    /// Range bounds are on a 0–100 scale, so input percents must use that scale to hit a corner.
    /// </summary>
    private static readonly Dictionary<string, IReadOnlyList<TrackCornerRange>> Maps = new(StringComparer.OrdinalIgnoreCase)
    {
        ["road america|full course"] =
        [
            new("Turn 1", 4.5, 9.5),
            new("Turn 3", 16.0, 20.5),
            new("Turn 5", 31.0, 36.5),
            new("Turn 6", 39.0, 43.5),
            new("Turn 7", 44.0, 48.5),
            new("Turn 8", 50.5, 55.5),
            new("Carousel", 56.0, 67.5),
            new("The Kink", 70.0, 75.5),
            new("Kettle Bottoms", 76.0, 80.5),
            new("Canada Corner", 81.0, 86.5),
            new("Turn 13 / Bill Mitchell Bend", 88.5, 93.0),
            new("Turn 14", 93.5, 98.0)
        ],
        ["roadamerica full|full course"] =
        [
            new("Turn 1", 4.5, 9.5),
            new("Turn 3", 16.0, 20.5),
            new("Turn 5", 31.0, 36.5),
            new("Turn 6", 39.0, 43.5),
            new("Turn 7", 44.0, 48.5),
            new("Turn 8", 50.5, 55.5),
            new("Carousel", 56.0, 67.5),
            new("The Kink", 70.0, 75.5),
            new("Kettle Bottoms", 76.0, 80.5),
            new("Canada Corner", 81.0, 86.5),
            new("Turn 13 / Bill Mitchell Bend", 88.5, 93.0),
            new("Turn 14", 93.5, 98.0)
        ]
    };

    public static string FormatLocations(IReadOnlyList<double> lapPercents, RecordingHeaderData header)
    {
        if (lapPercents.Count == 0)
        {
            return " Geen trackpositie beschikbaar in deze telemetry.";
        }

        var map = ResolveMap(header);
        // Buckets that share a label merge, keeping the mean percent and a count. The most
        // frequent come first, ties go to the earlier lap position, and only four survive.
        var buckets = lapPercents
            .Select(value => BuildBucket(value, map))
            .GroupBy(bucket => bucket.Label)
            .Select(group => new LocationBucket(group.Key, group.Average(item => item.Percent), group.Count()))
            .OrderByDescending(bucket => bucket.Count)
            .ThenBy(bucket => bucket.Percent)
            .Take(4)
            .ToList();

        var summary = string.Join(", ", buckets.Select(bucket => bucket.Label));
        // Without a corner table every label is a rounded percentage, so an extra note says no
        // corner-name map exists.
        if (map is null)
        {
            return $" Meest voorkomende trackposities: {summary}. Voor deze track is nog geen bochtnaam-map beschikbaar; op de trackmap worden rijstijlpunten als vierkantjes getoond wanneer GPS beschikbaar is.";
        }

        return $" Meest voorkomende plekken: {summary}.";
    }

    private static IReadOnlyList<TrackCornerRange>? ResolveMap(RecordingHeaderData header)
    {
        var profile = Normalize(header.Profile);
        var car = Normalize(header.Car);
        // Lookup order is profile with "full course", then car|profile, then a substring test. For
        // example, car "RoadAmerica Full" with profile "Full Course" misses the first key and hits
        // "roadamerica full|full course".
        if (Maps.TryGetValue($"{profile}|full course", out var profileMap))
        {
            return profileMap;
        }

        if (Maps.TryGetValue($"{car}|{profile}", out var carProfileMap))
        {
            return carProfileMap;
        }

        if (profile.Contains("road america", StringComparison.OrdinalIgnoreCase) ||
            car.Contains("roadamerica", StringComparison.OrdinalIgnoreCase))
        {
            return Maps["road america|full course"];
        }

        return null;
    }

    private static LocationBucket BuildBucket(double percent, IReadOnlyList<TrackCornerRange>? map)
    {
        if (map is not null)
        {
            // Ranges are inclusive at both ends and do not overlap, so the first match is the only
            // one, and percents in the gaps between corners fall through.
            var match = map.FirstOrDefault(item => item.Contains(percent));
            if (match is not null)
            {
                return new LocationBucket(match.Name, percent, 1);
            }
        }

        // Math.Round rounds halves to even: 7 gives 3.5, then 4 and "8% lap", while 5 gives 2.5,
        // then 2 and "4% lap".
        var rounded = Math.Round(percent / 2.0) * 2.0;
        return new LocationBucket($"{rounded:F0}% lap", rounded, 1);
    }

    private static string Normalize(string value)
    {
        return value.Trim().ToLowerInvariant();
    }

    private sealed record TrackCornerRange(string Name, double StartPercent, double EndPercent)
    {
        public bool Contains(double percent)
        {
            return percent >= StartPercent && percent <= EndPercent;
        }
    }

    private sealed record LocationBucket(string Label, double Percent, int Count);
}
