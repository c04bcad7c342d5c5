using System.Text.Json;

namespace PinTop;

public class SettingsData
{
    public string Language { get; set; } = "en";
    public string ThemeMode { get; set; } = "auto";
    // MOD_CONTROL | MOD_ALT with the virtual key of T, as RegisterHotKey takes them.
    public uint HotkeyMod { get; set; } = 0x2 | 0x1;
    public uint HotkeyKey { get; set; } = 0x54;
    public string HotkeyText { get; set; } = "Ctrl+Alt+T";
    public bool ShowNotification { get; set; } = true;
    public bool AutoStart { get; set; }
    public List<string> FavoriteProcesses { get; set; } = new();
}

/// <summary>
/// PinTop's settings, kept in settings.json in a PinTop folder under the user's ApplicationData.
/// </summary>
public static class Settings
{
    private static string Dir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PinTop");
    private static string FilePath => Path.Combine(Dir, "settings.json");

    public static SettingsData Data { get; private set; } = new();

    /// <summary>
    /// A missing or unreadable file gives the defaults.
    /// </summary>
    public static void Load()
    {
        try { Data = JsonSerializer.Deserialize<SettingsData>(File.ReadAllText(FilePath)) ?? new(); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { Data = new(); }
    }

    public static void Save()
    {
        Directory.CreateDirectory(Dir);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(Data, new JsonSerializerOptions { WriteIndented = true }));
    }
}
