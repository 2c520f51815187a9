namespace MiveZo.Services;

/// <summary>
/// Camera barcode scanning. No camera reader is available on this platform, so the scan option is
/// hidden and a scan returns no code; typed codes still go through the billing code.
/// </summary>
public sealed class BarcodeScanService : IBarcodeScanService
{
    public static bool IsSupported => false;

    public Task<string?> ScanAsync(CancellationToken cancellationToken = default) => Task.FromResult<string?>(null);
}
