/*
 * Builds the authorize and account-link URLs for a protected-app backend and performs the
 * authorize call. Both URL builders share NormalizeApiBaseUrl and send the user id and the app
 * name, plus an escaped driver name only when it is non-blank; authorize also sends the version.
 * AuthorizeAsync turns a non-success status or a JSON null body into an exception.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json;
using SetupAdvisor.Models;

namespace SetupAdvisor.Services;

public sealed class SetupAdvisorAccessService
{
    public const string ProtectedAppName = "setupadvisor";
    public const string TwitchChannelUrl = "https://www.twitch.tv/drasarix";
    public const string DonateUrl = "https://www.paypal.com/donate/?hosted_button_id=YOUR_HOSTED_BUTTON_ID";

    private static readonly JsonSerializerOptions SerializerOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// One client is kept for the life of the service and reused by every authorize call.
    /// </summary>
    private readonly HttpClient _httpClient = new();

    public async Task<SetupAdvisorAccessResponse> AuthorizeAsync(string apiBaseUrl, int iracingUserId, string driverName, string version, CancellationToken cancellationToken)
    {
        if (iracingUserId <= 0)
        {
            throw new InvalidOperationException("Vul een geldige iRacing User ID in.");
        }

        var uri = BuildAuthorizeUri(apiBaseUrl, iracingUserId, driverName, version);
        using var response = await _httpClient.GetAsync(uri, cancellationToken);
        // Throws HttpRequestException for any non-2xx status before the body is read.
        response.EnsureSuccessStatusCode();

        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
        // Web defaults match property names case-insensitively, using camelCase.
        var access = await JsonSerializer.DeserializeAsync<SetupAdvisorAccessResponse>(stream, SerializerOptions, cancellationToken);
        return access ?? throw new InvalidOperationException("Lege authorize response ontvangen.");
    }

    public string BuildLinkUrl(string apiBaseUrl, int iracingUserId, string driverName)
    {
        var baseUrl = NormalizeApiBaseUrl(apiBaseUrl);
        var query = $"iracingUserId={iracingUserId}&app={ProtectedAppName}";
        if (!string.IsNullOrWhiteSpace(driverName))
        {
            query += $"&driverName={Uri.EscapeDataString(driverName)}";
        }

        return baseUrl + "/sshffb/twitch/link?" + query;
    }

    /// <summary>
    /// UseShellExecute hands the URL to the operating system, which opens it with its default
    /// handler instead of starting it as an executable.
    /// </summary>
    public void OpenBrowser(string url)
    {
        Process.Start(new ProcessStartInfo
        {
            FileName = url,
            UseShellExecute = true
        });
    }

    private string BuildAuthorizeUri(string apiBaseUrl, int iracingUserId, string driverName, string version)
    {
        var baseUrl = NormalizeApiBaseUrl(apiBaseUrl);
        var query = $"iracingUserId={iracingUserId}&app={ProtectedAppName}&version={Uri.EscapeDataString(version)}";
        if (!string.IsNullOrWhiteSpace(driverName))
        {
            query += $"&driverName={Uri.EscapeDataString(driverName)}";
        }

        return baseUrl + "/sshffb/authorize?" + query;
    }

    private static string NormalizeApiBaseUrl(string apiBaseUrl)
    {
        if (string.IsNullOrWhiteSpace(apiBaseUrl))
        {
            throw new InvalidOperationException("Vul een API base URL in.");
        }

        if (!Uri.TryCreate(apiBaseUrl.Trim(), UriKind.Absolute, out var uri))
        {
            throw new InvalidOperationException("API base URL is ongeldig.");
        }

        // A base with no path gets /api on its host, dropping anything after the authority; a base
        // with a path is kept as typed minus trailing slashes, so callers can append paths that
        // start with a slash without doubling it.
        return string.IsNullOrWhiteSpace(uri.AbsolutePath.Trim('/')) ? new Uri(new Uri(uri.GetLeftPart(UriPartial.Authority)), "/api").ToString().TrimEnd('/') : apiBaseUrl.Trim().TrimEnd('/');
    }
}
