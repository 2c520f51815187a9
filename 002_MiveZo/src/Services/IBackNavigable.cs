namespace MiveZo.Services;

/// <summary>
/// Pages that handle Back themselves.
/// </summary>
public interface IBackNavigable
{
    /// <summary>
    /// True means the page handled Back itself.
    /// </summary>
    bool TryGoBack();
}
