using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Velnodex.Model
{
    public partial class DataService : IDataService
    {
        public Task<List<UpdateFile>> GetAddonUpdateFiles(Addon addon)
        {
            // Runs on a worker thread so the blocking download and hashing stay off the UI thread.
            return Task.Run(() =>
            {
                try
                {
                    //Ensure we have the update file..
                    if (string.IsNullOrEmpty(this.m_UpdateJson))
                        throw new Exception("DataService failed to load update json information.");

                    //Sanity the addon..
                    var name = addon?.Name ?? "Unknown";
                    // A null addon is caught here because of the null-conditional, so Name falls
                    // back to "Unknown" for the message.
                    if (string.IsNullOrEmpty(addon?.UpdateFile))
                        throw new Exception(string.Format("Invalid addon; cannot download. ({0})", name));

                    //Sanity the filename..
                    var filename = Path.GetFileName(addon.UpdateFile);
                    if (string.IsNullOrEmpty(filename))
                        throw new Exception(string.Format("Invalid addon update file; cannot download. ({0})", name));

                    //Ensure the update directory exists..
                    if (!Directory.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "updates")))
                        Directory.CreateDirectory(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "updates"));

                    //Download the update file..
                    // The manifest is written to updates under its own file name, so a later
                    // download of the same name overwrites it.
                    using (WebClient client = new WebClient())
                        client.DownloadFile(addon.UpdateFile, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "updates", filename));

                    //Parse the update information..
                    var files = new List<UpdateFile>();
                    // Every local path built below must resolve inside this folder, or its entry
                    // is skipped.
                    var addonsFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Scripts", "addons");
                    dynamic entries = JsonConvert.DeserializeObject(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "updates", filename)));
                    // Entries come from the JSON "files" array; each needs name, path and hash,
                    // plus top-level repository.name and project_path. A missing member ends in
                    // the catch, which returns an empty list.
                    foreach (var entry in entries.files)
                    {
                        //Sanity the file is not ignored..
                        if (this.m_IgnoredFiles.Contains(((string)entry.name).ToLower()))
                            continue;

                        //Store the file information..
                        var updateFile = new UpdateFile
                        {
                            FileName = entry.name,
                            FileSize = 0,
                            LocalChecksum = string.Empty,
                            LocalFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Scripts", "addons", (string)entries.repository.name) + entry.path,
                            RemoteChecksum = entry.hash,
                            RemoteFile = string.Format("{0}/{1}", entries.project_path, entry.path)
                        };

                        //Skip the file if it points outside of the addons folder..
                        if (!IsPathInsideFolder(updateFile.LocalFile, addonsFolder))
                            continue;

                        //Check to see if the file exists, and hash it if so..
                        if (File.Exists(updateFile.LocalFile))
                        {
                            using (var md5 = MD5.Create())
                            {
                                var fileContents = File.ReadAllBytes(updateFile.LocalFile);
                                // LocalChecksum becomes 32 uppercase hex characters, two per byte
                                // of the 16-byte MD5 hash. The remote hash is compared ignoring
                                // case, so a lowercase published hash still matches.
                                using (var stream = new BufferedStream(new MemoryStream(fileContents)))
                                    updateFile.LocalChecksum = string.Join("", md5.ComputeHash(stream).Select(x => x.ToString("X2")));
                            }
                        }

                        //Skip the file if the checksums match..
                        if (string.Equals(updateFile.LocalChecksum, updateFile.RemoteChecksum, StringComparison.InvariantCultureIgnoreCase))
                            continue;

                        //Add the file for updating..
                        files.Add(updateFile);
                    }
                    return files;
                }
                catch (Exception ex)
                {
                    // Any failure is shown to the user and yields an empty list, so callers can't
                    // tell an error from "nothing to update".
                    App.ShowException(ex);
                    return new List<UpdateFile>();
                }
            });
        }

        private static bool IsPathInsideFolder(string path, string folder)
        {
            // Appending one separator stops a sibling like "addons2" from passing as inside
            // "addons", and trimming first stops "addons\" from becoming "addons\\". Both sides go
            // through GetFullPath, so ".." segments are resolved before the prefix test.
            var root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }
    }
}
