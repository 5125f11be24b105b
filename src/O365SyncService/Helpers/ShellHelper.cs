/*
 * Runs a command through bash -c and returns its standard output followed by its standard error as
 * one string.
 */
using System.Diagnostics;

namespace O365SyncService.Helpers
{
    public static class ShellHelper
    {
        /// <summary>Runs the command with /bin/bash and returns what it printed.</summary>
        public static string Bash(string command)
        {
            var startInfo = new ProcessStartInfo("/bin/bash")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            startInfo.ArgumentList.Add("-c");
            startInfo.ArgumentList.Add(command);

            using var process = Process.Start(startInfo);
            // Stderr is drained asynchronously while stdout is read to the end, so a full stderr
            // pipe cannot stall the child before stdout ends.
            var error = process.StandardError.ReadToEndAsync();
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output + error.Result;
        }
    }
}
