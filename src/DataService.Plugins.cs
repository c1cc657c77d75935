using System.Collections.Generic;
using System;
using System.Threading.Tasks;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Documents;

using Newtonsoft.Json;

namespace Velnodex.Model
{
    public partial class DataService : IDataService
    {
        /// <summary>
        /// Gets a promise of available plugins for Velnodex.
        /// </summary>
        /// <returns>Promise of available plugins.</returns>
        public Task<List<Plugin>> GetAvailablePlugins()
        {
            // Runs on a thread-pool thread, so the parse and the file checks stay off the UI
            // thread. Every failure ends in the catch block, so the task never faults.
            return Task.Run(() =>
            {
                // Attempt to fetch all available plugins..
                try
                {
                    // Make sure we have data to use..
                    if (string.IsNullOrEmpty(this.m_UpdateJson))
                        throw new Exception("DataService failed to load update json information.");

                    // Attempt to parse the json information..
                    var plugins = new List<Plugin>();

                    // Parsed as dynamic, so a missing "projects.velnodex.plugin" path or a missing
                    // name only shows up as an exception at run time.
                    dynamic data = JsonConvert.DeserializeObject(this.m_UpdateJson);
                    // Each entry is a JSON property, so its fields are read through Value.
                    foreach (var project in data.projects.velnodex.plugin)
                    {
                        // Setup our plugin data..
                        var plugin_name = project.Value.name.ToString();
                        var plugin_data = project.Value;
                        var plugin = new Plugin(string.Empty)
                        {
                            File = string.Empty,
                            Author = plugin_data.user_name ?? "Unknown",
                            Checksum = string.Empty,
                            Description = plugin_data.description,
                            Homepage = plugin_data.homepage,
                            Installed = false,
                            InterfaceVersion = 0,
                            Name = plugin_name,
                            PluginVersion = 0,
                            Priority = 0,
                            Timestamp = 0,
                            UpdateFile = plugin_data.json,
                        };

                        // Expects the module at "<app folder>\Plugins\<name>.dll", e.g.
                        // "Plugins\foo.dll" for a module named "foo".
                        plugin.File = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Plugins", plugin_name + ".dll");
                        // File has to be set before this call so the installed check tests the
                        // expected local path.
                        plugin.Installed = plugin.IsValid();
                        plugins.Add(plugin);
                    }

                    return plugins.OrderBy(p => p.Name).ToList();
                }
                catch (Exception ex)
                {
                    // Any error is shown to the user, and the caller gets an empty list instead of
                    // a faulted task.
                    App.ShowException(ex);
                    return new List<Plugin>();
                }
            });
        }
    }
}
