/*
 * Runs an app-wide search for a query string asynchronously, with no result value.
 */
namespace MiveZo.Services;

public interface IGlobalSearchService
{
    Task SearchAsync(string query);
}
