/*
 * Starts the connector. It loads the server certificate, connects to the phone system, learns the
 * external IP and sets up file logging, then builds and runs a web host that serves HTTPS on port
 * 443 with that certificate. After the host is built, the call-checking singletons are taken from
 * its container and a first pass over existing calls runs; only then are the phone system's
 * insert, update and delete events wired to the checker. The scheduled checks here restart the
 * systemd service when the certificate fails verification or port 443 is not listening, and they
 * stop the host when the license check fails.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using System.Reflection;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using Coravel;
using Coravel.Invocable;
using Coravel.Queuing.Interfaces;
using Coravel.Scheduling.Schedule.Interfaces;
using IniParser;
using IniParser.Model;
using TCX.Configuration;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using O365Service.Services;
using O365SyncService.Functions;
using O365SyncService.Helpers;
using O365SyncService.Tools;
using Newtonsoft.Json.Linq;
using O365Service.Helpers;
using Serilog.Exceptions;
using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.Extensions.Hosting.Systemd;
using O365Service.Hubs;
using Serilog;

namespace O365SyncService
{
    public static class Program
    {

        /// <summary>
        /// Assigned inside PhoneSystemInstance and again from its result in Main; Main and the
        /// event subscriptions expect it to be non-null.
        /// </summary>
        public static PhoneSystem? _phoneSystem;
        /// <summary>
        /// Holds the value of the PBXPUBLICIP parameter, read once at startup.
        /// </summary>
        public static string? PBXFQDN;
        public static string? PBXPICKUPNUMBER;
        /// <summary>
        /// Shared by ExpiryChecks, HealthyPortCheck and RestartApplication so that only the first
        /// failing check requests a restart; nothing here sets it back to false.
        /// </summary>
        public static Boolean isServiceRestarting = false;
        public static CallChecker callCheck;
        public static CallCheckHelperMethods callCheckHelperMethods;

        public static string externalIpAddress;

        /// <summary>
        /// Used by Kestrel's HTTPS defaults and by ExpiryChecks, so it must be loaded before the
        /// host runs.
        /// </summary>
        public static X509Certificate2 ServerCert;

        /// <summary>
        /// config.json is optional, so if the file is missing, keys such as ExternalIpUrl and
        /// LinuxDefaultBinPath read as null instead of throwing here.
        /// </summary>
        public static  IConfiguration config = new ConfigurationBuilder()
          .AddJsonFile("config.json", optional: true, reloadOnChange: true)  // Uygulamanın kökündeki config.json dosyasını yükleyin
          .Build();

        public static IHost? host;

        public static async Task Main(string[] args)
        {

            try
            {
                {

                    Console.WriteLine("Sürüm : " + LicenseService.GetFileVersion());
                    if (Environment.UserInteractive)
                    {
                        // The arguments are joined with no separator, so only a lone --version
                        // argument, or pieces that join to exactly that text, matches.
                        string param = string.Concat(args);
                        if (param == "--version")
                        {
                            Assembly assembly = Assembly.GetExecutingAssembly();
                            FileVersionInfo fvi = FileVersionInfo.GetVersionInfo(assembly.Location);
                            Console.WriteLine("File version : " + fvi.FileVersion);
                            // Kills the process instead of returning, so none of the startup below
                            // runs.
                            Process.GetCurrentProcess().Kill();

                        }
                    };

                    ServerCert = CertHelper.GetCertificate();
                    // PhoneSystemInstance runs synchronously and can block for about 31 seconds.
                    _phoneSystem = await PhoneSystemInstance();  // Wait for the PhoneSystem instance
                    PBXFQDN = _phoneSystem.GetParameterByName("PBXPUBLICIP").Value;
                    PBXPICKUPNUMBER = _phoneSystem.GetParameterByName("PICKUP").Value;

                    using (HttpClient client = new HttpClient())
                    {
                        // The whole response body is taken as the address, without trimming.
                        externalIpAddress = await client.GetStringAsync(config["ExternalIpUrl"]);
                        Console.WriteLine("Your External IP is  " + externalIpAddress);
                    }

                    
                    // This is set up only after the certificate, phone system and IP steps, so
                    // messages those steps log through Serilog do not reach this file. Files roll
                    // daily, and each file is capped at 1 GiB.
                    Log.Logger = new LoggerConfiguration()
                    .Enrich.FromLogContext()
                    .Enrich.WithMachineName()
                    .Enrich.WithExceptionDetails()
                    .WriteTo.File("logs/log.txt", rollingInterval: RollingInterval.Day, fileSizeLimitBytes: 1073741824, outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}")
                    .CreateLogger();

                    host = CreateHostBuilder(args).Build();

                    callCheck = host.Services.GetRequiredService<CallChecker>();
                    callCheckHelperMethods = host.Services.GetRequiredService<CallCheckHelperMethods>();
                    // Runs before the handlers below are attached, so no phone system event
                    // reaches the checker until this pass has finished.
                    callCheckHelperMethods.CheckCallsBeforeCallCheck();
                    _phoneSystem.Inserted += callCheck.PhoneSystemInserted;
                    _phoneSystem.Updated += callCheck.PhoneSystemUpdated;
                    _phoneSystem.Deleted += callCheck.PhoneSystemDeleted;
                    // Blocks until the host shuts down, for example after ExpiryChecks calls
                    // StopAsync because the license check failed.
                    await host.RunAsync();
                }
            }
            catch (Exception e)
            {
                // Any failure during startup or while the host runs ends here, so Main returns
                // normally instead of rethrowing.
                Console.WriteLine(e);
                Log.Error(e.ToString());
            }

        }

        private static void RestartApplication(string msg)
        {
            isServiceRestarting = true;
            Log.Information(msg);
            // The restart replaces the whole process, including this host.
            string param = "systemctl restart futura-connector";  
            ShellHelper.Bash(param);
        }

        public async static Task ExpiryChecks()
        {
            Console.WriteLine("Expiry check başladı");

            // Both checks are awaited before the certificate is verified, so a slow license or
            // update call delays the certificate test.
            var licenseStatus = await LicenseService.LicenseCheck();
            var updateStatus  = await UpdateService.UpdateCheck();

            // Verify validates the certificate's chain and validity period. The flag stops a later
            // run, one minute on, from requesting another restart.
            if (!ServerCert.Verify() && !isServiceRestarting)
            {
                isServiceRestarting = true;
                Log.Fatal("Service restarting. Certificate is expired!");
                RestartApplication("Service is restarted due to cert expired");
            }

            Console.WriteLine($"Certificate check : Time is {DateTime.Now} - Cert is valid ? : {ServerCert.Verify()} -  Expiry Datetime : {ServerCert.GetExpirationDateString()}");

            if (!licenseStatus.result)
            {
                Log.Error(licenseStatus.message);
                _ = host.StopAsync(); // not awaited: the scheduler that runs this check waits for it before the host can stop
            }

            // A false success is only reported as no update being needed; nothing else is done
            // with the update result.
            if (updateStatus.success == false)
            {
                Console.WriteLine("Update is not necessary");
                Console.WriteLine(updateStatus.message + " " + updateStatus.success.ToString());
            }
        }

        /// <summary>
        /// Nothing here is awaited, so the method runs synchronously and returns a completed task.
        /// </summary>
        public async static Task HealthyPortCheck()
        {

            bool isOpen = PortHealthyChecker.IsPortOpen(443); // Burada sadece 443. portu kontrol ediyoruz
            Console.WriteLine("Starting port check process...");
            if (isOpen)
            {
                Console.WriteLine("Port status : Healthy");
            }
            else
            {
                Console.WriteLine("Port status : unHealthy");
                Console.WriteLine("Service is restarting...");
                // IsPortOpen also returns false when netstat cannot run, and that likewise leads
                // to a restart.
                if (!isServiceRestarting)
                {
                    isServiceRestarting = true;
                    Log.Fatal("Service is restarting. Port 443 is not responding!");
                    RestartApplication("Service is restarted due to unhealthy port status");
                }
            }
        }


        /// <summary>
        /// UseSystemd and UseWindowsService each take effect only when that service manager runs
        /// the process, so both can be chained.
        /// </summary>
        public static IHostBuilder CreateHostBuilder(string[] args) =>
          Host.CreateDefaultBuilder(args)
          .ConfigureLogging((config) =>
          {
              // Removes the default logging providers; Serilog is added later through AddLogging
              // in Startup.
              config.ClearProviders();
          })
          .UseSystemd()
          .UseWindowsService()
          .ConfigureWebHostDefaults(webBuilder =>
          {
              webBuilder.UseStartup<Startup>();
              webBuilder.ConfigureKestrel(MyKestrelConfig =>
              {
                  // The certificate is read when Kestrel sets up HTTPS, so ServerCert must already
                  // be assigned, as Main does before it builds the host.
                  MyKestrelConfig.ConfigureHttpsDefaults(adapterOptions =>
                  {
                      adapterOptions.ServerCertificate = Program.ServerCert;

                  });

                  // This is the only endpoint: all interfaces on port 443, using the HTTPS
                  // defaults above.
                  MyKestrelConfig.ListenAnyIP(443, listenOptions =>
                  {
                      listenOptions.UseHttps();
                  });
              });
          });
          

        public static Task<PhoneSystem> PhoneSystemInstance()
        {
            try
            {
                var parser = new IniParser.FileIniDataParser();
                // The path is built by plain concatenation, so LinuxDefaultBinPath must end with a
                // directory separator.
                IniData data = parser.ReadFile(config["LinuxDefaultBinPath"] + "3CXPhoneSystem.ini");
                // A random suffix gives each run a distinct application name. The connection goes
                // to the local configuration service using the port, user and password from the
                // ConfService section, and a non-numeric port throws here.
                _phoneSystem = PhoneSystem.Reset(PhoneSystem.ApplicationName + new Random(Environment.TickCount).Next().ToString(), "127.0.0.1", int.Parse(data["ConfService"]["ConfPort"]), data["ConfService"]["confUser"], data["ConfService"]["confPass"], null, null, null);
                // Waits at most 30 seconds for the connection.
                _phoneSystem.WaitForConnect(TimeSpan.FromSeconds(30.0));
                if (PhoneSystem.Root != null && PhoneSystem.Root.Connected)
                {
                    Console.WriteLine("PhoneSystem is connected!!");
                    return Task.FromResult(PhoneSystem.Root);
                }
                // If the system is still not connected after the wait, the method pauses one
                // second and then returns the root as it stands, which may be null or
                // disconnected.
                Thread.Sleep(1000);
            }
            catch (Exception e)
            {
                // Disconnects any partly created instance before the error is rethrown to Main's
                // catch.
                _phoneSystem?.Disconnect();
                Log.Error(e.ToString());
                throw;
            }
            return Task.FromResult(PhoneSystem.Root);
        }
    }


}
