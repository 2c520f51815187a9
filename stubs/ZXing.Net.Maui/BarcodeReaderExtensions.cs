// Stands in for the camera barcode reader package, which is not available here: there is no
// camera, so registering the reader adds nothing (BarcodeScanService reports scanning unsupported).
using Microsoft.Maui.Hosting;

namespace ZXing.Net.Maui.Controls;

public static class BarcodeReaderExtensions
{
    public static MauiAppBuilder UseBarcodeReader(this MauiAppBuilder builder) => builder;
}
