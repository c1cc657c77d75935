/*
 * Finds which launcher files need updating. On a worker task it downloads update.json into an
 * "updates" folder beside the executable, then follows the launcher manifest URL it names. It
 * compares each listed file's MD5 with the manifest hash and returns the files that differ. The
 * raw update.json text is kept in the m_UpdateJson field. Any failure is shown through
 * App.ShowException and yields an empty list, which looks the same as having nothing to update.
 */
using Velnodex.ViewModel;
using GalaSoft.MvvmLight.Ioc;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

namespace Velnodex.Model
{
    public partial class DataService : IDataService
    {
        public Task<List<UpdateFile>> GetLauncherUpdates()
        {
            return Task.Run(() =>
            {
                var updates = new List<UpdateFile>();
                try
                {
                    // DownloadFile does not create folders, so the target directory must exist
                    // first.
                    if (!Directory.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "updates")))
                        Directory.CreateDirectory(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "updates"));

                    using (var client = new WebClient())
                    {
                        // Download the main update file..
                        client.DownloadFile("http://update.launcher.example/update.json", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "updates", "update.json"));
                        m_UpdateJson = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "updates", "update.json"));

                        // Download the launcher update file..
                        dynamic root = JsonConvert.DeserializeObject(m_UpdateJson);
                        // The launcher manifest URL sits at
                        // projects.velnodex.launcher.launcher.json in update.json, and the
                        // download overwrites any earlier launcher.json.
                        client.DownloadFile(root.projects.velnodex.launcher.launcher.json.ToString(), Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "updates", "launcher.json"));
                    }
                    dynamic launcher = JsonConvert.DeserializeObject(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "updates", "launcher.json")));

                    foreach (dynamic file in launcher.files)
                    {
                        // Lowercasing first means ".GitIgnore" is skipped as well.
                        if (((string)file.name).ToLower() == ".gitignore")
                            continue;
                        // LocalFile keeps only the file name, so "bin/a.dll" lands as
                        // updates/a.dll, while RemoteFile joins project_path and the full path
                        // with "/".
                        var local = new UpdateFile
                        {
                            FileName = file.name,
                            LocalFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "updates", Path.GetFileName((string)file.path.Value) ?? ""),
                            LocalChecksum = "",
                            RemoteFile = String.Format("{0}/{1}", launcher.project_path, file.path),
                            RemoteChecksum = file.hash
                        };

                        if (File.Exists(String.Format("{0}{1}", AppDomain.CurrentDomain.BaseDirectory, file.path)))
                        {
                            using (var md5 = System.Security.Cryptography.MD5.Create())
                            using (BufferedStream bs = new BufferedStream(File.OpenRead(String.Format("{0}{1}", AppDomain.CurrentDomain.BaseDirectory, file.path)), 52428800))
                            {
                                byte[] hash = md5.ComputeHash(bs);
                                // Each byte becomes two lowercase hex digits, so 0x0A then 0xFF
                                // gives "0aff".
                                local.LocalChecksum = string.Join("", hash.Select(x => x.ToString("x2")));
                            }
                        }

                        // Ignoring case lets uppercase manifest hashes match, while a file not
                        // found locally keeps its empty checksum and is queued.
                        if (string.Equals(local.LocalChecksum, local.RemoteChecksum, StringComparison.InvariantCultureIgnoreCase))
                            continue;

                        updates.Add(local);
                    }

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
