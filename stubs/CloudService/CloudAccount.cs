// Stands in for the cloud service that the daily summary is uploaded to (SOAP over HTTP,
// LorveRelWebService.asmx), which cannot be had here: an account the local replacement accepts.

namespace MiveZo.CloudService;

/// <summary>
/// A user the replacement server knows: the user id and authentication token it checks, and the
/// locations it answers with when that user is validated.
/// </summary>
public sealed record CloudAccount(string UserId, string Token, params string[] Locations);
