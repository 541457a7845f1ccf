using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using AddyIME.App.Models;
using Microsoft.Win32;

namespace AddyIME.App;

public partial class SettingsWindow : Window
{
    private AddySettings _settings = new();
    private List<UserWordEntry> _allWords = new();
    /// <summary>
    /// Suppresses the SelectionChanged, TextChanged and setting-changed handlers while controls are
    /// being filled from code, so loading values never writes them back or refreshes twice.
    /// </summary>
    private bool _isLoading = true;
    private string? _recordingTarget = null; // "quickAdd" or "settings" or null

    public SettingsWindow()
    {
        InitializeComponent();

        this.Loaded += (_, _) =>
        {
            ThemeManager.ApplyWindowTitleBar(this, ThemeManager.IsCurrentlyDark);
        };

        LoadAll();
    }

    // --- 左ナビ切り替え ---
    private void Nav_Checked(object sender, RoutedEventArgs e)
    {
        // Checked fires while InitializeComponent is still building the tree, before every page
        // field is assigned.
        if (PageDict == null || PageShortcut == null || PageGeneral == null) return;

        PageDict.Visibility = NavDict.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        PageShortcut.Visibility = NavShortcut.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        PageGeneral.Visibility = NavGeneral.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
    }

    private void LoadAll()
    {
        _isLoading = true;
        _settings = AddyStorage.LoadSettings();
        _allWords = AddyStorage.LoadUserDict();

        // ショートカット反映
        QuickAddShortcutText.Text = _settings.QuickAddShortcut.Display;
        SettingsShortcutText.Text = _settings.SettingsShortcut.Display;

        // 入力設定反映
        MaxCandSlider.Value = _settings.MaxCandidates;
        MaxCandValueText.Text = $"{_settings.MaxCandidates} 件";
        AutoConvertCheck.IsChecked = _settings.AutoConvert;
        AutoDelaySlider.Value = _settings.AutoConvertDelayMs;
        AutoDelayValueText.Text = _settings.AutoConvertDelayMs == 0 ? "0 ms (即時)" : $"{_settings.AutoConvertDelayMs} ms";
        AutoEnglishMixCheck.IsChecked = _settings.AutoEnglishMix;
        AutoCorrectTypoCheck.IsChecked = _settings.AutoCorrectTypo;
        EnableLearningCheck.IsChecked = _settings.EnableLearning;
        SaveHistoryCheck.IsChecked = _settings.SaveConversionHistory;
        RememberLastCheck.IsChecked = _settings.RememberLastCommitted;
        MsImeFallbackCheck.IsChecked = _settings.UseMsImeFallback;

        // テーマ切り替え反映
        ThemeCombo.SelectedIndex = _settings.ThemeMode switch
        {
            "light" => 1,
            "dark" => 2,
            _ => 0
        };
        PunctCombo.SelectedIndex = _settings.PunctuationMode switch
        {
            "en" => 1,
            "mixed" => 2,
            _ => 0
        };

        RefreshFolders();
        RefreshGrid();
        _isLoading = false;
    }

    private void RefreshFolders()
    {
        var folders = AddyStorage.GetFolders(_allWords);
        var selected = FolderFilterCombo.SelectedItem as string ?? "すべて";

        var filterList = new List<string> { "すべて" };
        filterList.AddRange(folders);

        // Restores the caller's loading state afterwards instead of clearing it, so calling this
        // from LoadAll keeps handlers muted until LoadAll itself ends.
        bool wasLoading = _isLoading;
        _isLoading = true;
        // Replacing ItemsSource clears the selection and raises SelectionChanged; the flag keeps
        // that from triggering RefreshGrid mid-update.
        FolderFilterCombo.ItemsSource = filterList;
        // Keeps the previous filter when that folder still exists; if its last word was deleted,
        // falls back to "すべて".
        FolderFilterCombo.SelectedItem = filterList.Contains(selected) ? selected : "すべて";

        // フォーム用コンボボックスにもフォルダ一覧を反映
        string currentAddFolder = string.IsNullOrWhiteSpace(AddFolderCombo.Text) ? "未分類" : AddFolderCombo.Text;
        AddFolderCombo.ItemsSource = folders;
        AddFolderCombo.Text = currentAddFolder;

        _isLoading = wasLoading;
    }

