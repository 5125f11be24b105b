/*
 * Call-event payload that is serialized to JSON and broadcast to hub clients, with every field
 * held as a string.
 */
namespace O365Service.Objects;
using TCX.Configuration;
public class SocketMessage
{
    public string message { get; set; }
    public string status { get; set; }
    public string extensionId { get; set; }
    public string callId { get; set; }
    public string callerNumber { get; set; }
    /// <summary>
    /// pbxUrl takes the value of Program.PBXFQDN when the object is built, so each message carries
    /// the PBX address unless it is overwritten.
    /// </summary>
    public string pbxUrl { get; set; } = O365SyncService.Program.PBXFQDN;
    public string destinationNumber { get; set; }
    public string direction { get; set; }
    public string hangupReason { get; set; }
    public string updateNumber { get; set; }
    public string LineNumber { get; set; }
    public string extensionMailAddress { get; set; }
}
