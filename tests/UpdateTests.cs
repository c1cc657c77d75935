/*
 * Checks how the data service turns served manifests into update lists for the launcher, core,
 * addons and plugins, and how a download task writes or removes the local file. Each manifest
 * lists files with a remote path and an MD5 hash. Files whose hash matches the local copy are left
 * out, and so are ignored names and targets outside the allowed folder.
 */
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Velnodex.Model;
using Xunit;

namespace Velnodex.Tests
{
    [Collection("Velnodex")]
    public class UpdateTests
    {
        private readonly UpdateServer m_Server;

        public UpdateTests(UpdateServer server)
        {
            m_Server = server;
        }

        [Fact]
        public async Task LauncherUpdatesListChangedFilesForTheUpdatesFolder()
        {
            var launcher = m_Server.ServeJson("launcher.json", new
            {
                project_path = "http://update.launcher.example/launcher",
                files = new[]
                {
                    new { name = ".gitignore", path = "/.gitignore", hash = "0" },
                    new { name = "same.txt", path = "/launcher-same.txt", hash = UpdateServer.Md5("same") },
                    new { name = "new.txt", path = "/launcher-new.txt", hash = UpdateServer.Md5("new") }
                }
            });
            // update.json points to the launcher manifest under
            // projects.velnodex.launcher.launcher.json.
            m_Server.ServeJson("update.json", new { projects = new { velnodex = new { launcher = new { launcher = new { json = launcher } } } } });
            UpdateServer.Install("launcher-same.txt", "same");
            // same.txt matches its hash and is skipped; new.txt holds "old", so its hash differs
            // and it is listed.
            UpdateServer.Install("launcher-new.txt", "old");

            var updates = await new DataService().GetLauncherUpdates();

            // Only new.txt is expected: .gitignore is left out even though its hash "0" matches no
            // local file.
            var update = Assert.Single(updates);
            Assert.Equal("new.txt", update.FileName);
            // The target goes under an updates subfolder and not to the file's own place, so
            // /launcher-new.txt becomes BaseDirectory/updates/launcher-new.txt.
            Assert.Equal(Path.Combine(UpdateServer.BaseDirectory, "updates", "launcher-new.txt"), update.LocalFile);
        }

