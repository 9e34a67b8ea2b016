/*
 * Runs the updater end to end against ChannelServer, sharing one server per class, with a separate
 * channel id for each test. Each test publishes a channel, builds an Updater on a new temporary
 * install folder, runs it, and checks the outcome, mode and counts it reports and the files left
 * on disk. The last two tests cover launching and the unknown-channel exit code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace AlraTec
{
    public class JobTests : IClassFixture<ChannelServer>
    {
        private readonly ChannelServer _server;

        public JobTests(ChannelServer server)
        {
            _server = server;
        }

        /// <summary>
        /// Five files, one of them under config/, which ProtectedPaths treats as the player's own.
        /// </summary>
        private static Dictionary<string, string> V1()
        {
            return new Dictionary<string, string>
            {
                { "Dofus.exe", "game" }, { "config/settings.ini", "volume=80" },
                { "data/a.bin", "aaaa" }, { "data/b.bin", "bbbb" }, { "data/c.bin", "cccc" },
            };
        }

        private static Updater NewUpdater(Channel channel)
        {
            // As Program makes it: the config, its channel and an install folder.
            var cfg = new LauncherConfig { ParallelDownloads = 2 };
            // The Client folder inside the new temporary folder is not created here, so a refused
            // run can be checked to leave no folder behind.
            return new Updater(cfg, channel, Path.Combine(Directory.CreateTempSubdirectory("install").FullName, "Client"));
        }

        private static Task<UpdateResult> Run(Updater updater, UpdateMode mode = UpdateMode.Auto)
        {
            return updater.RunAsync(mode, CancellationToken.None);
        }

        private static string Read(Updater updater, string path)
        {
            return File.ReadAllText(Path.Combine(updater.InstallDir, path));
        }

        [Fact]
        public async Task Install_FillsAnEmptyFolder()
        {
            var updater = NewUpdater(_server.Publish("install", "1.0.0", V1()));
            var r = await Run(updater);
            Assert.Equal(UpdateOutcome.UpToDate, r.Outcome);
            Assert.Equal("INSTALL", r.Mode);
            Assert.Equal(5, r.Downloaded);
            foreach (var f in V1())
                Assert.Equal(f.Value, Read(updater, f.Key));
            Assert.True(updater.HasLocalState);
            Assert.Equal("1.0.0", updater.LocalVersion.Version);
        }

        [Fact]
        public async Task Update_DownloadsTheChange_DeletesDropped_KeepsSettings_ThenIsFast()
        {
            var updater = NewUpdater(_server.Publish("update", "1.0.0", V1()));
            await Run(updater);
            // Simulates the player changing a setting after install.
            File.WriteAllText(Path.Combine(updater.InstallDir, "config/settings.ini"), "volume=30");
            var v2 = V1();
            v2["data/a.bin"] = "a2";
            v2["config/settings.ini"] = "volume=50";
            v2.Remove("data/b.bin");
            v2.Remove("data/c.bin");
            // b.bin is dropped through the manifest's deleted list and c.bin through the separate
            // deleted-files list, so both removal routes are exercised.
            _server.Publish("update", "1.1.0", v2, new[] { "data/b.bin" }, new[] { "data/c.bin" });

            var r = await Run(updater);
            Assert.Equal(UpdateOutcome.UpToDate, r.Outcome);
            Assert.Equal("UPDATE", r.Mode);
            // One download (only a.bin changed content), two deletions (b.bin and c.bin) and one
            // skipped file; the settings keep the player's value although the published seed
            // changed.
            Assert.Equal(new[] { 1, 2, 1 }, new[] { r.Downloaded, r.Deleted, r.Skipped });
            Assert.Equal("a2", Read(updater, "data/a.bin"));
            Assert.Equal("volume=30", Read(updater, "config/settings.ini"));
            Assert.False(File.Exists(Path.Combine(updater.InstallDir, "data/b.bin")));
            Assert.False(File.Exists(Path.Combine(updater.InstallDir, "data/c.bin")));

            // Nothing was republished, so the manifest text is unchanged and the run takes the
            // FAST path without downloading.
            var again = await Run(updater);
            Assert.Equal("FAST", again.Mode);
            Assert.Equal(0, again.Downloaded);
        }

        [Fact]
        public async Task FullVerify_RedownloadsOnlyCorruptedAndMissingFiles()
        {
            var updater = NewUpdater(_server.Publish("verify", "1.0.0", V1()));
            await Run(updater);
            // "xxxx" has the same 4-byte size as "aaaa", so only a hash comparison can spot it.
            File.WriteAllText(Path.Combine(updater.InstallDir, "data/a.bin"), "xxxx");
            File.Delete(Path.Combine(updater.InstallDir, "data/b.bin"));

            var r = await Run(updater, UpdateMode.FullVerify);
            Assert.Equal("FULL_VERIFY", r.Mode);
            Assert.Equal(new[] { 2, 2 }, new[] { r.Downloaded, r.Verified });
            Assert.Equal("aaaa", Read(updater, "data/a.bin"));
            Assert.Equal("bbbb", Read(updater, "data/b.bin"));
        }

        [Fact]
        public async Task Cancel_KeepsTheCache_AndThePartialDownloadIsResumed()
        {
            var updater = NewUpdater(_server.Publish("resume", "1.0.0", V1()));
            await Run(updater);
            string cache = Path.Combine(updater.InstallDir, "_updater", "altero_manifest.json");
            string before = File.ReadAllText(cache);
            var v2 = V1();
            v2["data/a.bin"] = "first bytes, then the rest";
            _server.Publish("resume", "1.1.0", v2);

            // The token is cancelled before the run starts, and the cached manifest must come out
            // byte for byte unchanged.
            var cancelled = await updater.RunAsync(UpdateMode.Auto, new CancellationToken(true));
            Assert.Equal(UpdateOutcome.Cancelled, cancelled.Outcome);
            Assert.Equal(before, File.ReadAllText(cache));

            // The .zpart file holds the first 11 bytes of the new content, so appending the rest
            // from the server gives exactly the text checked below.
            File.WriteAllText(Path.Combine(updater.InstallDir, "data/a.bin.zpart"), "first bytes");
            var r = await Run(updater);
            Assert.Equal(UpdateOutcome.UpToDate, r.Outcome);
            Assert.Equal("first bytes, then the rest", Read(updater, "data/a.bin"));
        }

        [Fact]
        public async Task Refusals_FailTheRun()
        {
            // A manifest path that climbs out of the install folder must fail the whole run before
            // the folder is even created.
            var unsafePath = NewUpdater(_server.Publish("unsafe", "1.0.0", new Dictionary<string, string> { { "Dofus.exe", "game" }, { "../evil.bin", "x" } }));
            Assert.Equal(UpdateOutcome.Failed, (await Run(unsafePath)).Outcome);
            Assert.False(Directory.Exists(unsafePath.InstallDir));

            // Port 1 on loopback serves as an address with no server behind it, which must give
            // the server-unreachable message.
            var noServer = await Run(NewUpdater(new Channel { Id = "off", ManifestUrl = "http://127.0.0.1:1/", FilesUrl = "http://127.0.0.1:1/files/" }));
            Assert.Equal(UpdateOutcome.Failed, noServer.Outcome);
            Assert.StartsWith("Le serveur de téléchargement ne répond pas", noServer.Error);

            // A channel without the game file fails, with a message containing absent.
            var noGame = await Run(NewUpdater(_server.Publish("nogame", "1.0.0", new Dictionary<string, string> { { "data/a.bin", "a" } })));
            Assert.Equal(UpdateOutcome.Failed, noGame.Outcome);
            Assert.Contains("absent", noGame.Error);

            var channel = _server.Publish("badhash", "1.0.0", V1());
            // Overwriting after Publish leaves the manifest hash of "aaaa" while the server sends
            // "zzzz", also 4 bytes, so only the hash check rejects it.
            File.WriteAllText(_server.FilePath("badhash", "data/a.bin"), "zzzz");
            var badHash = await Run(NewUpdater(channel));
            Assert.Equal(UpdateOutcome.Failed, badHash.Outcome);
            Assert.Equal("data/a.bin : empreinte SHA-256 differente", badHash.Error);
        }

        [Fact]
        public void Launch_NeedsTheGame_ThenStartsIt()
        {
            var channel = new Channel { Id = "main" };
            string dir = Directory.CreateTempSubdirectory("game").FullName;
            // The new folder has no game file yet, so Start must throw.
            Assert.Throws<FileNotFoundException>(() => GameLauncher.Start(dir, channel));

            File.WriteAllText(Path.Combine(dir, "Dofus.exe"), "game");
            var root = new DirectoryInfo(AppContext.BaseDirectory);
            while (!Directory.Exists(Path.Combine(root.FullName, "stubs", "bin"))) root = root.Parent;
            // Walks up from the test binaries to the folder holding stubs/bin and puts that folder
            // first on PATH, joined with ':' as on Unix, so commands looked up through PATH are
            // found there first.
            Environment.SetEnvironmentVariable("PATH", Path.Combine(root.FullName, "stubs", "bin") + ":" + Environment.GetEnvironmentVariable("PATH"));
            using (var game = GameLauncher.Start(dir, channel))
            {
                game.WaitForExit();
                Assert.Equal(0, game.ExitCode);
            }
        }

        [Fact]
        public void Start_RefusesAnUnknownChannel()
        {
            // Main reads launcher.json beside the test binaries first, then returns 2 because no
            // channel has this id.
            Assert.Equal(2, Program.Main(new[] { "inconnu" }));
        }
    }
}
