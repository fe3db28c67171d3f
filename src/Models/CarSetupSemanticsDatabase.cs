/*
 * Setup-setting metadata per car. A versioned database lists cars, each with aliases and a
 * settings dictionary whose keys compare case-insensitively. Each setting carries a display name,
 * a Min/Max/Step range and text fields.
 */
namespace SetupAdvisor.Models;

public sealed class CarSetupSemanticsDatabase
{
    public int Version { get; init; }
    public List<CarSetupSemantics> Cars { get; init; } = [];
}

public sealed class CarSetupSemantics
{
    public string CarPath { get; init; } = "";
    public List<string> Aliases { get; init; } = [];
    public Dictionary<string, SetupSettingSemantics> Settings { get; init; } =
        new(StringComparer.OrdinalIgnoreCase);
}

public sealed class SetupSettingSemantics
{
    public string DisplayName { get; init; } = "";
    public double Min { get; init; }
    /// <summary>
    /// Without explicit values, a setting spans 0 to 50 in steps of 1.
    /// </summary>
    public double Max { get; init; } = 50.0;
    public double Step { get; init; } = 1.0;
    public string HigherValueMeans { get; init; } = "unknown";
    public string Status { get; init; } = "draft";
    public string Note { get; init; } = "";
}
