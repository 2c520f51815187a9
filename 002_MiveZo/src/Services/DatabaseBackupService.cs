/*
 * Creates, exports and restores copies of the app's SQLite database through the SQLite online
 * backup API rather than raw file copies. The public async methods run synchronous work on the
 * thread pool and report failure by returning null or false. The reason is left in LastError,
 * which each operation clears when it starts. Every operation checks the injected IDatabaseService
 * for readiness and uses its DatabasePath. A restore validates the chosen file, stages it beside
 * the live database and overwrites the live file, clearing connection pools before and after.
 */
using System;
using System.Data.Common;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Microsoft.Maui.Storage;

namespace MiveZo.Services
{
    public sealed class DatabaseBackupService : IDatabaseBackupService
    {
        private readonly IDatabaseService database;

        public DatabaseBackupService(IDatabaseService database)
        {
            this.database = database;
        }

        public string BackupsDirectory => AppDataPaths.GetBackupsDirectory();

        /// <summary>
        /// Holds the message from the most recent failed operation. It is one shared value, so it
        /// reflects whichever call last set it.
        /// </summary>
        public string LastError { get; private set; }

        /// <summary>
        /// Returns the new backup's full path, or null on failure.
        /// </summary>
        public Task<string> CreateBackupAsync()
        {
            return Task.Run(() => CreateBackupCore());
        }

        public Task<bool> RestoreBackupAsync(string sourcePath)
        {
            return Task.Run(() => RestoreBackupCore(sourcePath));
        }

        /// <summary>
        /// A null destination becomes an empty string, which CopyDatabaseToFolderCore rejects with
        /// "No destination folder selected."
        /// </summary>
        public async Task<string> CopyDatabaseToFolderAsync(string destinationFolderOrUri)
        {
            destinationFolderOrUri = destinationFolderOrUri?.Trim() ?? "";
            return await Task.Run(() => CopyDatabaseToFolderCore(destinationFolderOrUri)).ConfigureAwait(false);
        }

        private string CreateTempBackupFilePath()
        {
            LastError = null;
            if (!database.IsReady || !File.Exists(database.DatabasePath))
            {
                LastError = database.LastError ?? "Database is not ready.";
                return null;
            }

            var stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss_fff");
            var fileName = "MiveZo_" + stamp + ".db";
            var path = Path.Combine(Path.GetTempPath(), fileName);

            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }

