/*
 * Checks Plugin against a native test library in the application folder: reading its exported
 * details and checksum, rejecting other files, and how the plugin list from the update data is
 * sorted and marked installed.
 */
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Velnodex.Model;
using Xunit;

namespace Velnodex.Tests
{
    [Collection("Velnodex")]
    public class PluginTests
    {
        private static readonly string TestPlugin = Path.Combine(UpdateServer.BaseDirectory, "plugin.so");

        private readonly UpdateServer m_Server;

        public PluginTests(UpdateServer server)
        {
            m_Server = server;
        }

        [Fact]
        public void IsValidReadsTheNativePluginAndRejectsOthers()
        {
            var plugin = new Plugin(TestPlugin);

            Assert.True(plugin.IsValid());
            Assert.Equal("clock", plugin.Name);
            Assert.Equal("Velnodex Tests", plugin.Author);
            Assert.Equal(3.0, plugin.InterfaceVersion);
            Assert.Equal(1.5, plugin.PluginVersion);
            Assert.Equal(7, plugin.Priority);
            using (var md5 = MD5.Create())
                Assert.Equal(string.Join("", md5.ComputeHash(File.ReadAllBytes(TestPlugin)).Select(x => x.ToString("X2"))), plugin.Checksum);

            Assert.False(new Plugin(Path.Combine(UpdateServer.BaseDirectory, "Velnodex.exe.config")).IsValid());
            // Rejection covers a file that is no native library at all and a second library file.
            Assert.False(new Plugin(Path.Combine(UpdateServer.BaseDirectory, "plugin-no-export.so")).IsValid());
        }

        [Fact]
        public async Task AvailablePluginsAreSortedAndInstalledWhenTheirDllIsAPlugin()
        {
            // The entries are keyed c, b, a, opposite to name order, so the sorted result shows
            // the list is ordered by name and not by key.
            var dataService = await m_Server.LoadedDataService(null, new
            {
                c = new { name = "zeta", description = "", homepage = "", json = "" },
                b = new { name = "clock", description = "", homepage = "", json = "" },
                a = new { name = "alpha", description = "", homepage = "", user_name = "dev", json = "" }
            });
            Directory.CreateDirectory(Path.Combine(UpdateServer.BaseDirectory, "Plugins"));
            File.Copy(TestPlugin, Path.Combine(UpdateServer.BaseDirectory, "Plugins", "clock.dll"), true);
            // zeta.dll exists but is not a library, so a file present under Plugins is not enough
            // to count as installed.
            UpdateServer.Install(Path.Combine("Plugins", "zeta.dll"), "not a library");

            var plugins = await dataService.GetAvailablePlugins();

            Assert.Equal(new[] { "alpha", "clock", "zeta" }, plugins.Select(p => p.Name));
            Assert.Equal(new[] { false, true, false }, plugins.Select(p => p.Installed));
            Assert.Equal("dev", plugins[0].Author);
            // After sorting, index 0 is alpha, whose user_name dev becomes its author, and index 2
            // is zeta, which has no user_name and falls back to Unknown.
            Assert.Equal("Unknown", plugins[2].Author);
        }
    }
}
