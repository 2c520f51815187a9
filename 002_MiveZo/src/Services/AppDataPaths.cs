namespace MiveZo.Services;

/// <summary>
/// Where the app keeps its own files: the database and ini in the app-data folder, backups in
/// its "backups" subfolder.
/// </summary>
public static class AppDataPaths
{
    public static string GetDataDirectory() => FileSystem.AppDataDirectory;

    public static string GetBackupsDirectory() => Path.Combine(GetDataDirectory(), "backups");
}
