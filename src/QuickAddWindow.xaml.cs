/*
 * Provides a small dialog for adding one word to the user dictionary, prefilled from the reading,
 * surface and key given by the caller. The constructor fills the fields and the folder list, and
 * it shows a misconversion banner when the given surface differs from the reading. Enter, or the
 * save button, validates the fields and passes them to AddyStorage.AddOrPromoteWord, then closes.
 * Escape or cancel closes without saving.
 */
using System;
using System.Windows;
using System.Windows.Input;

namespace AddyIME.App
{
    public partial class QuickAddWindow : Window
    {
        public QuickAddWindow(string? initialReading, string? initialSurface, string? initialKey = "")
        {
            InitializeComponent();

            ReadingBox.Text = initialReading ?? "";
            InputKeyBox.Text = initialKey ?? "";

            // The folder list is taken from the folders in the current user dictionary, and the
            // text is preset to the default folder.
            var folders = AddyIME.App.Models.AddyStorage.GetFolders(AddyIME.App.Models.AddyStorage.LoadUserDict());
            FolderCombo.ItemsSource = folders;
            FolderCombo.Text = "未分類";

            // 読みと異なる変換結果が渡された場合、誤変換修正のバナーを表示する
            if (!string.IsNullOrWhiteSpace(initialSurface) && initialSurface != initialReading)
            {
                // For reading あい with surface 愛, the banner reads "愛（読み: あい）". The surface box is
                // left empty for the user to type the correct word.
                MisconvBanner.Visibility = Visibility.Visible;
                MisconvText.Text = initialSurface + "（読み: " + initialReading + "）";
                SurfaceBox.Text = "";
            }

            Loaded += (_, _) =>
            {
                // タイトルバーをテーマに合わせる
                Models.ThemeManager.ApplyWindowTitleBar(this, Models.ThemeManager.IsCurrentlyDark);

                // 読みも入力キーも空なら読みへ、そうでなければ語句へフォーカス
                if (string.IsNullOrWhiteSpace(ReadingBox.Text) && string.IsNullOrWhiteSpace(InputKeyBox.Text))
                    ReadingBox.Focus();
                else
                    SurfaceBox.Focus();
            };
        }

        /// <summary>
        /// Preview handling catches Enter and Escape before the focused text box sees them, so
        /// Enter saves from any field.
        /// </summary>
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape) { e.Handled = true; Close(); }
            else if (e.Key == Key.Enter) { e.Handled = true; SaveWord(); }
        }

        private void Save_Click(object sender, RoutedEventArgs e) => SaveWord();

        /// <summary>
        /// Either a reading or an input key is enough. The surface is always required, and each
        /// failed check focuses the field to fix.
        /// </summary>
        private void SaveWord()
        {
            var reading = ReadingBox.Text.Trim();
            var inputKey = InputKeyBox.Text.Trim();
            var surface = SurfaceBox.Text.Trim();

            if (string.IsNullOrWhiteSpace(reading) && string.IsNullOrWhiteSpace(inputKey))
            {
                ShowError("「日本語の読み」または「入力キー」のどちらかを入力してください。");
                ReadingBox.Focus();
                return;
            }

            if (string.IsNullOrWhiteSpace(surface))
            {
                ShowError("「追加する正しい語句」を入力してください。");
                SurfaceBox.Focus();
                return;
            }

            // If no part-of-speech item is selected, it falls back to 固有名詞. A blank folder falls
            // back to 未分類.
            var pos = (PosCombo.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Content?.ToString() ?? "固有名詞";
            var folder = string.IsNullOrWhiteSpace(FolderCombo.Text) ? "未分類" : FolderCombo.Text.Trim();
            var memo = MemoBox.Text.Trim();

            try
            {
                // The window closes only after a successful save. If the save throws, the window
                // stays open and shows the message.
                AddyIME.App.Models.AddyStorage.AddOrPromoteWord(reading, surface, pos, memo, inputKey, folder);
                Close();
            }
            catch (Exception ex)
            {
                ShowError("保存に失敗しました: " + ex.Message);
            }
        }

        private void ShowError(string msg)
        {
            // One status line is reused for every error, so each new message replaces the previous
            // one.
            StatusText.Text = msg;
            StatusText.Visibility = Visibility.Visible;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e) => Close();

        private void OpenSettings_Click(object sender, RoutedEventArgs e)
        {
            // A new settings window opens with its title bar themed, and then this quick-add
            // window closes.
            var win = new SettingsWindow();
            win.SourceInitialized += (_, _) =>
            {
                Models.ThemeManager.ApplyWindowTitleBar(win, Models.ThemeManager.IsCurrentlyDark);
            };
            win.Show();
            Close();
        }
    }
}
