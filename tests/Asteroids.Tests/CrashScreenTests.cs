using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Xunit;

namespace Asteroids.Tests
{
    // In the game's collection so that the two games do not start and draw at the same time.
    [Collection("Game")]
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
            // A fresh GUID-named folder keeps each run's copy apart from other runs and from
            // earlier leftovers.
            string copy = Path.Combine(Path.GetTempPath(), "asteroids-crash-" + Guid.NewGuid().ToString("N"));
            foreach (string file in Directory.GetFiles(bin, "*", SearchOption.AllDirectories))
            {
                string relative = Path.GetRelativePath(bin, file);
                // Drops every file under Content except the Kootenay font, so every other content
                // load fails.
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
            StringBuilder errors = new StringBuilder();
            using (ManualResetEventSlim answered = new ManualResetEventSlim())
            using (Process game = new Process { StartInfo = start })
            {
                game.ErrorDataReceived += (sender, e) =>
                {
                    lock (errors)
                        errors.AppendLine(e.Data);
                    if (e.Data != null && e.Data.Contains("->"))
                        answered.Set();
                };
                game.Start();
                game.BeginErrorReadLine();
                game.BeginOutputReadLine();
                // Waits up to a minute for the answer and then 30 seconds for the exit; Kill(true)
                // ends the whole process tree so a hung game does not outlive the test.
                bool shown = answered.Wait(60000);
                bool exited = game.WaitForExit(30000);
                if (!exited)
                    game.Kill(true);
                // Uses all captured error output as the failure message, so a start that never
                // reaches the box shows what the game wrote.
                Assert.True(shown, errors.ToString());
                Assert.Contains("Unexpected Error", errors.ToString());
                Assert.Contains("0: Exit to Dashboard", errors.ToString());
                Assert.Contains("-> 0", errors.ToString());
                Assert.True(exited, "still running after the box was answered\n" + errors);
                Assert.Equal(0, game.ExitCode);
            }
            Directory.Delete(copy, true);
        }
    }
}
