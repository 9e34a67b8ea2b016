/*
 * Test fixture that serves a fresh temporary folder as static files on loopback and lets tests
 * publish channels into it. Publish writes each file, then a manifest whose sizes and hashes are
 * computed from those written files, a version file and an optional deleted-files list. Dispose
 * stops the server and removes the folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.FileProviders;

namespace AlraTec
{
    /// <summary>Serves a temporary folder of channels on a free loopback port.</summary>
    public sealed class ChannelServer : IDisposable
    {
        /// <summary>
        /// Set before the constructor body runs, so the folder exists when the file provider is
        /// built on it.
        /// </summary>
        private readonly string _root = Directory.CreateTempSubdirectory("channels").FullName;
        private readonly WebApplication _app;

        public ChannelServer()
        {
            _app = WebApplication.CreateBuilder().Build();
            // Port 0 lets the system pick a free port; Publish later reads the real address back
            // from Urls.
            _app.Urls.Add("http://127.0.0.1:0");
            _app.UseStaticFiles(new StaticFileOptions { FileProvider = new PhysicalFileProvider(_root), ServeUnknownFileTypes = true });
            _app.StartAsync().GetAwaiter().GetResult();
        }

        /// <summary>Writes a channel's version, manifest, optional deleted-files list and files; returns the Channel.</summary>
        internal Channel Publish(string id, string version, Dictionary<string, string> files, string[] deleted = null, string[] deletedList = null)
        {
            string dir = Path.Combine(_root, id);
            var entries = new List<object>();
            foreach (var f in files)
            {
                string p = FilePath(id, f.Key);
                Directory.CreateDirectory(Path.GetDirectoryName(p));
                File.WriteAllText(p, f.Value);
                entries.Add(new { path = f.Key, size = new FileInfo(p).Length, sha256 = Hashing.Sha256File(p) });
            }
            File.WriteAllText(Path.Combine(dir, "altero_manifest.json"), JsonSerializer.Serialize(new { files = entries, deleted = deleted ?? new string[0] }));
            File.WriteAllText(Path.Combine(dir, "altero_version.json"), JsonSerializer.Serialize(new { version = version, notes = "notes " + version }));
            string list = Path.Combine(dir, "deleted_files.json");
            // Republishing without a list deletes any earlier one, so a channel never serves a
            // stale list; File.Delete does nothing when the file is absent.
            if (deletedList != null) File.WriteAllText(list, JsonSerializer.Serialize(deletedList));
            else File.Delete(list);
            // Both URLs end in '/', as Channel expects, and FilesUrl points at the same files
            // folder that FilePath resolves to.
            string url = _app.Urls.First() + "/" + id + "/";
            return new Channel { Id = id, ManifestUrl = url, FilesUrl = url + "files/" };
        }

        internal string FilePath(string id, string path)
        {
            return Path.Combine(_root, id, "files", path);
        }

        public void Dispose()
        {
            _app.StopAsync().GetAwaiter().GetResult();
            Directory.Delete(_root, true);
        }
    }
}
