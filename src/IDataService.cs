/*
 * Declares the asynchronous operations the launcher needs: update file lists for the launcher,
 * core, addons and plugins; the available addons and plugins; creating, loading, saving and
 * shortcutting configurations; and the runtime version check.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Velnodex.Model
{
    public interface IDataService
    {
        Task<List<UpdateFile>> GetLauncherUpdates();

        Task<List<UpdateFile>> GetCoreUpdateFiles();

        Task<List<Addon>> GetAvailableAddons();

        Task<List<Plugin>> GetAvailablePlugins();

        Task<List<UpdateFile>> GetAddonUpdateFiles(Addon addon);

        Task<List<UpdateFile>> GetPluginUpdateFiles(Plugin plugin);

        Task<List<Configuration>> GetConfigurationFiles();

        Task<Configuration> GetNewConfiguration();

        Task<Configuration> LoadConfiguration(string file);

        Task<bool> SaveConfiguration(Configuration c);

        Task<bool> CreateConfigurationShortcut(Configuration c);

        Task<bool> HasProperDotNetFrameworkVersion();
    }
}
