/*
 * Scans a barcode asynchronously. The result is nullable, so a scan can end without a code, and
 * the token allows cancelling it.
 */
namespace MiveZo.Services;

public interface IBarcodeScanService
{
    Task<string?> ScanAsync(CancellationToken cancellationToken = default);
}
