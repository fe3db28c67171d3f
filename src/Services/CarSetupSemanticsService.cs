/*
 * Holds per-car knowledge of which direction setup clicks work in, and turns a desired
 * more-or-less effect into a concrete click change. One cached database is kept under a lock.
 * LoadDatabase fills it on first use from the user's file, then from a bundled file, then from the
 * embedded JSON, and SaveDatabase and SyncFromUrlAsync replace it. FindSetting locates a car by
 * normalized name or alias and a setting by key or by a canonical damping identity. BuildStep uses
 * that entry's range, step and direction to compute a clamped target, while LoadEditableDatabase
 * hands out a copy that reaches the cache only through SaveDatabase.
 */
using SetupAdvisor.Models;
using System.IO;
using System.Net.Http;
using System.Text.Json;

namespace SetupAdvisor.Services;

public sealed class CarSetupSemanticsService
{
    /// <summary>
    /// Web defaults plus indentation; the same options read and write the user file, so property
    /// names round-trip in camelCase.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };

    /// <summary>
    /// The cache and lock are per instance, so only callers that use this shared instance see the
    /// same loaded database.
    /// </summary>
    public static CarSetupSemanticsService Current { get; } = new();

    private const string BundledRelativePath = @"Assets\car-setup-semantics.json";
    /// <summary>
    /// Last fallback when no user or bundled file text could be read. Each of its damping settings
    /// runs from 0 to 50 in steps of 1, and a higher value means less effect.
    /// </summary>
    private const string DefaultDatabaseJson = """
    {
      "version": 1,
      "cars": [
        {
          "carPath": "ligierjsp320",
          "aliases": [ "ligier jsp320", "ligierjsp320" ],
          "settings": {
            "frontHsCompDamping": {
              "displayName": "front HS comp damping",
              "min": 0,
              "max": 50,
              "step": 1,
              "higherValueMeans": "less_effect",
              "status": "tested",
              "note": "iRacing tooltip: min damping at 50, max damping at 0."
            },
            "rearHsCompDamping": {
              "displayName": "rear HS comp damping",
              "min": 0,
              "max": 50,
              "step": 1,
              "higherValueMeans": "less_effect",
              "status": "tested",
              "note": "iRacing tooltip: min damping at 50, max damping at 0."
            },
            "frontHsReboundDamping": {
              "displayName": "front HS rebound damping",
              "min": 0,
              "max": 50,
              "step": 1,
              "higherValueMeans": "less_effect",
              "status": "tested",
              "note": "iRacing tooltip: min damping at 50, max damping at 0."
            },
            "rearHsReboundDamping": {
              "displayName": "rear HS rebound damping",
              "min": 0,
              "max": 50,
              "step": 1,
              "higherValueMeans": "less_effect",
              "status": "tested",
              "note": "iRacing tooltip: min damping at 50, max damping at 0."
            },
            "frontLsCompDamping": {
              "displayName": "front LS comp damping",
              "min": 0,
              "max": 50,
              "step": 1,
              "higherValueMeans": "less_effect",
              "status": "tested",
              "note": "Assumed same click direction as high-speed damping for this car."
            },
            "rearLsCompDamping": {
              "displayName": "rear LS comp damping",
              "min": 0,
              "max": 50,
              "step": 1,
              "higherValueMeans": "less_effect",
              "status": "tested",
              "note": "Assumed same click direction as high-speed damping for this car."
            },
            "frontLsReboundDamping": {
              "displayName": "front LS rebound damping",
              "min": 0,
              "max": 50,
              "step": 1,
              "higherValueMeans": "less_effect",
              "status": "tested",
              "note": "Assumed same click direction as high-speed damping for this car."
            },
            "rearLsReboundDamping": {
              "displayName": "rear LS rebound damping",
              "min": 0,
              "max": 50,
              "step": 1,
              "higherValueMeans": "less_effect",
              "status": "tested",
              "note": "Assumed same click direction as high-speed damping for this car."
            }
          }
        }
      ]
    }
    """;
    /// <summary>
    /// _lock guards _database, which stays null until the first load and then holds the instance
    /// that every lookup reads.
    /// </summary>
    private readonly object _lock = new();
    private CarSetupSemanticsDatabase? _database;

