namespace MiveZo.DS;

/// <summary>Registration key math.</summary>
public static class MiveZoRegistrationFormula
{
    /// <summary>Per-character multiplier.</summary>
    public const int U = 7;

    /// <summary>Per-character nonlinear multiplier.</summary>
    public const int A = 8;

    /// <summary>Generates the expected registration key for a customer name.</summary>
    public static string GenerateKey(string? registrationName)
    {
        // Null counts as empty, and surrounding whitespace is ignored, but case is not.
        var n = (registrationName ?? string.Empty).Trim();
        long s = 0;
        foreach (var ch in n)
            s += ch;

        // The key depends only on the sum of UTF-16 code units. Because A is even, the halving is
        // exact.
        var key = (long)U * s + (long)A * s * s / 2L;
        return key.ToString();
    }

    /// <summary>True when the registration key matches the holder name.</summary>
    public static bool ValidateKey(string? registrationName, string? registrationKey)
    {
        if (string.IsNullOrWhiteSpace(registrationKey))
            return false;
        // A blank key always fails. The key is trimmed and then compared case-sensitively,
        // character for character.
        return string.Equals(GenerateKey(registrationName), registrationKey.Trim(), StringComparison.Ordinal);
    }
}
