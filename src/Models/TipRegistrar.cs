using System.Runtime.InteropServices;

namespace AddyIME.App.Models;

/// <summary>
/// Adds the IME's text service profile to the current user's input list (Win+Space) or takes it
/// out. The text service itself is installed by the installer, not by this app.
/// </summary>
public static class TipRegistrar
{
    // Both must be the installed text service's own CLSID and profile GUID.
    private const string TextServiceClsid = "{EFEFE11B-E6DB-45CF-BA4D-D29C97010CC6}";
    private const string ProfileGuid = "{E6CCF2B8-50A2-4F91-AC21-B04CA958C0FF}";
    private const uint IlotUninstall = 0x1;

    public static bool RegisterForCurrentUser() => InstallProfile(0);

    public static bool UnregisterForCurrentUser() => InstallProfile(IlotUninstall);

    private static bool InstallProfile(uint flags)
    {
        try
        {
            return InstallLayoutOrTip($"0x0411:{TextServiceClsid}{ProfileGuid}", flags);
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            return false;
        }
    }

    [DllImport("input.dll", CharSet = CharSet.Unicode)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool InstallLayoutOrTip(string psz, uint flags);
}
