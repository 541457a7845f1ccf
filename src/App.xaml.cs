/*
 * Runs the program's startup: it either handles a one-shot maintenance flag and exits, or opens a
 * window. Two loops read the command line. In the first, --register-tip, --unregister-tip and
 * --check-update each do their job and call Shutdown, and the update check may show a dialog.
 * Otherwise settings and the user dictionary are loaded, the theme is applied and tracked, and the
 * quick-add arguments are parsed. The arguments pick either the quick-add window or the settings
 * window.
 */
using System;
using System.Windows;

namespace AddyIME.App
{
    public partial class App : Application
    {
        private async void Application_Startup(object sender, StartupEventArgs e)
        {
            // --register-tip / --unregister-tip は TIP の登録切り替え
            foreach (var arg in e.Args)
            {
                // The first of these flags found in the argument list wins. Each branch returns
                // right after Shutdown, so no window is ever created on these paths.
                if (arg.Equals("--register-tip", StringComparison.OrdinalIgnoreCase))
                {
                    AddyIME.App.Models.TipRegistrar.RegisterForCurrentUser();
                    Shutdown(0);
                    return;
                }
                if (arg.Equals("--unregister-tip", StringComparison.OrdinalIgnoreCase))
                {
                    AddyIME.App.Models.TipRegistrar.UnregisterForCurrentUser();
                    Shutdown(0);
                    return;
                }
                if (arg.Equals("--check-update", StringComparison.OrdinalIgnoreCase))
                {
                    // 自動更新確認を行い、必要ならインストーラーを起動して終了する。
                    ShutdownMode = ShutdownMode.OnExplicitShutdown;
                    var settingsLocal = AddyIME.App.Models.AddyStorage.LoadSettings();
                    // Whether an automatic check runs at all is decided from the stored settings,
                    // and a skip still ends the process.
                    if (!AddyIME.App.Models.UpdateChecker.ShouldRunAutoCheck(settingsLocal))
                    {
                        Shutdown(0);
                        return;
                    }
                    // Explicit shutdown mode keeps the process alive across this await and the
                    // dialogs below, until one of the Shutdown calls runs.
                    var info = await AddyIME.App.Models.UpdateChecker.CheckLatestAsync(settingsLocal, false);
                    if (info.Success && info.IsUpdateAvailable)
                    {
                        var message = info.IsPrerelease
                            ? $"⚠️ プレリリース版（先行テスト版）Addy IME {info.TagName} が利用可能です（現在: v1.2.0-pre.13）。\n\n" +
                              "【注意】Pre-release は正式版前のテスト版のため、予期しない不具合が含まれる可能性があります。\n\n" +
                              "「はい」: 警告を確認してプレリリース版をダウンロード・更新\n" +
                              "「いいえ」: GitHub リリースページを開く\n" +
                              "「キャンセル」: 今回はスキップ"
                            : $"新しいバージョン Addy IME {info.TagName} が利用可能です（現在: v1.2.0-pre.13）。\n\n" +
                              "「はい」: インストーラーをダウンロードして更新\n" +
                              "「いいえ」: GitHub リリースページを開く\n" +
                              "「キャンセル」: 後で";
                        var icon = info.IsPrerelease ? MessageBoxImage.Warning : MessageBoxImage.Information;
                        var caption = info.IsPrerelease ? "Addy IME プレリリース版アップデート通知" : "Addy IME アップデート通知";
                        // Cancel is the default button, so just confirming the dialog skips the
                        // update.
                        var choice = MessageBox.Show(message, caption,
                            MessageBoxButton.YesNoCancel, icon, MessageBoxResult.Cancel);
                        if (choice == MessageBoxResult.Yes)
                        {
                            // A prerelease needs a second confirmation. If
                            // ConfirmPrereleaseInstall returns false, nothing is downloaded and no
                            // page is opened.
                            if (!info.IsPrerelease ||
                                AddyIME.App.Models.UpdateChecker.ConfirmPrereleaseInstall(info))
                            {
                                try
                                {
                                    await AddyIME.App.Models.UpdateChecker.DownloadAndLaunchInstallerAsync(info);
                                }
                                catch
                                {
                                    // If the download or installer launch throws, the user is sent
                                    // to the release page.
                                    AddyIME.App.Models.UpdateChecker.OpenReleasePage(info.ReleaseUrl);
                                }
                            }
                        }
                        else if (choice == MessageBoxResult.No)
                        {
                            AddyIME.App.Models.UpdateChecker.OpenReleasePage(info.ReleaseUrl);
                        }
                    }
                    // Every update-check outcome ends here, including a failed check (Success
                    // false) or no newer release.
                    Shutdown(0);
                    return;
                }
            }

            // Settings and the user dictionary are loaded before any window is built, so both
            // windows start from stored data.
            var settings = AddyIME.App.Models.AddyStorage.LoadSettings();
            AddyIME.App.Models.AddyStorage.LoadUserDict();

            // テーマ適用
            Models.ThemeManager.ApplyTheme(settings.ThemeMode);

            // Windows テーマ変更の購読（System モード時に Light/Dark 切替を反映）
            Microsoft.Win32.SystemEvents.UserPreferenceChanged += (_, args) =>
            {
                // Only General-category changes are handled. Settings are re-read each time, so
                // the current stored ThemeMode decides whether the system change matters.
                if (args.Category == Microsoft.Win32.UserPreferenceCategory.General)
                {
                    // The work is marshalled onto the UI thread, where WPF resources and windows
                    // must be changed.
                    Dispatcher.Invoke(() =>
                    {
                        var current = AddyIME.App.Models.AddyStorage.LoadSettings();
                        Models.ThemeManager.ApplyTheme(current.ThemeMode);
                    });
                }
            };

            // A value flag given as the last argument has nothing to consume, so its variable
            // keeps this empty default.
            bool isQuickAdd = false;
            string? quickAddReading = "";
            string? quickAddSurface = "";
            string? quickAddKey = "";

            for (int i = 0; i < e.Args.Length; i++)
            {
                var arg = e.Args[i];
                if (arg.Equals("--quick-add", StringComparison.OrdinalIgnoreCase))
                {
                    isQuickAdd = true;
                }
                else if (arg.Equals("--reading", StringComparison.OrdinalIgnoreCase) && i + 1 < e.Args.Length)
                {
                    // The pre-increment consumes the next argument as the value. For example,
                    // "--reading あい --surface 愛" sets reading to あい and surface to 愛, and a
                    // repeated flag keeps its last value.
                    quickAddReading = e.Args[++i];
                }
                else if (arg.Equals("--surface", StringComparison.OrdinalIgnoreCase) && i + 1 < e.Args.Length)
                {
                    quickAddSurface = e.Args[++i];
                }
                else if (arg.Equals("--key", StringComparison.OrdinalIgnoreCase) && i + 1 < e.Args.Length)
                {
                    quickAddKey = e.Args[++i];
                }
            }

            // The reading, surface and key are only used when --quick-add is present; otherwise
            // they are parsed and ignored.
            Window win = isQuickAdd
                ? new QuickAddWindow(quickAddReading, quickAddSurface, quickAddKey)
                : new SettingsWindow();

            // The window is made the application's main window explicitly.
            MainWindow = win;

            // The handler is attached before Show, so it runs once the native window handle exists
            // and the title bar can be styled.
            win.SourceInitialized += (_, _) =>
            {
                Models.ThemeManager.ApplyWindowTitleBar(win, Models.ThemeManager.IsCurrentlyDark);
            };

            win.Show();
            // Activate brings the new window to the foreground after it is shown.
            win.Activate();
        }
    }
}
