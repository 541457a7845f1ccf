using System.Text.Json.Serialization;

namespace AddyIME.App.Models;

/// <summary>
/// Stored as settings.json in AddyStorage.DataDir. ThemeMode is "auto", "light" or "dark";
/// PunctuationMode is "ja", "en" or "mixed".
/// </summary>
public class AddySettings
{
    [JsonPropertyName("maxCandidates")] public int MaxCandidates { get; set; } = 9;
    [JsonPropertyName("autoConvert")] public bool AutoConvert { get; set; } = true;
    [JsonPropertyName("autoConvertDelayMs")] public int AutoConvertDelayMs { get; set; } = 0;
    [JsonPropertyName("autoEnglishMix")] public bool AutoEnglishMix { get; set; } = true;
    [JsonPropertyName("autoCorrectTypo")] public bool AutoCorrectTypo { get; set; } = true;
    [JsonPropertyName("enableLearning")] public bool EnableLearning { get; set; } = true;
    [JsonPropertyName("enablePrediction")] public bool EnablePrediction { get; set; } = true;
    [JsonPropertyName("enableDynamicConvert")] public bool EnableDynamicConvert { get; set; } = true;
    [JsonPropertyName("enableUndoCommit")] public bool EnableUndoCommit { get; set; } = true;
    [JsonPropertyName("saveConversionHistory")] public bool SaveConversionHistory { get; set; } = false;
    [JsonPropertyName("checkUpdatesOnStartup")] public bool CheckUpdatesOnStartup { get; set; } = true;
    [JsonPropertyName("checkPrereleases")] public bool CheckPrereleases { get; set; } = true;
    [JsonPropertyName("rememberLastCommitted")] public bool RememberLastCommitted { get; set; } = true;
    [JsonPropertyName("useMsImeFallback")] public bool UseMsImeFallback { get; set; } = true;
    [JsonPropertyName("themeMode")] public string ThemeMode { get; set; } = "auto";
    [JsonPropertyName("punctuationMode")] public string PunctuationMode { get; set; } = "ja";
    [JsonPropertyName("lastUpdateCheckUtc")] public string LastUpdateCheckUtc { get; set; } = "";
    [JsonPropertyName("quickAddShortcut")] public ShortcutConfig QuickAddShortcut { get; set; } = new ShortcutConfig();
    [JsonPropertyName("settingsShortcut")] public ShortcutConfig SettingsShortcut { get; set; } = new ShortcutConfig { Vk = 0x53, Display = "Ctrl+Shift+S" };
}
