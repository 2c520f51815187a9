// Stands in for the WinUI host's part (002_MiveZo/src/WinUI/app.windows.cs): the platform services
// behind MAUI Essentials, which on plain net10.0 throw NotImplementedInReferenceAssemblyException.
// On Windows the platform supplies them; here plain versions are set through MAUI's internal setters
// (Preferences.SetDefault, FileSystem.SetCurrent, Launcher.SetDefault, Share.SetDefault,
// FilePicker.SetDefault, DeviceInfo.SetCurrent) by reflection.
namespace MiveZo.Host
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Text.Json;
    using System.Threading.Tasks;
    using Microsoft.Maui.ApplicationModel;
    using Microsoft.Maui.ApplicationModel.DataTransfer;
    using Microsoft.Maui.Devices;
    using Microsoft.Maui.Storage;

    internal static class EssentialsInstaller
    {
        public static void Install()
        {
            SetInternal(typeof(Preferences), "SetDefault", typeof(IPreferences), new FilePreferences());
            SetInternal(typeof(FileSystem), "SetCurrent", typeof(IFileSystem), new HostFileSystem());
            SetInternal(typeof(Launcher), "SetDefault", typeof(ILauncher), new HostLauncher());
            SetInternal(typeof(Share), "SetDefault", typeof(IShare), new HostShare());
            SetInternal(typeof(FilePicker), "SetDefault", typeof(IFilePicker), new HostFilePicker());
            SetInternal(typeof(DeviceInfo), "SetCurrent", typeof(IDeviceInfo), new HostDeviceInfo());
        }

        /// <summary>Calls MAUI's internal static setter <c>type.name(serviceType)</c>.</summary>
        internal static void SetInternal(Type type, string name, Type parameterType, object value)
        {
            var method = type.GetMethod(name, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public, null, new[] { parameterType }, null)
                ?? throw new MissingMethodException(type.FullName, name + "(" + parameterType.Name + ")");
            method.Invoke(null, new[] { value });
        }
    }

    /// <summary>
    /// Preferences kept in a JSON file under the app-data folder (preferences.json), one store (the app
    /// names no shared store) of the string, bool and int values the app keeps.
    /// </summary>
    internal sealed class FilePreferences : IPreferences
    {
        private readonly object _gate = new();
        private string? _loadedPath;
        private Dictionary<string, string> _values = new();

        public bool ContainsKey(string key, string? sharedName = null)
        {
            lock (_gate)
            {
                return Load().ContainsKey(key);
            }
        }

        public void Remove(string key, string? sharedName = null)
        {
            lock (_gate)
            {
                if (Load().Remove(key))
                {
                    Save();
                }
            }
        }

        public void Clear(string? sharedName = null)
        {
            lock (_gate)
            {
                Load().Clear();
                Save();
            }
        }

        public void Set<T>(string key, T value, string? sharedName = null)
        {
            lock (_gate)
            {
                if (value is null)
                {
                    Load().Remove(key);
                }
                else
                {
                    Load()[key] = Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
                }

                Save();
            }
        }

        public T Get<T>(string key, T defaultValue, string? sharedName = null)
        {
            lock (_gate)
            {
                if (!Load().TryGetValue(key, out var text))
                {
                    return defaultValue;
                }

                try
                {
                    return (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
                }
                catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException)
                {
                    return defaultValue;
                }
            }
        }

        private Dictionary<string, string> Load()
        {
            // Each start may use another data folder: the file is read again when its path changes.
            var path = HeadlessHost.PreferencesFile;
            if (_loadedPath == path)
            {
                return _values;
            }

            _loadedPath = path;
            _values = new Dictionary<string, string>();
            if (File.Exists(path))
            {
                try
                {
                    _values = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) ?? _values;
                }
                catch (JsonException)
                {
                    // A damaged file starts empty, as lost preferences would on a device.
                }
            }

            return _values;
        }

        private void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_loadedPath)!);
            File.WriteAllText(_loadedPath!, JsonSerializer.Serialize(_values, new JsonSerializerOptions { WriteIndented = true }));
        }
    }

    /// <summary>
    /// App data and cache under the host's data folder; the app package is the app's output folder
    /// (MAUI raw assets are copied there keeping their relative path, e.g. Database/MiveZo.db).
    /// </summary>
    internal sealed class HostFileSystem : IFileSystem
    {
        public string CacheDirectory => Ensure(HeadlessHost.CacheDirectory);

        public string AppDataDirectory => Ensure(HeadlessHost.AppDataDirectory);

        public Task<Stream> OpenAppPackageFileAsync(string filename)
        {
            var path = PackagePath(filename);
            if (!File.Exists(path))
            {
                throw new FileNotFoundException($"The app package has no file '{filename}' (looked for {path}).", path);
            }

            return Task.FromResult<Stream>(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read));
        }

        public Task<bool> AppPackageFileExistsAsync(string filename) => Task.FromResult(File.Exists(PackagePath(filename)));

        private static string PackagePath(string filename)
        {
            ArgumentNullException.ThrowIfNull(filename);
            var relative = filename.Replace('\\', '/').TrimStart('/').Replace('/', Path.DirectorySeparatorChar);
            return Path.GetFullPath(Path.Combine(HeadlessHost.PackageDirectory, relative));
        }

        private static string Ensure(string directory)
        {
            Directory.CreateDirectory(directory);
            return directory;
        }
    }

    /// <summary>Opening a URI: printed and recorded (HeadlessHost.LaunchedUris); nothing is opened.</summary>
    internal sealed class HostLauncher : ILauncher
    {
        public Task<bool> CanOpenAsync(Uri uri)
        {
            ArgumentNullException.ThrowIfNull(uri);
            var can = HeadlessHost.CanOpenUri?.Invoke(uri) ?? true;
            HeadlessHost.Print($"[launcher] can open {uri.OriginalString}: {(can ? "yes" : "no")}");
            return Task.FromResult(can);
        }

        public Task<bool> OpenAsync(Uri uri)
        {
            ArgumentNullException.ThrowIfNull(uri);
            HeadlessHost.RecordLaunch(uri.OriginalString);
            return Task.FromResult(true);
        }

        // The app opens no file and never tries an address without asking CanOpenAsync.
        public Task<bool> OpenAsync(OpenFileRequest request) => throw new NotSupportedException();

        public Task<bool> TryOpenAsync(Uri uri) => throw new NotSupportedException();
    }

    /// <summary>
    /// The share sheet: the shared text is printed; a shared file is printed and copied into the
    /// host's shared folder (HeadlessHost.SharedDirectory) where a check can read it.
    /// </summary>
    internal sealed class HostShare : IShare
    {
        public Task RequestAsync(ShareTextRequest request)
        {
            ArgumentNullException.ThrowIfNull(request);
            HeadlessHost.RecordShare(new SharedItem(request.Title, request.Text ?? request.Uri, null, null));
            return Task.CompletedTask;
        }

        public Task RequestAsync(ShareFileRequest request)
        {
            ArgumentNullException.ThrowIfNull(request);
            ArgumentNullException.ThrowIfNull(request.File);
            ShareFile(request.Title, request.File);
            return Task.CompletedTask;
        }

        public Task RequestAsync(ShareMultipleFilesRequest request)
        {
            ArgumentNullException.ThrowIfNull(request);
            foreach (var file in request.Files ?? Enumerable.Empty<ShareFile>())
            {
                ShareFile(request.Title, file);
            }

            return Task.CompletedTask;
        }

        private static void ShareFile(string? title, FileBase file)
        {
            var source = Path.GetFullPath(file.FullPath);
            var shared = Path.Combine(HeadlessHost.SharedDirectory, Path.GetFileName(source));
            Directory.CreateDirectory(HeadlessHost.SharedDirectory);
            File.Copy(source, shared, true);
            HeadlessHost.RecordShare(new SharedItem(title, null, source, shared));
        }
    }

    /// <summary>
    /// The file picker: the next file set by a test (HeadlessHost.PickFile), else the file named by
    /// the environment variable MIVEZO_PICK_FILE, else a line of standard input (when the start
    /// allows it), else none (the user cancelled).
    /// </summary>
    internal sealed class HostFilePicker : IFilePicker
    {
        public async Task<FileResult?> PickAsync(PickOptions? options = null)
        {
            var title = options?.PickerTitle;
            string types;
            try
            {
                types = options?.FileTypes?.Value is { } list ? string.Join(", ", list) : "any file";
            }
            catch (Exception)
            {
                types = "any file";
            }

            HeadlessHost.Print($"[file picker] {(string.IsNullOrEmpty(title) ? "pick a file" : title)} ({types})");
            var path = await HeadlessHost.NextPickedFileAsync().ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(path))
            {
                HeadlessHost.Print("[file picker] -> (cancelled)");
                return null;
            }

            var full = Path.GetFullPath(path.Trim());
            if (!File.Exists(full))
            {
                HeadlessHost.Print($"[file picker] -> {full} does not exist (cancelled)");
                return null;
            }

            HeadlessHost.Print($"[file picker] -> {full}");
            return new FileResult(full);
        }

        // The app picks one file at a time.
        public Task<IEnumerable<FileResult>?> PickMultipleAsync(PickOptions? options = null) => throw new NotSupportedException();
    }

    /// <summary>The device as the WinUI host reports it: a Windows desktop.</summary>
    internal sealed class HostDeviceInfo : IDeviceInfo
    {
        public string Model => "Headless host stand-in";

        public string Manufacturer => "MiveZo";

        public string Name => Environment.MachineName;

        public string VersionString => Environment.OSVersion.Version.ToString();

        public Version Version => Environment.OSVersion.Version;

        public DevicePlatform Platform => DevicePlatform.WinUI;

        public DeviceIdiom Idiom => DeviceIdiom.Desktop;

        public DeviceType DeviceType => DeviceType.Physical;
    }
}
