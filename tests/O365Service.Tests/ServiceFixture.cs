using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using O365SyncService;

namespace O365Service.Tests;

[CollectionDefinition("service")]
public class ServiceCollection : ICollectionFixture<ServiceFixture>
{
}

/// <summary>
/// The stand-ins of stubs/ and the service itself (Program.Main), run in this process from the
/// repository root, as the README's start runs them. The licence stand-in refuses, so the service
/// stops at each minute's turn; EnsureRunning starts it again.
/// </summary>
public sealed class ServiceFixture : IDisposable
{
    public const string AdminPassword = "<ADMIN_PASSWORD>";
    private readonly StringBuilder _output = new();
    private readonly WebApplication _standIns;

    public ServiceFixture()
    {
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "stubs", "3CXPhoneSystem.ini"))) root = Path.GetDirectoryName(root);
        Directory.SetCurrentDirectory(root);

        var certificate = Program.config["CertificatePath"];
        if (!File.Exists(certificate))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(certificate));
            using var rsa = RSA.Create(2048);
            var request = new CertificateRequest("CN=localhost", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            using var selfSigned = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
            File.WriteAllBytes(certificate, selfSigned.Export(X509ContentType.Pfx, Program.config["CertificatePassword"]));
        }

        Console.SetOut(TextWriter.Synchronized(new StringWriter(_output)));
        _standIns = StandIns.Start(new[] { "--UpdateVersion=9.9.9.9" });
    }

    public Task Service { get; private set; }

    public HttpClient Http { get; } = new(new HttpClientHandler { ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator })
    {
        BaseAddress = new Uri("https://127.0.0.1/")
    };

    /// <summary>Everything the service has printed since the mark (a length of the output).</summary>
    public string OutputSince(int mark)
    {
        lock (_output) return _output.ToString(mark, _output.Length - mark);
    }

    public int OutputMark
    {
        get { lock (_output) return _output.Length; }
    }

    /// <summary>What the service has written to logs/ today.</summary>
    public static string LogText()
    {
        using var log = new FileStream($"logs/log{DateTime.Now:yyyyMMdd}.txt", FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        return new StreamReader(log).ReadToEnd();
    }

    public async Task EnsureRunning()
    {
        // The service stops at each minute's turn: a test begins only with most of a minute before it.
        if (Service is { IsCompleted: false } && (DateTime.Now.Second > 45 || DateTime.Now.Second < 5))
        {
            await Service.WaitAsync(TimeSpan.FromSeconds(65));
        }

        if (Service == null || Service.IsCompleted)
        {
            await Start();
        }
    }

    public async Task Restart()
    {
        if (Service is { IsCompleted: false })
        {
            await Program.host.StopAsync();
            await Service.WaitAsync(TimeSpan.FromSeconds(30));
        }

        await Start();
    }

    private async Task Start()
    {
        // A scheduler started in the first seconds of a minute runs that minute's checks at once.
        if (DateTime.Now.Second < 5) await Task.Delay(TimeSpan.FromSeconds(5 - DateTime.Now.Second));
        Service = Task.Run(() => Program.Main(Array.Empty<string>()));
        for (var attempt = 0; attempt < 150 && !Service.IsCompleted; attempt++)
        {
            try
            {
                using var tcp = new TcpClient();
                await tcp.ConnectAsync("127.0.0.1", 443);
                return;
            }
            catch (SocketException)
            {
                await Task.Delay(200);
            }
        }

        throw new InvalidOperationException("The service did not come up: " + OutputSince(0));
    }

    public async Task<string> SignIn(string password = AdminPassword)
    {
        var response = await Http.PostAsJsonAsync("users/authenticate", new { username = "admin", password });
        return JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement.TryGetProperty("token", out var token)
            ? token.GetString()
            : null;
    }

    public async Task<HubClient> ConnectHub(string token = null)
    {
        var client = new HubClient(token ?? await SignIn());
        await client.Connection.StartAsync();
        return client;
    }

    /// <summary>Hands connection events to the PBX stand-in, which forwards them to the service.</summary>
    public async Task Pbx(params string[] events)
    {
        var response = await new HttpClient().PostAsync("http://127.0.0.1:5480/events", new StringContent(string.Join("\n", events)));
        response.EnsureSuccessStatusCode();
    }

    /// <summary>One connection event as the PBX stand-in takes it; prevCall and prevLeg are "0" unless data says otherwise.</summary>
    public static string Leg(string change, int id, int callId, string dn, string status, string externalParty,
        string internalParty = null, string originatedBy = null, string onBehalfOf = null, params (string Key, string Value)[] data)
    {
        var attached = new Dictionary<string, string> { ["prevCall"] = "0", ["prevLeg"] = "0" };
        foreach (var (key, value) in data) attached[key] = value;
        return JsonSerializer.Serialize(new
        {
            Event = change,
            Connection = new
            {
                ID = id, CallID = callId, DN = dn, Status = status, ExternalParty = externalParty,
                InternalParty = internalParty, OriginatedBy = originatedBy, OnBehalfOf = onBehalfOf, AttachedData = attached
            }
        });
    }

    public void Dispose()
    {
        if (Service is { IsCompleted: false }) Program.host.StopAsync().Wait(TimeSpan.FromSeconds(30));
        _standIns.StopAsync().Wait();
    }
}

