/*
 * Saves an app state, reads it back through a new service, then overwrites state.json with broken
 * JSON. After that it expects the default URL, user ID 0, an empty driver name and Dutch.
 */
using SetupAdvisor.Models;
using SetupAdvisor.Services;

namespace SetupAdvisor.Tests;

public class SetupAdvisorStateTests
{
    [Fact]
    public void SavedStateLoadsBackAndACorruptFileGivesTheDefaults()
    {
        new SetupAdvisorStateService().Save(new SetupAdvisorAppState
        {
            ApiBaseUrl = "http://127.0.0.1:5080/api",
            LicenseIracingUserId = 123456,
            LicenseDriverName = "Jan de Vries",
            LanguageCode = "en"
        });

        var state = new SetupAdvisorStateService().Load();
        Assert.Equal(("http://127.0.0.1:5080/api", 123456, "Jan de Vries", "en"),
            (state.ApiBaseUrl, state.LicenseIracingUserId, state.LicenseDriverName, state.LanguageCode));

        // This is the path the service loads from, so the broken JSON is what the next Load reads.
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SSHffb", "SetupAdvisor", "state.json");
        File.WriteAllText(path, "{ \"apiBaseUrl\": ");
        var defaults = new SetupAdvisorAppState();
        state = new SetupAdvisorStateService().Load();
        Assert.Equal((defaults.ApiBaseUrl, 0, "", "nl"), (state.ApiBaseUrl, state.LicenseIracingUserId, state.LicenseDriverName, state.LanguageCode));
    }
}
