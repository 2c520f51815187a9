/*
 * Backup, restore and copy operations on the database. Nullable and boolean results signal
 * failure, with LastError holding the message.
 */
namespace MiveZo.Services;

public interface IDatabaseBackupService
{
    string BackupsDirectory { get; }

    string LastError { get; }

    Task<string?> CreateBackupAsync();

    Task<bool> RestoreBackupAsync(string sourcePath);

    Task<string?> CopyDatabaseToFolderAsync(string destinationFolderOrUri);
}
