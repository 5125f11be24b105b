/*
 * Snapshot of one call leg: its status, parties and direction. CallCheckHelperMethods compares it
 * against later connection updates and reads it when reporting ring-group hangups, and ToString
 * gives a one-line summary for logs.
 */
namespace O365Service.Objects;
using TCX.Configuration;
public class CallData_new
{
    public  ConnectionStatus status { get; set; }
    public  uint callId { get; set; }
    public string callerNumber { get; set; }
    public string destinationNumber { get; set; }
    public string direction { get; set; }
    public bool ringGroup { get; set; }
    public uint AttendedCallId { get; set; }
    public bool AttendedCallFlag { get; set; }

    public override string ToString()
    {
        return $"CallID: {callId} Status: {status} Caller: {callerNumber} Destination Number: {destinationNumber} Direction: {direction}";
    }
}
