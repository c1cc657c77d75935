/*
 * Runs App.Main end to end against the shared update server and captures what it writes to the
 * console. It checks the downloads, the addon and plugin states and the configurations it lists,
 * first without arguments and then with a --config argument.
 */
using System;
using System.IO;
using Xunit;

namespace Velnodex.Tests
{
    [Collection("Velnodex")]
    public class AppTests
    {
        private readonly UpdateServer m_Server;

        public AppTests(UpdateServer server)
        {
            m_Server = server;
        }

        /// <summary>
        /// Swaps Console.Out for a string writer and restores it in finally, so a throwing Main
        /// never leaves later tests writing into this buffer.
        /// </summary>
        private static string Start(params string[] args)
        {
            var output = new StringWriter();
            var console = Console.Out;
            Console.SetOut(output);
            try
            {
                App.Main(args);
            }
            finally
            {
                Console.SetOut(console);
            }
            return output.ToString();
        }

        [Fact]
        public void MainRunsTheJobsOnTheServedUpdatesAndLoadsAConfigurationFromItsArgument()
        {
            var served = Path.Combine(UpdateServer.Stubs, "updates");
            foreach (var file in Directory.GetFiles(served, "*", SearchOption.AllDirectories))
                m_Server.Serve(file.Substring(served.Length + 1), File.ReadAllText(file));
            // An outdated chatlog.lua makes that addon installed and out of date. Deleting
            // default.txt forces its download, and deleting clock.dll leaves the plugin
            // uninstalled.
            UpdateServer.Install(Path.Combine("Scripts", "addons", "chatlog", "chatlog.lua"), "old");
            File.Delete(Path.Combine(UpdateServer.BaseDirectory, "Scripts", "default.txt"));
            File.Delete(Path.Combine(UpdateServer.BaseDirectory, "Plugins", "clock.dll"));

            var output = Start();

            Assert.Contains("Downloaded changelog.txt", output);
            Assert.Contains("Downloaded default.txt", output);
            Assert.Contains("Addon chatlog: installed", output);
            Assert.Contains("Downloaded chatlog.lua", output);
            Assert.Contains("Addon timers: not installed", output);
            Assert.Contains("Plugin clock: not installed", output);
            Assert.Contains("Configuration Default: ", output);

            // The first run restored default.txt, so a second run must not download it again.
            Assert.DoesNotContain("Downloaded default.txt", Start());

            var other = Path.Combine(m_Server.Folder, "Other.xml");
            File.WriteAllText(other, "<settings><setting name=\"name\">Other</setting></settings>");
            output = Start("--config=" + other);

            Assert.Contains(string.Format("Configuration Other: {0}", other), output);
            Assert.DoesNotContain("Configuration Default", output);
        }
    }
}
