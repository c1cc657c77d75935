/*
 * Downloads a plugin's update manifest and works out which released files differ from the local
 * copies. It also reads, writes and creates XML boot configurations, makes desktop shortcuts for
 * them, and checks the installed .NET Framework release in the registry. Every public method runs
 * its work on Task.Run and turns exceptions into a neutral result (an empty list, null or false),
 * mostly after passing them to App.ShowException. Configurations round-trip through the
 * XmlElementAttribute names on Configuration properties: SaveConfiguration writes one setting
 * element per attributed property, and LoadConfiguration maps settings back by that name.
 * GetConfigurationFiles loads through LoadConfiguration, and GetNewConfiguration persists through
 * SaveConfiguration.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices.ComTypes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Xml.Linq;
using System.Xml.Serialization;
using Velnodex.Classes;
using Microsoft.Win32;
using Newtonsoft.Json;
using System.Net;

namespace Velnodex.Model {
    public partial class DataService : IDataService {
        /// <summary>
        /// Stores a list of ignored files/paths. (for file updates)
        /// </summary>
        private readonly List<string> m_IgnoredFiles = new List<string>() {
            ".gitignore", "/.gitignore",
            "readme", "/readme",
            "readme.md", "/readme.md"
        };

        /// <summary>
        /// Gets a list of update files for a given plugin.
        /// </summary>
        /// <param name="plugin">The plugin to obtain the update files for.</param>
        /// <returns>The list of update files. (NULL on error)</returns>
        public Task<List<UpdateFile>> GetPluginUpdateFiles(Plugin plugin) {
            // Download, parsing and comparison all run on a worker thread; any failure, including
            // the guard exceptions below, ends in App.ShowException and an empty list, so an error
            // and an up-to-date plugin both yield an empty list.
            return Task.Run(() => {
                try {
                    // Collects manifest paths of changed files whose local copy is locked; they
                    // are reported together after the loop.
                    var noUpdates = new List<string>();
                    // The manifest itself is downloaded per plugin below; this only requires that
                    // m_UpdateJson was populated before the call.
                    if (String.IsNullOrEmpty(this.m_UpdateJson)) {
                        throw new Exception("DataService failed to load update json information.");
                    }

                    // The name is used only in error messages; a null plugin reaches the
                    // UpdateFile check and throws there.
                    String name = plugin?.Name ?? "Unknown";
                    if (String.IsNullOrEmpty(plugin?.UpdateFile)) {
                        throw new Exception(String.Format("Invalid plugin; cannot download. ({0})", name));
                    }

                    // Only the last segment of the update URL names the local copy, e.g. a URL
                    // ending in /files.json is saved as updates/files.json.
                    String file = Path.GetFileName(plugin.UpdateFile);
                    if (String.IsNullOrEmpty(file)) {
                        throw new Exception(String.Format("Invalid plugin update file; cannot download. ({0})", name));
                    }

                    // The updates folder must exist before DownloadFile writes into it.
                    if (!Directory.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "updates"))) {
                        Directory.CreateDirectory(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "updates"));
                    }

                    using (var wc = new WebClient())
                        wc.DownloadFile(plugin.UpdateFile, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "updates", file));

                    var updates = new List<UpdateFile>();
                    // The manifest is read back as dynamic JSON and must carry a files array whose
                    // items have name, path and hash, plus a project_path used to build download
                    // URLs.
                    dynamic json = JsonConvert.DeserializeObject(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "updates", file)));
                    foreach (dynamic item in json.files) {
                        // Names are lowercased before lookup, so the ignore list matches any
                        // casing but only whole names.
                        if (this.m_IgnoredFiles.Contains(((string)item.name).ToLower()))
                            continue;

                        // Only entries under /release/ (any case) are candidates; everything else
                        // in the listing is skipped.
                        if (!((string)item.path).ToLower().StartsWith("/release/"))
                            continue;

                        UpdateFile update = new UpdateFile();
                        update.FileName = item.name;
                        update.FileSize = 0;
                        update.LocalChecksum = String.Empty;
                        // Remove(0, 8) drops the eight characters of "/release" and keeps the
                        // following slash, so path /release/plugins/a.dll becomes the base
                        // directory plus /plugins/a.dll.
                        update.LocalFile = AppDomain.CurrentDomain.BaseDirectory + ((string)item.path).Remove(0, 8);
                        // Entries whose path resolves outside the base directory, for instance
                        // through .. segments, are dropped before anything is read or queued.
                        if (!IsInsideBaseDirectory(update.LocalFile))
                            continue;
                        update.RemoteChecksum = item.hash;
                        // The download URL joins project_path with the full manifest path, keeping
                        // the /release prefix that the local path dropped.
                        update.RemoteFile = String.Format("{0}/{1}", json.project_path, item.path);

                        if (File.Exists(update.LocalFile)) {
                            // The MD5 is rendered as uppercase hex with X2, two digits per byte,
                            // giving 32 characters.
                            byte[] md5data = File.ReadAllBytes(update.LocalFile);
                            using (var md5 = System.Security.Cryptography.MD5.Create())
                            using (var bs = new BufferedStream(new MemoryStream(md5data))) {
                                var hash = md5.ComputeHash(bs);
                                update.LocalChecksum = string.Join("", hash.Select(x => x.ToString("X2")));
                            }
                        }

                        // The comparison ignores case, so a lowercase remote hash still matches
                        // the uppercase local one; matching files are already current and skipped.
                        if (String.Equals(update.LocalChecksum, update.RemoteChecksum, StringComparison.InvariantCultureIgnoreCase))
                            continue;

                        // Attempt to check if the file is locked..
                        if (File.Exists(update.LocalFile) && IsFileLocked(new FileInfo(update.LocalFile))) {
                            // A changed but locked file is reported instead of queued, so it stays
                            // untouched in this pass.
                            noUpdates.Add((string)item.path);
                        } else {
                            updates.Add(update);
                        }
                    }

                    // All locked files appear in a single warning after the scan rather than one
                    // dialog each.
                    if (noUpdates.Any())
                        MessageBox.Show(String.Format("Velnodex could not update the following files because they are currently in use:\r\n\r\n{0}", String.Join(Environment.NewLine, noUpdates)), "Update Conflict", MessageBoxButton.OK, MessageBoxImage.Warning);

                    return updates;
                } catch (Exception ex) {
                    App.ShowException(ex);
                    return new List<UpdateFile>();
                }
            });
        }

        /// <summary>
        /// Determines if the given path resolves to a location within the application base directory.
        /// </summary>
        /// <param name="path">The path to check.</param>
        /// <returns>True if the path is within the base directory, false otherwise.</returns>
        private static bool IsInsideBaseDirectory(string path) {
            try {
                // Both sides go through GetFullPath so relative segments and mixed slashes are
                // resolved before comparing.
                string baseDir = Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory);
                // The trailing separator keeps a sibling such as C:\App2\x from passing as inside
                // C:\App.
                if (!baseDir.EndsWith(Path.DirectorySeparatorChar.ToString()))
                    baseDir += Path.DirectorySeparatorChar;
                // The prefix test ignores case.
                return Path.GetFullPath(path).StartsWith(baseDir, StringComparison.OrdinalIgnoreCase);
            } catch {
                // Any path GetFullPath cannot resolve counts as outside.
                return false;
            }
        }

        /// <summary>
        /// Gets a list of available configuration files.
        /// </summary>
        /// <returns>The list of configuration files.</returns>
        public Task<List<Configuration>> GetConfigurationFiles() {
            return Task.Run(async () => {
                List<Configuration> configs = new List<Configuration>();
                try {
                    // Only *.xml files directly in Config\Boot are read; a missing folder throws
                    // here and the catch returns an empty list.
                    IEnumerable<String> files = Directory.EnumerateFiles(AppDomain.CurrentDomain.BaseDirectory + "\\Config\\Boot\\", "*.xml");
                    foreach (var f in files) {
                        // Files LoadConfiguration cannot parse come back as null and are left out,
                        // so one bad file does not hide the rest.
                        var config = await this.LoadConfiguration(f);
                        if (config != null)
                            configs.Add(config);
                    }
                    return configs;
                } catch (Exception ex) {
                    App.ShowException(ex);
                    return new List<Configuration>();
                }
            });
        }

        /// <summary>
        /// Gets a new configuration file object to be used.
        /// </summary>
        /// <returns>The configuration object.</returns>
        public Task<Configuration> GetNewConfiguration() {
            return Task.Run(async () => {
                try {
                    Configuration config = new Configuration();
                    // Probes New Configuration 1.xml, 2.xml and onward; with 1 and 2 present the
                    // loop stops at 3 and names the configuration New Configuration 3.
                    int id = 1;
                    while (true) {
                        string name = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Config", "Boot", String.Format("New Configuration {0}.xml", id));
                        if (File.Exists(name) == false) {
                            config.FilePath = name;
                            config.Name = String.Format("New Configuration {0}", id);
                            break;
                        }
                        id += 1;
                        Thread.Sleep(10);
                    }

                    // The file is written at once so the chosen number is taken; if saving fails
                    // the caller gets null.
                    return (await this.SaveConfiguration(config)) ? config : null;
                } catch (Exception ex) {
                    App.ShowException(ex);
                    return null;
                }
            });
        }

        /// <summary>
        /// Loads a configuration file.
        /// </summary>
        /// <param name="file">The path to the configuration file.</param>
        /// <returns>The loaded configuration. (NULL on error)</returns>
        public Task<Configuration> LoadConfiguration(String file) {
            // Unlike the other methods, failures here return null without showing the exception,
            // which lets GetConfigurationFiles skip bad files quietly.
            return Task.Run<Configuration>(() => {
                try {
                    Configuration config = new Configuration();
                    using (StreamReader rd = new StreamReader(file)) {
                        XDocument doc = XDocument.Parse(rd.ReadToEnd());
                        // The root element must be settings; any other root yields null.
                        XElement element = doc.Element("settings");
                        if (element == null) {
                            return null;
                        }
                        // Every descendant is keyed by its lowercased name attribute; an element
                        // without one, or two sharing a name, throws and the whole file is
                        // rejected.
                        var items = element.Descendants().ToDictionary(s => s.Attribute("name").Value.ToLower(), s => s.Value);

                        // Attempt to map the configuration..
                        foreach (var setting in items) {
                            // A setting maps to the property whose XmlElementAttribute ElementName
                            // equals the key ignoring case; if two properties share that name
                            // SingleOrDefault throws and the file is rejected.
                            var propInfo = typeof(Configuration).GetProperties()
                                .SelectMany(p => p.GetCustomAttributes(typeof(XmlElementAttribute), false), (p, a) => new { p, a })
                                .Where(a => String.Compare(((XmlElementAttribute)a.a).ElementName, setting.Key, StringComparison.InvariantCultureIgnoreCase) == 0)
                                .Select(a => a.p).SingleOrDefault();
                            // Settings with no matching property are ignored, so unknown keys do
                            // not fail the load.
                            if (propInfo == null)
                                continue;
                            // The text is converted with Convert.ChangeType; a value that does not
                            // parse, such as abc for an int property, rejects the file.
                            propInfo.SetValue(config, Convert.ChangeType(setting.Value, propInfo.PropertyType), null);
                        }
                    }

                    // A file without a name setting takes its file name, e.g. Work.xml becomes
                    // Work.
                    if (String.IsNullOrEmpty(config.Name))
                        config.Name = Path.GetFileNameWithoutExtension(file);

                    // FilePath is set after mapping, so it is the path the file was read from.
                    config.FilePath = file;
                    return config;
                } catch {
                    return null;
                }
            });
        }

        /// <summary>
        /// Saves a configuration file.
        /// </summary>
        /// <param name="c">The configuration file to save.</param>
        /// <returns>True on success, false otherwise.</returns>
        public Task<bool> SaveConfiguration(Configuration c) {
            return Task.Run<bool>(() => {
                try {
                    if (c == null) {
                        return false;
                    }

                    XDocument doc = new XDocument(new XDeclaration("1.0", "utf-8", "yes"));
                    XElement root = new XElement("settings");
                    // Only properties marked with XmlElementAttribute are written, the same set
                    // LoadConfiguration can map back.
                    var items = typeof(Configuration).GetProperties().Where(p => p.GetCustomAttributes(typeof(XmlElementAttribute), false).Any());
                    foreach (var setting in items) {
                        // Each value is stored in string form so LoadConfiguration can convert it
                        // back with ChangeType.
                        object value = Convert.ChangeType(setting.GetValue(c, null), typeof(String));
                        String name = ((XmlElementAttribute)setting.GetCustomAttributes(typeof(XmlElementAttribute), false).First()).ElementName;
                        // The setting element with a name attribute is the shape LoadConfiguration
                        // keys on.
                        root.Add(new XElement("setting", new XAttribute("name", name), value));
                    }

                    doc.Add(root);
                    doc.Save(c.FilePath);
                    return true;
                } catch (Exception ex) {
                    App.ShowException(ex);
                    return false;
                }
            });
        }

        /// <summary>
        /// Creates a shortcut for a configuration.
        /// </summary>
        /// <param name="c">The configuration to create the shortcut for.</param>
        /// <returns>The task handle on operation.</returns>
        public Task<bool> CreateConfigurationShortcut(Configuration c) {
            return Task.Run<bool>(() => {
                try {
                    string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                    // Builds a Windows shell link through COM and persists it through IPersistFile
                    // on the same object.
                    var shl = (NativeMethods.IShellLinkW)new NativeMethods.ShellLink();
                    // The shortcut starts this executable with --config and the quoted
                    // configuration path, so a path with spaces stays one argument.
                    shl.SetArguments(String.Format("--config=\"{0}\"", c.FilePath));
                    shl.SetPath(System.Reflection.Assembly.GetExecutingAssembly().Location);
                    shl.SetWorkingDirectory(AppDomain.CurrentDomain.BaseDirectory);
                    ((IPersistFile)shl).Save(Path.Combine(desktop, c.Name + ".lnk"), false);
                    return true;
                } catch (Exception ex) {
                    App.ShowException(ex);
                    return false;
                }
            });
        }

        /// <summary>
        /// Checks if the installed .NET Framework version is at least 4.5.2
        /// </summary>
        /// <returns>True if yes, false if not.</returns>
        public Task<bool> HasProperDotNetFrameworkVersion() {
            return Task.Run<bool>(() => {
                try {
                    // Reads the Release value under the .NET Framework 4 Full setup key; a missing
                    // key or failed read lands in the catch and reports false.
                    int version = RegisteryHelper.GetValue<int>(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full", "Release");
                    return (version >= 379893);
                } catch {
                    return false;
                }
            });
        }
    }
}
