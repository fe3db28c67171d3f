/*
 * Saves and reloads the admin list and expects zero, negative and repeated IDs to be dropped and
 * the owner to be appended each time.
 */
using SetupAdvisor.Services;

namespace SetupAdvisor.Tests;

public class AdminAccessTests
{
    [Fact]
    public void SavedAdminListLoadsCleanAndAnUnreadableFileLeavesOnlyTheOwner()
    {
        var service = new AdminAccessService();
        const int owner = AdminAccessService.OwnerIracingUserId;

        service.SaveAdminIds([7, 0, -3, 7, 12]);
        Assert.Equal([7, 12, owner], service.LoadAdminIds());
        Assert.True(service.IsAdmin(12));

        File.WriteAllText(service.DatabasePath, """{ "adminIracingUserIds": [5, 0, 5, -1] }""");
        Assert.Equal([5, owner], service.LoadAdminIds());

        // When the JSON cannot be parsed, only the owner is left, so ID 5 stops being an admin.
        File.WriteAllText(service.DatabasePath, "{ not json");
        Assert.Equal([owner], service.LoadAdminIds());
        Assert.False(service.IsAdmin(5));
        Assert.True(service.IsAdmin(owner));
    }
}