    private void RefreshGrid()
    {
        var keyword = (SearchBox?.Text ?? "").Trim();
        var selectedFolder = FolderFilterCombo?.SelectedItem as string ?? "すべて";

        // Reversed so the newest entries, which sit at the end of the list, show first.
        IEnumerable<UserWordEntry> filtered = _allWords.AsEnumerable().Reverse();

        // フォルダで絞り込み
        if (!string.IsNullOrEmpty(selectedFolder) && selectedFolder != "すべて")
        {
            // Folder match is exact and case-sensitive, while the keyword search below ignores
            // case.
            filtered = filtered.Where(w => string.Equals(w.Folder, selectedFolder, StringComparison.Ordinal));
        }

        // キーワードで絞り込み
        if (!string.IsNullOrEmpty(keyword))
        {
            filtered = filtered.Where(w =>
                w.Reading.Contains(keyword, StringComparison.OrdinalIgnoreCase) ||
                w.InputKey.Contains(keyword, StringComparison.OrdinalIgnoreCase) ||
                w.Surface.Contains(keyword, StringComparison.OrdinalIgnoreCase) ||
                w.Folder.Contains(keyword, StringComparison.OrdinalIgnoreCase) ||
                w.Memo.Contains(keyword, StringComparison.OrdinalIgnoreCase)
            );
        }

        var displayList = filtered.ToList();
        DictGrid.ItemsSource = displayList;

        // With the "すべて" filter the count is the whole dictionary even when a keyword narrows the
        // grid; only a folder filter shows "shown / total".
        WordCountText.Text = selectedFolder == "すべて"
            ? $"登録語句: {_allWords.Count} 件"
            : $"[{selectedFolder}] {displayList.Count} / {_allWords.Count} 件";
    }

