/*
 * Describes a native plugin library and checks it: IsValid loads the file, requires three named
 * exports, has the plugin fill a PluginData block whose fields are copied into the properties,
 * then hashes the file. Each property is stored through NotifiableModel's Get and Set, so a change
 * notification fires only when a value actually differs. Properties that IsValid does not copy are
 * left for callers to set.
 */
using Velnodex.Classes;
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace Velnodex.Model
{
    public class Plugin : NotifiableModel
    {
        /// <summary>
        /// Matches the CreatePluginData export: stdcall, given a pointer to unmanaged memory sized
        /// for PluginData, which it fills in.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void CreatePluginData(IntPtr pointer);

        #region Public Methods

        /// <summary>
        /// Only records the path; nothing is loaded or checked until IsValid is called.
        /// </summary>
        public Plugin(string file)
        {
            File = file;
        }

        public bool IsValid()
        {
            var library = IntPtr.Zero;

            try
            {
                library = NativeMethods.LoadLibraryA(File);

                // A zero handle means the library could not be loaded, so the file is not treated
                // as a plugin.
                if (library == IntPtr.Zero)
                    return false;

                var getInterfaceVersion = NativeMethods.GetProcAddress(library, "GetInterfaceVersion");
                var createPluginData = NativeMethods.GetProcAddress(library, "CreatePluginData");
                var createPlugin = NativeMethods.GetProcAddress(library, "CreatePlugin");

                // All three exports must be present, although only CreatePluginData is called
                // here.
                if (getInterfaceVersion == IntPtr.Zero || createPluginData == IntPtr.Zero || createPlugin == IntPtr.Zero)
                    return false;

                // Get the plugin data..
                var pluginData = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(PluginData)));

                if (pluginData == IntPtr.Zero)
                    return false;

                var func = Marshal.GetDelegateForFunctionPointer(createPluginData, typeof(CreatePluginData));
                ((CreatePluginData)func)(pluginData);

                // Copies the filled block into a managed PluginData before the unmanaged memory is
                // released.
                var data = (PluginData)Marshal.PtrToStructure(pluginData, typeof(PluginData));
                Marshal.FreeHGlobal(pluginData);

                // A plugin that reports no name is rejected before any property is changed.
                if (string.IsNullOrEmpty(data.Name))
                    return false;

                Name = data.Name;
                Author = data.Author;
                InterfaceVersion = data.InterfaceVersion;
                PluginVersion = data.PluginVersion;
                Priority = data.Priority;

                // Generate the plugin checksum..
                var fileBytes = System.IO.File.ReadAllBytes(File);

                // The buffer is as large as the file, so the hash reads it in one pass; an empty
                // file gives a size of zero, which BufferedStream rejects, ending in the catch.
                using (var bufferedStream = new BufferedStream(System.IO.File.OpenRead(File), fileBytes.Length))
                {
                    var md5 = MD5.Create().ComputeHash(bufferedStream);
                    // Each hash byte becomes two uppercase hex digits, so the 16-byte MD5 yields a
                    // 32-character string.
                    Checksum = string.Join("", md5.Select(x => x.ToString("X2")));
                }

                return !string.IsNullOrEmpty(Checksum);
            }
            catch (System.Exception ex)
            {
                App.ShowException(ex);
                return false;
            }
            finally
            {
                // Runs on every exit once a handle exists, including the early returns and the
                // catch, so the handle from this call is always released.
                if (library != IntPtr.Zero)
                    NativeMethods.FreeLibrary(library);
            }
        }

        #endregion

        #region Properties

        public string File
        {
            get { return Get<string>("File"); }
            set { Set("File", value); }
        }

        public string Name
        {
            get { return Get<string>("Name"); }
            set { Set("Name", value); }
        }

        public string Author
        {
            get { return Get<string>("Author"); }
            set { Set("Author", value); }
        }

        public double InterfaceVersion
        {
            get { return Get<double>("InterfaceVersion"); }
            set { Set("InterfaceVersion", value); }
        }

        public double PluginVersion
        {
            get { return Get<double>("PluginVersion"); }
            set { Set("PluginVersion", value); }
        }

        public int Priority
        {
            get { return Get<int>("Priority"); }
            set { Set("Priority", value); }
        }

        public string Checksum
        {
            get { return Get<string>("Checksum"); }
            set { Set("Checksum", value); }
        }

        public string Description
        {
            get { return Get<string>("Description"); }
            set { Set("Description", value); }
        }

        public string Homepage
        {
            get { return Get<string>("Homepage"); }
            set { Set("Homepage", value); }
        }

        public string UpdateFile
        {
            get { return Get<string>("UpdateFile"); }
            set { Set("UpdateFile", value); }
        }

        /// <summary>
        /// Stored under the key "Time" rather than the property name, so change notifications for
        /// this property carry "Time".
        /// </summary>
        public long Timestamp
        {
            get { return Get<long>("Time"); }
            set { Set("Time", value); }
        }

        public bool Installed
        {
            get { return Get<bool>("Installed"); }
            set { Set("Installed", value); }
        }

        #endregion
    }
}
