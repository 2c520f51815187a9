#if WINDOWS
using Microsoft.UI.Xaml;
#endif
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace MiveZo.Services;

public sealed partial class FolderPickerService : IFolderPickerService
{
    public Task<string?> PickFolderAsync(string? initialPath = null)
    {
#if WINDOWS
        var window = Microsoft.Maui.Controls.Application.Current?.Windows.FirstOrDefault()?.Handler?.PlatformView as Microsoft.Maui.MauiWinUIWindow;
        if (window is null)
            return Task.FromResult<string?>(null);

        var folder = WindowsFolderDialog.Pick(WinRT.Interop.WindowNative.GetWindowHandle(window), initialPath);
        return Task.FromResult(folder);
#else
        // Only Windows has a folder dialog here; elsewhere the folder the dialog would open at is
        // taken as picked.
        return Task.FromResult<string?>(ResolveStartPath(initialPath));
#endif
    }

    private static string ResolveStartPath(string? initialPath)
    {
        var trimmed = Environment.ExpandEnvironmentVariables(initialPath?.Trim() ?? "");
        if (!Directory.Exists(trimmed))
            return Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        return Path.GetFullPath(trimmed);
    }

#if WINDOWS
    private static partial class WindowsFolderDialog
    {
        private const uint FosPickFolders = 0x00000020;
        private const uint FosForceFileSystem = 0x00000040;
        private const uint FosPathMustExist = 0x00000800;
        private const uint SigdnFileSystemPath = 0x80058000;

        [DllImport("shell32.dll", CharSet = CharSet.Unicode, EntryPoint = "SHCreateItemFromParsingName")]
        private static extern int SHCreateItemFromParsingName(
            [MarshalAs(UnmanagedType.LPWStr)] string path,
            IntPtr bindingContext,
            ref Guid shellItemId,
            [MarshalAs(UnmanagedType.Interface)] out IShellItem shellItem);

        public static string? Pick(IntPtr owner, string? initialPath)
        {
            IFileDialog? dialog = null;
            IShellItem? startItem = null;
            IShellItem? result = null;

            try
            {
                dialog = (IFileDialog)new FileOpenDialog();
                dialog.GetOptions(out var options);
                dialog.SetOptions(options | FosPickFolders | FosForceFileSystem | FosPathMustExist);
                dialog.SetTitle("Select Destination Folder");

                var startPath = ResolveStartPath(initialPath);
                var iidShellItem = typeof(IShellItem).GUID;
                if (SHCreateItemFromParsingName(startPath, IntPtr.Zero, ref iidShellItem, out startItem) >= 0)
                    dialog.SetFolder(startItem);

                if (dialog.Show(owner) < 0)
                    return null;

                dialog.GetResult(out result);
                result.GetDisplayName(SigdnFileSystemPath, out var pathPtr);
                try
                {
                    return Marshal.PtrToStringUni(pathPtr);
                }
                finally
                {
                    Marshal.FreeCoTaskMem(pathPtr);
                }
            }
            finally
            {
                ReleaseComObject(result);
                ReleaseComObject(startItem);
                ReleaseComObject(dialog);
            }
        }

        private static void ReleaseComObject(object? value)
        {
            if (value is null || !Marshal.IsComObject(value))
                return;
            Marshal.FinalReleaseComObject(value);
        }

        [ComImport]
        [Guid("DC1C5A9C-E88A-4DDE-A5A1-60F82A20AEF7")]
        private class FileOpenDialog
        {
        }

        [ComImport]
        [Guid("42F85136-DB7E-439C-85F1-E4075D135FC8")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IFileDialog
        {
            [MethodImpl(MethodImplOptions.PreserveSig)]
            int Show(IntPtr parent);
            void SetFileTypes(uint count, IntPtr filterSpecs);
            void SetFileTypeIndex(uint fileTypeIndex);
            void GetFileTypeIndex(out uint fileTypeIndex);
            void Advise(IntPtr events, out uint cookie);
            void Unadvise(uint cookie);
            void SetOptions(uint options);
            void GetOptions(out uint options);
            void SetDefaultFolder(IShellItem folder);
            void SetFolder(IShellItem folder);
            void GetFolder(out IShellItem folder);
            void GetCurrentSelection(out IShellItem selection);
            void SetFileName([MarshalAs(UnmanagedType.LPWStr)] string name);
            void GetFileName([MarshalAs(UnmanagedType.LPWStr)] out string name);
            void SetTitle([MarshalAs(UnmanagedType.LPWStr)] string title);
            void SetOkButtonLabel([MarshalAs(UnmanagedType.LPWStr)] string text);
            void SetFileNameLabel([MarshalAs(UnmanagedType.LPWStr)] string label);
            void GetResult(out IShellItem item);
            void AddPlace(IShellItem item, uint alignment);
            void SetDefaultExtension([MarshalAs(UnmanagedType.LPWStr)] string extension);
            void Close(int errorCode);
            void SetClientGuid(ref Guid guid);
            void ClearClientData();
            void SetFilter(IntPtr filter);
        }

        [ComImport]
        [Guid("43826D1E-E718-42EE-BC55-A1E261C37BFE")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IShellItem
        {
            void BindToHandler(IntPtr bindingContext, ref Guid handlerId, ref Guid interfaceId, out IntPtr result);
            void GetParent(out IShellItem parent);
            void GetDisplayName(uint displayNameType, out IntPtr name);
            void GetAttributes(uint attributeMask, out uint attributes);
            void Compare(IShellItem other, uint hint, out int order);
        }
    }
#endif
}
