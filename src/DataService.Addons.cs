using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Velnodex.Model
{
    /// <summary>
    /// Velnodex data service class.
    /// </summary>
    public partial class DataService : IDataService
    {
        /// <summary>
        /// Method to get a list of available addons for installation.
        /// </summary>
        /// <returns>List of available addons.</returns>
        public Task<List<Addon>> GetAvailableAddons()
        {
            // Parsing and disk checks run on a pool thread, so callers await the list; the result
            // is never null, only empty on failure.
            return Task.Run(() =>
            {
                try
                {
                    // Ensure the update json has been loaded..
                    if (string.IsNullOrEmpty(this.m_UpdateJson))
                        throw new Exception("DataService failed to load update json information.");

                    // Parse the addons..
                    List<Addon> addons = new List<Addon>();
                    // A missing node or a bad field type throws inside the try, so one broken
                    // entry discards the whole list.
                    dynamic json = JsonConvert.DeserializeObject(this.m_UpdateJson);
                    // Each child of the addon object is a name/value pair, so the loop reads
                    // fields through project.Value and the key itself goes unused.
                    dynamic projects = json.projects.velnodex.addon;

                    // Process the addons into objects..
                    foreach (var project in projects)
                    {
                        // The name is forced to a string because it forms the folder and the lua
                        // file name used by the installed check.
                        var nameValue = project.Value.name.ToString();
                        var descriptionValue = project.Value.description;
                        var homepageValue = project.Value.homepage;
                        var timestampValue = project.Value.time;
                        var jsonValue = project.Value.json;

                        // Check if the addon is installed..
                        bool isInstalled = File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Scripts", "addons", nameValue, nameValue + ".lua"));

                        // Create the addon object..
                        Addon addon = new Addon
                        {
                            Name = nameValue,
                            Description = descriptionValue,
                            Homepage = homepageValue,
                            Installed = isInstalled,
                            Timestamp = (long)timestampValue,
                            UpdateFile = jsonValue
                        };

                        // Add the addon to the addon list..
                        addons.Add(addon);
                    }

                    // Addon order by name..
                    return addons.OrderBy(a => a.Name).ToList();
                }
                catch (Exception ex)
                {
                    // Errors are reported here and swallowed, so callers cannot tell a failure
                    // from an empty catalogue.
                    App.ShowException(ex);
                    return new List<Addon>();
                }
            });
        }
    }
}
