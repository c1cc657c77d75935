/*
 * Declares the Win32 calls that load a native library, look up an exported function by name and
 * unload it. It also declares the COM shell link class and its interface for reading and writing
 * shortcut properties.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Velnodex.Classes
{
    public static class NativeMethods
    {
        /// <summary>
        /// Returns IntPtr.Zero on failure, and SetLastError lets the caller read the reason with
        /// Marshal.GetLastWin32Error; each successful load should be paired with FreeLibrary.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern IntPtr LoadLibraryA(string fileName);

        /// <summary>
        /// The export name is marshalled as ANSI because GetProcAddress takes only narrow names; a
        /// missing export returns IntPtr.Zero.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern IntPtr GetProcAddress(IntPtr module, string procName);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool FreeLibrary(IntPtr module);

        /// <summary>
        /// The Windows shell's link object. (CLSID_ShellLink)
        /// </summary>
        [ComImport]
        [Guid("00021401-0000-0000-C000-000000000046")]
        public class ShellLink
        {
        }

        /// <summary>
        /// The shell link interface; COM calls it by slot, so its methods keep the shell's order.
        /// </summary>
        [ComImport]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        [Guid("000214F9-0000-0000-C000-000000000046")]
        public interface IShellLinkW
        {
            /// <summary>
            /// Declared void, so under default COM interop signature rewriting a failing HRESULT is
            /// thrown as a COMException instead of being returned; the buffer's capacity must be at
            /// least maxPath characters.
            /// </summary>
            void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder file, int maxPath, IntPtr findData, int flags);
            void GetIDList(out IntPtr idList);
            void SetIDList(IntPtr idList);
            void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder name, int maxName);
            void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string name);
            void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder dir, int maxPath);
            void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string dir);
            void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder args, int maxPath);
            void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string args);
            void GetHotkey(out short hotkey);
            void SetHotkey(short hotkey);
            void GetShowCmd(out int showCmd);
            void SetShowCmd(int showCmd);
            void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder iconPath, int maxIconPath, out int icon);
            void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string iconPath, int icon);
            void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string relativePath, int reserved);
            void Resolve(IntPtr hwnd, int flags);
            /// <summary>
            /// SetPath comes after Resolve in the shell's slot order, so it must stay last; adding
            /// a member anywhere above it shifts every later slot.
            /// </summary>
            void SetPath([MarshalAs(UnmanagedType.LPWStr)] string file);
        }
    }
}
