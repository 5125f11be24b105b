/*
 * Asks an update server whether a newer build exists and, when the server answers 200, launches
 * the external Updater program through bash. UpdateCheck posts an UpdateInfo as JSON to
 * UpdateServerUrl and deserializes the reply into a Result whatever the status.
 */
using System.Net.Http.Json;
using O365SyncService.Helpers;
using System.Reflection;
using TCX.Configuration;
using log = Serilog.Log;
using Newtonsoft.Json;

namespace O365Service.Services;

public class UpdateService
{
    public class Result
    {
        public string message { get; set; }
        public bool success { get; set; }
    }

    public class UpdateInfo
    {
        /// <summary>
        /// ProjectName is filled from the PBX's PBXPUBLICIP parameter, so the update server
        /// identifies the installation by its public IP.
        /// </summary>
        public string ProjectName { get; } = PhoneSystem.Root.GetParameterByName("PBXPUBLICIP").Value;
        public string Version { get; } = GetFileVersion();
    }

    public static string GetFileVersion()
    {
        var assembly = Assembly.GetExecutingAssembly();
        var fileVersionInfo = System.Diagnostics.FileVersionInfo.GetVersionInfo(assembly.Location);
        return fileVersionInfo.FileVersion;
    }

    private static void StartUpdaterApp()
    {
        var publicIp = PhoneSystem.Root.GetParameterByName("PBXPUBLICIP").Value ?? string.Empty;
        // The IP is wrapped in single quotes, and each quote inside it becomes '\'' so the shell
        // sees one literal argument. For example, a'b is passed as 'a'\''b'.
        string command =
            $"dotnet /opt/o365-service/Updater/Updater.dll '{publicIp.Replace("'", "'\\''")}'";
        ShellHelper.Bash(command);
    }

    public static async Task<Result> UpdateCheck()
    {
        var _makeResult = new Result();
        var data = new UpdateInfo();

        using (HttpClient client = new HttpClient())
        {
            var _responseUpdate =
                await client.PostAsJsonAsync(O365SyncService.Program.config["UpdateServerUrl"],
                    data);
            var _responseBody = await _responseUpdate.Content.ReadAsStringAsync();
            // Only a 200 status starts the updater, and the message that is logged comes from the
            // response body.
            if (_responseUpdate.StatusCode == System.Net.HttpStatusCode.OK)
            {
                Console.WriteLine("Update is starting...");
                String result = JsonConvert.DeserializeObject<Result>(_responseBody)?.message;
                log.Information("Update Started : " + result);
                StartUpdaterApp();
            }
            
            _makeResult = JsonConvert.DeserializeObject<Result>(_responseBody);
        }

        return _makeResult;
    }
}
