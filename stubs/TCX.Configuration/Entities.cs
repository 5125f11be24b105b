// Stand-in for the PBX's configuration API (TCX.Configuration): the types that the service reads.
// Written from the service's own calls; see PhoneSystem.cs for the connection to the PBX stand-in.
namespace TCX.Configuration;

/// <summary>Legs report Established for what the service tracks as a connected leg: one value, two names.</summary>
public enum ConnectionStatus
{
    Dialing,
    Ringing,
    Connected,
    Established = Connected,
    Finished
}

public enum PollingStrategyType
{
    Hunt,
    RingAll,
    HuntBy3s,
    First3Available
}

/// <summary>A directory number; its kind (extension, externalline, queue, ringgroup, ivr, specialmenu) and number make its text.</summary>
public class DN
{
    internal string Kind { get; set; } = "";
    public string Number { get; set; } = "";

    public override string ToString() => $"{Kind}.{Number}";
}

public class Extension : DN
{
    public string EmailAddress { get; set; }
}

public class ExternalLine : DN
{
}

public class Queue : DN
{
    public PollingStrategyType PollingStrategy { get; set; }
}

public class Parameter
{
    public string Name { get; set; }
    public string Value { get; set; }
}

public class ActiveConnection
{
    internal PhoneSystem Owner;
    internal int ID;

    public int CallID { get; internal set; }
    public DN DN { get; internal set; }
    public DN InternalParty { get; internal set; }
    public DN OriginatedBy { get; internal set; }
    public DN OnBehalfOf { get; internal set; }
    public string ExternalParty { get; internal set; }
    public string DialedNumber { get; internal set; }
    public bool IsInbound { get; internal set; }
    public ConnectionStatus Status { get; internal set; }
    public DateTime LastChangeStatus { get; internal set; }
    public Dictionary<string, string> AttachedData { get; internal set; } = new();

    /// <summary>The other live connections of the same call.</summary>
    public ActiveConnection[] OtherCallParties =>
        Owner.LiveConnections().Where(c => c.CallID == CallID && c.ID != ID).ToArray();

    public override string ToString() =>
        $"ActiveConnection {ID} call {CallID}: DN={DN} Internal={InternalParty} External={ExternalParty} Status={Status} OriginatedBy={OriginatedBy} OnBehalfOf={OnBehalfOf}";
}

public class NotificationEventArgs : EventArgs
{
    public NotificationEventArgs(string entityName, object confObject)
    {
        EntityName = entityName;
        ConfObject = confObject;
    }

    public string EntityName { get; }
    public object ConfObject { get; }

    public override string ToString() => $"{EntityName}: {ConfObject}";
}

public delegate void NotificationEventHandler(object sender, NotificationEventArgs e);
