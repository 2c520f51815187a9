/*
 * Prepares the app's local SQLite database at startup. It resolves the data directory, copies the
 * bundled database and POS ini file there on first run, and registers the connection string with
 * DatabaseUtils. Other services read IsReady, LastError and DatabasePath from this class, so
 * InitializeAsync must complete before they use the database. Failures are caught and reported by
 * setting IsReady to false and filling LastError rather than thrown.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using MiveZo.BLL.Utils;
using Microsoft.Maui.Storage;

namespace MiveZo.Services
{
    public sealed class DatabaseService : IDatabaseService
    {
        public bool IsReady { get; private set; }

        public string LastError { get; private set; }

        public async Task InitializeAsync()
        {
            try
            {
                DataDirectory = AppDataPaths.GetDataDirectory();
                Directory.CreateDirectory(DataDirectory);

                DatabasePath = Path.Combine(DataDirectory, DatabaseFileName);
                PosIniPath = Path.Combine(DataDirectory, PosIniFileName);

                // Existing files are never replaced, so later starts keep the user's data. Only a
                // missing target is filled from the app package.
                await EnsureBundledFileAsync("Database/MiveZo.db", DatabasePath).ConfigureAwait(false);
                await EnsureBundledFileAsync("Database/SMPPOS.ini", PosIniPath).ConfigureAwait(false);

                // Reached when the packaged asset is absent and no earlier copy exists. In that
                // case the service stays not ready.
                if (!File.Exists(DatabasePath))
                {
                    LastError = "Database file not found: " + DatabasePath;
                    IsReady = false;
                    return;
                }

                // Writable local SQLite database.
                var connectionString = $"Data Source={DatabasePath};Default Timeout=30;Mode=ReadWriteCreate";
                DatabaseUtils.SetConnectionString(connectionString, DatabaseType.SQLite);
                IsReady = true;
                LastError = null;
            }
            catch (Exception ex)
            {
                IsReady = false;
                LastError = ex.Message;
            }
        }

        private static async Task EnsureBundledFileAsync(string assetPath, string targetPath)
        {
            if (File.Exists(targetPath))
            {
                return;
            }

            var exists = await FileSystem.AppPackageFileExistsAsync(assetPath).ConfigureAwait(false);
            if (!exists)
            {
                return;
            }

            await using var input = await FileSystem.OpenAppPackageFileAsync(assetPath).ConfigureAwait(false);
            // The copy is written to a temporary file and moved into place only once complete, so a
            // failure here leaves no file at the target path and the copy is retried on the next start.
            var tempPath = targetPath + ".tmp";
            // File.Create truncates any .tmp file left by an interrupted earlier attempt before
            // the copy begins.
            await using (var output = File.Create(tempPath))
            {
                await input.CopyToAsync(output).ConfigureAwait(false);
            }
            File.Move(tempPath, targetPath, true);
        }
        public const string DatabaseFileName = "MiveZo.db";

        public const string PosIniFileName = "SMPPOS.ini";

        /// <summary>
        /// These paths stay empty until InitializeAsync has run.
        /// </summary>
        public string DataDirectory { get; private set; } = "";

        public string DatabasePath { get; private set; } = "";

        public string PosIniPath { get; private set; } = "";
    }
}
