// Stand-in for the PBX's configuration API (TCX.Configuration.PhoneSystem).
// It connects over TCP to the PBX stand-in (stubs/StandIns), one JSON object a line:
//   -> {"App","User","Password"}
//   <- the PBX's configuration {"Parameters","Extensions","ExternalLines","Queues","RingGroups","Ivrs","SpecialMenus",
//      "Connections": the connections live when it connects}
//   <- then connection events {"Event": "Inserted"|"Updated"|"Deleted", "Connection": {...}}
// It keeps the live connections itself and raises Inserted, Updated and Deleted for each event.
using System.Net.Sockets;
using System.Text.Json;

namespace TCX.Configuration;

public class PhoneSystem
{
    public static string ApplicationName { get; set; } = "O365Service";
    public static PhoneSystem Root { get; private set; }

    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true, Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() } };

    private readonly Dictionary<int, ActiveConnection> _connections = new();
    private readonly Dictionary<string, DN> _dns = new();
    private readonly Dictionary<string, Parameter> _parameters = new();
    private readonly ManualResetEventSlim _settled = new();
    private TcpClient _client;

    public event NotificationEventHandler Inserted;
    public event NotificationEventHandler Updated;
    public event NotificationEventHandler Deleted;

    public bool Connected { get; private set; }

    public static PhoneSystem Reset(string applicationName, string host, int port, string user, string password,
        NotificationEventHandler inserted, NotificationEventHandler updated, NotificationEventHandler deleted)
    {
        Root?.Disconnect();
        var phoneSystem = new PhoneSystem();
        phoneSystem.Inserted += inserted;
        phoneSystem.Updated += updated;
        phoneSystem.Deleted += deleted;
        Root = phoneSystem;
        Task.Run(() => phoneSystem.Run(applicationName, host, port, user, password));
        return phoneSystem;
    }

    /// <summary>Waits until the configuration has arrived or the connection has failed.</summary>
    public void WaitForConnect(TimeSpan timeout) => _settled.Wait(timeout);

    public void Disconnect()
    {
        Connected = false;
        _client?.Dispose();
    }

    public Parameter GetParameterByName(string name) => _parameters.GetValueOrDefault(name);

    public Extension[] GetExtensions() => _dns.Values.OfType<Extension>().ToArray();

    public ExternalLine[] GetExternalLines() => _dns.Values.OfType<ExternalLine>().ToArray();

    public Queue[] GetQueues() => _dns.Values.OfType<Queue>().ToArray();

    public Dictionary<uint, ActiveConnection[]> GetActiveConnectionsByCallID() =>
        LiveConnections().GroupBy(c => (uint)c.CallID).ToDictionary(g => g.Key, g => g.ToArray());

    internal ActiveConnection[] LiveConnections()
    {
        lock (_connections) return _connections.Values.OrderBy(c => c.ID).ToArray();
    }

    private async Task Run(string applicationName, string host, int port, string user, string password)
    {
        try
        {
            _client = new TcpClient();
            await _client.ConnectAsync(host, port);
            var stream = _client.GetStream();
            var reader = new StreamReader(stream);
            var writer = new StreamWriter(stream) { AutoFlush = true };
            await writer.WriteLineAsync(JsonSerializer.Serialize(new { App = applicationName, User = user, Password = password }));

            var configuration = await reader.ReadLineAsync();
            if (configuration == null) return;
            LoadConfiguration(JsonSerializer.Deserialize<ConfigurationMessage>(configuration, Json));
            Connected = true;
            _settled.Set();

            string line;
            while ((line = await reader.ReadLineAsync()) != null)
                Apply(JsonSerializer.Deserialize<EventMessage>(line, Json));
        }
        catch (Exception e)
        {
            Console.Error.WriteLine("PhoneSystem connection ended: " + e.Message);
        }
        finally
        {
            Connected = false;
            _settled.Set();
        }
    }

    private void LoadConfiguration(ConfigurationMessage configuration)
    {
        foreach (var parameter in configuration.Parameters)
            _parameters[parameter.Key] = new Parameter { Name = parameter.Key, Value = parameter.Value };
        foreach (var extension in configuration.Extensions) Register("extension", extension);
        foreach (var line in configuration.ExternalLines) Register("externalline", line);
        foreach (var queue in configuration.Queues) Register("queue", queue);
        foreach (var number in configuration.RingGroups) Register("ringgroup", new DN { Number = number });
        foreach (var number in configuration.Ivrs) Register("ivr", new DN { Number = number });
        foreach (var number in configuration.SpecialMenus) Register("specialmenu", new DN { Number = number });
        foreach (var connection in configuration.Connections) Store("Inserted", connection);
    }

    private void Register(string kind, DN dn)
    {
        dn.Kind = kind;
        _dns[dn.ToString()] = dn;
    }

    /// <summary>Finds a DN by its text ("extension.101"); one that the configuration lacks is made from the text.</summary>
    private DN Resolve(string text)
    {
        if (string.IsNullOrEmpty(text)) return null;
        if (_dns.TryGetValue(text, out var dn)) return dn;
        var dot = text.IndexOf('.');
        return new DN { Kind = text[..Math.Max(dot, 0)], Number = text[(dot + 1)..] };
    }

    private void Apply(EventMessage message)
    {
        var connection = Store(message.Event, message.Connection);
        var handler = message.Event switch { "Inserted" => Inserted, "Updated" => Updated, _ => Deleted };
        handler?.Invoke(this, new NotificationEventArgs("CONNECTION", connection));
    }

    private ActiveConnection Store(string change, ConnectionMessage c)
    {
        var connection = new ActiveConnection
        {
            Owner = this,
            ID = c.ID,
            CallID = c.CallID,
            DN = Resolve(c.DN),
            InternalParty = Resolve(c.InternalParty),
            OriginatedBy = Resolve(c.OriginatedBy),
            OnBehalfOf = Resolve(c.OnBehalfOf),
            ExternalParty = c.ExternalParty,
            DialedNumber = c.DialedNumber,
            IsInbound = c.IsInbound,
            Status = c.Status,
            LastChangeStatus = DateTime.UtcNow,
            AttachedData = c.AttachedData ?? new Dictionary<string, string>()
        };
        lock (_connections)
        {
            if (change == "Deleted") _connections.Remove(c.ID);
            else _connections[c.ID] = connection;
        }
        return connection;
    }

    private class ConfigurationMessage
    {
        public Dictionary<string, string> Parameters { get; set; } = new();
        public List<Extension> Extensions { get; set; } = new();
        public List<ExternalLine> ExternalLines { get; set; } = new();
        public List<Queue> Queues { get; set; } = new();
        public List<string> RingGroups { get; set; } = new();
        public List<string> Ivrs { get; set; } = new();
        public List<string> SpecialMenus { get; set; } = new();
        public List<ConnectionMessage> Connections { get; set; } = new();
    }

    private class EventMessage
    {
        public string Event { get; set; }
        public ConnectionMessage Connection { get; set; }
    }

    private class ConnectionMessage
    {
        public int ID { get; set; }
        public int CallID { get; set; }
        public string DN { get; set; }
        public string InternalParty { get; set; }
        public string OriginatedBy { get; set; }
        public string OnBehalfOf { get; set; }
        public string ExternalParty { get; set; }
        public string DialedNumber { get; set; }
        public bool IsInbound { get; set; }
        public ConnectionStatus Status { get; set; }
        public Dictionary<string, string> AttachedData { get; set; }
    }
}
