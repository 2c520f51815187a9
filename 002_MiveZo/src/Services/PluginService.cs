/*
 * Provides the IPluginService implementation that receives a container view.
 */
namespace MiveZo.Services;

public sealed class PluginService : IPluginService
{
    public void LoadPlugins(View container)
    {
    }
}
