using System.IO.Compression;
using SetupAdvisor.Services;

namespace SetupAdvisor.Tests;

public class AppUpdateServiceTests(SetupApiHost api) : IClassFixture<SetupApiHost>
{
    private readonly AppUpdateService _service = new();

    // Publishes a release the way the update feed gets one: its manifest and zip copied into the uploads folder.
    private void Publish(string manifest, string packageEntry)
    {
        File.WriteAllText(Path.Combine(api.UploadsFolder, "latest.json"), manifest);
        var package = Path.Combine(api.UploadsFolder, "SetupAdvisor-1.2.0.zip");
        // ZipFile.Open in Create mode will not overwrite an existing file, and the fixture's
        // folder is shared by every test in the class, so any earlier zip is removed first.
        File.Delete(package);
        using var zip = ZipFile.Open(package, ZipArchiveMode.Create);
        zip.CreateEntry(packageEntry);
    }

    [Fact]
    public async Task GetAvailableUpdateAsync_OffersAHigherPublishedVersionOnly()
    {
        Publish("""{ "version": "1.2.0", "packagePath": "SetupAdvisor-1.2.0.zip", "notes": "Nieuwe build" }""", "SetupAdvisor.exe");

        var release = await _service.GetAvailableUpdateAsync(api.ApiBaseUrl, "1.1.0", CancellationToken.None);

        Assert.NotNull(release);
        Assert.Equal("1.2.0", release.Version);
        Assert.Equal("Nieuwe build", release.Notes);
        // The package URL is the host, the uploads path and the package name, with the version
        // appended as a query value.
        Assert.Equal(api.Url + "/uploads/setupadvisor/SetupAdvisor-1.2.0.zip?v=1.2.0", release.PackageUrl);
        // A published version equal to the current one is not offered.
        Assert.Null(await _service.GetAvailableUpdateAsync(api.ApiBaseUrl, "1.2.0", CancellationToken.None));
    }

    [Fact]
    public async Task MissingOrIncompleteManifestAndPackageWithoutExecutableAreRefused()
    {
        File.Delete(Path.Combine(api.UploadsFolder, "latest.json"));
        Assert.Null(await _service.GetAvailableUpdateAsync(api.ApiBaseUrl, "1.1.0", CancellationToken.None));

        foreach (var manifest in new[] { """{ "packagePath": "SetupAdvisor-1.2.0.zip" }""", """{ "version": "1.2.0" }""" })
        {
            Publish(manifest, "SetupAdvisor.exe");
            var error = await Assert.ThrowsAsync<InvalidOperationException>(
                () => _service.GetAvailableUpdateAsync(api.ApiBaseUrl, "1.1.0", CancellationToken.None));
            Assert.Equal("Update manifest mist verplichte velden.", error.Message);
        }

        // This manifest is valid, so the release is still offered. The missing executable is only
        // found when the package is downloaded.
        Publish("""{ "version": "1.2.0", "packagePath": "SetupAdvisor-1.2.0.zip" }""", "readme.txt");
        var release = await _service.GetAvailableUpdateAsync(api.ApiBaseUrl, "1.1.0", CancellationToken.None);
        var packageError = await Assert.ThrowsAsync<InvalidOperationException>(
            () => _service.DownloadAndPrepareUpdateAsync(release!, CancellationToken.None));
        Assert.Equal("Het updatepakket bevat SetupAdvisor.exe niet.", packageError.Message);
    }
}
