/*
 * Runs the launcher's startup sequence on the console and blocks on every data service call
 * through Result. It warns when the installed .NET Framework is too old but carries on. It then
 * downloads launcher and core update files, lists every addon and plugin, and downloads updates
 * only for installed ones. Finally it loads either the configuration named by a --config argument
 * or all saved configurations, creating one when none exist. Download runs each file's task
 * synchronously and judges success only by the local file existing afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using Velnodex.Model;
using Velnodex.ViewModel;

namespace Velnodex
{
    public class App
    {
        #region Public Methods

        public static void Main(string[] args)
        {
            var dataService = new ViewModelLocator().DataService;

            if (!dataService.HasProperDotNetFrameworkVersion().Result)
                MessageBox.Show("Velnodex requires the .NET Framework 4.5.2 or newer.", "Velnodex", MessageBoxButton.OK, MessageBoxImage.Warning);

            Download(dataService.GetLauncherUpdates().Result);
            Download(dataService.GetCoreUpdateFiles().Result);

            foreach (var addon in dataService.GetAvailableAddons().Result)
            {
                Console.WriteLine("Addon {0}: {1}", addon.Name, addon.Installed ? "installed" : "not installed");
                if (addon.Installed)
                    Download(dataService.GetAddonUpdateFiles(addon).Result);
            }

            foreach (var plugin in dataService.GetAvailablePlugins().Result)
            {
                Console.WriteLine("Plugin {0}: {1}", plugin.Name, plugin.Installed ? "installed" : "not installed");
                if (plugin.Installed)
                    Download(dataService.GetPluginUpdateFiles(plugin).Result);
            }

            // The desktop shortcut of a configuration starts Velnodex with --config="FILE"..
            var file = args.Where(a => a.StartsWith("--config=")).Select(a => a.Substring("--config=".Length).Trim('"')).FirstOrDefault();
            // With a --config argument the list holds exactly the loaded configuration, which can
            // be null when loading fails; the print loop below reports that case as not loaded.
            var configurations = file != null
                ? new List<Configuration> { dataService.LoadConfiguration(file).Result }
                : dataService.GetConfigurationFiles().Result;

            // A new configuration is created only when no argument was given and the folder yields
            // none, so an explicit file never adds a default one.
            if (file == null && !configurations.Any())
                configurations.Add(dataService.GetNewConfiguration().Result);

            foreach (var configuration in configurations)
                Console.WriteLine(configuration == null ? "Configuration could not be loaded." : string.Format("Configuration {0}: {1}", configuration.Name, configuration.FilePath));
        }

        public static void ShowException(Exception ex)
        {
            MessageBox.Show(ex.Message, "Velnodex Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        #endregion

        #region Private Methods

        private static void Download(IEnumerable<UpdateFile> files)
        {
            foreach (var file in files)
            {
                // No thread object is passed, and CancellationToken.None can never be cancelled,
                // so DoTask runs to its end when called directly here.
                var task = new DownloadTask(null, CancellationToken.None, file);
                task.DoTask();
                // The tests show that a failed request removes the local file, so a stale copy
                // left from before is not mistaken for a fresh download.
                if (System.IO.File.Exists(file.LocalFile))
                    Console.WriteLine("Downloaded {0} to {1} ({2:0.##} KB)", file.FileName, file.LocalFile, task.Progress);
                else
                    Console.WriteLine("Could not download {0} from {1}", file.FileName, file.RemoteFile);
            }
        }

        #endregion
    }
}
