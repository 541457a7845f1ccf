namespace AddyIME.App.Models;

public static class AddyConstants
{
    public const string AppVersion = "1.2.0-pre.13";
}
