/*
 * Mutable app settings: license user id and driver name, API base URL and language code, each with
 * a default and Dutch ("nl") as the default language.
 */
namespace SetupAdvisor.Models;

public sealed class SetupAdvisorAppState
{
    public int LicenseIracingUserId { get; set; }
    public string ApiBaseUrl { get; set; } = "https://api.racing-tools.example/api";
    public string LicenseDriverName { get; set; } = string.Empty;
    public string LanguageCode { get; set; } = "nl";
}
