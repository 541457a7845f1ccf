using System.Text.Json;
using AddyIME.App.Models;
using Xunit;

namespace AddyIME.App.Tests;

/// <summary>
/// Each test points LocalApplicationData (XDG_DATA_HOME on Linux) at a fresh temporary folder.
/// </summary>
public class AddyStorageTests : IDisposable
{
    private readonly string _home = Directory.CreateTempSubdirectory("addy-tests-").FullName;

    public AddyStorageTests() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", _home);

    public void Dispose() => Directory.Delete(_home, true);

    private static void WriteDataFile(string name, params string[] lines)
    {
        Directory.CreateDirectory(AddyStorage.DataDir);
        File.WriteAllLines(Path.Combine(AddyStorage.DataDir, name), lines);
    }

    [Fact]
    public void AddOrPromoteWord_MovesARepeatedWordToTheEnd()
    {
        AddyStorage.AddOrPromoteWord("さとう", "佐藤", "人名", "", "", "仕事");
        AddyStorage.AddOrPromoteWord("すずき", "鈴木", "人名", "", "", "友人");
        AddyStorage.AddOrPromoteWord("さとう", "佐藤", "固有名詞", "上司", "", "会社");

        var words = AddyStorage.LoadUserDict();
        Assert.Equal(["鈴木", "佐藤"], words.Select(w => w.Surface));
        Assert.Equal(("固有名詞", "上司", "会社"), (words[1].PartOfSpeech, words[1].Memo, words[1].Folder));
        Assert.Equal(["会社", "友人"], AddyStorage.GetFolders(words));
    }

    [Fact]
    public void LoadUserDict_OnAFreshFolder_LeavesAnEmptyFileToExport()
    {
        Assert.Empty(AddyStorage.LoadUserDict());

        var exported = Path.Combine(_home, "export.tsv");
        File.Copy(AddyStorage.UserDictPath, exported);
        Assert.Empty(File.ReadAllText(exported));
    }

    [Fact]
    public void UserDict_IsStoredInTheImportColumnOrder()
    {
        AddyStorage.SaveUserDict([new UserWordEntry { Reading = "", Surface = "@@", PartOfSpeech = "記号", Memo = "", InputKey = "atat", Folder = "未分類" }]);
        Assert.Equal(["\t@@\t記号\t\tatat\t未分類"], File.ReadAllLines(AddyStorage.UserDictPath));

        var word = Assert.Single(AddyStorage.LoadUserDict());
        Assert.Equal(("", "@@", "atat"), (word.Reading, word.Surface, word.InputKey));

        WriteDataFile("user_dict.tsv", "# comment", "", "さとう\t佐藤", "よみ\t");
        word = Assert.Single(AddyStorage.LoadUserDict());
        Assert.Equal(("さとう", "佐藤", "固有名詞", "", "", "未分類"), (word.Reading, word.Surface, word.PartOfSpeech, word.Memo, word.InputKey, word.Folder));
    }

    [Fact]
    public void Settings_KeepARecordedShortcut_AndAnUnreadableFileGivesDefaults()
    {
        var settings = AddyStorage.LoadSettings();
        settings.QuickAddShortcut = new ShortcutConfig { Ctrl = false, Alt = true, Vk = 0x51, Display = "Shift+Alt+Q" };
        settings.ThemeMode = "dark";
        AddyStorage.SaveSettings(settings);

        var loaded = AddyStorage.LoadSettings();
        Assert.Equal(("Shift+Alt+Q", 0x51, false, true), (loaded.QuickAddShortcut.Display, loaded.QuickAddShortcut.Vk, loaded.QuickAddShortcut.Ctrl, loaded.QuickAddShortcut.Alt));
        Assert.Equal(("dark", "Ctrl+Shift+S"), (loaded.ThemeMode, loaded.SettingsShortcut.Display));

        WriteDataFile("settings.json", "{ not json");
        var defaults = AddyStorage.LoadSettings();
        Assert.Equal(("auto", "Ctrl+Shift+A"), (defaults.ThemeMode, defaults.QuickAddShortcut.Display));
    }

    [Fact]
    public void LearningAndCandidatePreferences_AreCountedAndCleared()
    {
        WriteDataFile("learning.tsv", "a\tA", "", "b\tB");
        WriteDataFile("bigram_learning.tsv", "a b");
        WriteDataFile("cand_prefs.tsv", "a\tA\tpin");
        Assert.Equal((2, 1), AddyStorage.GetLearningCounts());

        AddyStorage.ClearLearning();
        AddyStorage.ClearCandPrefs();
        Assert.Equal((0, 0), AddyStorage.GetLearningCounts());
        Assert.Empty(Directory.GetFiles(AddyStorage.DataDir));
    }

    [Fact]
    public void ConversionHistory_IsExportedInEachFormat_ThenCleared()
    {
        WriteDataFile("conversion_history.tsv", "2026-12-01T10:00:00\tへんかん\t変換", "2026-12-01T10:00:05\tにほん\t日本");
        var settings = new AddySettings { PunctuationMode = "mixed" };
        var dir = AddyStorage.DataDir;

        Assert.Equal(2, AddyStorage.ExportConversionHistory(Path.Combine(dir, "h.md"), settings));
        var md = File.ReadAllText(Path.Combine(dir, "h.md"));
        Assert.Contains(AddyConstants.AppVersion, md);
        Assert.Contains("| 2026-12-01T10:00:05 | にほん | 日本 |", md);

        Assert.Equal(2, AddyStorage.ExportConversionHistory(Path.Combine(dir, "h.json"), settings));
        using (var doc = JsonDocument.Parse(File.ReadAllText(Path.Combine(dir, "h.json"))))
        {
            Assert.Equal(AddyConstants.AppVersion, doc.RootElement.GetProperty("appVersion").GetString());
            Assert.Equal("mixed", doc.RootElement.GetProperty("settings").GetProperty("punctuationMode").GetString());
            Assert.Equal("変換", doc.RootElement.GetProperty("history")[0].GetProperty("surface").GetString());
        }

        Assert.Equal(2, AddyStorage.ExportConversionHistory(Path.Combine(dir, "h.tsv"), settings));
        var tsv = File.ReadAllLines(Path.Combine(dir, "h.tsv"));
        Assert.All(tsv.Take(tsv.Length - 2), l => Assert.StartsWith("#", l));
        Assert.Equal("2026-12-01T10:00:00\tへんかん\t変換", tsv[^2]);

        AddyStorage.ClearConversionHistory();
        Assert.Equal(0, AddyStorage.ExportConversionHistory(Path.Combine(dir, "empty.md"), settings));
        Assert.Contains(AddyConstants.AppVersion, File.ReadAllText(Path.Combine(dir, "empty.md")));
    }
}
