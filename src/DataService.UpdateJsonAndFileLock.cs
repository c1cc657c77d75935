#region

using System.IO;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using Velnodex.Classes;
using GalaSoft.MvvmLight;
using Microsoft.CSharp.RuntimeBinder;
using Newtonsoft.Json;

#endregion

namespace Velnodex.Model {
    public partial class DataService : IDataService {
        /// <summary>
        /// The update json loaded by GetLauncherUpdates or GetCoreUpdateFiles.
        /// </summary>
        private string m_UpdateJson;

        /// <summary>
        /// Checks if a file is in use.
        /// </summary>
        /// <param name="file">The file to check.</param>
        /// <returns>True if the file cannot be opened for exclusive use, false otherwise.</returns>
        private static bool IsFileLocked(FileInfo file) {
            try {
                using (file.Open(FileMode.Open, FileAccess.ReadWrite, FileShare.None)) {
                    return false;
                }
            } catch (IOException) {
                return true;
            }
        }
    }
}