    private void FolderFilterCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_isLoading) RefreshGrid();
    }

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (!_isLoading) RefreshGrid();
    }

    // --- ユーザー辞書登録・削除 ---

    private void AddForm_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            AddWord_Click(sender, e);
        }
    }

    private void AddWord_Click(object sender, RoutedEventArgs e)
    {
        var reading = AddReadingBox.Text.Trim();
        var key = AddKeyBox.Text.Trim();
        var surface = AddSurfaceBox.Text.Trim();
        var pos = (AddPosCombo.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "固有名詞";
        var folder = string.IsNullOrWhiteSpace(AddFolderCombo.Text) ? "未分類" : AddFolderCombo.Text.Trim();
        var memo = AddMemoBox.Text.Trim();

        // A word needs a surface plus at least one of reading or input key; either lookup route
        // alone is enough.
        if ((string.IsNullOrWhiteSpace(reading) && string.IsNullOrWhiteSpace(key)) || string.IsNullOrWhiteSpace(surface))
        {
            MessageBox.Show("「読み」または「入力キー」と、「追加する語句」を入力してください。", "Addy IME", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        AddyStorage.AddOrPromoteWord(reading, surface, pos, memo, key, folder);
        // Reloaded from storage instead of appended locally, since AddOrPromoteWord may update an
        // existing entry rather than add one.
        _allWords = AddyStorage.LoadUserDict();

        RefreshFolders();
        RefreshGrid();

        AddReadingBox.Clear();
        AddKeyBox.Clear();
        AddSurfaceBox.Clear();
        AddMemoBox.Clear();
        AddReadingBox.Focus();

        var targetDisplay = !string.IsNullOrEmpty(reading) && !string.IsNullOrEmpty(key) ? $"{reading} / {key}" : (string.IsNullOrEmpty(reading) ? key : reading);
        FooterStatusText.Text = $"[{folder}] 「{targetDisplay} → {surface}」をユーザー辞書に追加しました。";
    }

    private void DeleteWord_Click(object sender, RoutedEventArgs e)
    {
        if (DictGrid.SelectedItem is not UserWordEntry entry)
        {
            MessageBox.Show("削除する語句を選択してください。", "Addy IME", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Matches on every identifying field except memo, so all identical duplicates go in one
        // delete.
        _allWords.RemoveAll(x => x.Reading == entry.Reading && x.InputKey == entry.InputKey && x.Surface == entry.Surface && x.PartOfSpeech == entry.PartOfSpeech && x.Folder == entry.Folder);
        AddyStorage.SaveUserDict(_allWords);

        RefreshFolders();
        RefreshGrid();
        FooterStatusText.Text = $"「{entry.Reading} → {entry.Surface}」を削除しました。";
    }

    private void ImportTsv_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "ユーザー辞書をインポート (TSV / テキスト)",
            Filter = "TSV / テキスト (*.tsv;*.txt)|*.tsv;*.txt|すべてのファイル (*.*)|*.*"
        };

        if (dialog.ShowDialog() != true) return;

        int count = 0;
        var lines = File.ReadAllLines(dialog.FileName, System.Text.Encoding.UTF8);
        foreach (var line in lines)
        {
            var trimmed = line.Trim();
            // Lines starting with # are comments; blank lines are skipped too.
            if (string.IsNullOrEmpty(trimmed) || trimmed.StartsWith("#")) continue;

            var parts = trimmed.Split('\t');
            // Lines with an empty surface are dropped silently and are not counted.
            if (parts.Length >= 2 && !string.IsNullOrWhiteSpace(parts[1]))
            {
                // 形式: 読み \t 語句 \t 品詞(任意) \t メモ(任意) \t 入力キー(任意) \t フォルダ(任意)
                string reading = parts[0];
                string surface = parts[1];
                // Missing trailing columns take defaults; for example "さとう\t佐藤" becomes a 固有名詞 in
                // 未分類 with no memo or key.
                string pos = parts.Length >= 3 ? parts[2] : "固有名詞";
                string memo = parts.Length >= 4 ? parts[3] : "";
                string key = parts.Length >= 5 ? parts[4] : "";
                string folder = parts.Length >= 6 ? parts[5] : "未分類";

                AddyStorage.AddOrPromoteWord(reading, surface, pos, memo, key, folder);
                count++;
            }
        }

        _allWords = AddyStorage.LoadUserDict();
        RefreshFolders();
        RefreshGrid();
        FooterStatusText.Text = $"{count} 件の語句をインポートしました。";
    }

    private void ExportTsv_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new SaveFileDialog
        {
            Title = "ユーザー辞書をエクスポート",
            FileName = "addy_user_dict.tsv",
            Filter = "TSV ファイル (*.tsv)|*.tsv|テキスト ファイル (*.txt)|*.txt"
        };

        if (dialog.ShowDialog() != true) return;

        // Copies the stored file byte for byte and overwrites the target, so the export is
        // whatever format the dictionary file is stored in.
        File.Copy(AddyStorage.UserDictPath, dialog.FileName, true);
        FooterStatusText.Text = "ユーザー辞書をエクスポートしました: " + dialog.FileName;
    }

    // --- ショートカットキー記録 ---

    private void RecordQuickAdd_Click(object sender, RoutedEventArgs e)
    {
        _recordingTarget = "quickAdd";
        RecordingHintBanner.Visibility = Visibility.Visible;
        RecordingHintText.Text = "【語句追加ショートカット】新しいキー組み合わせを押してください（例: Ctrl + Shift + A）。Esc でキャンセルします。";
    }

    private void RecordSettings_Click(object sender, RoutedEventArgs e)
    {
        _recordingTarget = "settings";
        RecordingHintBanner.Visibility = Visibility.Visible;
        RecordingHintText.Text = "【IME設定ショートカット】新しいキー組み合わせを押してください（例: Ctrl + Shift + S）。Esc でキャンセルします。";
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (_recordingTarget == null) return;

        // While recording, every key is swallowed, so Enter or typing cannot reach the focused
        // control.
        e.Handled = true;

        // With Alt held, WPF reports Key.System and the actual key sits in SystemKey.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        if (key == Key.Escape)
        {
            _recordingTarget = null;
            RecordingHintBanner.Visibility = Visibility.Collapsed;
            return;
        }

        // 単体の修飾キーは無視
        if (key == Key.LeftCtrl || key == Key.RightCtrl ||
            key == Key.LeftAlt || key == Key.RightAlt ||
            key == Key.LeftShift || key == Key.RightShift ||
            key == Key.LWin || key == Key.RWin)
        {
            return;
        }

        var modifiers = Keyboard.Modifiers;
        bool ctrl = modifiers.HasFlag(ModifierKeys.Control);
        bool shift = modifiers.HasFlag(ModifierKeys.Shift);
        bool alt = modifiers.HasFlag(ModifierKeys.Alt);

        // Windowsキー単体や修飾キーなしの入力は検出外とする（通常のタイピング干渉を防ぐ）
        if (!ctrl && !alt && !shift)
        {
            RecordingHintText.Text = "Ctrl / Alt / Shift のいずれかと組み合わせて指定してください。";
            return;
        }

        int vk = KeyInterop.VirtualKeyFromKey(key);

        var parts = new List<string>();
        if (ctrl) parts.Add("Ctrl");
        if (shift) parts.Add("Shift");
        if (alt) parts.Add("Alt");
        parts.Add(FormatKeyName(key));

        // Parts are always ordered Ctrl, Shift, Alt, key; for example "Ctrl+Shift+A".
        string display = string.Join("+", parts);
        var config = new ShortcutConfig
        {
            Ctrl = ctrl,
            Shift = shift,
            Alt = alt,
            Vk = vk,
            Display = display
        };

        if (_recordingTarget == "quickAdd")
        {
            _settings.QuickAddShortcut = config;
            QuickAddShortcutText.Text = display;
            FooterStatusText.Text = $"語句追加ショートカットを「{display}」に変更しました。";
        }
        else if (_recordingTarget == "settings")
        {
            _settings.SettingsShortcut = config;
            SettingsShortcutText.Text = display;
            FooterStatusText.Text = $"IME設定ショートカットを「{display}」に変更しました。";
        }

        AddyStorage.SaveSettings(_settings);
        _recordingTarget = null;
        RecordingHintBanner.Visibility = Visibility.Collapsed;
    }

    private static string FormatKeyName(Key key)
    {
        // Digit keys are named D0 to D9 in the enum; this turns them into "0" to "9" and leaves
        // other names unchanged.
        if (key >= Key.D0 && key <= Key.D9)
            return ((char)('0' + (key - Key.D0))).ToString();

        return key.ToString();
    }

    private void ResetShortcuts_Click(object sender, RoutedEventArgs e)
    {
        // A fresh AddySettings gives the built-in default shortcuts while every other setting is
        // kept.
        var defaults = new AddySettings();
        _settings.QuickAddShortcut = defaults.QuickAddShortcut;
        _settings.SettingsShortcut = defaults.SettingsShortcut;
        AddyStorage.SaveSettings(_settings);

        QuickAddShortcutText.Text = _settings.QuickAddShortcut.Display;
        SettingsShortcutText.Text = _settings.SettingsShortcut.Display;
        FooterStatusText.Text = "ショートカットキーをデフォルトに戻しました。";
    }

    // --- 入力設定 ---

    private void SettingChanged(object sender, RoutedEventArgs e)
    {
        // One handler for every slider and checkbox: it re-reads all controls and saves the whole
        // settings object.
        if (_isLoading) return;

        _settings.MaxCandidates = (int)MaxCandSlider.Value;
        MaxCandValueText.Text = $"{_settings.MaxCandidates} 件";

        // An indeterminate checkbox counts as on, except conversion history, which is saved only
        // when explicitly checked.
        _settings.AutoConvert = AutoConvertCheck.IsChecked ?? true;
        _settings.AutoConvertDelayMs = (int)AutoDelaySlider.Value;
        AutoDelayValueText.Text = _settings.AutoConvertDelayMs == 0 ? "0 ms (即時)" : $"{_settings.AutoConvertDelayMs} ms";

        _settings.AutoEnglishMix = AutoEnglishMixCheck.IsChecked ?? true;
        _settings.AutoCorrectTypo = AutoCorrectTypoCheck.IsChecked ?? true;
        _settings.EnableLearning = EnableLearningCheck.IsChecked ?? true;
        _settings.SaveConversionHistory = SaveHistoryCheck.IsChecked == true;
        _settings.RememberLastCommitted = RememberLastCheck.IsChecked ?? true;
        _settings.UseMsImeFallback = MsImeFallbackCheck.IsChecked ?? true;

        AddyStorage.SaveSettings(_settings);
        FooterStatusText.Text = "入力設定を保存しました。";
    }

    private void ThemeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isLoading) return;

        var selectedItem = ThemeCombo.SelectedItem as ComboBoxItem;
        if (selectedItem?.Tag is string tag)
        {
            _settings.ThemeMode = tag;
            AddyStorage.SaveSettings(_settings);

            // Applied after saving so the stored mode and the live appearance match.
            ThemeManager.ApplyTheme(tag);
            FooterStatusText.Text = $"外観テーマを「{selectedItem.Content}」に変更しました。";
        }
    }

    private void PunctCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isLoading) return;

        var selectedItem = PunctCombo.SelectedItem as ComboBoxItem;
        if (selectedItem?.Tag is string tag)
        {
            _settings.PunctuationMode = tag;
            AddyStorage.SaveSettings(_settings);
            FooterStatusText.Text = $"句読点スタイルを「{selectedItem.Content}」に変更しました。";
        }
    }

    // --- 履歴・学習 ---

    private void ClearLearning_Click(object sender, RoutedEventArgs e)
    {
        AddyStorage.ClearLearning();
        FooterStatusText.Text = "変換学習履歴をクリアしました。";
    }

    private void ExportHistory_Click(object sender, RoutedEventArgs e)
    {
        var timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
        var dialog = new SaveFileDialog
        {
            Title = "変換履歴レポートをエクスポート",
            FileName = $"AddyIME_History_v{AddyStorage.Version}_{timestamp}.md",
            Filter = "Markdown レポート (*.md)|*.md|JSON データ (*.json)|*.json|TSV データ (*.tsv)|*.tsv"
        };

        if (dialog.ShowDialog() != true) return;

        int count = AddyStorage.ExportConversionHistory(dialog.FileName, _settings);
        FooterStatusText.Text = $"変換履歴 ({count} 件) とバージョン・設定情報をエクスポートしました: {dialog.FileName}";
        // A report is still written when there is no history, so the dialog explains why it is
        // empty.
        if (count == 0)
        {
            MessageBox.Show(
                "現在の変換履歴は 0 件ですが、バージョン・設定情報付きのレポートファイルを出力しました。\n\n" +
                "履歴を記録するには「変換履歴をローカルに保存する」を ON にして入力してください。", 
                "Addy IME", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    private void ClearHistory_Click(object sender, RoutedEventArgs e)
    {
        var result = MessageBox.Show("ローカルに保存されている変換履歴をすべて削除しますか？", "Addy IME", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (result != MessageBoxResult.Yes) return;

        AddyStorage.ClearConversionHistory();
        FooterStatusText.Text = "変換履歴をクリアしました。";
    }

    private void ReregisterTip_Click(object sender, RoutedEventArgs e)
    {
        bool success = TipRegistrar.RegisterForCurrentUser();
        FooterStatusText.Text = success
            ? "Windows のキーボードレイアウト一覧 (Win+Space) に Addy IME を登録しました。"
            : "キーボード一覧への登録に失敗しました。インストーラーから再インストールをお試しください。";
    }

    private void OpenQuickAdd_Click(object sender, RoutedEventArgs e)
    {
        var win = new QuickAddWindow("", "", "");
        win.Owner = this;
        win.ShowDialog();

        // 追記後の最新の辞書・フォルダ情報を再読込してグリッドを更新
        _allWords = AddyStorage.LoadUserDict();
        RefreshFolders();
        RefreshGrid();
    }

    // --- フッター ---

    private void OpenDataFolder_Click(object sender, RoutedEventArgs e)
    {
        Process.Start(new ProcessStartInfo("explorer.exe", AddyStorage.DataDir) { UseShellExecute = true });
    }

    private void OpenTerms_Click(object sender, RoutedEventArgs e)
    {
        var path = Path.Combine(AppContext.BaseDirectory, "TERMS.txt");
        if (File.Exists(path))
        {
            // The path is quoted so a base directory containing spaces is passed to notepad as a
            // single argument.
            Process.Start(new ProcessStartInfo("notepad.exe", $"\"{path}\"") { UseShellExecute = true });
        }
        else
        {
            MessageBox.Show(
                "Addy IME 利用規約\n\n" +
                "・個人/商用を問わず無償で利用できます。\n" +
                "・入力内容・ユーザー辞書・変換学習履歴はすべてローカル PC（%LOCALAPPDATA%\\AddyIME）にのみ保存され、外部サーバーへの送信は一切行いません。\n" +
                "・本ソフトウェアは現状有姿（AS IS）で提供されます。",
                "Addy IME 利用規約", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }
}
