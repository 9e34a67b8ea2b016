/*
 * Checks that the game executable exists in the install folder, logs the launch with the channel
 * id, then starts it through the shell with that folder as working directory and returns the
 * process.
 */
using System.Diagnostics;
using System.IO;

namespace AlraTec
{
    internal static class GameLauncher
    {
        public static Process Start(string installDir, Channel channel)
        {
            string exe = Path.Combine(installDir, "Dofus.exe");
            if (!File.Exists(exe))
                throw new FileNotFoundException("Dofus.exe introuvable dans " + installDir);

            Log.Info("lancement du jeu (" + channel.Id + ") : " + exe);
            var psi = new ProcessStartInfo(exe)
            {
                WorkingDirectory = installDir,
                UseShellExecute = true,
            };
            return Process.Start(psi);
        }
    }
}