        [Fact]
        public async Task CoreUpdatesLeaveOutIgnoredLockedAndOutsideFiles()
        {
            var core = m_Server.ServeJson("core.json", new
            {
                project_path = "http://updates.example/core",
                files = new[]
                {
                    new { name = "readme", path = "/core-readme", hash = "0" },
                    new { name = "changed.txt", path = "/core-changed.txt", hash = UpdateServer.Md5("new") },
                    new { name = "locked.txt", path = "/core-locked.txt", hash = UpdateServer.Md5("new") },
                    new { name = "escape.txt", path = "/../escape.txt", hash = "0" }
                }
            });
            m_Server.ServeJson("update.json", new { projects = new { velnodex = new { core = new { ashitav2 = new { json = core } } } } });
            UpdateServer.Install("core-changed.txt", "old");
            var locked = UpdateServer.Install("core-locked.txt", "old");

            // The file stays open with read-only sharing for the whole call, so a file that cannot
            // be written is left out of the list.
            using (File.Open(locked, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                var updates = await new DataService().GetCoreUpdateFiles();

                // readme is ignored despite its hash, locked.txt cannot be written, and
                // /../escape.txt resolves above the application folder.
                Assert.Equal(new[] { "changed.txt" }, updates.Select(u => u.FileName));
            }
        }

        [Fact]
        public async Task AddonsAreSortedAndInstalledWhenTheirLuaFileExists()
        {
            // A fresh service has loaded no update data yet, so it lists no addons;
            // LoadedDataService loads that data by fetching the core files first.
            Assert.Empty(await new DataService().GetAvailableAddons());

            var dataService = await m_Server.LoadedDataService(new
            {
                b = new { name = "zeta", description = "", homepage = "", time = 2, json = "" },
                a = new { name = "alpha", description = "", homepage = "", time = 1, json = "" }
            }, null);
            UpdateServer.Install(Path.Combine("Scripts", "addons", "alpha", "alpha.lua"), "");
            // zeta gets only its folder, without zeta.lua, so it counts as not installed, while
            // alpha has Scripts/addons/alpha/alpha.lua.
            Directory.CreateDirectory(Path.Combine(UpdateServer.BaseDirectory, "Scripts", "addons", "zeta"));

            var addons = await dataService.GetAvailableAddons();

            Assert.Equal(new[] { "alpha", "zeta" }, addons.Select(a => a.Name));
            Assert.Equal(new[] { true, false }, addons.Select(a => a.Installed));
        }

        [Fact]
        public async Task AddonUpdatesStayInsideTheAddonsFolder()
        {
            var dataService = await m_Server.LoadedDataService(null, null);
            var manifest = m_Server.ServeJson("alpha.json", new
            {
                project_path = "http://updates.example/alpha",
                repository = new { name = "alpha" },
                files = new[]
                {
                    new { name = "alpha.lua", path = "/alpha.lua", hash = UpdateServer.Md5("new") },
                    new { name = "escape.lua", path = "/../../escape.lua", hash = "0" }
                }
            });
            // The installed alpha.lua differs from the manifest hash, so it becomes the one
            // update.
            UpdateServer.Install(Path.Combine("Scripts", "addons", "alpha", "alpha.lua"), "old");

            var updates = await dataService.GetAddonUpdateFiles(new Addon { Name = "alpha", UpdateFile = manifest });

            var update = Assert.Single(updates);
            // /../../escape.lua would resolve from Scripts/addons/alpha to Scripts/escape.lua,
            // outside the addons folder, so it is dropped; GetFullPath normalises any dot segments
            // in LocalFile before the comparison.
            Assert.Equal(Path.Combine(UpdateServer.BaseDirectory, "Scripts", "addons", "alpha", "alpha.lua"), Path.GetFullPath(update.LocalFile));
        }

        [Fact]
        public async Task PluginUpdatesTakeOnlyReleaseFilesInsideTheApplicationFolder()
        {
            var dataService = await m_Server.LoadedDataService(null, null);
            var manifest = m_Server.ServeJson("clock.json", new
            {
                project_path = "http://updates.example/clock",
                files = new[]
                {
                    new { name = "clock.dll", path = "/release/Plugins/clock.dll", hash = UpdateServer.Md5("new") },
                    new { name = "clock.c", path = "/src/clock.c", hash = "0" },
                    new { name = "escape.dll", path = "/release/../../escape.dll", hash = "0" }
                }
            });

            // The empty path only builds a Plugin that carries the name and the manifest address.
            var updates = await dataService.GetPluginUpdateFiles(new Plugin(string.Empty) { Name = "clock", UpdateFile = manifest });

            var update = Assert.Single(updates);
            // Only files under /release/ count, with that prefix dropped, so
            // /release/Plugins/clock.dll maps to BaseDirectory/Plugins/clock.dll. /src/clock.c is
            // skipped, and escape.dll climbs above the application folder.
            Assert.Equal(Path.Combine(UpdateServer.BaseDirectory, "Plugins", "clock.dll"), Path.GetFullPath(update.LocalFile));
        }

        [Fact]
        public void DownloadWritesTheServedBytesAndAFailedRequestLeavesNoFile()
        {
            var local = UpdateServer.Install(Path.Combine("downloads", "file.txt"), "stale");
            var file = new UpdateFile { FileName = "file.txt", LocalFile = local, RemoteFile = m_Server.Serve("files/file.txt", "served") };

            new DownloadTask(null, CancellationToken.None, file).DoTask();
            // The stale content is overwritten by the served text.
            Assert.Equal("served", File.ReadAllText(local));

            file.RemoteFile = "http://updates.example/files/missing.txt";
            new DownloadTask(null, CancellationToken.None, file).DoTask();
            // Pointing the same file at a missing URL makes the task delete the existing local
            // copy instead of keeping it.
            Assert.False(File.Exists(local));
        }
    }
}
