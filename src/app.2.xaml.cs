using System;
using System.Windows;
using Microsoft.Win32;
using AddyIME.App.Models;

namespace AddyIME.App;

public partial class App : Application
{
    /// <summary>
    /// Registration flags are checked before anything else, so a registration run exits without
    /// loading settings, the dictionary or any window.
    /// </summary>
    private void Application_Startup(object sender, StartupEventArgs e)
    {
        // ---- TSF関連の特殊引数処理 ----
        foreach (var arg in e.Args)
        {
            if (arg.Equals("--register-tip", StringComparison.OrdinalIgnoreCase))
            {
                TipRegistrar.RegisterForCurrentUser();
                // Returning after Shutdown matters: Shutdown only queues the exit, and the rest of
                // startup would still create and show a window.
                Shutdown(0);
                return;
            }
            if (arg.Equals("--unregister-tip", StringComparison.OrdinalIgnoreCase))
            {
                TipRegistrar.UnregisterForCurrentUser();
                Shutdown(0);
                return;
            }
        }

        // ---- 起動時のテーマ適用 ----
        var settings = AddyStorage.LoadSettings();
        // The return value is discarded; it is called only to load the dictionary before a window
        // needs it.
        AddyStorage.LoadUserDict(); // pre-load
        ThemeManager.ApplyTheme(settings.ThemeMode);

        // OS のテーマ変更イベントを購読
        SystemEvents.UserPreferenceChanged += (_, args) =>
        {
            // Theme changes arrive in the General category. Settings are reloaded on each change
            // so a theme mode saved since startup is honoured.
            if (args.Category == Microsoft.Win32.UserPreferenceCategory.General)
            {
                // SystemEvents raises this on a thread other than the UI thread, so theme changes
                // are marshalled to the dispatcher.
                Dispatcher.Invoke(() =>
                {
                    var s = AddyStorage.LoadSettings();
                    ThemeManager.ApplyTheme(s.ThemeMode);
                });
            }
        };

        // ---- 起動モード分岐 ----
        bool isQuickAdd = false;
        string initialReading = "";
        string initialSurface = "";
        string initialKey = "";

        // A value flag given as the last argument, with nothing after it, is ignored and its field
        // stays empty.
        for (int i = 0; i < e.Args.Length; i++)
        {
            var arg = e.Args[i];
            if (arg.Equals("--quick-add", StringComparison.OrdinalIgnoreCase))
            {
                isQuickAdd = true;
            }
            else if (arg.Equals("--reading", StringComparison.OrdinalIgnoreCase) && i + 1 < e.Args.Length)
            {
                // The pre-increment consumes the value, so it is not read again as a flag.
                initialReading = e.Args[++i];
            }
            else if (arg.Equals("--surface", StringComparison.OrdinalIgnoreCase) && i + 1 < e.Args.Length)
            {
                initialSurface = e.Args[++i];
            }
            else if (arg.Equals("--key", StringComparison.OrdinalIgnoreCase) && i + 1 < e.Args.Length)
            {
                initialKey = e.Args[++i];
            }
        }

        Window win;
        if (!isQuickAdd)
        {
            win = new SettingsWindow();
        }
        else
        {
            win = new QuickAddWindow(initialReading, initialSurface, initialKey);
        }

        MainWindow = win;
        // The title bar needs a window handle, which exists only from SourceInitialized on, so it
        // cannot be styled before Show.
        win.SourceInitialized += (_, _) =>
        {
            ThemeManager.ApplyWindowTitleBar(win, ThemeManager.IsCurrentlyDark);
        };

        win.Show();
        win.Activate();
    }
}
