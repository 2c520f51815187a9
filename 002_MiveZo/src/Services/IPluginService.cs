/*
 * Loads plugins into an optional MAUI view container.
 */
namespace MiveZo.Services;

public interface IPluginService
{
    void LoadPlugins(Microsoft.Maui.Controls.View? container);
}
