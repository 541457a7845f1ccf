namespace AddyIME.App.Models;

/// <summary>
/// An empty ReleaseUrl makes UpdateChecker.OpenReleasePage fall back to the releases page.
/// </summary>
public class UpdateCheckResult
{
    public bool Success { get; set; }
    public bool IsUpdateAvailable { get; set; }
    public bool IsPrerelease { get; set; }
    public string TagName { get; set; } = "";
    public string LatestVersion { get; set; } = "";
    public string ReleaseUrl { get; set; } = "";
    public string InstallerDownloadUrl { get; set; } = "";
    public string InstallerFileName { get; set; } = "";
    public string ErrorMessage { get; set; } = "";
}