/// <summary>A web client of the hub: what the service sends it, in order.</summary>
public sealed class HubClient : IAsyncDisposable
{
    private readonly List<(string Method, string Text)> _received = new();

    public HubClient(string token)
    {
        Connection = new HubConnectionBuilder()
            .WithUrl("https://127.0.0.1/MessageHub?token=" + token, options =>
            {
                options.HttpMessageHandlerFactory = handler =>
                {
                    ((HttpClientHandler)handler).ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator;
                    return handler;
                };
                options.WebSocketConfiguration = socket => socket.RemoteCertificateValidationCallback = (_, _, _, _) => true;
            })
            .Build();
        Connection.On<string>("GetConnectionId", id => Receive("GetConnectionId", id));
        Connection.On<string>("ServerMessage", text => Receive("ServerMessage", text));
    }

    public HubConnection Connection { get; }

    private void Receive(string method, string text)
    {
        lock (_received)
        {
            _received.Add((method, text));
            Monitor.PulseAll(_received);
        }
    }

    /// <summary>The first thing received that fits, taken out; null when none comes in time.</summary>
    private (string Method, string Text)? Take(Func<(string Method, string Text), bool> fits, TimeSpan timeout)
    {
        var deadline = DateTime.UtcNow + timeout;
        lock (_received)
        {
            while (true)
            {
                var index = _received.FindIndex(item => fits(item));
                if (index >= 0)
                {
                    var item = _received[index];
                    _received.RemoveAt(index);
                    return item;
                }

                var left = deadline - DateTime.UtcNow;
                if (left <= TimeSpan.Zero || !Monitor.Wait(_received, left)) return null;
            }
        }
    }

    public (string Method, string Text) Next()
    {
        var item = Take(_ => true, TimeSpan.FromSeconds(10));
        Assert.True(item != null, "nothing came from the hub");
        return item.Value;
    }

    /// <summary>The next call state that the service sends for this call id.</summary>
    public JObject Next(int callId, TimeSpan? timeout = null)
    {
        var item = Take(item => item.Text.Contains($"\"callId\":\"{callId}\""), timeout ?? TimeSpan.FromSeconds(10));
        return item == null ? null : JObject.Parse(item.Value.Text);
    }

    /// <summary>The first call state for this call id with this status and destination; null when none comes in time.</summary>
    public JObject Next(int callId, string status, string destination)
    {
        var item = Take(item => item.Text.Contains($"\"callId\":\"{callId}\"") && item.Text.Contains($"\"status\":\"{status}\"")
            && item.Text.Contains($"\"destinationNumber\":\"{destination}\""), TimeSpan.FromSeconds(10));
        return item == null ? null : JObject.Parse(item.Value.Text);
    }

    /// <summary>The next call state for this call id, which must have this status.</summary>
    public JObject Expect(int callId, string status)
    {
        var message = Next(callId);
        Assert.True(message != null, $"no {status} came for call {callId}");
        Assert.Equal(status, (string)message["status"]);
        return message;
    }

    public ValueTask DisposeAsync() => Connection.DisposeAsync();
}
