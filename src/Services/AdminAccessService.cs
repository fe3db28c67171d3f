/*
 * Stores the admin user ids in a JSON file under the roaming application data folder and answers
 * admin checks from it. Reads go through ReadDatabase, which falls back to an owner-only list when
 * the file is missing or unreadable. Loading and saving normalize the ids the same way, so the
 * owner id is always present.
 */
using System.IO;
using System.Text.Json;
using SetupAdvisor.Models;

namespace SetupAdvisor.Services;

/// <summary>
/// Manages user-based admin access based on iRacing custId values.
/// Example database path: AppData\Roaming\IxlaRio\SetupAdvisor\admin-access.json
/// </summary>
public sealed class AdminAccessService
{
    public static AdminAccessService Current { get; } = new();

    /// <summary>
    /// Web defaults write camelCase property names and match names case-insensitively when reading;
    /// output is indented.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };

    public const int OwnerIracingUserId = 440903;

    public string DatabasePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "IxlaRio", "SetupAdvisor", "admin-access.json");

    public bool IsAdmin(int iracingUserId)
    {
        // The owner check comes first and needs no file read; every other id reads the file again,
        // since nothing is cached.
        if (iracingUserId == OwnerIracingUserId) return true;
        return LoadAdminIds().Contains(iracingUserId);
    }

    public IReadOnlyList<int> LoadAdminIds()
    {
        // For example, a stored [7, 0, 7, -3] becomes [7, 440903]: non-positive ids are dropped,
        // duplicates are removed and the result is sorted ascending.
        return ReadDatabase().AdminIracingUserIds
            .Append(OwnerIracingUserId)
            .Where(id => id > 0)
            .Distinct()
            .OrderBy(id => id)
            .ToList();
    }

    public void SaveAdminIds(IEnumerable<int> adminIds)
    {
        var database = new AdminAccessDatabase
        {
            AdminIracingUserIds = adminIds
                .Append(OwnerIracingUserId)
                .Where(id => id > 0)
                .Distinct()
                .OrderBy(id => id)
                .ToList()
        };

        // The folder must exist before WriteAllText, which replaces any earlier file.
        Directory.CreateDirectory(Path.GetDirectoryName(DatabasePath)!);
        File.WriteAllText(DatabasePath, JsonSerializer.Serialize(database, JsonOptions));
    }

    private AdminAccessDatabase ReadDatabase()
    {
        if (!File.Exists(DatabasePath))
            return new AdminAccessDatabase { AdminIracingUserIds = [OwnerIracingUserId] };

        try
        {
            var database = JsonSerializer.Deserialize<AdminAccessDatabase>(File.ReadAllText(DatabasePath), JsonOptions);
            return database ?? new AdminAccessDatabase { AdminIracingUserIds = [OwnerIracingUserId] };
        }
        catch
        {
            return new AdminAccessDatabase { AdminIracingUserIds = [OwnerIracingUserId] };
        }
    }
}
