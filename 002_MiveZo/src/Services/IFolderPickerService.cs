/*
 * Asks the user for a folder, optionally starting at a given path, and returns a nullable path.
 */
namespace MiveZo.Services;

public interface IFolderPickerService
{
    Task<string?> PickFolderAsync(string? initialPath = null);
}
