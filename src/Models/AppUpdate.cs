/*
 * JSON shapes for app updates. AppUpdateManifest binds camelCase keys through System.Text.Json
 * attributes, and its string defaults keep missing keys empty rather than null. AppUpdateRelease
 * is a separate required, init-only record that holds a package URL.
 */
using System.Text.Json.Serialization;

namespace SetupAdvisor.Models;

public sealed class AppUpdateManifest
{
    [JsonPropertyName("version")]
    public string Version { get; set; } = string.Empty;

    [JsonPropertyName("packagePath")]
    public string PackagePath { get; set; } = string.Empty;

    [JsonPropertyName("notes")]
    public string Notes { get; set; } = string.Empty;

    [JsonPropertyName("publishedAtUtc")]
    public DateTimeOffset? PublishedAtUtc { get; set; }
}

public sealed class AppUpdateRelease
{
    public required string Version { get; init; }
    public required string PackageUrl { get; init; }
    public DateTimeOffset? PublishedAtUtc { get; init; }
    public string Notes { get; init; } = string.Empty;
}
