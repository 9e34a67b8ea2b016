/*
 * Settings read once from launcher.json: the install folder, how many downloads run at once, and
 * the channels, each naming base URLs for its manifest and its files.
 */
using System.Collections.Generic;
using System.IO;

namespace AlraTec
{
    internal sealed class Channel
    {
        public string Id;
        public string ManifestUrl;     // ends with '/'
        public string FilesUrl;        // ends with '/'
    }

    internal sealed class LauncherConfig
    {
        public string InstallDir;
        public int ParallelDownloads;
        public List<Channel> Channels = new List<Channel>();

        public static LauncherConfig Load(string path)
        {
            return Json.Parse<LauncherConfig>(File.ReadAllText(path));
        }
    }
}
