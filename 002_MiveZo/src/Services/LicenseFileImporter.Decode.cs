namespace MiveZo.Services;

public static partial class LicenseFileImporter
{
    /// <summary>
    /// The licence file's own encoding is not part of this code, so no file can be decoded here:
    /// every file is refused and Apply reports that it could not decode it.
    /// </summary>
    private static string DecodeLicenseFile(string fileContents) => "";
}
