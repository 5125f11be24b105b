/*
 * Decides whether a port is listening by running a /bin/bash pipeline that lists listening TCP and
 * UDP sockets and filters them for that port. Any matching output counts as open. One variant uses
 * netstat and the other uses ss. Failing to start the shell, or any exception, yields false.
 */
using System;
using System.Diagnostics;
using System.Net.NetworkInformation;
using Serilog;

namespace O365SyncService.Tools
{
    public class PortHealthyChecker
    {
        /// <summary>
        /// For example, port 443 gives the pattern ':443[[:space:]]', which matches ':443 ' but not
        /// ':4430', so only the exact port counts.
        /// </summary>
        public static bool IsPortOpen(int port = 443)
        {
            try
            {
                ProcessStartInfo startInfo = new ProcessStartInfo
                {
                    FileName = "/bin/bash",
                    Arguments = $"-c \"netstat -tuln | grep ':{port}[[:space:]]'\"",
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };

                using (Process? process = Process.Start(startInfo))
                {
                    if (process == null)
                    {
                        Log.Error("Netstat komutu çalıştırılamadı");
                        return false;
                    }

                    // Standard output is read to the end before standard error, and then the
                    // process is waited for. When grep finds no match, the output is empty and the
                    // result is false.
                    string output = process.StandardOutput.ReadToEnd();
                    string error = process.StandardError.ReadToEnd();

                    process.WaitForExit();

                    // Error text is only logged; the result depends on standard output alone.
                    if (!string.IsNullOrEmpty(error))
                    {
                        Log.Warning($"Netstat komutu hata döndürdü: {error}");
                    }

                    return !string.IsNullOrEmpty(output);
                }
            }
            catch (Exception ex)
            {
                Log.Error("Port kontrolü sırasında hata oluştu: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Runs the same test with ss. Standard error is redirected but not read, and the result is
        /// logged at information level.
        /// </summary>
        public static bool IsPortOpenWithSS(int port = 443)
        {
            try
            {
                ProcessStartInfo startInfo = new ProcessStartInfo
                {
                    FileName = "/bin/bash",
                    Arguments = $"-c \"ss -tuln | grep ':{port}[[:space:]]'\"",
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };

                using (Process? process = Process.Start(startInfo))
                {
                    if (process == null)
                    {
                        Log.Error("SS komutu çalıştırılamadı");
                        return false;
                    }

                    string output = process.StandardOutput.ReadToEnd();

                    process.WaitForExit();

                    bool isOpen = !string.IsNullOrEmpty(output);
                    Log.Information($"Port {port} {(isOpen ? "açık" : "kapalı")} durumda (ss komutu ile kontrol edildi)");

                    return isOpen;
                }
            }
            catch (Exception ex)
            {
                Log.Error("Port kontrolü sırasında hata oluştu (ss): " + ex.Message);
                return false;
            }
        }
    }

}
