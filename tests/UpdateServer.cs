using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Velnodex.Model;
using Xunit;

namespace Velnodex.Tests
{
    [CollectionDefinition("Velnodex")]
    public class VelnodexCollection : ICollectionFixture<UpdateServer>
    {
    }

    /// <summary>
    /// Runs stubs/update_server.py on a temporary folder and makes it the proxy of every web request.
    /// </summary>
    public sealed class UpdateServer : IDisposable
    {
        public static readonly string BaseDirectory = AppDomain.CurrentDomain.BaseDirectory;

        public static readonly string Stubs = Path.GetFullPath(Path.Combine(BaseDirectory, "..", "..", "..", "..", "stubs"));

        private readonly Process m_Process;

        public UpdateServer()
        {
            Folder = Path.Combine(Path.GetTempPath(), "velnodex-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
            m_Process = Process.Start(new ProcessStartInfo("python3", string.Format("\"{0}\" \"{1}\"", Path.Combine(Stubs, "update_server.py"), Folder))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + m_Process.StandardOutput.ReadLine());
        }

        public string Folder { get; }

        /// <summary>
        /// Serves the text at http://updates.example/PATH and returns that URL.
        /// </summary>
        public string Serve(string path, string text)
        {
            Write(Folder, path, text);
            return "http://updates.example/" + path;
        }

        public string ServeJson(string path, object json)
        {
            return Serve(path, JsonConvert.SerializeObject(json));
        }

        /// <summary>
        /// Serves update.json with the given addons and plugins and an empty core file list, and returns a
        /// DataService that has loaded it.
        /// </summary>
        public async Task<DataService> LoadedDataService(object addon, object plugin)
        {
            var core = ServeJson("core.json", new { project_path = "http://updates.example/core", files = new object[0] });
            ServeJson("update.json", new { projects = new { velnodex = new { core = new { ashitav2 = new { json = core } }, addon, plugin } } });
            var dataService = new DataService();
            await dataService.GetCoreUpdateFiles();
            return dataService;
        }

        public static string Md5(string text)
        {
            using (var md5 = MD5.Create())
                return string.Join("", md5.ComputeHash(Encoding.UTF8.GetBytes(text)).Select(x => x.ToString("x2")));
        }

        /// <summary>
        /// Writes a file under the application folder, creating its folder.
        /// </summary>
        public static string Install(string path, string text)
        {
            return Write(BaseDirectory, path, text);
        }

        private static string Write(string folder, string path, string text)
        {
            var file = Path.Combine(folder, path);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, text);
            return file;
        }

        public void Dispose()
        {
            m_Process.Kill();
            Directory.Delete(Folder, true);
        }
    }
}
