/*
 * Stores a keyboard shortcut as modifier flags plus a key code, serialized to JSON under short
 * lowercase names.
 */
using System.Text.Json.Serialization;

namespace AddyIME.App.Models;

public class ShortcutConfig
{
    [JsonPropertyName("ctrl")] public bool Ctrl { get; set; } = true;
    [JsonPropertyName("shift")] public bool Shift { get; set; } = true;
    [JsonPropertyName("alt")] public bool Alt { get; set; } = false;
    [JsonPropertyName("vk")] public int Vk { get; set; } = 0x41; // Key A
    /// <summary>
    /// Nothing here derives this text from the other properties, so it must be changed along with
    /// them.
    /// </summary>
    [JsonPropertyName("display")] public string Display { get; set; } = "Ctrl+Shift+A";
}
