/*
 * Persists app state as indented JSON in a per-user application data file.
 */
using System.IO;
using System.Text.Json;
using SetupAdvisor.Models;

namespace SetupAdvisor.Services;

public sealed class SetupAdvisorStateService
{
    private static readonly JsonSerializerOptions SerializerOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    private readonly string _statePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "SSHffb",
        "SetupAdvisor",
        "state.json");

    public SetupAdvisorAppState Load()
    {
        if (!File.Exists(_statePath))
        {
            return new SetupAdvisorAppState();
        }

        // A missing file, unreadable or malformed JSON, or a JSON null all yield a fresh default
        // state, so a corrupt file is silently replaced on the next Save.
        try
        {
            var json = File.ReadAllText(_statePath);
            return JsonSerializer.Deserialize<SetupAdvisorAppState>(json, SerializerOptions) ?? new SetupAdvisorAppState();
        }
        catch
        {
            return new SetupAdvisorAppState();
        }
    }

    public void Save(SetupAdvisorAppState state)
    {
        // Creates the folder on the first save and overwrites the whole file each time.
        Directory.CreateDirectory(Path.GetDirectoryName(_statePath)!);
        var json = JsonSerializer.Serialize(state, SerializerOptions);
        File.WriteAllText(_statePath, json);
    }
}
