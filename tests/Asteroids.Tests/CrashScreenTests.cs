using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Asteroids.Tests
{
    public class CrashScreenTests
    {
        /// <summary>
        /// Starts the game as a user does, from a copy whose content is missing but for the crash
        /// screen's font: the failed load ends in ExceptionGame's message box, whose first button
        /// exits.
        /// </summary>
        [Fact]
        public void AFailedStartShowsTheErrorMessageBoxAndExits()
        {
            string bin = AppContext.BaseDirectory;
            string copy = Path.Combine(Path.GetTempPath(), "asteroids-crash-" + Guid.NewGuid().ToString("N"));
            foreach (string file in Directory.GetFiles(bin, "*", SearchOption.AllDirectories))
            {
                string relative = Path.GetRelativePath(bin, file);
                if (relative.StartsWith("Content") && relative != Path.Combine("Content", "Fonts", "Kootenay.xnb"))
                    continue;
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(copy, relative)));
                File.Copy(file, Path.Combine(copy, relative));
            }

            ProcessStartInfo start = new ProcessStartInfo("dotnet", "Asteroids.dll")
            {
                WorkingDirectory = copy,
                RedirectStandardError = true,
                RedirectStandardOutput = true,
            };
            start.Environment["ASTEROIDS_MESSAGEBOX_BUTTON"] = "0";
            using (Process game = Process.Start(start))
            {
                string errors = game.StandardError.ReadToEnd();
                Assert.True(game.WaitForExit(60000));
                Assert.Contains("Unexpected Error", errors);
                Assert.Contains("0: Exit to Dashboard", errors);
                Assert.Contains("-> 0", errors);
            }
            Directory.Delete(copy, true);
        }
    }
}
