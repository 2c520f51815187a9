/*
 * Exposes the data locations and database readiness. InitializeAsync prepares the database, and
 * IsReady and LastError then report the outcome.
 */
namespace MiveZo.Services;

public interface IDatabaseService
{
    string DataDirectory { get; }

    string DatabasePath { get; }

    string PosIniPath { get; }

    bool IsReady { get; }

    string LastError { get; }

    Task InitializeAsync();
}
