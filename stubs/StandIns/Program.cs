// Stand-ins for what the service reaches outside itself, all on 127.0.0.1:
// - the PBX: TCP at the ConfPort of stubs/3CXPhoneSystem.ini. It accepts only the user and password
//   written there, sends its configuration from stubs/pbx.json with the connections live now, and
//   then forwards each connection event POSTed to /events (JSON lines) to every connected service.
// - the vendor's licence server (POST /api/license-detail): always refuses.
// - the vendor's update server (POST /api/license-version-control): success only when the version
//   that this program was started with (--UpdateVersion, 1.0.0.0 unless given) is newer.
// - the external-IP lookup (GET /ip): the caller's address as plain text.
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using IniParser;

public static class StandIns
{
    public static Task Main(string[] args) => Start(args).WaitForShutdownAsync();

    public static WebApplication Start(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.WebHost.UseUrls(builder.Configuration["Urls"] ?? "http://127.0.0.1:5480");
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();
        var pbx = new Pbx(app.Configuration["Ini"] ?? "stubs/3CXPhoneSystem.ini", app.Configuration["Pbx"] ?? "stubs/pbx.json");
        var updateVersion = Version.Parse(app.Configuration["UpdateVersion"] ?? "1.0.0.0");

        app.MapPost("/events", async (HttpRequest request) =>
        {
            using var reader = new StreamReader(request.Body);
            string line;
            while ((line = await reader.ReadLineAsync()) != null)
            {
                if (line.Trim().Length > 0) pbx.Forward(JsonNode.Parse(line));
            }
            return Results.Ok();
        });
        app.MapPost("/api/license-detail", () => Results.Ok(new { result = false, message = "The licence server refuses this licence." }));
        app.MapPost("/api/license-version-control", (UpdateInfo info) => Version.Parse(info.Version) < updateVersion
            ? Results.Ok(new { success = true, message = $"Version {updateVersion} is available." })
            : Results.BadRequest(new { success = false, message = $"Version {info.Version} is the newest." }));
        app.MapGet("/ip", (HttpContext context) => context.Connection.RemoteIpAddress.ToString());

        pbx.Listen();
        app.Start();
        return app;
    }

    private record UpdateInfo(string ProjectName, string Version);

    private class Pbx
    {
        private readonly int _port;
        private readonly string _user;
        private readonly string _password;
        private readonly JsonNode _configuration;
        private readonly Dictionary<int, JsonNode> _live = new();
        private readonly List<StreamWriter> _services = new();

        public Pbx(string iniPath, string dataPath)
        {
            var confService = new FileIniDataParser().ReadFile(iniPath)["ConfService"];
            _port = int.Parse(confService["ConfPort"]);
            _user = confService["confUser"];
            _password = confService["confPass"];
            _configuration = JsonNode.Parse(File.ReadAllText(dataPath));
        }

        public void Listen()
        {
            var listener = new TcpListener(IPAddress.Loopback, _port);
            listener.Start();
            Task.Run(async () =>
            {
                while (true) _ = Serve(await listener.AcceptTcpClientAsync());
            });
        }

        private async Task Serve(TcpClient client)
        {
            var stream = client.GetStream();
            var writer = new StreamWriter(stream) { AutoFlush = true };
            var login = JsonNode.Parse(await new StreamReader(stream).ReadLineAsync() ?? "{}");
            if ((string)login["User"] != _user || (string)login["Password"] != _password)
            {
                Console.WriteLine($"PBX: refused {(string)login["App"]}: wrong user or password");
                client.Dispose();
                return;
            }

            Console.WriteLine($"PBX: {(string)login["App"]} connected");
            lock (_services)
            {
                _configuration["Connections"] = new JsonArray(_live.Values.Select(c => c.DeepClone()).ToArray());
                writer.WriteLine(_configuration.ToJsonString());
                _services.Add(writer);
            }
        }

        /// <summary>Keeps the PBX's own list of live connections and hands the event to every connected service.</summary>
        public void Forward(JsonNode message)
        {
            var connection = message["Connection"];
            var id = (int)connection["ID"];
            lock (_services)
            {
                if ((string)message["Event"] == "Deleted") _live.Remove(id);
                else _live[id] = connection.DeepClone();

                foreach (var writer in _services.ToList())
                {
                    try
                    {
                        writer.WriteLine(message.ToJsonString());
                    }
                    catch (Exception)
                    {
                        _services.Remove(writer);
                    }
                }
            }
        }
    }
}
