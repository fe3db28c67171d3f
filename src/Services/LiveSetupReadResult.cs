/*
 * Carries the outcome of reading a live setup: success with a snapshot and its source, or failure
 * with an error message.
 */
using SetupAdvisor.Models;

namespace SetupAdvisor.Services;

public sealed class LiveSetupReadResult
{
    /// <summary>
    /// Private, so instances come only from the two factories below, which keep Success consistent
    /// with the fields that are set.
    /// </summary>
    private LiveSetupReadResult(
        bool success,
        SetupSnapshot? setup,
        string? source,
        string? error)
    {
        Success = success;
        Setup = setup;
        Source = source;
        Error = error;
    }

    public bool Success { get; }
    public SetupSnapshot? Setup { get; }
    public string? Source { get; }
    public string? Error { get; }

    public static LiveSetupReadResult FromSuccess(
        SetupSnapshot setup,
        string source)
    {
        return new LiveSetupReadResult(
            success: true,
            setup: setup,
            source: source,
            error: null);
    }

    /// <summary>
    /// Setup and Source stay null here, so callers check Success before reading them.
    /// </summary>
    public static LiveSetupReadResult Failed(string error)
    {
        return new LiveSetupReadResult(
            success: false,
            setup: null,
            source: null,
            error: error);
    }
}
