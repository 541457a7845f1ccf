using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using AddyIME.App.Models;

namespace AddyIME.App;

public partial class QuickAddWindow : Window
{
    public QuickAddWindow(string initialReading, string initialSurface, string initialKey = "")
    {
        InitializeComponent();

        ReadingBox.Text = initialReading ?? "";
        InputKeyBox.Text = initialKey ?? "";

        // フォルダーの選択肢を用意
        var userDict = AddyStorage.LoadUserDict();
        var folders = AddyStorage.GetFolders(userDict);
        FolderCombo.ItemsSource = folders;
        FolderCombo.Text = "未分類";

        // A surface that differs from the reading is treated as a misconversion. The surface box
        // is left empty so the user types the correct word instead of saving the wrong one.
        if (!string.IsNullOrWhiteSpace(initialSurface) && initialSurface != initialReading)
        {
            // 誤変換の場合は警告
            MisconvBanner.Visibility = Visibility.Visible;
            MisconvText.Text = $"{initialSurface}（読み: {initialReading}）";
            SurfaceBox.Text = ""; // 入力を促す
        }

        // Focus and title bar styling wait until Loaded, when the window has a handle and its
        // controls can take focus.
        Loaded += (_, _) =>
        {
            ThemeManager.ApplyWindowTitleBar(this, ThemeManager.IsCurrentlyDark);

            // フォーカス設定: 読みと入力キーが空ならReadingBoxへ、それ以外はSurfaceBoxへ
            if (string.IsNullOrWhiteSpace(ReadingBox.Text) && string.IsNullOrWhiteSpace(InputKeyBox.Text))
                ReadingBox.Focus();
            else
                SurfaceBox.Focus();
        };
    }

    /// <summary>
    /// Handling Enter in the preview phase saves from any field, even before a text box sees the
    /// key.
    /// </summary>
    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            e.Handled = true;
            Close(); // ダイアログを閉じる
        }
        else if (e.Key == Key.Enter)
        {
            e.Handled = true;
            SaveWord(); // 保存実行
        }
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        SaveWord();
    }

    private void SaveWord()
    {
        var reading = ReadingBox.Text.Trim();
        var inputKey = InputKeyBox.Text.Trim();
        var surface = SurfaceBox.Text.Trim();

        // An entry is keyed by its reading or its input key, so at least one must be given. The
        // other may be empty.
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

        // With no part of speech selected, it falls back to the proper noun label.
        var selectedPos = (PosCombo.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "固有名詞";
        // Text is used rather than SelectedItem, so a folder name typed into the combo creates or
        // picks that folder.
        var folder = !string.IsNullOrWhiteSpace(FolderCombo.Text) ? FolderCombo.Text.Trim() : "未分類";
        var memo = MemoBox.Text.Trim();

        try
        {
            // The window closes only after the save succeeds. On failure it stays open with the
            // error shown, so the input is not lost.
            AddyStorage.AddOrPromoteWord(reading, surface, selectedPos, memo, inputKey, folder);
            Close();
        }
        catch (Exception ex)
        {
            ShowError($"保存に失敗しました: {ex.Message}");
        }
    }

    private void ShowError(string msg)
    {
        StatusText.Text = msg;
        StatusText.Visibility = Visibility.Visible;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => Close(); // ダイアログを閉じる

    private void OpenSettings_Click(object sender, RoutedEventArgs e)
    {
        var win = new SettingsWindow();
        win.SourceInitialized += (_, _) =>
        {
            ThemeManager.ApplyWindowTitleBar(win, ThemeManager.IsCurrentlyDark);
        };
        // The settings window is shown before this dialog closes. If it were the other way round,
        // closing the only window could end the app under the default shutdown mode.
        win.Show();
        Close();
    }
}
