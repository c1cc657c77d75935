/*
 * Sequential ANSI layout for exchanging plugin details with native code: two inline 256-byte
 * character buffers, so longer text is cut, then two doubles and an int.
 */
using System.Runtime.InteropServices;

namespace Velnodex.Model
{
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct PluginData
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string Name;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string Author;

        public double InterfaceVersion;

        public double PluginVersion;

        public int Priority;
    }
}
