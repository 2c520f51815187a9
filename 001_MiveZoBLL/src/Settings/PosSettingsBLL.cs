/*
 * Loads settings from the given INI path through the injected SettingsBLL and converts them with
 * ToPosSettings.
 */
using MiveZo.DS;

namespace MiveZo.BLL.Settings;

public sealed class PosSettingsBLL : BLLBase
{
    private readonly SettingsBLL settings;

    public PosSettingsBLL(SettingsBLL settings)
    {
        this.settings = settings;
    }

    public PosSettings Load(string posIniPath)
    {
        return settings.Load(posIniPath).ToPosSettings();
    }
}
