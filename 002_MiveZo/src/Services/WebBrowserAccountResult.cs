/*
 * Builds an account result either from an already signed-in site session or from a portal page
 * title. On any title it rejects, TryParse leaves an empty result, never null.
 */
using System;

namespace MiveZo.Services;

/// <summary>
/// Parses portal page titles of the form <c>Login Success|email|name</c> or
/// <c>Account Creation Success|email|name</c>.
/// </summary>
public sealed class WebBrowserAccountResult
{
    public string Status { get; init; } = "";
    public string Email { get; init; } = "";
    public string Name { get; init; } = "";
    public bool IsLoginSuccess { get; init; }
    public bool IsAccountCreationSuccess { get; init; }

    /// <summary>
    /// Builds a login result for a site session that is already authenticated.
    /// </summary>
    public static WebBrowserAccountResult FromExistingSiteSession(string email, string name)
    {
        // A blank name is derived from the email; the email itself is only trimmed, with null
        // becoming empty.
        return new WebBrowserAccountResult
        {
            Status = "Login Success",
            Email = (email ?? "").Trim(),
            Name = string.IsNullOrWhiteSpace(name) ? DeriveNameFromEmail(email) : name.Trim(),
            IsLoginSuccess = true,
            IsAccountCreationSuccess = false
        };
    }

    /// <summary>Parses portal document titles; returns false for any other title.</summary>
    public static bool TryParse(string? pageTitle, out WebBrowserAccountResult result)
    {
        result = new WebBrowserAccountResult();
        var t = (pageTitle ?? "").Trim();
        if (string.IsNullOrWhiteSpace(t))
            return false;

        // Full-width vertical bars become ASCII ones, so titles using either separator split the
        // same way.
        t = t.Replace('｜', '|');
        var isCreate = t.StartsWith("Account Creation Success", StringComparison.OrdinalIgnoreCase);
        var isLogin = t.StartsWith("Login Success", StringComparison.OrdinalIgnoreCase);
        if (!isCreate && !isLogin)
            return false;

        // The prefix match is case-insensitive and loose, so Status keeps whatever text comes
        // before the first bar. Splitting into at most three parts keeps later bars in the name:
        // e|n|x gives email e and name n|x.
        var parts = t.Split('|', 3);
        if (parts.Length < 3)
            return false;

        var email = parts[1].Trim();
        var name = parts[2].Trim();
        if (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(name))
            return false;

        result = new WebBrowserAccountResult
        {
            Status = parts[0].Trim(),
            Email = email,
            Name = name,
            IsLoginSuccess = isLogin,
            IsAccountCreationSuccess = isCreate
        };
        return true;
    }

    private static string DeriveNameFromEmail(string? email)
    {
        var e = (email ?? "").Trim();
        var at = e.IndexOf('@');
        // Returns the text before the first '@' when '@' is not at the start; otherwise the whole
        // trimmed text, or User when it is blank.
        if (at > 0)
            return e[..at];
        return string.IsNullOrWhiteSpace(e) ? "User" : e;
    }
}
