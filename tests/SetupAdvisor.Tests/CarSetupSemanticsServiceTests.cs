using SetupAdvisor.Models;
using SetupAdvisor.Services;

namespace SetupAdvisor.Tests;

[Collection("ApplicationData")]
public class CarSetupSemanticsServiceTests(SetupApiHost api) : IClassFixture<SetupApiHost>
{
    [Fact]
    public async Task PublishedCarIsSyncedAndAdvised_ADatabaseWithoutCarsIsNotTaken()
    {
        // The editor window publishes the loaded database with its edits; the default cars stay in it, so the
        // user database file that other tests read keeps them too.
        var service = new CarSetupSemanticsService();
        var database = service.LoadEditableDatabase();
        database.Cars.Add(new CarSetupSemantics
        {
            CarPath = "standincar",
            Settings = { ["frontArb"] = new SetupSettingSemantics { DisplayName = "front ARB", Max = 10, HigherValueMeans = "more_effect" } }
        });
        var admin = new SetupAdvisorAdminApiService();
        // The address MainWindow.SyncCarSetupDatabaseInternalAsync builds from the API field.
        var endpoint = new Uri(new Uri(api.ApiBaseUrl + "/"), "setupadvisor/car-setup-semantics");

        await admin.PublishCarSetupDatabaseAsync(api.ApiBaseUrl, 4242, database);

        Assert.True(await service.SyncFromUrlAsync(endpoint));
        Assert.Equal("front ARB", service.FindSetting("standincar", "frontArb")?.DisplayName);
        Assert.Equal("Zet front ARB van 5 naar 6 clicks",
            service.BuildStep(new SetupSnapshot { CarPath = "standincar" }, "frontArb", 5, SetupEffectDirection.More, "front arb", 1, 0, 10));

        await admin.PublishCarSetupDatabaseAsync(api.ApiBaseUrl, 4242, new CarSetupSemanticsDatabase { Version = 1 });

        Assert.False(await service.SyncFromUrlAsync(endpoint));
        Assert.NotNull(service.FindSetting("standincar", "frontArb"));
    }
}
