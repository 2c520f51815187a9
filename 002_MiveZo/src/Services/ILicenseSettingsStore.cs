/*
 * Loads and saves the license settings as a single object.
 */
using MiveZo.DS.Entities;

namespace MiveZo.Services;

public interface ILicenseSettingsStore
{
    LicenseSettings Load();

    void Save(LicenseSettings settings);
}
