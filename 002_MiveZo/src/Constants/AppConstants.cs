namespace MiveZo.Constants;

/// <summary>
/// Fixed app-wide texts and links. Being const, they are copied into every assembly that uses them,
/// so a change needs those assemblies rebuilt.
/// </summary>
public static class AppConstants
{
    public const string AppName = "SelleVex + Lite";
    public const string AppVersion = "6.0.0";
    public const string BuildLabel = "Phase 5 complete";
    public const string CompanyName = "Brightfield Systems";
    public const string Copyright = "© Brightfield Systems. All rights reserved.";
    public const string AdminUserId = "Admin";
    public const string ProductUrl = "https://mivezo.example";
    public const string HelpTopicsUrl = "https://mivezo.example/mivezo-lite-help-topics.aspx";
    public const string RegisterWindowTitle = "Register with SelleVex + Site";
}
