/*
 * Controls a recurring daily-summary upload: start it, restart it from the current settings, or
 * stop it.
 */
namespace MiveZo.Services;

public interface IPeriodicSummaryUploadService
{
    void Start();

    void RestartFromSettings();

    void Stop();
}
