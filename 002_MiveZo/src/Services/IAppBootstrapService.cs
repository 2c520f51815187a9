/*
 * Startup contract: InitializeAsync runs app initialization, and IsInitialized reports whether
 * that has happened.
 */
namespace MiveZo.Services;

public interface IAppBootstrapService
{
    bool IsInitialized { get; }

    Task InitializeAsync();
}
