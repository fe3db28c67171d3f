/*
 * Provides a license check that never grants access: CheckAsync returns an already completed
 * Denied result without awaiting anything. The text is English only for the language code en in
 * any casing, and Dutch for anything else, including null. StoreLicenseCheckResult carries the
 * outcome, and its two factories fix Allowed to true or false.
 */
namespace SetupAdvisor.Services;

public sealed class StoreLicenseService
{
    public Task<StoreLicenseCheckResult> CheckAsync(string languageCode = "nl", CancellationToken cancellationToken = default)
    {
        var english = string.Equals(languageCode, "en", StringComparison.OrdinalIgnoreCase);
        return Task.FromResult(StoreLicenseCheckResult.Denied(
            english ? "Not a Store build" : "Geen Store build",
            english
                ? "This build uses the Tarvo Labs license check."
                : "Deze build gebruikt de Tarvo Labs licentiecontrole."));
    }
}

public sealed record StoreLicenseCheckResult(
    bool Allowed,
    string Summary,
    string Message)
{
    public static StoreLicenseCheckResult Active(string summary, string message) => new(true, summary, message);

    public static StoreLicenseCheckResult Denied(string summary, string message) => new(false, summary, message);
}
