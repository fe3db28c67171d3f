/*
 * Binds an access-check JSON reply by camelCase key. Defaults make an unfilled response read as
 * not allowed, with reason "not_checked", app "setupadvisor" and user id 0, while driver, expiry,
 * message and link stay null when absent.
 */
using System.Text.Json.Serialization;

namespace SetupAdvisor.Models;

public sealed class SetupAdvisorAccessResponse
{
    [JsonPropertyName("allowed")]
    public bool Allowed { get; set; }

    [JsonPropertyName("reason")]
    public string Reason { get; set; } = "not_checked";

    [JsonPropertyName("app")]
    public string App { get; set; } = "setupadvisor";

    [JsonPropertyName("iracingUserId")]
    public int IracingUserId { get; set; }

    [JsonPropertyName("driverName")]
    public string? DriverName { get; set; }

    [JsonPropertyName("licenseExpiresAt")]
    public DateTimeOffset? LicenseExpiresAt { get; set; }

    [JsonPropertyName("message")]
    public string? Message { get; set; }

    [JsonPropertyName("linkUrl")]
    public string? LinkUrl { get; set; }
}
