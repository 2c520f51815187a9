// Stands in for the cloud service that the daily summary is uploaded to (SOAP over HTTP,
// LorveRelWebService.asmx), which cannot be had here: an account the local replacement accepts.

namespace MiveZo.CloudService;

/// <summary>
/// A user the replacement server knows: the user id and authentication token it checks, and the
/// locations it answers with when that user is validated.
/// </summary>
public sealed record CloudAccount(string UserId, string Token, IReadOnlyList<string> Locations)
{
    public CloudAccount(string userId, string token, params string[] locations)
        : this(userId, token, (IReadOnlyList<string>)locations)
    {
    }

    /// <summary>Splits a comma separated location list ("Main Shop,Branch"), trimmed, blanks skipped.</summary>
    public static IReadOnlyList<string> ParseLocations(string? list) =>
        (list ?? "")
            .Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .ToArray();
}
