/*
 * Reports this installation's license key, simultaneous-call count, file version and external IP
 * to a license server and returns the server's verdict. LicenseCheck serializes a LicenseInfo to
 * JSON, encrypts it with EncryptionHelper, wraps it in a {"data": ...} body and posts it to the
 * LicenseServerUrl read from config.json. A 500, 404, 400 or 502 reply is retried after a pause.
 * Any other non-OK status, and any exception, asks the host to stop.
 */
using System.Dynamic;
using System.Reflection;
using Newtonsoft.Json;
using System.Text;
using Microsoft.Extensions.Configuration;
using O365Service.Functions;
using O365SyncService;
using O365SyncService.Helpers;
using TCX.Configuration;

namespace O365Service.Services;

public class LicenseService
{
    public class Result
    {
        public string message { get; set; }
        public bool result { get; set; }
    }

    public class LicenseInfo
    {
        public int SimCalls { get; set; }
        public string LicenseKey { get; set; }
        public string Version { get; set; }
        public string IpAddress { get; set; }
    }

    public static string GetFileVersion()
    {
        var assembly = Assembly.GetExecutingAssembly();
        var fileVersionInfo = System.Diagnostics.FileVersionInfo.GetVersionInfo(assembly.Location);
        return fileVersionInfo.FileVersion;
    }

    /// <summary>
    /// config.json is optional, so when the file is absent LicenseKey and LicenseServerUrl read as
    /// null.
    /// </summary>
    public static IConfiguration config = new ConfigurationBuilder()
        .AddJsonFile("config.json", optional: true, reloadOnChange: true)
        .Build();

    public static async Task<Result> LicenseCheck()
    {
        var _makeResult = new Result();
        try
        {
            var _licenseInfo = new LicenseInfo
            {
                LicenseKey = config["LicenseKey"],
                SimCalls = CallService.GetSimCalls(),
                Version = GetFileVersion(),
                IpAddress = Program.externalIpAddress,
            };

            dynamic _makeData = new ExpandoObject();
            _makeData.data = EncryptionHelper.Encrypt(JsonConvert.SerializeObject(_licenseInfo), "<LICENSE_ENCRYPTION_KEY>");
            string _makeRequestBody = JsonConvert.SerializeObject(_makeData);
            var _stringContent = new StringContent(_makeRequestBody, Encoding.UTF8, "application/json");


            using (HttpClient client = new HttpClient())
            {
                var _responseLicence =
                    await client.PostAsync(config["LicenseServerUrl"],
                        _stringContent);
                if (_responseLicence.StatusCode != System.Net.HttpStatusCode.OK)
                {
                    // These four statuses are treated as temporary: the method waits 15 seconds
                    // and calls itself again, rebuilding the whole request, for as long as the
                    // server keeps answering with one of them.
                    if (_responseLicence.StatusCode == System.Net.HttpStatusCode.InternalServerError ||
                        _responseLicence.StatusCode == System.Net.HttpStatusCode.NotFound ||
                        _responseLicence.StatusCode == System.Net.HttpStatusCode.BadRequest ||
                        _responseLicence.StatusCode == System.Net.HttpStatusCode.BadGateway)
                    {
                        Console.WriteLine("Server error : " + _responseLicence.ReasonPhrase);
                        await Task.Delay(15000);
                        return await LicenseCheck();
                    }
                    else
                    {
                        Serilog.Log.Error("Server halted due to : " + _responseLicence.ReasonPhrase + " error!");
                        // StopAsync is started without being awaited, so execution carries on and
                        // the response body is still read and returned.
                        _ = Program.host.StopAsync();
                    }
                }

                var _responseBody = await _responseLicence.Content.ReadAsStringAsync();
                // The returned Result is whatever the server's JSON body deserializes to.
                _makeResult = JsonConvert.DeserializeObject<Result>(_responseBody);
            }
        }
        catch (Exception ex)
        {
            Serilog.Log.Error("License Server Error: " + ex.Message);
            // On any exception the host is asked to stop and the default Result is returned, with
            // result false and message null.
            _ = Program.host.StopAsync();
        }

        return _makeResult;
    }
}
