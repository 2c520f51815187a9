using Microsoft.Maui.Storage;

namespace MiveZo.Services;

public static class ImageStorageHelper
{
    private const int MaxImageBytes = 5 * 1024 * 1024;

    public static async Task<string?> PickBase64ImageAsync(string title)
    {
        var file = await FilePicker.Default.PickAsync(new PickOptions
        {
            PickerTitle = title,
#if WINDOWS || ANDROID || IOS || MACCATALYST
            // The predefined image types exist only on the platforms MAUI implements; elsewhere
            // their type initializer throws, so any file is offered.
            FileTypes = FilePickerFileType.Images,
#endif
        });
        if (file is null)
            return null;

        // A picked file with a readable path is read from it, as the restore does; only the
        // platform builds have a stream behind OpenReadAsync.
        await using var input = File.Exists(file.FullPath) ? File.OpenRead(file.FullPath) : await file.OpenReadAsync();
        using var output = new MemoryStream();
        var buffer = new byte[81920];
        int read;
        while ((read = await input.ReadAsync(buffer)) > 0)
        {
            if (output.Length + read > MaxImageBytes)
                throw new InvalidOperationException("Select an image smaller than 5 MB.");
            await output.WriteAsync(buffer.AsMemory(0, read));
        }

        if (output.Length == 0)
            throw new InvalidOperationException("The selected image is empty.");

        return Convert.ToBase64String(output.ToArray());
    }

    public static ImageSource? CreateImageSource(string? storedValue)
    {
        if (string.IsNullOrWhiteSpace(storedValue))
            return null;

        var value = storedValue.Trim();
        if (File.Exists(value))
            return ImageSource.FromFile(value);

        var commaIndex = value.IndexOf(',');
        if (value.StartsWith("data:image/", StringComparison.OrdinalIgnoreCase) && commaIndex >= 0)
            value = value[(commaIndex + 1)..];

        try
        {
            var bytes = Convert.FromBase64String(value);
            return bytes.Length == 0
                ? null
                : ImageSource.FromStream(() => new MemoryStream(bytes, writable: false));
        }
        catch (FormatException)
        {
            return null;
        }
    }
}
