using SetupAdvisor.Services;

namespace SetupAdvisor.Tests;

public class SetupAdvisorAccessServiceTests(SetupApiHost api) : IClassFixture<SetupApiHost>
{
    private readonly SetupAdvisorAccessService _service = new();

    [Fact]
    public async Task AuthorizeAsync_IsRefusedByTheStandInAndNeedsAUserIdBeforeAnyRequest()
    {
        var response = await _service.AuthorizeAsync(api.ApiBaseUrl, 4242, "Jan de Vries", "1.0.0", CancellationToken.None);

        Assert.False(response.Allowed);
        Assert.Equal("stand_in_refuses", response.Reason);
        Assert.Equal(4242, response.IracingUserId);
        Assert.Equal("Jan de Vries", response.DriverName);

        // The stand-in would answer a request for user 0 with a refusal: the throw shows none was sent.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(
            () => _service.AuthorizeAsync(api.ApiBaseUrl, 0, "Jan de Vries", "1.0.0", CancellationToken.None));
        Assert.Equal("Vul een geldige iRacing User ID in.", error.Message);
    }

    [Fact]
    public void BuildLinkUrl_CarriesUserAppAndDriverUnderTheApiPath()
    {
        // An API field without a path gets /api, as the authorize call does.
        Assert.Equal(
            "http://127.0.0.1:5080/api/sshffb/twitch/link?iracingUserId=4242&app=setupadvisor&driverName=Jan%20de%20Vries",
            _service.BuildLinkUrl("http://127.0.0.1:5080", 4242, "Jan de Vries"));
    }
}
