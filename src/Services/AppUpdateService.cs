/*
 * Checks a fixed manifest path on the API server's host for a newer release and, when asked,
 * downloads and stages it. GetAvailableUpdateAsync builds the manifest address with
 * BuildManifestUri, compares versions and returns a release whose package address carries the
 * version as a query value. DownloadAndPrepareUpdateAsync takes that release, downloads and
 * unpacks the zip into a new temp folder, writes a PowerShell script from BuildUpdateScript and
 * starts it, then returns without waiting. The script waits for this process to end, copies the
 * package over the install folder and starts the executable again.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using SetupAdvisor.Models;

namespace SetupAdvisor.Services;

public sealed class AppUpdateService
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive property matching, so manifest fields
    /// such as version and packagePath bind to the model.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// One client per service instance, used for both the manifest request and the package
    /// download.
    /// </summary>
    private readonly HttpClient _httpClient = new();

    public Uri BuildManifestUri(string apiBaseUrl)
    {
        if (string.IsNullOrWhiteSpace(apiBaseUrl))
        {
            throw new InvalidOperationException("API base URL ontbreekt.");
        }

        if (!Uri.TryCreate(apiBaseUrl.Trim(), UriKind.Absolute, out var apiUri))
        {
            throw new InvalidOperationException("API base URL is ongeldig.");
        }

        // Only scheme, host and port are kept, and any path in the base URL is dropped. Example:
        // an API URL on port 8443 with path /api/v1 is cut back to its scheme, host and port 8443,
        // and the fixed manifest path is appended to that root.
        var baseUri = new Uri(apiUri.GetLeftPart(UriPartial.Authority));
        return new Uri(baseUri, "/uploads/setupadvisor/latest.json");
    }

    public async Task<AppUpdateRelease?> GetAvailableUpdateAsync(
        string apiBaseUrl,
        string currentVersion,
        CancellationToken cancellationToken)
    {
        var manifestUri = BuildManifestUri(apiBaseUrl);
        using var response = await _httpClient.GetAsync(manifestUri, cancellationToken);
        // A missing manifest means no release is published, so it counts as no update rather than
        // an error; any other non-success status throws on the next line.
        if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
        {
            return null;
        }

        response.EnsureSuccessStatusCode();
        var manifest = await response.Content.ReadFromJsonAsync<AppUpdateManifest>(SerializerOptions, cancellationToken)
            ?? throw new InvalidOperationException("Update manifest kon niet worden gelezen.");

        if (string.IsNullOrWhiteSpace(manifest.Version) || string.IsNullOrWhiteSpace(manifest.PackagePath))
        {
            throw new InvalidOperationException("Update manifest mist verplichte velden.");
        }

        // A version string that does not parse becomes 0.0.0, so a broken remote version is not
        // newer than a parsed current version such as 1.0. Example: current 1.4.0 and remote 1.4.1
        // continue; remote 1.4.0 returns null.
        var current = ParseVersionOrDefault(currentVersion);
        var remote = ParseVersionOrDefault(manifest.Version);
        if (remote <= current)
        {
            return null;
        }

        // PackagePath is resolved against the manifest address, so a relative name lands next to
        // latest.json. Example: PackagePath SetupAdvisor.zip and version 1.5.0 give
        // .../uploads/setupadvisor/SetupAdvisor.zip?v=1.5.0.
        var packageUri = AppendVersionQuery(new Uri(manifestUri, manifest.PackagePath), manifest.Version);
        return new AppUpdateRelease
        {
            Version = manifest.Version,
            PackageUrl = packageUri.ToString(),
            Notes = manifest.Notes,
            PublishedAtUtc = manifest.PublishedAtUtc
        };
    }

    public async Task DownloadAndPrepareUpdateAsync(AppUpdateRelease release, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(release);

        // The running executable's path decides both the install folder the script overwrites and
        // the file it restarts.
        var processPath = Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(processPath))
        {
            throw new InvalidOperationException("Kon het huidige executable pad niet bepalen.");
        }

        var installDirectory = Path.GetDirectoryName(processPath);
        if (string.IsNullOrWhiteSpace(installDirectory))
        {
            throw new InvalidOperationException("Kon de installatiemap niet bepalen.");
        }

        // A new GUID folder per call keeps repeated attempts from sharing files; the zip, the
        // extracted package and the script all live under it.
        var tempRoot = Path.Combine(Path.GetTempPath(), "SetupAdvisor", Guid.NewGuid().ToString("N"));
        var zipPath = Path.Combine(tempRoot, "SetupAdvisor.update.zip");
        var extractDirectory = Path.Combine(tempRoot, "package");
        var scriptPath = Path.Combine(tempRoot, "apply-update.ps1");

        Directory.CreateDirectory(tempRoot);

        // A failed step removes the downloaded files again; after a good start the update script
        // cleans up.
        try
        {
            // ResponseHeadersRead lets the body stream to disk instead of being buffered in
            // memory. The block disposes the file stream before extraction, which needs to open
            // the finished zip.
            using (var response = await _httpClient.GetAsync(release.PackageUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken))
            {
                response.EnsureSuccessStatusCode();

                await using var targetStream = File.Create(zipPath);
                await using var sourceStream = await response.Content.ReadAsStreamAsync(cancellationToken);
                await sourceStream.CopyToAsync(targetStream, cancellationToken);
            }

            // The package must hold SetupAdvisor.exe at its root; the extracted tree is later
            // copied file by file over the install folder.
            ZipFile.ExtractToDirectory(zipPath, extractDirectory);

            var sourceExecutablePath = Path.Combine(extractDirectory, "SetupAdvisor.exe");
            if (!File.Exists(sourceExecutablePath))
            {
                throw new InvalidOperationException("Het updatepakket bevat SetupAdvisor.exe niet.");
            }

            // The current process id lets the script wait until this app has exited before it
            // replaces files.
            var script = BuildUpdateScript(
                Environment.ProcessId,
                extractDirectory,
                sourceExecutablePath,
                installDirectory,
                processPath,
                zipPath);

            await File.WriteAllTextAsync(scriptPath, script, Encoding.UTF8, cancellationToken);

            // The script runs hidden with the install folder as working directory. The method
            // returns once the script has started and does not wait for it.
            var startInfo = new ProcessStartInfo
            {
                FileName = "powershell.exe",
                Arguments = $"-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -File \"{scriptPath}\"",
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = installDirectory
            };

            if (Process.Start(startInfo) == null)
            {
                throw new InvalidOperationException("Kon het updateproces niet starten.");
            }
        }
        catch
        {
            // Any failure before the script starts, including a null process, removes the whole
            // temp folder and rethrows the original exception.
            Directory.Delete(tempRoot, recursive: true);
            throw;
        }
    }

    private static string BuildUpdateScript(
        int processId,
        string sourceDirectory,
        string sourceExecutablePath,
        string targetDirectory,
        string executablePath,
        string zipPath)
    {
        // The verbatim interpolated string doubles braces and double quotes so they reach the
        // script as single characters. The script waits up to 240 × 500 ms = 120 seconds for the
        // process to exit and for the target executable to open with exclusive access. Any error
        // is caught by the trap, written to update-error.log in the temp folder, and ends the
        // script with exit code 1.
        return $@"$ErrorActionPreference = 'Stop'
$processId = {processId}
$sourceDirectory = '{EscapeForPowerShell(sourceDirectory)}'
$sourceExecutablePath = '{EscapeForPowerShell(sourceExecutablePath)}'
$targetDirectory = '{EscapeForPowerShell(targetDirectory)}'
$executablePath = '{EscapeForPowerShell(executablePath)}'
$zipPath = '{EscapeForPowerShell(zipPath)}'
$executableName = [System.IO.Path]::GetFileName($executablePath)
$targetExecutablePath = Join-Path $targetDirectory $executableName
$errorLogPath = Join-Path (Split-Path -Parent $sourceDirectory) 'update-error.log'
$updateReady = $false

trap {{
    $_ | Out-File -LiteralPath $errorLogPath -Encoding utf8
    exit 1
}}

for ($attempt = 0; $attempt -lt 240; $attempt++) {{
    if (-not (Get-Process -Id $processId -ErrorAction SilentlyContinue)) {{
        try {{
            if (Test-Path -LiteralPath $targetExecutablePath) {{
                $lockProbe = [System.IO.File]::Open($targetExecutablePath, [System.IO.FileMode]::Open, [System.IO.FileAccess]::ReadWrite, [System.IO.FileShare]::None)
                $lockProbe.Dispose()
            }}

            $updateReady = $true
            break
        }}
        catch {{
        }}
    }}

    Start-Sleep -Milliseconds 500
}}

if (-not $updateReady) {{
    throw ""De bestaande executable bleef vergrendeld en kon niet worden vervangen.""
}}

if (-not (Test-Path -LiteralPath $sourceExecutablePath)) {{
    throw ""Het uitgepakte updatepakket bevat SetupAdvisor.exe niet.""
}}

New-Item -ItemType Directory -Path $targetDirectory -Force | Out-Null
Get-ChildItem -LiteralPath $sourceDirectory -Recurse -File | ForEach-Object {{
    $relativePath = $_.FullName.Substring($sourceDirectory.Length).TrimStart('\')
    $destinationPath = Join-Path $targetDirectory $relativePath
    $destinationDirectory = Split-Path -Parent $destinationPath
    if (-not [string]::IsNullOrWhiteSpace($destinationDirectory)) {{
        New-Item -ItemType Directory -Path $destinationDirectory -Force | Out-Null
    }}

    [System.IO.File]::Copy($_.FullName, $destinationPath, $true)
}}

# Preserve a user's shortcut when it points to a historical versioned filename.
if (-not [string]::Equals($sourceExecutablePath, $targetExecutablePath, [System.StringComparison]::OrdinalIgnoreCase)) {{
    [System.IO.File]::Copy($sourceExecutablePath, $targetExecutablePath, $true)
}}

Start-Process -FilePath $executablePath -WorkingDirectory $targetDirectory
Remove-Item -LiteralPath $zipPath -Force -ErrorAction SilentlyContinue
Remove-Item -LiteralPath $sourceDirectory -Recurse -Force -ErrorAction SilentlyContinue
Remove-Item -LiteralPath $MyInvocation.MyCommand.Path -Force -ErrorAction SilentlyContinue";
    }

    /// <summary>
    /// Single-quoted PowerShell strings treat only the quote itself as special, and a doubled quote
    /// escapes it. Example: C:\Race's Tools is written as 'C:\Race''s Tools'.
    /// </summary>
    private static string EscapeForPowerShell(string value) =>
        value.Replace("'", "''", StringComparison.Ordinal);

    /// <summary>
    /// Unparsable input falls back to 0.0.0 instead of throwing, which lets the comparison in
    /// GetAvailableUpdateAsync continue.
    /// </summary>
    private static Version ParseVersionOrDefault(string version) =>
        Version.TryParse(version, out var parsed) ? parsed : new Version(0, 0, 0);

    private static Uri AppendVersionQuery(Uri uri, string version)
    {
        // Example: a package URI without a query gets ?v=1.5.0, while one that already holds
        // ?token=x gets &v=1.5.0. EscapeDataString encodes characters such as + or spaces in the
        // version.
        var separator = string.IsNullOrWhiteSpace(uri.Query) ? "?" : "&";
        var uriText = uri.ToString();
        return new Uri($"{uriText}{separator}v={Uri.EscapeDataString(version)}");
    }
}
