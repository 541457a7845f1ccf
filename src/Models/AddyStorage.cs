using System.IO;
using System.Text;
using System.Text.Json;

namespace AddyIME.App.Models;

/// <summary>
/// Reads and writes the app's files in %LOCALAPPDATA%\AddyIME. The learning, candidate preference
/// and history files are written by the conversion engine; this app only reads or deletes them.
/// </summary>
public static class AddyStorage
{
    public static string DataDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AddyIME");
    public static string UserDictPath => Path.Combine(DataDir, "user_dict.tsv");
    private static string SettingsPath => Path.Combine(DataDir, "settings.json");
    private static string HistoryPath => Path.Combine(DataDir, "conversion_history.tsv");
    private static readonly JsonSerializerOptions Indented = new() { WriteIndented = true };

    public static AddySettings LoadSettings()
    {
        try
        {
            return JsonSerializer.Deserialize<AddySettings>(File.ReadAllText(SettingsPath)) ?? new AddySettings();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return new AddySettings();
        }
    }

    public static void SaveSettings(AddySettings settings)
    {
        Directory.CreateDirectory(DataDir);
        File.WriteAllText(SettingsPath, JsonSerializer.Serialize(settings, Indented));
    }

    /// <summary>
    /// Columns are reading, surface, part of speech, memo, input key and folder, the order the
    /// TSV import reads. Only the line's end is trimmed, so an empty reading stays the first column.
    /// A missing file is created empty, so the export and the data folder are there from the first run.
    /// </summary>
    public static List<UserWordEntry> LoadUserDict()
    {
        var words = new List<UserWordEntry>();
        if (!File.Exists(UserDictPath))
        {
            SaveUserDict(words);
            return words;
        }

        foreach (var line in File.ReadAllLines(UserDictPath, Encoding.UTF8))
        {
            var trimmed = line.TrimEnd();
            if (string.IsNullOrEmpty(trimmed) || trimmed.StartsWith('#'))
            {
                continue;
            }

            var p = trimmed.Split('\t');
            if (p.Length >= 2 && !string.IsNullOrWhiteSpace(p[1]))
            {
                words.Add(new UserWordEntry
                {
                    Reading = p[0],
                    Surface = p[1],
                    PartOfSpeech = p.Length >= 3 ? p[2] : "固有名詞",
                    Memo = p.Length >= 4 ? p[3] : "",
                    InputKey = p.Length >= 5 ? p[4] : "",
                    Folder = p.Length >= 6 ? p[5] : "未分類"
                });
            }
        }

        return words;
    }

    public static void SaveUserDict(List<UserWordEntry> words)
    {
        Directory.CreateDirectory(DataDir);
        File.WriteAllLines(UserDictPath, words.Select(w => string.Join('\t', w.Reading, w.Surface, w.PartOfSpeech, w.Memo, w.InputKey, w.Folder)));
    }

    /// <summary>
    /// A word with the same reading, input key and surface is taken out and the new entry goes to
    /// the end, which the dictionary grid lists first.
    /// </summary>
    public static void AddOrPromoteWord(string reading, string surface, string pos, string memo, string inputKey, string folder)
    {
        var words = LoadUserDict();
        words.RemoveAll(w => w.Reading == reading && w.InputKey == inputKey && w.Surface == surface);
        words.Add(new UserWordEntry { Reading = reading, Surface = surface, PartOfSpeech = pos, Memo = memo, InputKey = inputKey, Folder = folder });
        SaveUserDict(words);
    }

    public static List<string> GetFolders(List<UserWordEntry> words) =>
        words.Select(w => w.Folder).Where(f => !string.IsNullOrWhiteSpace(f)).Distinct().Order(StringComparer.Ordinal).ToList();

    public static (int, int) GetLearningCounts() => (CountLines("learning.tsv"), CountLines("bigram_learning.tsv"));

    public static void ClearLearning()
    {
        DeleteDataFile("learning.tsv");
        DeleteDataFile("bigram_learning.tsv");
    }

    public static void ClearCandPrefs() => DeleteDataFile("cand_prefs.tsv");

    public static void ClearConversionHistory() => DeleteDataFile("conversion_history.tsv");

    /// <summary>
    /// Writes the version, export time, settings and every history entry to path as JSON (.json),
    /// TSV under # lines (.tsv) or Markdown (anything else). Returns the number of entries.
    /// </summary>
    public static int ExportConversionHistory(string path, AddySettings settings)
    {
        var lines = File.Exists(HistoryPath) ? File.ReadAllLines(HistoryPath, Encoding.UTF8) : [];
        var entries = lines.Where(l => !string.IsNullOrWhiteSpace(l)).Select(l => l.Split('\t').Concat(["", "", ""]).Take(3).ToArray()).ToList();
        var exportedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        var settingsJson = JsonSerializer.Serialize(settings);
        var sb = new StringBuilder();

        switch (Path.GetExtension(path).ToLowerInvariant())
        {
            case ".json":
                sb.Append(JsonSerializer.Serialize(new
                {
                    appVersion = AddyConstants.AppVersion,
                    exportedAt,
                    settings,
                    history = entries.Select(e => new { time = e[0], reading = e[1], surface = e[2] })
                }, Indented));
                break;
            case ".tsv":
                sb.AppendLine($"# Addy IME v{AddyConstants.AppVersion}");
                sb.AppendLine($"# exportedAt: {exportedAt}");
                sb.AppendLine($"# settings: {settingsJson}");
                sb.AppendLine("# time\treading\tsurface");
                entries.ForEach(e => sb.AppendLine(string.Join('\t', e)));
                break;
            default:
                sb.AppendLine("# Addy IME 変換履歴レポート");
                sb.AppendLine();
                sb.AppendLine($"- バージョン: v{AddyConstants.AppVersion}");
                sb.AppendLine($"- エクスポート日時: {exportedAt}");
                sb.AppendLine($"- 設定: `{settingsJson}`");
                sb.AppendLine();
                sb.AppendLine($"## 変換履歴 ({entries.Count} 件)");
                sb.AppendLine();
                sb.AppendLine("| 日時 | 読み | 変換結果 |");
                sb.AppendLine("| --- | --- | --- |");
                entries.ForEach(e => sb.AppendLine($"| {e[0]} | {e[1]} | {e[2]} |"));
                break;
        }

        File.WriteAllText(path, sb.ToString());
        return entries.Count;
    }

    private static int CountLines(string name)
    {
        var path = Path.Combine(DataDir, name);
        return File.Exists(path) ? File.ReadLines(path).Count(l => !string.IsNullOrWhiteSpace(l)) : 0;
    }

    private static void DeleteDataFile(string name)
    {
        var path = Path.Combine(DataDir, name);
        if (File.Exists(path))
        {
            File.Delete(path);
        }
    }
}
