using System.Text.Json;
using System.Text.Json.Serialization;

namespace Eltatra.Core;

/// <summary>
/// The app's own saved state (state.json under Root), apart from any workspace.
/// </summary>
public sealed class AppState
{
    public static string Root =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EltatraPuhuiAI");
    static string FilePath => Path.Combine(Root, "state.json");

    [JsonPropertyName("afterStart")] public string AfterStart { get; set; } = "minimize";
    [JsonPropertyName("workspace")] public string? Workspace { get; set; }
    [JsonPropertyName("channel")] public string Channel { get; set; } = "stable";
    [JsonIgnore] public bool HideToTray => AfterStart == "tray";

    /// <summary>
    /// A missing or unreadable file gives the defaults, so a damaged state never stops the app.
    /// </summary>
    public static AppState Load()
    {
        try { return JsonSerializer.Deserialize<AppState>(File.ReadAllText(FilePath)) ?? new(); }
        catch (Exception) { return new(); }
    }

    public void Save()
    {
        Directory.CreateDirectory(Root);
        MachineIdentity.AtomicWrite(FilePath, JsonSerializer.Serialize(this), overwrite: true);
    }
}
