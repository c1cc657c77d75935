/*
 * Checks configuration handling against files in the application's Config/Boot folder: numbering
 * of new configurations, saving and reloading a renamed one, leaving out files that fail to load,
 * and the registry threshold of the runtime version check. Each test removes what it adds in
 * finally, because the folder and the registry key outlive the test.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Win32;
using Velnodex.Model;
using Xunit;

namespace Velnodex.Tests
{
    [Collection("Velnodex")]
    public class ConfigurationTests
    {
        private static readonly string Boot = Path.Combine(UpdateServer.BaseDirectory, "Config", "Boot");

        [Fact]
        public async Task NewConfigurationTakesTheNextFreeNumberAndKeepsItsName()
        {
            var dataService = new DataService();
            // Taking number 1 forces the new configuration onto the next free number, 2, both as
            // its name and as its file name.
            var taken = UpdateServer.Install(Path.Combine("Config", "Boot", "New Configuration 1.xml"), "<settings/>");
            try
            {
                var config = await dataService.GetNewConfiguration();

                Assert.Equal("New Configuration 2", config.Name);
                Assert.True(File.Exists(Path.Combine(Boot, "New Configuration 2.xml")));

                config.Name = "Renamed";
                Assert.True(await dataService.SaveConfiguration(config));
                // Reloading by FilePath proves the new name reached the file and not just the
                // object in memory.
                Assert.Equal("Renamed", (await dataService.LoadConfiguration(config.FilePath)).Name);
            }
            finally
            {
                File.Delete(taken);
                File.Delete(Path.Combine(Boot, "New Configuration 2.xml"));
            }
        }

        [Fact]
        public async Task ConfigurationFilesListTheFolderAndLeaveOutWhatFailsToLoad()
        {
            var dataService = new DataService();
            // A file without a name setting still loads, and the test expects it listed as
            // Unnamed, its file name. A setting with no name attribute makes the whole file fail
            // to load.
            var unnamed = UpdateServer.Install(Path.Combine("Config", "Boot", "Unnamed.xml"), "<settings><setting name=\"other\">1</setting></settings>");
            var broken = UpdateServer.Install(Path.Combine("Config", "Boot", "Broken.xml"), "<settings><setting>no name</setting></settings>");
            try
            {
                var configs = await dataService.GetConfigurationFiles();

                // Default is expected to be present in the folder already.
                Assert.Equal(new[] { "Default", "Unnamed" }, configs.Select(c => c.Name).OrderBy(n => n));
                Assert.Null(await dataService.LoadConfiguration(broken));
            }
            finally
            {
                File.Delete(unnamed);
                File.Delete(broken);
            }
        }

        [Fact]
        public async Task DotNetFrameworkCheckNeedsRelease379893()
        {
            const string key = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full";
            var dataService = new DataService();
            try
            {
                // 379892 must fail and 379893 must pass, which pins the lowest accepted Release
                // value.
                Registry.SetValue(key, "Release", 379892, RegistryValueKind.DWord);
                Assert.False(await dataService.HasProperDotNetFrameworkVersion());

                Registry.SetValue(key, "Release", 379893, RegistryValueKind.DWord);
                Assert.True(await dataService.HasProperDotNetFrameworkVersion());
            }
            finally
            {
                // OpenSubKey yields null when the key is absent, and DeleteValue with false does
                // not throw when the value is missing.
                using (var full = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full", true))
                    full?.DeleteValue("Release", false);
            }
        }
    }
}
