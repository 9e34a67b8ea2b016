/*
 * Loads launcher.json, picks the update mode and channel from the arguments, runs the update
 * synchronously while printing deduplicated progress, and starts the game only when the run ends
 * up to date.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;

namespace AlraTec
{
    internal static class Program
    {
        /// <summary>Arguments: [channel id] [--verify]. Exits 0 when the game starts, 1 on a failed update, 2 on an unknown channel.</summary>
        public static int Main(string[] args)
        {
            var cfg = LauncherConfig.Load(Path.Combine(AppContext.BaseDirectory, "launcher.json"));
            UpdateMode mode = args.Contains("--verify") ? UpdateMode.FullVerify : UpdateMode.Auto;
            // The first argument other than --verify is the channel id: "beta --verify" gives
            // FullVerify on channel beta, and no arguments give Auto on the first configured
            // channel.
            string id = args.FirstOrDefault(a => a != "--verify");
            Channel channel = id == null ? cfg.Channels[0] : cfg.Channels.FirstOrDefault(c => c.Id == id);
            if (channel == null)
            {
                Console.Error.WriteLine("Canal inconnu « " + id + " ». Canaux disponibles : " + string.Join(", ", cfg.Channels.Select(c => c.Id)) + ".");
                return 2;
            }

            var updater = new Updater(cfg, channel, cfg.InstallDir);
            var installed = updater.LocalVersion;
            Console.WriteLine(installed != null ? "Version installée : " + installed.Version : "Aucune version installée.");

            // Progress comes from several download threads: one line per new phase or whole percent.
            var sync = new object();
            string lastPhase = null;
            int lastPercent = -1;
            updater.Progress += p =>
            {
                lock (sync)
                {
                    // Threads report the same phase and percent many times and only a change in
                    // either prints: 42 % twice prints once, while a new phase at 42 % prints
                    // again.
                    if (p.Phase == lastPhase && p.Percent == lastPercent) return;
                    lastPhase = p.Phase;
                    lastPercent = p.Percent;
                    Console.WriteLine(p.Phase + " : " + p.Percent + " % (" + p.FilesDone + "/" + p.FilesTotal + " fichiers)");
                }
            };

            using (var cts = new CancellationTokenSource())
            {
                // Setting e.Cancel keeps Ctrl+C from killing the process; cancelling the token
                // instead asks RunAsync to stop and return a result.
                Console.CancelKeyPress += (s, e) => { e.Cancel = true; cts.Cancel(); };
                UpdateResult result = updater.RunAsync(mode, cts.Token).GetAwaiter().GetResult();
                // Any outcome other than UpToDate, a cancel included, exits 1 with the error text
                // and no launch.
                if (result.Outcome != UpdateOutcome.UpToDate)
                {
                    Console.Error.WriteLine(result.Error);
                    return 1;
                }
                Console.WriteLine("Mode " + result.Mode + " : version " + result.Version + " — " + result.Notes);
                Console.WriteLine(result.Downloaded + " téléchargé(s), " + result.Verified + " vérifié(s), " +
                                  result.Deleted + " supprimé(s), " + result.Skipped + " ignoré(s).");
            }
            GameLauncher.Start(updater.InstallDir, channel);
            return 0;
        }
    }
}