    /// <summary>
    /// Per-user file in the roaming application data folder; it is read first on load and written
    /// by SaveDatabase, SyncFromUrlAsync and the first-load copy.
    /// </summary>
    public string UserDatabasePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "IxlaRio",
        "SetupAdvisor",
        "car-setup-semantics.json");

    public CarSetupSemanticsDatabase LoadEditableDatabase()
    {
        // Builds a deep copy with new car, alias list and setting objects, so a caller can edit
        // freely and the cache changes only when the copy is passed to SaveDatabase. The version
        // is raised to at least 1, and setting keys become case-insensitive.
        var source = LoadDatabase();
        return new CarSetupSemanticsDatabase
        {
            Version = Math.Max(1, source.Version),
            Cars = source.Cars.Select(car => new CarSetupSemantics
            {
                CarPath = car.CarPath,
                Aliases = car.Aliases.ToList(),
                Settings = car.Settings.ToDictionary(
                    pair => pair.Key,
                    pair => new SetupSettingSemantics
                    {
                        DisplayName = pair.Value.DisplayName,
                        Min = pair.Value.Min,
                        Max = pair.Value.Max,
                        Step = pair.Value.Step,
                        HigherValueMeans = pair.Value.HigherValueMeans,
                        Status = pair.Value.Status,
                        Note = pair.Value.Note
                    }, StringComparer.OrdinalIgnoreCase)
            }).ToList()
        };
    }

    public void SaveDatabase(CarSetupSemanticsDatabase database)
    {
        // The passed instance itself becomes the cache, not a copy, so later changes to it are
        // seen by lookups. LoadDatabase calls this while holding _lock, which works because C#
        // locks are re-entrant on the same thread.
        Directory.CreateDirectory(Path.GetDirectoryName(UserDatabasePath)!);
        var json = JsonSerializer.Serialize(database, JsonOptions);
        File.WriteAllText(UserDatabasePath, json);
        lock (_lock)
        {
            _database = database;
        }
    }

    public string BuildStep(
        SetupSnapshot setup,
        string settingKey,
        int currentValue,
        SetupEffectDirection desiredDirection,
        string fallbackDisplayName,
        int fallbackStep,
        int fallbackMin,
        int fallbackMax)
    {
        // With no matching entry, or with a direction other than more_effect or less_effect, only
        // a text hint with the fallback name is returned, because the sign of the clicks cannot be
        // chosen.
        var semantics = FindSetting(setup.CarPath, settingKey);
        if (semantics is null || !IsKnownDirection(semantics.HigherValueMeans))
        {
            return $"Maak {fallbackDisplayName} {DescribeDirection(desiredDirection)}. Richting onbekend voor deze auto; controleer in iRacing of hoger of lager meer effect betekent.";
        }

        // A range from the entry is used only when Min < Max, rounded inward to whole clicks;
        // otherwise both bounds come from the fallback values. Example: Min 0.5 and Max 49.7 give
        // a range of 1 to 49.
        var min = semantics.Min < semantics.Max ? (int)Math.Ceiling(semantics.Min) : fallbackMin;
        var max = semantics.Max > semantics.Min ? (int)Math.Floor(semantics.Max) : fallbackMax;
        var semanticStep = Math.Max(1, (int)Math.Round(semantics.Step, MidpointRounding.AwayFromZero));
        // Example with the default front HS comp entry (0 to 50, step 1, less_effect), fallback
        // step 2, current value 20 and desired More: a range of 50 yields a step of 3, less_effect
        // flips it to -3, and the text asks to go from 20 to 17.
        var step = BuildRecommendedStep(semanticStep, fallbackStep, max - min);
        var moreEffect = semantics.HigherValueMeans.Equals("more_effect", StringComparison.OrdinalIgnoreCase);
        // When more effect is wanted, the value moves up if higher means more effect and down if
        // it means less; for less effect the directions are reversed.
        var clicks = desiredDirection == SetupEffectDirection.More
            ? moreEffect ? step : -step
            : moreEffect ? -step : step;
        var target = Math.Clamp(currentValue + clicks, min, max);
        // An empty string means the value already sits at the limit in the wanted direction, so
        // there is nothing to recommend.
        if (target == currentValue)
        {
            return string.Empty;
        }

        var displayName = string.IsNullOrWhiteSpace(semantics.DisplayName) ? fallbackDisplayName : semantics.DisplayName;
        return $"Zet {displayName} van {currentValue} naar {target} clicks";
    }

    /// <summary>
    /// Returns a multiple of the setting's own step and at least that step. For ranges of 40 or
    /// more it grows to about 6 % of the range, and for ranges of 25 to 39 to about 5 %. Example:
    /// semantic step 2, fallback 1 and range 50 give minimumClicks 2 and effectiveFallback max(2,
    /// round(3.0)) = 3. Then ticks = round(1.5) = 2, so the result is 4.
    /// </summary>
    private static int BuildRecommendedStep(int semanticStep, int fallbackStep, int range)
    {
        // BuildStep passes a semantic step of at least 1, so fallbackStep only raises
        // effectiveFallback on the next line.
        var minimumClicks = Math.Max(1, semanticStep > 0 ? semanticStep : fallbackStep);
        var effectiveFallback = Math.Max(minimumClicks, fallbackStep);

        if (range >= 40)
        {
            effectiveFallback = Math.Max(effectiveFallback, (int)Math.Round(range * 0.06, MidpointRounding.AwayFromZero));
        }
        else if (range >= 25)
        {
            effectiveFallback = Math.Max(effectiveFallback, (int)Math.Round(range * 0.05, MidpointRounding.AwayFromZero));
        }

        // Rounding to whole ticks of minimumClicks keeps the result on the setting's grid;
        // midpoints round up, so 1.5 becomes 2.
        var ticks = Math.Max(
            1,
            (int)Math.Round(effectiveFallback / (double)minimumClicks, MidpointRounding.AwayFromZero));
        return Math.Max(minimumClicks, ticks * minimumClicks);
    }

    /// <summary>
    /// A blank key or an unknown car gives null. The direct dictionary lookup comes first, and its
    /// case handling depends on the dictionary's comparer.
    /// </summary>
    public SetupSettingSemantics? FindSetting(string carPath, string settingKey)
    {
        if (string.IsNullOrWhiteSpace(settingKey))
        {
            return null;
        }

        var database = LoadDatabase();
        var car = FindCar(database, carPath);
        if (car is null)
        {
            return null;
        }

        if (car.Settings.TryGetValue(settingKey, out var exactMatch))
        {
            return exactMatch;
        }

        // The second pass compares canonical identities, so the key frontHsCompDamping and the
        // display name front HS comp damping both become fronthscompressiondamping and match. The
        // first entry in dictionary order wins.
        var normalizedKey = NormalizeSettingIdentity(settingKey);
        if (string.IsNullOrWhiteSpace(normalizedKey))
        {
            return null;
        }

        foreach (var (key, semantics) in car.Settings)
        {
            if (NormalizeSettingIdentity(key) == normalizedKey ||
                NormalizeSettingIdentity(semantics.DisplayName) == normalizedKey)
            {
                return semantics;
            }
        }

        return null;
    }

    /// <summary>
    /// Downloads a whole database, and only when it parses with at least one car does it store the
    /// received text unchanged as the user file and swap the cache. Invalid JSON or a failed
    /// request throws, while an empty car list returns false and leaves both file and cache
    /// untouched.
    /// </summary>
    public async Task<bool> SyncFromUrlAsync(Uri source, CancellationToken cancellationToken = default)
    {
        using var client = new HttpClient();
        var json = await client.GetStringAsync(source, cancellationToken);
        var parsed = JsonSerializer.Deserialize<CarSetupSemanticsDatabase>(json, JsonOptions);
        if (parsed?.Cars.Count is null or 0)
        {
            return false;
        }

        Directory.CreateDirectory(Path.GetDirectoryName(UserDatabasePath)!);
        await File.WriteAllTextAsync(UserDatabasePath, json, cancellationToken);
        lock (_lock)
        {
            _database = parsed;
        }

        return true;
    }

    /// <summary>
    /// Lookup order: the cached instance, the user file, the bundled file next to the executable,
    /// the same relative path under a SetupAdvisor folder in the working directory, and then the
    /// embedded JSON. The whole sequence runs under _lock, so only one thread loads.
    /// </summary>
    private CarSetupSemanticsDatabase LoadDatabase()
    {
        lock (_lock)
        {
            if (_database is not null)
            {
                return _database;
            }

            _database = ReadDatabase(UserDatabasePath);
            if (_database is not null)
            {
                // A user file that needed corrections is written back, so the correction persists.
                if (ApplyBuiltInCorrections(_database))
                {
                    SaveDatabase(_database);
                }
                return _database;
            }

            var bundledPath = Path.Combine(AppContext.BaseDirectory, BundledRelativePath);
            // The embedded JSON is used only when neither bundled file yields text. A bundled file
            // that reads but does not parse ends in the empty database below.
            var json = ReadRawDatabase(bundledPath)
                       ?? ReadRawDatabase(Path.Combine(Environment.CurrentDirectory, "SetupAdvisor", BundledRelativePath))
                       ?? DefaultDatabaseJson;
            var parsed = Deserialize(json);
            if (parsed is not null)
            {
                // Corrections apply to the parsed copy only, and the user file receives the raw
                // text. A later fresh load reads that file, corrects it and saves it.
                ApplyBuiltInCorrections(parsed);
                // A user file that could not be read is left as it is, so its entries are not lost.
                if (!File.Exists(UserDatabasePath))
                {
                    TryWriteUserDatabase(json);
                }

                _database = parsed;
                return _database;
            }

            // Nothing parsed, so an empty database is cached, and later calls do not retry the
            // files until SaveDatabase or SyncFromUrlAsync replaces it.
            _database = new CarSetupSemanticsDatabase();
            return _database;
        }
    }

    private static CarSetupSemanticsDatabase? ReadDatabase(string path)
    {
        var json = ReadRawDatabase(path);
        return string.IsNullOrWhiteSpace(json) ? null : Deserialize(json);
    }

    /// <summary>
    /// A missing file and an unreadable file both give null, which lets LoadDatabase move on to the
    /// next source.
    /// </summary>
    private static string? ReadRawDatabase(string path)
    {
        if (!File.Exists(path))
        {
            return null;
        }

        try
        {
            return File.ReadAllText(path);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Malformed JSON gives null instead of throwing, so a broken file falls through to the next
    /// source rather than stopping the load.
    /// </summary>
    private static CarSetupSemanticsDatabase? Deserialize(string json)
    {
        try
        {
            return JsonSerializer.Deserialize<CarSetupSemanticsDatabase>(json, JsonOptions);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Write errors are ignored, so loading still succeeds from bundled data when the profile
    /// folder cannot be written.
    /// </summary>
    private void TryWriteUserDatabase(string json)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(UserDatabasePath)!);
            File.WriteAllText(UserDatabasePath, json);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Matches on the normalized car path, on an equal alias, or on any non-empty alias contained
    /// in the requested path; the first car in list order wins. Example: a request for Ligier
    /// JSP320 Evo normalizes to ligierjsp320evo, which contains the alias ligierjsp320.
    /// </summary>
    private static CarSetupSemantics? FindCar(CarSetupSemanticsDatabase database, string? carPath)
    {
        var normalizedCar = Normalize(carPath);
        if (string.IsNullOrWhiteSpace(normalizedCar))
        {
            return null;
        }

        return database.Cars.FirstOrDefault(car =>
            Normalize(car.CarPath) == normalizedCar ||
            car.Aliases.Select(Normalize).Any(alias => alias == normalizedCar || (alias.Length > 0 && normalizedCar.Contains(alias, StringComparison.OrdinalIgnoreCase))));
    }

    /// <summary>
    /// Drops spaces, punctuation and underscores and lowercases the rest. Example: Ligier JS-P320
    /// becomes ligierjsp320.
    /// </summary>
    private static string Normalize(string? value) =>
        string.IsNullOrWhiteSpace(value)
            ? string.Empty
            : new string(value.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();

    /// <summary>
    /// Damping names are rebuilt in a fixed order of position, speed and type, so differing
    /// spellings compare equal; other names return their plain normalized form. Rear wins over
    /// front and hs over ls when both appear, and highspeed itself contains hs.
    /// </summary>
    private static string NormalizeSettingIdentity(string? value)
    {
        var normalized = Normalize(value);
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return string.Empty;
        }

        var front = normalized.Contains("front", StringComparison.OrdinalIgnoreCase);
        var rear = normalized.Contains("rear", StringComparison.OrdinalIgnoreCase);
        var hs = normalized.Contains("hs", StringComparison.OrdinalIgnoreCase) ||
                 normalized.Contains("highspeed", StringComparison.OrdinalIgnoreCase);
        var ls = normalized.Contains("ls", StringComparison.OrdinalIgnoreCase) ||
                 normalized.Contains("lowspeed", StringComparison.OrdinalIgnoreCase);
        var rebound = normalized.Contains("rebound", StringComparison.OrdinalIgnoreCase) ||
                      normalized.Contains("rbd", StringComparison.OrdinalIgnoreCase);
        var compression = normalized.Contains("compression", StringComparison.OrdinalIgnoreCase) ||
                          normalized.Contains("comp", StringComparison.OrdinalIgnoreCase);
        var damping = normalized.Contains("damp", StringComparison.OrdinalIgnoreCase) ||
                      rebound || compression;
        if (!damping)
        {
            return normalized;
        }

        var prefix = rear ? "rear" : front ? "front" : "";
        var speed = hs ? "hs" : ls ? "ls" : "";
        var type = rebound ? "rebound" : compression ? "compression" : "";
        return $"{prefix}{speed}{type}damping";
    }

    private static bool IsKnownDirection(string value) =>
        value.Equals("more_effect", StringComparison.OrdinalIgnoreCase) ||
        value.Equals("less_effect", StringComparison.OrdinalIgnoreCase);

    private static string DescribeDirection(SetupEffectDirection direction) =>
        direction == SetupEffectDirection.More ? "meer" : "minder";

    /// <summary>
    /// Forces a step of 1 on the two high-speed compression settings of any car whose path
    /// normalizes to ligierjsp320. It reports whether any entry changed, so the caller can save.
    /// </summary>
    private static bool ApplyBuiltInCorrections(CarSetupSemanticsDatabase database)
    {
        var changed = false;
        foreach (var car in database.Cars.Where(car => Normalize(car.CarPath) == "ligierjsp320"))
        {
            changed |= CorrectStep(car, "frontHsCompDamping", 1);
            changed |= CorrectStep(car, "rearHsCompDamping", 1);
        }

        return changed;
    }

    /// <summary>
    /// Replaces the entry with a new object that holds the corrected step rather than changing the
    /// existing one. An absent key or an already correct step returns false.
    /// </summary>
    private static bool CorrectStep(CarSetupSemantics car, string settingKey, int step)
    {
        if (!car.Settings.TryGetValue(settingKey, out var semantics))
        {
            return false;
        }

        if (semantics.Step == step)
        {
            return false;
        }

        car.Settings[settingKey] = new SetupSettingSemantics
        {
            DisplayName = semantics.DisplayName,
            Min = semantics.Min,
            Max = semantics.Max,
            Step = step,
            HigherValueMeans = semantics.HigherValueMeans,
            Status = semantics.Status,
            Note = semantics.Note
        };
        return true;
    }
}
