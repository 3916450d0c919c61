using System.Runtime.InteropServices;
using System.Text;

using ScreenshotCapture.App.Logging;
using ScreenshotCapture.Core.Interfaces;

namespace ScreenshotCapture.App.Services
{
    /// <summary>
    /// Manages a shortcut (.lnk) file that starts the application.
    /// </summary>
    /// <remarks>
    /// Creates a shortcut in a specified folder so the application launches at
    /// login (Startup folder) or appears in the Start Menu
    /// (Start Menu > Programs folder).
    ///
    /// Shell Link is driven directly through a COM interop declaration.
    /// </remarks>
    public sealed class ShellShortcutManager : IShortcutManager
    {
        /// <summary>
        /// The file name is fixed, so each manager owns exactly one shortcut in its folder.
        /// </summary>
        private const string SHORTCUT_NAME = "ScreenshotCapture.lnk";
        private readonly string _folderPath;
        private readonly string _executablePath;

        /// <summary>
        /// Initializes a new instance of the <see cref="ShellShortcutManager"/> class.
        /// </summary>
        /// <param name="folderPath">
        /// Folder where the shortcut file will be created or examined.
        /// Examples: Startup folder, Start Menu > Programs folder.
        /// </param>
        /// <param name="executablePath">
        /// Full path to the executable that the shortcut will target.
        /// </param>
        public ShellShortcutManager(string folderPath, string executablePath)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(folderPath);
            ArgumentException.ThrowIfNullOrWhiteSpace(executablePath);

            _folderPath = folderPath;
            _executablePath = executablePath;
        }

        /// <summary>
        /// Creates a shortcut manager configured for the Startup folder.
        /// </summary>
        public static ShellShortcutManager ForStartup()
        {
            return ForSpecialFolder(Environment.SpecialFolder.Startup);
        }

        /// <summary>
        /// Creates a shortcut manager configured for the Start Menu Programs folder.
        /// </summary>
        public static ShellShortcutManager ForStartMenu()
        {
            return ForSpecialFolder(Environment.SpecialFolder.Programs);
        }

        private static ShellShortcutManager ForSpecialFolder(Environment.SpecialFolder folder)
        {
            // GetFolderPath returns an empty string when the folder is unavailable, and the
            // constructor rejects it.
            return new ShellShortcutManager(
                Environment.GetFolderPath(folder),
                Environment.ProcessPath
                    ?? throw new InvalidOperationException("Cannot determine executable path."));
        }

        /// <summary>
        /// Gets a value indicating whether a shortcut file exists at the target folder.
        /// </summary>
        public bool IsEnabled => File.Exists(GetShortcutPath());

        /// <summary>
        /// Creates the shortcut if it does not already exist, or rewrites it if the
        /// existing shortcut points at a different executable (for example, after a
        /// reinstall or publish-profile change).
        /// </summary>
        public void Enable()
        {
            var shortcutPath = GetShortcutPath();
            // ReadTargetPath returns null when the shortcut cannot be read, so an unreadable
            // shortcut gets rewritten.
            var existingTarget = File.Exists(shortcutPath) ? ReadTargetPath(shortcutPath) : null;

            // The comparison ignores case, as Windows paths do. A null target never equals the
            // non-empty executable path, so a missing shortcut is always written.
            if (string.Equals(existingTarget, _executablePath, StringComparison.OrdinalIgnoreCase))
            {
                Log.Debug($"Shortcut already up to date: {shortcutPath}");
                return;
            }

            // Save needs the folder to exist. CreateDirectory does nothing if it is already there.
            Directory.CreateDirectory(_folderPath);
            CreateShortcut(shortcutPath, _executablePath);

            Log.Info($"Shortcut written: {shortcutPath} -> {_executablePath} (was {existingTarget ?? "absent"})");
        }

