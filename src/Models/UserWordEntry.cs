namespace AddyIME.App.Models;

/// <summary>
/// One line of user_dict.tsv. Every field is non-null, since the dictionary search calls
/// Contains on each.
/// </summary>
public class UserWordEntry
{
    public string Reading { get; set; } = "";
    public string Surface { get; set; } = "";
    public string PartOfSpeech { get; set; } = "";
    public string Memo { get; set; } = "";
    public string InputKey { get; set; } = "";
    public string Folder { get; set; } = "";
}