                BackupDatabase(database.DatabasePath, path);
                return path;
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
                TryDeleteFile(path);
                return null;
            }
        }

        /// <summary>
        /// Best-effort removal used in cleanup paths. A file that is missing or can't be deleted is
        /// left in place without raising an error.
        /// </summary>
        private static void TryDeleteFile(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// File names carry milliseconds, as MiveZo_yyyyMMdd_HHmmss_fff.db, so backups made within
        /// the same second still get distinct names in BackupsDirectory.
        /// </summary>
        private string CreateBackupCore()
        {
            LastError = null;
            if (!database.IsReady || !File.Exists(database.DatabasePath))
            {
                LastError = database.LastError ?? "Database is not ready.";
                return null;
            }

            try
            {
                Directory.CreateDirectory(BackupsDirectory);
                var stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss_fff");
                var fileName = "MiveZo_" + stamp + ".db";
                var path = Path.Combine(BackupsDirectory, fileName);
                BackupDatabase(database.DatabasePath, path);
                return path;
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
                return null;
            }
        }

        /// <summary>
        /// Takes a snapshot into the temp directory first, then copies that file out, overwriting
        /// any same-named file at the destination. The destination must be an existing directory
        /// path. Anything Directory.Exists rejects ends with "Destination folder does not exist."
        /// The finally block removes the temp snapshot on every outcome, including that early
        /// return.
        /// </summary>
        private string CopyDatabaseToFolderCore(string destinationFolderOrUri)
        {
            LastError = null;
            destinationFolderOrUri = destinationFolderOrUri?.Trim() ?? "";
            if (string.IsNullOrWhiteSpace(destinationFolderOrUri))
            {
                LastError = "No destination folder selected.";
                return null;
            }

            if (!database.IsReady || !File.Exists(database.DatabasePath))
            {
                LastError = database.LastError ?? "Database is not ready.";
                return null;
            }

            var stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss_fff");
            var fileName = "MiveZo_" + stamp + ".db";
            var tempPath = Path.Combine(Path.GetTempPath(), fileName);

            try
            {
                if (File.Exists(tempPath))
                {
                    File.Delete(tempPath);
                }

                BackupDatabase(database.DatabasePath, tempPath);

                if (!Directory.Exists(destinationFolderOrUri))
                {
                    LastError = "Destination folder does not exist.";
                    return null;
                }

                var destinationPath = Path.Combine(destinationFolderOrUri, fileName);
                File.Copy(tempPath, destinationPath, true);
                return destinationPath;
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
                return null;
            }
            finally
            {
                TryDeleteFile(tempPath);
            }
        }

        /// <summary>
        /// Validation runs before any file is touched, so a rejected backup leaves the live
        /// database as it was. Readiness here needs only IsReady, not an existing target file.
        /// </summary>
        private bool RestoreBackupCore(string sourcePath)
        {
            LastError = null;
            if (!database.IsReady)
            {
                LastError = database.LastError ?? "Database is not ready.";
                return false;
            }

            if (!File.Exists(sourcePath))
            {
                LastError = "Backup file not found.";
                return false;
            }

            var target = database.DatabasePath;
            var staging = target + ".restore.tmp";
            try
            {
                if (!IsValidDatabase(sourcePath, out var validationError))
                {
                    LastError = validationError;
                    return false;
                }

                // Closes pooled connections so the live file is not held open while it is
                // overwritten.
                SqliteConnection.ClearAllPools();
                if (File.Exists(staging))
                {
                    File.Delete(staging);
                }

                // Use SQLite's live-backup API instead of replacing the file bytes directly.
                BackupDatabase(sourcePath, staging);
                // Overwrites the live database with the staged copy. An exception here or in any
                // earlier step is reported through LastError, and the method returns false.
                File.Copy(staging, target, true);
                // Removes -wal and -shm files left from the replaced database so they are not
                // opened together with the restored file. Pools are then cleared again so later
                // connections open the new file.
                DeleteWalSidecars(target);
                SqliteConnection.ClearAllPools();
                return true;
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
                return false;
            }
            finally
            {
                if (File.Exists(staging))
                {
                    try
                    {
                        File.Delete(staging);
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// The source is opened ReadWrite, so a missing source throws instead of creating an empty
        /// file. The destination is created if needed. BackupDatabase copies the full source
        /// contents into the destination, replacing whatever it held.
        /// </summary>
        private static void BackupDatabase(string sourcePath, string destinationPath)
        {
            var sourceCs = $"Data Source={sourcePath};Mode=ReadWrite;Default Timeout=30";
            var destinationCs = $"Data Source={destinationPath};Mode=ReadWriteCreate;Default Timeout=30";
            using var source = new SqliteConnection(sourceCs);
            source.Open();
            using var destination = new SqliteConnection(destinationCs);
            destination.Open();
            source.BackupDatabase(destination);
        }

        /// <summary>
        /// Opening read-only means probing a file never modifies it. quick_check returns the single
        /// value "ok" for a sound file; otherwise its first reported problem goes into the error
        /// text. Any exception, such as one from a file that isn't SQLite at all, becomes a "not a
        /// valid SQLite backup" message.
        /// </summary>
        private static bool IsValidDatabase(string path, out string error)
        {
            try
            {
                using var connection = new SqliteConnection($"Data Source={path};Mode=ReadOnly;Default Timeout=30");
                connection.Open();

                using (var integrityCommand = connection.CreateCommand())
                {
                    integrityCommand.CommandText = "PRAGMA quick_check;";
                    var integrity = Convert.ToString(integrityCommand.ExecuteScalar());
                    if (!string.Equals(integrity, "ok", StringComparison.OrdinalIgnoreCase))
                    {
                        error = "The selected backup failed its integrity check: " + (integrity ?? "unknown error") + ".";
                        return false;
                    }
                }

                // The restore is only safe if this is really a SelleVex+ database,
                // not merely any readable SQLite file with the right extension.
                string[] requiredTables =
                {
                    "SM_STOCK_TB",
                    "SM_CUSTOMER_TB",
                    "SM_SALES_TB",
                    "SM_SALES_TRANSACTION_TB"
                };

                // Each table name is passed as a parameter and must appear as a table in
                // sqlite_master. The first absent table is named in the error.
                foreach (var tableName in requiredTables)
                {
                    using var tableProbe = connection.CreateCommand();
                    tableProbe.CommandText =
                        "SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = $name;";
                    tableProbe.Parameters.Clear();
                    tableProbe.Parameters.AddWithValue("$name", tableName);
                    if (Convert.ToInt32(tableProbe.ExecuteScalar()) <= 0)
                    {
                        error = "The selected file is missing required SelleVex+ table '" + tableName + "'.";
                        return false;
                    }
                }

                error = "";
                return true;
            }
            catch (Exception ex)
            {
                error = "The selected file is not a valid SQLite backup: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Missing sidecar files are skipped and delete failures are ignored, so a restore still
        /// reports success if one of them can't be removed.
        /// </summary>
        private static void DeleteWalSidecars(string databasePath)
        {
            foreach (var suffix in new[] { "-wal", "-shm" })
            {
                var path = databasePath + suffix;
                if (!File.Exists(path))
                {
                    continue;
                }

                try
                {
                    File.Delete(path);
                }
                catch
                {
                }
            }
        }
    }
}
