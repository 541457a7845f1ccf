/*
 * Backs the settings window of an input method editor. On open it loads the stored settings and
 * user dictionary into the controls, and it writes every later change straight back through
 * AddyStorage. `_settings` and `_allWords` are in-memory copies that the handlers share.
 * `_isLoading` suppresses change handlers while code is filling controls, and `_recordingTarget`
 * turns the window's key handling into shortcut capture until a combination or Esc arrives. The
 * update check fills `_latestUpdateInfo`, which the download and release-page buttons use later.
 * The constructor must call `LoadAll` after `InitializeComponent`, because `LoadAll` writes to the
 * named controls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using AddyIME.App.Models;

namespace AddyIME.App
{
    public partial class SettingsWindow : Window
    {
        /// <summary>
        /// Null means keys are handled normally. "quickAdd" or "settings" means the next valid key
        /// combination replaces that shortcut. It is cleared after recording or on Esc.
        /// </summary>
        private string? _recordingTarget;
        /// <summary>
        /// Holds the last check result that reported an available update. While it is null, the
        /// download button does nothing and the release-page button passes an empty URL.
        /// </summary>
        private UpdateCheckResult? _latestUpdateInfo;
        /// <summary>
        /// Replaced by `LoadAll`. Each handler changes one or more fields here and then saves the
        /// whole object.
        /// </summary>
        private AddySettings _settings = new AddySettings();
        /// <summary>
        /// Cached dictionary in storage order. Add, import and quick-add reload it from storage.
        /// Delete edits it in place and then saves it.
        /// </summary>
        private List<UserWordEntry> _allWords = new List<UserWordEntry>();
        /// <summary>
        /// Starts true, so change handlers that fire while controls are first built or filled by
        /// code return without saving.
        /// </summary>
        private bool _isLoading = true;

        public SettingsWindow()
        {
            InitializeComponent();
            // `Loaded` fires after the constructor has finished, so `LoadAll` has already filled
            // the `_settings` that `ShouldRunAutoCheck` reads.
            this.Loaded += async (_, _) =>
            {
                ThemeManager.ApplyWindowTitleBar(this, ThemeManager.IsCurrentlyDark);
                if (UpdateChecker.ShouldRunAutoCheck(_settings))
                {
                    await RunUpdateCheckAsync(manual: false);
                }
            };
            LoadAll();
        }

        /// <summary>
        /// Each page's visibility follows its own nav button, so the shown page is whichever
        /// buttons are checked.
        /// </summary>
        private void Nav_Checked(object sender, RoutedEventArgs e)
        {
            // `Checked` can fire while the XAML is still being built, before some pages exist.
            // Until all five are non-null, the handler does nothing.
            if (PageHome == null || PageDict == null || PageShortcut == null || PageGeneral == null || PageSystem == null) return;
            PageHome.Visibility = NavHome.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            PageDict.Visibility = NavDict.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            PageGeneral.Visibility = NavGeneral.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            PageShortcut.Visibility = NavShortcut.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            PageSystem.Visibility = NavSystem.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// These handlers only check a nav button. The page swap happens through that button's
        /// `Checked` handler.
        /// </summary>
        private void JumpToDict_Click(object sender, RoutedEventArgs e) => NavDict.IsChecked = true;
        private void JumpToGeneral_Click(object sender, RoutedEventArgs e) => NavGeneral.IsChecked = true;
        private void JumpToShortcut_Click(object sender, RoutedEventArgs e) => NavShortcut.IsChecked = true;

        /// <summary>
        /// Gets the word count from the cached list and the learning counts from storage. The
        /// engine counts as running when at least one process named `AddyIME.Engine` exists.
        /// </summary>
        private void UpdateDashboardStats()
        {
            if (DashWordCountText != null)
            {
                DashWordCountText.Text = $"{_allWords.Count} 語";
            }

            var (phraseCount, bigramCount) = AddyStorage.GetLearningCounts();
            if (DashLearnCountText != null) DashLearnCountText.Text = $"{phraseCount} 件";
            if (DashBigramCountText != null) DashBigramCountText.Text = $"2語連想 {bigramCount} 件 / 標準LM保護";

            var enginePs = System.Diagnostics.Process.GetProcessesByName("AddyIME.Engine");
            bool isEngineRunning = enginePs.Length > 0;
            if (DashEngineStatusText != null) DashEngineStatusText.Text = isEngineRunning ? "稼働中" : "待機中";
            if (SidebarEngineText != null) SidebarEngineText.Text = isEngineRunning ? "● 稼働中" : "○ 待機中";
        }

        /// <summary>
        /// Gives the blue border to the card matching `mode` and the normal border to the others. A
        /// null or empty mode counts as "auto", and any other unknown value highlights no card.
        /// </summary>
        private void UpdateThemeCardHighlight(string? mode)
        {
            var brushBlue = (System.Windows.Media.Brush)Application.Current.Resources["AddyBlueBrush"];
            var brushBorder = (System.Windows.Media.Brush)Application.Current.Resources["AddyBorderBrush"];

            if (ThemeCardAuto != null) ThemeCardAuto.BorderBrush = (mode == "auto" || string.IsNullOrEmpty(mode)) ? brushBlue : brushBorder;
            if (ThemeCardLight != null) ThemeCardLight.BorderBrush = (mode == "light") ? brushBlue : brushBorder;
            if (ThemeCardDark != null) ThemeCardDark.BorderBrush = (mode == "dark") ? brushBlue : brushBorder;
        }

        /// <summary>
        /// The mode is saved before it is applied, so it is already stored if applying it fails.
        /// </summary>
        private void SelectThemeMode(string mode, string label)
        {
            _settings.ThemeMode = mode;
            AddyStorage.SaveSettings(_settings);
            ThemeManager.ApplyTheme(mode);
            UpdateThemeCardHighlight(mode);
            FooterStatusText.Text = $"外観テーマを「{label}」に変更しました。";
        }

        private void ThemeCardAuto_Click(object sender, System.Windows.Input.MouseButtonEventArgs e) => SelectThemeMode("auto", "システム自動");
        private void ThemeCardLight_Click(object sender, System.Windows.Input.MouseButtonEventArgs e) => SelectThemeMode("light", "ライトモード");
        private void ThemeCardDark_Click(object sender, System.Windows.Input.MouseButtonEventArgs e) => SelectThemeMode("dark", "ダークモード");

        /// <summary>
        /// Kills every engine process, waiting up to 1.5 s for each. A failure on one process is
        /// swallowed so the loop still reaches the rest. It then starts the engine exe from this
        /// app's folder with no window.
        /// </summary>
        private void RestartEngine_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var processes = System.Diagnostics.Process.GetProcessesByName("AddyIME.Engine");
                foreach (var p in processes)
                {
                    try { p.Kill(); p.WaitForExit(1500); } catch { }
                }

                // `ProcessPath` can be null. In that case the path stays empty, `File.Exists("")`
                // is false, and nothing is launched.
                string? dir = Path.GetDirectoryName(Environment.ProcessPath);
                string enginePath = string.IsNullOrEmpty(dir) ? "" : Path.Combine(dir, "AddyIME.Engine.exe");
                if (File.Exists(enginePath))
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = enginePath, UseShellExecute = false, CreateNoWindow = true
                    });
                }
                UpdateDashboardStats();
                FooterStatusText.Text = "常駐変換エンジン（AddyIME.Engine.exe）を再起動しました。";
            }
            catch (Exception ex)
            {
                FooterStatusText.Text = "エンジン再起動に失敗しました: " + ex.Message;
            }
        }

        /// <summary>
        /// `_isLoading` must stay true while values are pushed into controls. Otherwise setting
        /// `MaxCandSlider.Value` would run `SettingChanged`, which would read checkboxes not yet
        /// filled and save their stale states over the loaded settings.
        /// </summary>
        private void LoadAll()
        {
            _isLoading = true;
            _settings = AddyStorage.LoadSettings();
            _allWords = AddyStorage.LoadUserDict();

            QuickAddShortcutText.Text = _settings.QuickAddShortcut.Display;
            SettingsShortcutText.Text = _settings.SettingsShortcut.Display;

            MaxCandSlider.Value = _settings.MaxCandidates;
            MaxCandValueText.Text = $"{_settings.MaxCandidates} 件";

            AutoConvertCheck.IsChecked = _settings.AutoConvert;
            AutoDelaySlider.Value = _settings.AutoConvertDelayMs;
            // A delay of 0 gets an "immediate" label. Any other value is shown as the number
            // followed by ms, for example 150 → "150 ms".
            AutoDelayValueText.Text = _settings.AutoConvertDelayMs == 0 ? "0 ms (即時)" : $"{_settings.AutoConvertDelayMs} ms";
            AutoEnglishMixCheck.IsChecked = _settings.AutoEnglishMix;
            AutoCorrectTypoCheck.IsChecked = _settings.AutoCorrectTypo;
            EnableLearningCheck.IsChecked = _settings.EnableLearning;
            EnablePredictionCheck.IsChecked = _settings.EnablePrediction;
            EnableDynamicConvertCheck.IsChecked = _settings.EnableDynamicConvert;
            EnableUndoCommitCheck.IsChecked = _settings.EnableUndoCommit;
            SaveHistoryCheck.IsChecked = _settings.SaveConversionHistory;
            CheckUpdatesCheck.IsChecked = _settings.CheckUpdatesOnStartup;
            CheckPrereleasesCheck.IsChecked = _settings.CheckPrereleases;
            RememberLastCheck.IsChecked = _settings.RememberLastCommitted;
            MsImeFallbackCheck.IsChecked = _settings.UseMsImeFallback;

            // Maps "light" to 1 and "dark" to 2. Any other value, including "auto" or null, maps
            // to 0. These indexes assume the combo's item order.
            ThemeCombo.SelectedIndex = _settings.ThemeMode switch { "light" => 1, "dark" => 2, _ => 0 };
            // Same scheme: "en" maps to 1, "mixed" to 2, and anything else to 0.
            PunctCombo.SelectedIndex = _settings.PunctuationMode switch { "en" => 1, "mixed" => 2, _ => 0 };

            // Folders are refreshed before the grid because `RefreshGrid` reads
            // `FolderFilterCombo.SelectedItem`.
            RefreshFolders();
            RefreshGrid();
            UpdateDashboardStats();
            UpdateThemeCardHighlight(_settings.ThemeMode);

            _isLoading = false;
        }

        /// <summary>
        /// Rebuilds the folder filter with "すべて" (all) first, followed by the folders that occur in
        /// the dictionary. The previous selection is kept only if that folder still exists. For
        /// example, deleting the last word of a folder removes the folder, and the filter falls
        /// back to "すべて".
        /// </summary>
        private void RefreshFolders()
        {
            var folders = AddyStorage.GetFolders(_allWords);
            string current = FolderFilterCombo.SelectedItem as string ?? "すべて";

            var filterOptions = new List<string> { "すべて" };
            filterOptions.AddRange(folders);

            // Replacing `ItemsSource` and `SelectedItem` raises `SelectionChanged`. The guard
            // stops that from refreshing the grid mid-rebuild. Restoring the old value, rather
            // than forcing false, keeps `LoadAll`'s guard in force when `LoadAll` is the caller.
            bool wasLoading = _isLoading;
            _isLoading = true;
            FolderFilterCombo.ItemsSource = filterOptions;
            FolderFilterCombo.SelectedItem = filterOptions.Contains(current) ? current : "すべて";

            // The add form's folder text is captured before `ItemsSource` is replaced and written
            // back afterwards. Blank text becomes the default folder "未分類".
            string currentAdd = string.IsNullOrWhiteSpace(AddFolderCombo.Text) ? "未分類" : AddFolderCombo.Text;
            AddFolderCombo.ItemsSource = folders;
            AddFolderCombo.Text = currentAdd;
            _isLoading = wasLoading;
        }

        /// <summary>
        /// Lists the entries in reverse of list order, so the last entry is at the top. The folder
        /// filter is an exact ordinal match. The search is a case-insensitive substring match on
        /// reading, input key, surface, folder or memo. The LINQ chain is deferred and runs once,
        /// at `ToList`.
        /// </summary>
        private void RefreshGrid()
        {
            // The null-conditional reads allow this to run while `SearchBox` or the combo is still
            // null; both then fall back to no filter.
            string filter = (SearchBox?.Text ?? "").Trim();
            string selectedFolder = FolderFilterCombo?.SelectedItem as string ?? "すべて";

            IEnumerable<UserWordEntry> filtered = _allWords.AsEnumerable().Reverse();

            if (!string.IsNullOrEmpty(selectedFolder) && selectedFolder != "すべて")
            {
                filtered = filtered.Where(w => string.Equals(w.Folder, selectedFolder, StringComparison.Ordinal));
            }
            if (!string.IsNullOrEmpty(filter))
            {
                filtered = filtered.Where(w =>
                    w.Reading.Contains(filter, StringComparison.OrdinalIgnoreCase) ||
                    w.InputKey.Contains(filter, StringComparison.OrdinalIgnoreCase) ||
                    w.Surface.Contains(filter, StringComparison.OrdinalIgnoreCase) ||
                    w.Folder.Contains(filter, StringComparison.OrdinalIgnoreCase) ||
                    w.Memo.Contains(filter, StringComparison.OrdinalIgnoreCase));
            }

            var list = filtered.ToList();
            DictGrid.ItemsSource = list;
            // With "すべて" selected, the total is shown even when a search narrows the grid. With a
            // folder selected, the filtered and total counts are shown, for example "[仕事] 3 / 40
            // 件".
            WordCountText.Text = selectedFolder == "すべて"
                ? $"登録語句: {_allWords.Count} 件"
                : $"[{selectedFolder}] {list.Count} / {_allWords.Count} 件";

            if (DashWordCountText != null)
            {
                DashWordCountText.Text = $"{_allWords.Count} 語";
            }
        }

        /// <summary>
        /// Ignored while loading, so the rebuild in `RefreshFolders` and `LoadAll` triggers no
        /// extra refreshes.
        /// </summary>
        private void FolderFilterCombo_SelectionChanged(object sender, SelectionChangedEventArgs e) { if (!_isLoading) RefreshGrid(); }
        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e) { if (!_isLoading) RefreshGrid(); }

        /// <summary>
        /// Enter in the add form acts as the add button. Marking the event handled stops the key
        /// from being processed further.
        /// </summary>
        private void AddForm_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                e.Handled = true;
                AddWord_Click(sender, e);
            }
        }

        /// <summary>
        /// Requires a surface plus a reading or an input key. After `AddOrPromoteWord`, the list is
        /// reloaded from storage instead of being patched locally, so the grid shows whatever the
        /// storage call actually wrote.
        /// </summary>
        private void AddWord_Click(object sender, RoutedEventArgs e)
        {
            string reading = AddReadingBox.Text.Trim();
            string inputKey = AddKeyBox.Text.Trim();
            string w = AddSurfaceBox.Text.Trim();
            if ((string.IsNullOrWhiteSpace(reading) && string.IsNullOrWhiteSpace(inputKey)) || string.IsNullOrWhiteSpace(w))
            {
                MessageBox.Show("「読み」または「入力キー」と、「追加する語句」を入力してください。", "Addy IME", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The part of speech is the selected item's text. It falls back to "固有名詞" when nothing
            // is selected.
            string pos = (AddPosCombo.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Content?.ToString() ?? "固有名詞";
            string folder = string.IsNullOrWhiteSpace(AddFolderCombo.Text) ? "未分類" : AddFolderCombo.Text.Trim();
            string memo = AddMemoBox.Text.Trim();

            AddyStorage.AddOrPromoteWord(reading, w, pos, memo, inputKey, folder);
            _allWords = AddyStorage.LoadUserDict();
            RefreshFolders();
            RefreshGrid();

            AddReadingBox.Clear();
            AddKeyBox.Clear();
            AddSurfaceBox.Clear();
            AddMemoBox.Clear();
            AddReadingBox.Focus();

            // The footer key is the reading, or the input key when there is no reading. When both
            // exist it becomes "reading / key", for example "あでぃ / addy".
            string dispKey = string.IsNullOrEmpty(reading) ? inputKey : reading;
            if (!string.IsNullOrEmpty(reading) && !string.IsNullOrEmpty(inputKey)) dispKey = reading + " / " + inputKey;
            FooterStatusText.Text = $"[{folder}] 「{dispKey} → {w}」をユーザー辞書に追加しました。";
        }

        /// <summary>
        /// Removes every entry equal to the selection on reading, input key, surface, part of
        /// speech and folder. Memo is not compared, so duplicates that differ only in memo all go.
        /// The whole list is then saved.
        /// </summary>
        private void DeleteWord_Click(object sender, RoutedEventArgs e)
        {
            if (DictGrid.SelectedItem is not UserWordEntry selectedItem)
            {
                MessageBox.Show("削除する語句を選択してください。", "Addy IME", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            _allWords.RemoveAll(x => x.Reading == selectedItem.Reading && x.InputKey == selectedItem.InputKey && x.Surface == selectedItem.Surface && x.PartOfSpeech == selectedItem.PartOfSpeech && x.Folder == selectedItem.Folder);
            AddyStorage.SaveUserDict(_allWords);
            RefreshFolders();
            RefreshGrid();
            FooterStatusText.Text = $"「{selectedItem.Reading} → {selectedItem.Surface}」を削除しました。";
        }

        /// <summary>
        /// Each line is read as tab-separated columns: reading, surface, part of speech, memo,
        /// input key, folder. Missing trailing columns take defaults. For example, "あでぃ\tAddy" is
        /// added with "固有名詞", an empty memo, no key and folder "未分類".
        /// </summary>
        private void ImportTsv_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog { Title = "ユーザー辞書をインポート (TSV / テキスト)", Filter = "TSV / テキスト (*.tsv;*.txt)|*.tsv;*.txt|すべてのファイル (*.*)|*.*" };
            if (dlg.ShowDialog() != true) return;
            int count = 0;
            foreach (var line in File.ReadAllLines(dlg.FileName, Encoding.UTF8))
            {
                // Only each line's end is trimmed, so an empty first column stays; blank and # lines are skipped.
                var trimmed = line.TrimEnd(); if (string.IsNullOrEmpty(trimmed) || trimmed.StartsWith("#")) continue;
                var p = trimmed.Split('\t');
                // Lines with fewer than two columns or a blank surface are skipped and not
                // counted. `count` counts calls made, not entries that turned out new.
                if (p.Length >= 2 && !string.IsNullOrWhiteSpace(p[1]))
                {
                    AddyStorage.AddOrPromoteWord(p[0], p[1], p.Length >= 3 ? p[2] : "固有名詞", p.Length >= 4 ? p[3] : "", p.Length >= 5 ? p[4] : "", p.Length >= 6 ? p[5] : "未分類");
                    count++;
                }
            }
            // The dictionary is reloaded and the UI refreshed once after the loop, not once per
            // line.
            _allWords = AddyStorage.LoadUserDict(); RefreshFolders(); RefreshGrid();
            FooterStatusText.Text = $"{count} 件の語句をインポートしました。";
        }

        /// <summary>
        /// Copies the storage file byte for byte, overwriting any existing file at the chosen path.
        /// </summary>
        private void ExportTsv_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new SaveFileDialog { Title = "ユーザー辞書をエクスポート", FileName = "addy_user_dict.tsv", Filter = "TSV ファイル (*.tsv)|*.tsv|テキスト ファイル (*.txt)|*.txt" };
            if (dlg.ShowDialog() != true) return;
            File.Copy(AddyStorage.UserDictPath, dlg.FileName, true);
            FooterStatusText.Text = "ユーザー辞書をエクスポートしました: " + dlg.FileName;
        }

        /// <summary>
        /// Only arms recording and shows the hint. The capture itself happens in
        /// `Window_PreviewKeyDown`.
        /// </summary>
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

        /// <summary>
        /// `PreviewKeyDown` reaches the window before the focused control. While recording, every
        /// key is marked handled, so none of them reach controls.
        /// </summary>
        private void Window_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (_recordingTarget == null) return;
            e.Handled = true;

            // With Alt held, WPF reports `Key.System` and puts the real key in `SystemKey`. For
            // example, Alt+A arrives as `System` with `SystemKey` A.
            Key key = e.Key == Key.System ? e.SystemKey : e.Key;
            if (key == Key.Escape) { _recordingTarget = null; RecordingHintBanner.Visibility = Visibility.Collapsed; return; }
            // A bare modifier press keeps recording active and waits for a non-modifier key.
            if (key == Key.LeftCtrl || key == Key.RightCtrl || key == Key.LeftShift || key == Key.RightShift || key == Key.LeftAlt || key == Key.RightAlt || key == Key.LWin || key == Key.RWin) return;

            var mods = Keyboard.Modifiers;
            bool ctrl = mods.HasFlag(ModifierKeys.Control);
            bool shift = mods.HasFlag(ModifierKeys.Shift);
            bool alt = mods.HasFlag(ModifierKeys.Alt);
            // At least one of Ctrl, Alt or Shift is required; the Windows key does not count.
            // Recording stays active with a hint.
            if (!ctrl && !alt && !shift) { RecordingHintText.Text = "Ctrl / Alt / Shift のいずれかと組み合わせて指定してください。"; return; }

            // The display text always lists the parts in the order Ctrl, Shift, Alt, then the key,
            // for example "Ctrl+Shift+A".
            int vk = KeyInterop.VirtualKeyFromKey(key);
            var parts = new List<string>(); if (ctrl) parts.Add("Ctrl"); if (shift) parts.Add("Shift"); if (alt) parts.Add("Alt");
            parts.Add(FormatKeyName(key));
            string display = string.Join("+", parts);

            var cfg = new ShortcutConfig { Ctrl = ctrl, Shift = shift, Alt = alt, Vk = vk, Display = display };
            if (_recordingTarget == "quickAdd") { _settings.QuickAddShortcut = cfg; QuickAddShortcutText.Text = display; FooterStatusText.Text = $"語句追加ショートカットを「{display}」に変更しました。"; }
            else if (_recordingTarget == "settings") { _settings.SettingsShortcut = cfg; SettingsShortcutText.Text = display; FooterStatusText.Text = $"IME設定ショートカットを「{display}」に変更しました。"; }

            // The new shortcut is saved immediately, then recording ends and the banner hides.
            AddyStorage.SaveSettings(_settings);
            _recordingTarget = null; RecordingHintBanner.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Digit keys D0–D9 become their digit. For example, D7 gives '0' + 7 = "7". Every other
        /// key uses its enum name, such as "F5" or "NumPad3".
        /// </summary>
        private static string FormatKeyName(Key key)
        {
            if (key >= Key.D0 && key <= Key.D9) return ((char)('0' + (key - Key.D0))).ToString();
            return key.ToString();
        }

        /// <summary>
        /// The defaults come from a fresh `AddySettings`, so they match its initial values. Other
        /// settings are left unchanged.
        /// </summary>
        private void ResetShortcuts_Click(object sender, RoutedEventArgs e)
        {
            var defaults = new AddySettings();
            _settings.QuickAddShortcut = defaults.QuickAddShortcut;
            _settings.SettingsShortcut = defaults.SettingsShortcut;
            AddyStorage.SaveSettings(_settings);
            QuickAddShortcutText.Text = _settings.QuickAddShortcut.Display;
            SettingsShortcutText.Text = _settings.SettingsShortcut.Display;
            FooterStatusText.Text = "ショートカットキーをデフォルトに戻しました。";
        }

        /// <summary>
        /// A single handler serves all input controls. It reads every control each time and saves
        /// the full set, so it does not matter which control raised the event.
        /// </summary>
        private void SettingChanged(object sender, RoutedEventArgs e)
        {
            if (_isLoading) return;
            // The slider's double is truncated: 7.9 becomes 7.
            _settings.MaxCandidates = (int)MaxCandSlider.Value;
            MaxCandValueText.Text = $"{_settings.MaxCandidates} 件";
            // A null `IsChecked` falls back per field. Most fall back to true, and
            // `SaveConversionHistory` falls back to false.
            _settings.AutoConvert = AutoConvertCheck.IsChecked ?? true;
            _settings.AutoConvertDelayMs = (int)AutoDelaySlider.Value;
            AutoDelayValueText.Text = _settings.AutoConvertDelayMs == 0 ? "0 ms (即時)" : $"{_settings.AutoConvertDelayMs} ms";
            _settings.AutoEnglishMix = AutoEnglishMixCheck.IsChecked ?? true;
            _settings.AutoCorrectTypo = AutoCorrectTypoCheck.IsChecked ?? true;
            _settings.EnableLearning = EnableLearningCheck.IsChecked ?? true;
            _settings.EnablePrediction = EnablePredictionCheck.IsChecked ?? true;
            _settings.EnableDynamicConvert = EnableDynamicConvertCheck.IsChecked ?? true;
            _settings.EnableUndoCommit = EnableUndoCommitCheck.IsChecked ?? true;
            _settings.SaveConversionHistory = SaveHistoryCheck.IsChecked ?? false;
            _settings.CheckUpdatesOnStartup = CheckUpdatesCheck.IsChecked ?? true;
            _settings.CheckPrereleases = CheckPrereleasesCheck.IsChecked ?? true;
            _settings.RememberLastCommitted = RememberLastCheck.IsChecked ?? true;
            _settings.UseMsImeFallback = MsImeFallbackCheck.IsChecked ?? true;
            AddyStorage.SaveSettings(_settings);
            FooterStatusText.Text = "入力設定を保存しました。";
        }

        private void ThemeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isLoading) return;
            // The mode comes from the item's `Tag`. An item without a string `Tag` changes
            // nothing.
            if (ThemeCombo.SelectedItem is System.Windows.Controls.ComboBoxItem { Tag: string themeMode })
            {
                _settings.ThemeMode = themeMode;
                AddyStorage.SaveSettings(_settings);
                ThemeManager.ApplyTheme(themeMode);
                UpdateThemeCardHighlight(themeMode);
                FooterStatusText.Text = $"外観テーマを「{((System.Windows.Controls.ComboBoxItem)ThemeCombo.SelectedItem).Content}」に変更しました。";
            }
        }

        private void PunctCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isLoading) return;
            // Works like the theme combo: the item's string `Tag` is stored as the punctuation
            // mode.
            if (PunctCombo.SelectedItem is System.Windows.Controls.ComboBoxItem { Tag: string mode })
            {
                _settings.PunctuationMode = mode;
                AddyStorage.SaveSettings(_settings);
                FooterStatusText.Text = $"句読点スタイルを「{((System.Windows.Controls.ComboBoxItem)PunctCombo.SelectedItem).Content}」に変更しました。";
            }
        }

        private void ClearLearning_Click(object sender, RoutedEventArgs e)
        {
            // The default button is No, so only an explicit Yes clears anything.
            var res = MessageBox.Show("個人の変換学習履歴（learning.tsv / bigram_learning.tsv）をクリアしますか？\n\n※ エンジン内蔵の標準学習データ（addy_lm.bin: 36,586 件）は読み取り専用で保護されており、削除されません。", "個人学習履歴のクリア", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);
            if (res != MessageBoxResult.Yes) return;
            AddyStorage.ClearLearning();
            UpdateDashboardStats();
            FooterStatusText.Text = "個人学習履歴をクリアしました（標準の学習データは保護されています）。";
        }

        private void ClearCandPrefs_Click(object sender, RoutedEventArgs e)
        {
            // Runs without a confirmation prompt.
            AddyStorage.ClearCandPrefs();
            FooterStatusText.Text = "候補ウィンドウの右クリック優先度設定（固定・降格・非表示）をすべてリセットしました。";
        }

        /// <summary>
        /// A manual run disables the check button and reports every outcome in the footer. An
        /// automatic run stays silent on failure and when no update exists, but still shows the
        /// banners when one is found.
        /// </summary>
        private async System.Threading.Tasks.Task RunUpdateCheckAsync(bool manual)
        {
            if (manual)
            {
                CheckUpdateBtn.IsEnabled = false;
                FooterStatusText.Text = "GitHub で最新バージョンを確認しています...";
            }

            var result = await UpdateChecker.CheckLatestAsync(_settings, manual);

            if (manual) CheckUpdateBtn.IsEnabled = true;

            if (!result.Success)
            {
                if (manual) FooterStatusText.Text = string.IsNullOrEmpty(result.ErrorMessage) ? "アップデート確認に失敗しました。" : result.ErrorMessage;
                return;
            }

            if (result.IsUpdateAvailable)
            {
                // Kept so the download and release-page buttons can act on this result later.
                _latestUpdateInfo = result;
                // U+FE0F asks for emoji presentation of the warning sign.
                string prefix = result.IsPrerelease ? "⚠\uFE0F【プレリリース版】" : "";
                string bannerMsg = $"{prefix}Addy IME {result.TagName} が利用可能です（現在: v{UpdateChecker.CurrentVersion}）";
                UpdateBannerText.Text = bannerMsg;
                UpdateBanner.Visibility = Visibility.Visible;

                if (HomeUpdateBannerText != null && HomeUpdateBanner != null)
                {
                    HomeUpdateBannerText.Text = bannerMsg;
                    HomeUpdateBanner.Visibility = Visibility.Visible;
                }

                FooterStatusText.Text = result.IsPrerelease
                    ? $"プレリリース版 Addy IME {result.TagName} が見つかりました（更新前に警告確認が表示されます）。"
                    : $"新しいバージョン Addy IME {result.TagName} が見つかりました。";

                // Only a manual check of a prerelease goes on to confirm and install here. Stable
                // updates wait for the download button.
                if (manual && result.IsPrerelease)
                {
                    if (UpdateChecker.ConfirmPrereleaseInstall(result))
                    {
                        await DownloadAndInstallCoreAsync(result);
                    }
                }
            }
            else
            {
                // Banners are hidden only on a manual check. An automatic check leaves a banner
                // shown earlier as it is.
                if (manual)
                {
                    UpdateBanner.Visibility = Visibility.Collapsed;
                    if (HomeUpdateBanner != null) HomeUpdateBanner.Visibility = Visibility.Collapsed;

                    string preRelNote = result.IsPrerelease ? "（Pre-release）" : "";
                    FooterStatusText.Text = $"Addy IME v{UpdateChecker.CurrentVersion} は最新です（GitHub 最新: {result.TagName}{preRelNote}）。";
                }
            }
        }

        /// <summary>
        /// The download button is disabled for the whole attempt. On failure,
        /// `UpdateChecker.OpenReleasePage` is called with the release URL, and the `finally` block
        /// re-enables the button either way.
        /// </summary>
        private async System.Threading.Tasks.Task DownloadAndInstallCoreAsync(UpdateCheckResult info)
        {
            DownloadUpdateBtn.IsEnabled = false;
            FooterStatusText.Text = $"Addy IME {info.TagName} のインストーラーをダウンロードしています...";
            try
            {
                await UpdateChecker.DownloadAndLaunchInstallerAsync(info);
                FooterStatusText.Text = "インストーラーを起動しました。画面の案内に従って更新してください。";
            }
            catch (Exception ex)
            {
                FooterStatusText.Text = "ダウンロードに失敗しました: " + ex.Message;
                UpdateChecker.OpenReleasePage(info.ReleaseUrl);
            }
            finally
            {
                DownloadUpdateBtn.IsEnabled = true;
            }
        }

        /// <summary>
        /// Async void, as event handlers require. This is the manual path, so failures are shown in
        /// the footer.
        /// </summary>
        private async void CheckUpdateNow_Click(object sender, RoutedEventArgs e) => await RunUpdateCheckAsync(manual: true);

        private async void DownloadUpdate_Click(object sender, RoutedEventArgs e)
        {
            if (_latestUpdateInfo == null) return;
            // Prereleases need confirmation again here, because the banner button can be used
            // without a manual check.
            if (_latestUpdateInfo.IsPrerelease && !UpdateChecker.ConfirmPrereleaseInstall(_latestUpdateInfo))
            {
                FooterStatusText.Text = "プレリリース版のインストールをキャンセルしました。";
                return;
            }
            await DownloadAndInstallCoreAsync(_latestUpdateInfo);
        }

        private void OpenReleasePage_Click(object sender, RoutedEventArgs e) => UpdateChecker.OpenReleasePage(_latestUpdateInfo?.ReleaseUrl ?? "");

        /// <summary>
        /// The file name embeds the current version and a local timestamp in the form
        /// yyyyMMdd_HHmmss.
        /// </summary>
        private void ExportHistory_Click(object sender, RoutedEventArgs e)
        {
            string timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            var dlg = new SaveFileDialog
            {
                Title = "変換履歴レポートをエクスポート",
                FileName = $"AddyIME_History_v{UpdateChecker.CurrentVersion}_{timestamp}.md",
                Filter = "Markdown レポート (*.md)|*.md|JSON データ (*.json)|*.json|TSV データ (*.tsv)|*.tsv"
            };
            if (dlg.ShowDialog() != true) return;

            int count = AddyStorage.ExportConversionHistory(dlg.FileName, _settings);
            FooterStatusText.Text = $"変換履歴 ({count} 件) とバージョン・設定情報をエクスポートしました: {dlg.FileName}";

            // A zero count still writes a report with version and settings information. The
            // message tells the user how to start recording history.
            if (count == 0)
            {
                MessageBox.Show($"現在の変換履歴は 0 件ですが、バージョン・設定情報付きのレポートファイルを出力しました。\n\n履歴を記録するには「変換履歴をローカルに保存する」を ON にして入力してください。", "Addy IME", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private void ClearHistory_Click(object sender, RoutedEventArgs e)
        {
            var res = MessageBox.Show("ローカルに保存されている変換履歴をすべて削除しますか？", "Addy IME", MessageBoxButton.YesNo, MessageBoxImage.Question);
            // Anything but Yes, including closing the box, leaves the history in place.
            if (res == MessageBoxResult.Yes)
            {
                AddyStorage.ClearConversionHistory();
                FooterStatusText.Text = "変換履歴をクリアしました。";
            }
        }

        private void ReregisterTip_Click(object sender, RoutedEventArgs e)
        {
            // Registers the input method for the current user only. The footer reports success or
            // failure from the returned flag.
            bool success = TipRegistrar.RegisterForCurrentUser();
            FooterStatusText.Text = success 
                ? "Windows のキーボードレイアウト一覧 (Win+Space) に Addy IME を登録しました。" 
                : "キーボード一覧への登録に失敗しました。インストーラーから再インストールをお試しください。";
        }

        private void OpenQuickAdd_Click(object sender, RoutedEventArgs e)
        {
            // Opens the dialog modally with empty fields. After it closes, the dictionary is
            // reloaded whether or not anything was added.
            var win = new QuickAddWindow("", "", "") { Owner = this };
            win.ShowDialog();
            _allWords = AddyStorage.LoadUserDict();
            RefreshFolders();
            RefreshGrid();
        }

        private void OpenDataFolder_Click(object sender, RoutedEventArgs e)
        {
            // Opens Explorer at the storage data folder.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = "explorer.exe",
                Arguments = AddyStorage.DataDir,
                UseShellExecute = true
            });
        }

        private void OpenTerms_Click(object sender, RoutedEventArgs e)
        {
            // Opens `TERMS.txt` from the app's base folder in Notepad when it exists. Otherwise a
            // built-in summary is shown in a message box.
            var termsPath = System.IO.Path.Combine(AppContext.BaseDirectory, "TERMS.txt");
            if (File.Exists(termsPath))
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "notepad.exe",
                    Arguments = $"\"{termsPath}\"",
                    UseShellExecute = true
                });
            }
            else
            {
                MessageBox.Show("Addy IME 利用規約\n\n・個人/商用を問わず無償で利用できます。\n・入力内容・ユーザー辞書・変換学習履歴はすべてローカル PC（%LOCALAPPDATA%\\AddyIME）にのみ保存され、外部サーバーへの送信は一切行いません。\n・本ソフトウェアは現状有姿（AS IS）で提供されます。", "Addy IME 利用規約", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
    }
}