        /// <summary>
        /// Removes the shortcut file if it exists.
        /// </summary>
        public void Disable()
        {
            var shortcutPath = GetShortcutPath();

            if (!File.Exists(shortcutPath))
            {
                Log.Debug($"Shortcut does not exist; nothing to remove: {shortcutPath}");
                return;
            }

            // IO errors from Delete are not caught and reach the caller.
            File.Delete(shortcutPath);
            Log.Info($"Shortcut removed: {shortcutPath}");
        }

        /// <summary>
        /// Synchronizes shortcut state with the desired value.
        /// </summary>
        public void SyncState(bool shouldBeEnabled)
        {
            // Both branches are idempotent, so calling this again with the same value changes
            // nothing.
            if (shouldBeEnabled)
            {
                Enable();
            }
            else
            {
                Disable();
            }
        }

        private string GetShortcutPath()
        {
            return Path.Combine(_folderPath, SHORTCUT_NAME);
        }

        private static void CreateShortcut(string shortcutPath, string targetPath)
        {
            var link = (IShellLink)new ShellLink();
            try
            {
                link.SetPath(targetPath);
                // Working directory keeps relative resources resolvable when
                // Explorer launches the target.
                link.SetWorkingDirectory(Path.GetDirectoryName(targetPath) ?? string.Empty);
                link.SetDescription("ScreenshotCapture – screenshot tool");
                // Use the executable's own icon for the shortcut.
                link.SetIconLocation(targetPath, 0);

                ((System.Runtime.InteropServices.ComTypes.IPersistFile)link).Save(shortcutPath, fRemember: true);
            }
            finally
            {
                // Releasing in finally frees the COM object even when Save throws, rather than
                // leaving it to the finalizer.
                Marshal.ReleaseComObject(link);
            }
        }

        private static string? ReadTargetPath(string shortcutPath)
        {
            var link = (IShellLink)new ShellLink();
            try
            {
                // 0 is STGM_READ.
                ((System.Runtime.InteropServices.ComTypes.IPersistFile)link).Load(shortcutPath, 0);

                var buffer = new StringBuilder(1024);
                // A target longer than the 1024-character buffer comes back cut short. It then
                // never matches _executablePath, so Enable rewrites the shortcut on every call.
                link.GetPath(buffer, buffer.Capacity, IntPtr.Zero, 0);
                return buffer.ToString();
            }
            catch (COMException ex)
            {
                // Only COMException is handled. Returning null makes Enable overwrite the
                // shortcut.
                Log.Warn($"Could not read shortcut {shortcutPath}: {ex.Message}");
                return null;
            }
            finally
            {
                Marshal.ReleaseComObject(link);
            }
        }

        // ShellLink is the well-known CLSID for the Shell Link object.
        [ComImport]
        [Guid("00021401-0000-0000-C000-000000000046")]
        private class ShellLink
        {
        }

        // IShellLinkW, declared inline.
        [ComImport]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        [Guid("000214F9-0000-0000-C000-000000000046")]
        private interface IShellLink
        {
            /// <summary>
            /// Calls go through the vtable by position, so these members must stay in IShellLinkW
            /// order. Removing or reordering any of them, even unused ones, sends calls to the
            /// wrong slot.
            /// </summary>
            void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszFile, int cch, IntPtr pfd, int fFlags);
            void GetIDList(out IntPtr ppidl);
            void SetIDList(IntPtr pidl);
            void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszName, int cch);
            void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string pszName);
            void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszDir, int cch);
            void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string pszDir);
            void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszArgs, int cch);
            void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string pszArgs);
            void GetHotkey(out ushort pwHotkey);
            void SetHotkey(ushort wHotkey);
            void GetShowCmd(out int piShowCmd);
            void SetShowCmd(int iShowCmd);
            void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszIconPath, int cch, out int piIcon);
            void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string pszIconPath, int iIcon);
            void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string pszPathRel, int dwReserved);
            void Resolve(IntPtr hwnd, int fFlags);
            void SetPath([MarshalAs(UnmanagedType.LPWStr)] string pszFile);
        }
    }
}
