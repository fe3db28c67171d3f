/*
 * Holds a plain list of integer user ids, empty by default, with no lookup logic.
 */
namespace SetupAdvisor.Models;

public sealed class AdminAccessDatabase
{
    public List<int> AdminIracingUserIds { get; init; } = [];
}
