using System;
using System.IO;
using System.Net;
using System.Linq;
using System.Windows;
using Newtonsoft.Json;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Velnodex.Model
{
    public partial class DataService : IDataService
    {
        public Task<List<UpdateFile>> GetCoreUpdateFiles()
        {
            return Task.Run(() =>
            {
                try
                {
                    // Create the update list..
                    var updates = new List<UpdateFile>();
                    var conflicts = new List<string>();

                    // Create the update folder if it doesnt exist..
                    if (!Directory.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "updates")))
                        Directory.CreateDirectory(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "updates"));

                    // Download the updates file..
                    using (var wc = new WebClient())
                        wc.DownloadFile("http://updates.example/update.json", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "updates", "update.json"));

                    // Read the file into memory..
                    m_UpdateJson = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "updates", "update.json"));
                    dynamic json = JsonConvert.DeserializeObject(m_UpdateJson);

                    // Download the file list for the core files..
                    using (var wc = new WebClient())
                        wc.DownloadFile(json.projects.velnodex.core.ashitav2.json.ToString(), Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "updates", "core.json"));

                    // Read the file into memory..
                    json = JsonConvert.DeserializeObject(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "updates", "core.json")));

                    // Loop the files that need to be checked..
                    foreach (dynamic file in json.files)
                    {
                        // Skip ignored files..
                        if (m_IgnoredFiles.Contains(file.name.ToString().ToLower()))
                            continue;

                        // New update file..
                        var newUpdate = new UpdateFile();
                        newUpdate.FileName = file.name;
                        newUpdate.LocalFile = string.Format("{0}{1}", AppDomain.CurrentDomain.BaseDirectory, file.path);
                        // Entries whose path leads outside the application folder are skipped..
                        if (!IsInsideBaseDirectory(newUpdate.LocalFile))
                            continue;
                        newUpdate.LocalChecksum = "";
                        newUpdate.RemoteFile = string.Format("{0}/{1}", json.project_path, file.path);
                        newUpdate.RemoteChecksum = file.hash;

                        // Check if the local file exists..
                        if (File.Exists(newUpdate.LocalFile))
                        {
                            // Read the file into the buffer..
                            var md5Buffer = File.ReadAllBytes(newUpdate.LocalFile);

                            // Grab a hash of the local file..
                            using (var md5 = MD5.Create())
                            using (var ms = new BufferedStream(new MemoryStream(md5Buffer)))
                            {
                                var hash = md5.ComputeHash(ms);
                                newUpdate.LocalChecksum = string.Join("", hash.Select(x => x.ToString("X2")));
                            }
                        }

                        // Check if the files are valid..
                        if (string.Equals(newUpdate.LocalChecksum, newUpdate.RemoteChecksum, StringComparison.InvariantCultureIgnoreCase))
                        {
                            // This file is the exact same. No need to update it..
                            continue;
                        }
                        else if (File.Exists(newUpdate.LocalFile) && IsFileLocked(new FileInfo(newUpdate.LocalFile)))
                        {
                            // Add the conflicted file..
                            conflicts.Add((string)file.path);
                        }
                        else
                        {
                            // The file needs to be updated..
                            updates.Add(newUpdate);
                        }
                    }

                    // Check if there was any update conflicts..
                    if (conflicts.Any())
                    {
                        MessageBox.Show(string.Format("Velnodex could not update the following files because they are currently in use:\r\n\r\n{0}", string.Join(Environment.NewLine, conflicts)), "Update Conflict", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }

                    // Return the available updates..
                    return updates;
                }
                catch (Exception ex)
                {
                    App.ShowException(ex);
                    return new List<UpdateFile>();
                }
            });
        }
    }
}
