/*
 * Publishes a car setup semantics database to an admin endpoint as a PUT of indented JSON,
 * identifying the caller by both a request header and a query parameter.
 */
using System.Globalization;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using SetupAdvisor.Models;

namespace SetupAdvisor.Services;

public sealed class SetupAdvisorAdminApiService
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    public async Task PublishCarSetupDatabaseAsync(string apiBaseUrl, int iracingUserId, CarSetupSemanticsDatabase database, CancellationToken cancellationToken = default)
    {
        if (iracingUserId <= 0)
        {
            throw new InvalidOperationException("Geen geldig iRacing ID bekend voor publicatie.");
        }

        // A new client is made per call; the base address must end with a slash so the relative
        // path below is appended to it rather than replacing its last segment.
        using var client = new HttpClient { BaseAddress = NormalizeApiBase(apiBaseUrl) };
        client.DefaultRequestHeaders.Add("X-SetupAdvisor-Admin-IracingUserId", iracingUserId.ToString(CultureInfo.InvariantCulture));

        var json = JsonSerializer.Serialize(database, JsonOptions);
        using var content = new StringContent(json, Encoding.UTF8, "application/json");
        using var response = await client.PutAsync($"setupadvisor/car-setup-semantics?iracingUserId={iracingUserId}", content, cancellationToken);
        response.EnsureSuccessStatusCode();
    }

    private static Uri NormalizeApiBase(string apiBaseUrl)
    {
        var value = string.IsNullOrWhiteSpace(apiBaseUrl) ? "https://api.sshracing.nl/api/" : apiBaseUrl.Trim();
        if (!value.EndsWith("/", StringComparison.Ordinal))
        {
            value += "/";
        }

        var uri = new Uri(value, UriKind.Absolute);
        // Blank input uses a built-in default base, a host-only address gets /api/, and a
        // non-absolute value makes the Uri constructor throw.
        return string.IsNullOrWhiteSpace(uri.AbsolutePath.Trim('/')) ? new Uri(new Uri(uri.GetLeftPart(UriPartial.Authority)), "/api/") : uri;
    }
}
