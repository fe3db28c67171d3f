using System.Runtime.CompilerServices;

namespace SetupAdvisor.Tests;

internal static class TestEnvironment
{
    // The services keep their files under ApplicationData, which on Linux follows XDG_CONFIG_HOME:
    // the test run gets a folder of its own, so it never touches the user's saved state.
    [ModuleInitializer]
    internal static void UseTemporaryApplicationData()
    {
        var folder = Path.Combine(Path.GetTempPath(), "SetupAdvisor.Tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", folder);
    }
}
