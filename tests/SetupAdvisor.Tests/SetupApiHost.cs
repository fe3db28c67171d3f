using System.Diagnostics;

namespace SetupAdvisor.Tests;

/// <summary>
/// Starts the stand-in for the program's web API (stubs/SetupApi, built beside the tests) on 127.0.0.1 with a
/// free port and a data folder of its own, and stops it afterwards.
/// </summary>
public sealed class SetupApiHost : IDisposable
{
    private const string ListeningLog = "Now listening on: ";
    private readonly Process _process = new();

    public SetupApiHost()
    {
        var listening = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        _process.StartInfo = new ProcessStartInfo("dotnet")
        {
            ArgumentList = { Path.Combine(AppContext.BaseDirectory, "SetupApi.dll"), "--urls", "http://127.0.0.1:0", "--data", DataFolder },
            RedirectStandardOutput = true
        };
        _process.OutputDataReceived += (_, e) =>
        {
            if (e.Data?.Contains(ListeningLog) == true)
            {
                listening.TrySetResult(e.Data[(e.Data.IndexOf(ListeningLog) + ListeningLog.Length)..].Trim());
            }
        };
        _process.Start();
        _process.BeginOutputReadLine();
        Url = listening.Task.WaitAsync(TimeSpan.FromSeconds(60)).GetAwaiter().GetResult();
    }

    public string DataFolder { get; } = Directory.CreateTempSubdirectory("SetupApi.").FullName;

    /// <summary>
    /// Scheme, host and port, e.g. http://127.0.0.1:41234.
    /// </summary>
    public string Url { get; }

    /// <summary>
    /// What the window's API field holds to use the stand-in.
    /// </summary>
    public string ApiBaseUrl => Url + "/api";

    public string UploadsFolder => Path.Combine(DataFolder, "uploads", "setupadvisor");

    public void Dispose()
    {
        _process.Kill(entireProcessTree: true);
        _process.WaitForExit();
        _process.Dispose();
        Directory.Delete(DataFolder, recursive: true);
    }
}
