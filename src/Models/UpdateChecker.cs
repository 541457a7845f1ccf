/*
 * Queries the GitHub Releases API for recent releases, ranks stable and prerelease tags with a
 * semantic-version comparison, and reports whether one is newer than the running version.
 * CheckLatestAsync uses CompareSemVer, which relies on ParseVersionParts, to pick candidates.
 * After a successfully parsed response it writes a UTC timestamp into the settings, which
 * ShouldRunAutoCheck reads on later startups to limit automatic checks to one per 24 hours. The
 * result it returns supplies the tag, URLs and prerelease flag used by ConfirmPrereleaseInstall
 * and DownloadAndLaunchInstallerAsync. When no installer asset was found, the download step falls
 * back to OpenReleasePage.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Windows;

namespace AddyIME.App.Models;

/// <summary>
/// GitHub Releases API を使用して、最新リリースバージョンの検索・リリースページの表示・インストーラのダウンロードを行う統合エンジン。
/// </summary>
public static class UpdateChecker
{
    /// <summary>
    /// Only this single page of at most 15 releases is fetched, so releases beyond the first 15 the
    /// API returns are never ranked.
    /// </summary>
    private const string ReleasesApiUrl = "https://api.github.com/repos/cyretor/addy-ime/releases?per_page=15";

    public static string CurrentVersion => AddyConstants.AppVersion;

    /// <summary>
    /// アプリ起動時に自動更新チェックを走らせるべきかを判定するプリドケート（最後に起動時チェックした時刻から 24 時間以上経過しているか）。
    /// </summary>
    public static bool ShouldRunAutoCheck(AddySettings settings)
    {
        if (!settings.CheckUpdatesOnStartup)
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(settings.LastUpdateCheckUtc))
        {
            return true;
        }

        // RoundtripKind keeps the UTC kind of the "O"-format stamp written by CheckLatestAsync, so
        // ToUniversalTime does not shift it by the local offset.
        if (DateTime.TryParse(settings.LastUpdateCheckUtc, null, DateTimeStyles.RoundtripKind, out var lastCheckUtc))
        {
            return (DateTime.UtcNow - lastCheckUtc.ToUniversalTime()).TotalHours >= 24;
        }

        // An unparseable stamp is treated like a missing one, so the check runs.
        return true;
    }

    /// <summary>
    /// バージョン文字列（例: "1.1.0", "1.2.0-pre.6"）を比較します。戻り値: 1 (a > b), 0 (a == b), -1 (a < b)
    /// </summary>
    public static int CompareSemVer(string a, string b)
    {
        var (mainA, preA) = ParseVersionParts(a);
        var (mainB, preB) = ParseVersionParts(b);

        // ParseVersionParts always returns three numbers, so indexing 0 to 2 is in range. For
        // example, "1.2.0" vs "1.10.0" stops at index 1 with 2 < 10 and returns -1.
        for (var i = 0; i < 3; i++)
        {
            if (mainA[i] != mainB[i])
            {
                return mainA[i].CompareTo(mainB[i]);
            }
        }

        // Only reached when major, minor and patch are all equal. A version without a prerelease
        // part then outranks one that has it.
        if (preA.Length == 0 && preB.Length == 0)
        {
            return 0;
        }

        if (preA.Length == 0)
        {
            return 1; // 正式版 a > pre-release b
        }

        if (preB.Length == 0)
        {
            return -1; // pre-release a < 正式版 b
        }

        var maxLen = Math.Max(preA.Length, preB.Length);
        // Identifiers are compared pairwise. For "1.2.0-pre.6" vs "1.2.0-pre.10", "pre" equals
        // "pre", then 6 < 10 numerically gives -1. A plain string compare would have put "10"
        // first. "pre" vs "pre.1" runs out on the left side and returns -1.
        for (var i = 0; i < maxLen; i++)
        {
            if (i >= preA.Length)
            {
                return -1; // pre-release として長さが足りない場合は a < b
            }

            if (i >= preB.Length)
            {
                return 1;
            }

            var crossNum = int.TryParse(preA[i], out var numA);
            var crossNumB = int.TryParse(preB[i], out var numB);

            if (crossNum && crossNumB)
            {
                if (numA != numB)
                {
                    return numA.CompareTo(numB);
                }
            }
            else
            {
                // If either identifier is non-numeric, ordinal case-insensitive ordering decides.
                // This result may be any negative or positive number, and the callers in this
                // class only test its sign.
                var strCompare = string.Compare(preA[i], preB[i], StringComparison.OrdinalIgnoreCase);
                if (strCompare != 0)
                {
                    return strCompare;
                }
            }
        }

        return 0;
    }

    /// <summary>
    /// バージョン文字列をメジャー/マイナー/パッチ番号と pre-release 識別子のタプルにパースします。
    /// </summary>
    internal static (int[] MainParts, string[] PreReleaseIds) ParseVersionParts(string raw)
    {
        // Surrounding whitespace and leading v or V characters are removed. Only the first dash
        // splits the string, so "v1.0.0-rc-1" yields main "1.0.0" and prerelease "rc-1".
        var text = (raw ?? "").Trim().TrimStart('v', 'V');
        var dashIdx = text.IndexOf('-');
        string mainPart = dashIdx >= 0 ? text[..dashIdx] : text;
        string preId = dashIdx >= 0 ? text[(dashIdx + 1)..] : "";

        var mainParts = mainPart.Split('.', StringSplitOptions.RemoveEmptyEntries);
        var parsedMain = new int[3];
        // Missing or non-numeric parts stay 0 and parts after the third are ignored. "1.2" becomes
        // [1,2,0] and "1.x.3" becomes [1,0,3].
        for (var i = 0; i < Math.Min(3, mainParts.Length); i++)
        {
            _ = int.TryParse(mainParts[i], out parsedMain[i]);
        }

        var preIds = string.IsNullOrWhiteSpace(preId) ? [] : preId.Split('.', StringSplitOptions.RemoveEmptyEntries);
        return (parsedMain, preIds);
    }

    /// <summary>
    /// プレリリースバージョンを手動更新する場合に、利用ユーザーへ警告確認ダイアログを表示します。
    /// </summary>
    public static bool ConfirmPrereleaseInstall(UpdateCheckResult info)
    {
        // Stable releases need no confirmation.
        if (!info.IsPrerelease)
        {
            return true;
        }

        var warnText = "⚠️ プレリリース版（先行テスト版）のインストール確認\n\n" +
                       $"Addy IME {info.TagName} は正式リリース前のテスト版（Pre-release）です。\n" +
                       $"最新の機能や改善をいち早く試せますが、予期しない不具合が含まれる可能性があります。\n\n" +
                       $"本当にプレリリース版 {info.TagName} をダウンロードしてインストールしますか？";

        // No is the default button, so pressing Enter declines. Only an explicit Yes returns true.
        return MessageBox.Show(warnText, "Addy IME プレリリース版の確認", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) == MessageBoxResult.Yes;
    }

    public static async Task<UpdateCheckResult> CheckLatestAsync(AddySettings settings, bool isManual)
    {
        var result = new UpdateCheckResult();

        try
        {
            // Timeouts, network failures and malformed JSON all end in the catch block below.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
            // GitHub's API rejects requests without a User-Agent header.
            http.DefaultRequestHeaders.Add("User-Agent", $"AddyIME/{AddyConstants.AppVersion}");
            http.DefaultRequestHeaders.Add("Accept", "application/vnd.github+json");

            using var resp = await http.GetAsync(ReleasesApiUrl);
            // An error status returns before the timestamp is saved, so the next startup will try
            // again.
            if (!resp.IsSuccessStatusCode)
            {
                result.ErrorMessage = $"GitHub API 応答エラー ({(int)resp.StatusCode})";
                return result;
            }

            var jsonBody = await resp.Content.ReadAsStringAsync();
            using var doc = JsonDocument.Parse(jsonBody);

            if (doc.RootElement.ValueKind != JsonValueKind.Array)
            {
                result.ErrorMessage = "GitHub Releases 応答形式が不正です。";
                return result;
            }

            UpdateCheckResult? bestStable = null;
            UpdateCheckResult? bestPreRelease = null;

            foreach (var item in doc.RootElement.EnumerateArray())
            {
                if (item.TryGetProperty("draft", out var draftEl) && draftEl.ValueKind == JsonValueKind.True)
                {
                    continue; // 下書きリリースはスキップ
                }

                // The API's prerelease flag is taken first, then overridden below when the tag
                // contains a dash.
                var isPre = item.TryGetProperty("prerelease", out var preEl) && preEl.ValueKind == JsonValueKind.True;
                var tagName = item.TryGetProperty("tag_name", out var tagEl) ? tagEl.GetString() ?? "" : "";
                if (string.IsNullOrWhiteSpace(tagName))
                {
                    continue;
                }

                // もしタグ名が "-" を含んでいれば強制的にプレリリースとして扱う
                var latestVerStr = tagName.TrimStart('v', 'V').Trim();
                if (latestVerStr.Contains('-'))
                {
                    isPre = true;
                }

                // A missing html_url leaves the fresh result's ReleaseUrl value in place.
                var htmlUrl = item.TryGetProperty("html_url", out var urlEl) ? urlEl.GetString() ?? result.ReleaseUrl : result.ReleaseUrl;

                // アセットの中から .exe のインストーラを探す
                string downloadUrl = "";
                string installerFileName = "";
                if (item.TryGetProperty("assets", out var assets) && assets.ValueKind == JsonValueKind.Array)
                {
                    // The first .exe asset with a non-empty URL wins. If none is found, the
                    // download URL stays empty and DownloadAndLaunchInstallerAsync opens the
                    // release page instead.
                    foreach (var asset in assets.EnumerateArray())
                    {
                        var name = asset.TryGetProperty("name", out var n) ? n.GetString() ?? "" : "";
                        var dlUrl = asset.TryGetProperty("browser_download_url", out var dUrlEl) ? dUrlEl.GetString() ?? "" : "";

                        if (name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(dlUrl))
                        {
                            downloadUrl = dlUrl;
                            installerFileName = name;
                            break;
                        }
                    }
                }

                var candidate = new UpdateCheckResult
                {
                    Success = true,
                    IsPrerelease = isPre,
                    TagName = tagName,
                    LatestVersion = latestVerStr,
                    ReleaseUrl = htmlUrl,
                    InstallerDownloadUrl = downloadUrl,
                    InstallerFileName = installerFileName
                };

                // The comparison is strict, so when two tags compare equal, the one listed earlier
                // is kept.
                if (!isPre)
                {
                    if (bestStable == null || CompareSemVer(candidate.LatestVersion, bestStable.LatestVersion) > 0)
                    {
                        bestStable = candidate;
                    }
                }
                else
                {
                    if (bestPreRelease == null || CompareSemVer(candidate.LatestVersion, bestPreRelease.LatestVersion) > 0)
                    {
                        bestPreRelease = candidate;
                    }
                }
            }

            // 更新チェック時刻を記録
            settings.LastUpdateCheckUtc = DateTime.UtcNow.ToString("O");
            // The stamp is saved only after a valid array response, whether or not any update is
            // found.
            AddyStorage.SaveSettings(settings);

            // A prerelease replaces the stable pick only when the setting allows it and it is
            // strictly newer. Stable 1.1.0 with 1.2.0-pre.6 picks the prerelease, while stable
            // 1.2.0 with 1.2.0-pre.6 keeps the stable release.
            var chosen = bestStable;

            // 設定で「プレリリース版も普通に受け取る（有効）」なっている場合
            if (settings.CheckPrereleases && bestPreRelease != null)
            {
                if (chosen == null || CompareSemVer(bestPreRelease.LatestVersion, chosen.LatestVersion) > 0)
                {
                    chosen = bestPreRelease;
                }
            }

            // With no usable tags, the result reports the running version and no update.
            if (chosen == null)
            {
                result.Success = true;
                result.IsUpdateAvailable = false;
                result.TagName = $"v{AddyConstants.AppVersion}";
                result.LatestVersion = AddyConstants.AppVersion;
                return result;
            }

            // The candidate is returned even when it is not newer than the running version, with
            // IsUpdateAvailable set to false.
            chosen.IsUpdateAvailable = CompareSemVer(chosen.LatestVersion, AddyConstants.AppVersion) > 0;
            return chosen;
        }
        catch (Exception ex)
        {
            // Automatic checks get an empty message, while manual checks show the exception text.
            result.ErrorMessage = isManual ? $"通信エラー: {ex.Message}" : "";
            return result;
        }
    }

    public static void OpenReleasePage(string url)
    {
        // UseShellExecute is required for a URL to open in the default browser on .NET Core. An
        // empty URL falls back to the fixed releases list.
        Process.Start(new ProcessStartInfo(string.IsNullOrWhiteSpace(url) ? "https://github.com/cyretor/addy-ime/releases" : url)
        {
            UseShellExecute = true
        });
    }

    /// <summary>
    /// インストーラ (.exe) を Temp フォルダにダウンロードし、ダウンロード完了後に直接起動する。
    /// </summary>
    public static async Task<bool> DownloadAndLaunchInstallerAsync(UpdateCheckResult info)
    {
        // Without an installer URL the user is sent to the release page, and false signals that
        // nothing was launched.
        if (string.IsNullOrWhiteSpace(info.InstallerDownloadUrl))
        {
            OpenReleasePage(info.ReleaseUrl);
            return false;
        }

        // The fallback name is built from the tag, and both paths pass through sanitizing.
        var fileName = ToInstallerFileName(string.IsNullOrWhiteSpace(info.InstallerFileName) ? $"AddyIME_Setup_{info.TagName}.exe" : info.InstallerFileName);
        var destPath = Path.Combine(Path.GetTempPath(), fileName);

        using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(3) };
        http.DefaultRequestHeaders.Add("User-Agent", $"AddyIME/{AddyConstants.AppVersion}");

        // ResponseHeadersRead streams the body into the file instead of buffering the whole
        // installer in memory. Errors here and from EnsureSuccessStatusCode are not caught in this
        // method.
        using var resp = await http.GetAsync(info.InstallerDownloadUrl, HttpCompletionOption.ResponseHeadersRead);
        resp.EnsureSuccessStatusCode();

        // Both streams are disposed before the launch, so the installer file is closed when it
        // starts. FileMode.Create overwrites any earlier download with the same name.
        await using (var stream = await resp.Content.ReadAsStreamAsync())
        await using (var fs = new FileStream(destPath, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            await stream.CopyToAsync(fs);
        }

        // ダウンロードしたインストーラを起動
        Process.Start(new ProcessStartInfo(destPath)
        {
            UseShellExecute = true
        });

        return true;
    }

    private static string ToInstallerFileName(string raw)
    {
        // GetFileName drops any directory portion, so the download stays directly in the Temp
        // folder.
        var name = Path.GetFileName(raw ?? "");
        foreach (var c in Path.GetInvalidFileNameChars())
        {
            name = name.Replace(c, '_');
        }

        // Empty, "." or ".." would not name a usable file inside Temp, so a fixed name is used
        // instead.
        return string.IsNullOrWhiteSpace(name) || name is "." or ".." ? "AddyIME_Setup.exe" : name;
    }
}
