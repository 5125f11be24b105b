/*
 * Helper queries over the PBX's live connection list and the shared CallChecker state. They
 * classify call direction, detect attended and blind transfers, and report ring-group legs that
 * went unanswered. Most methods walk PhoneSystem.Root.GetActiveConnectionsByCallID(), which groups
 * ActiveConnection objects by call id, and compare parties by number. CallChecker is injected
 * lazily and is resolved through .Value only inside the methods that read ActiveCalls or
 * CustomerDictionary.
 */
using TCX.Configuration;
using O365Service.Objects;
using Timer = System.Timers.Timer;
using System.Timers;
using Microsoft.AspNetCore.SignalR;
using Newtonsoft.Json;
using O365Service.Hubs;
using O365SyncService.Objects;


namespace O365SyncService.Functions;

public class CallCheckHelperMethods
{
    private readonly Lazy<CallChecker> _callChecker;
    private readonly IHubContext<MessageHub> _messageHubContext;
    public CallCheckHelperMethods(IHubContext<MessageHub> messageHubContext
        , Lazy<CallChecker> callChecker)
    {
        _messageHubContext = messageHubContext;
        _callChecker = callChecker;
    }
    
    /// <summary>
    /// Returns true as soon as the caller number appears as ExternalParty on a second active
    /// connection, meaning the same outside party is on two legs at once. Every connection it
    /// inspects is logged together with postdata.
    /// </summary>
    internal bool AttendedTransferCallControl(string caller, CallData postdata) 
     {
         var sayac = 0;
         foreach (var keyValuePair in PhoneSystem.Root.GetActiveConnectionsByCallID()) 
         {
             foreach (var call in keyValuePair.Value) 
             {
                 LogHelper.Log(postdata.ToString());
                 LogHelper.Log(call.ToString());
                 if (caller.Equals(call.ExternalParty)) 
                 {
                     sayac++;
                     if (sayac > 1) 
                     {
                         return true; 
                     }
                }
             }
         }
         return false; 
     }
    
    
    /// <summary>
    /// Finds a connection on a different call whose DN number equals caller or whose external party
    /// equals dest. It returns that connection's CallID, or 0 when there is none, and the first
    /// match in enumeration order wins.
    /// </summary>
    internal uint AttendedTransferID(string caller, string dest, uint callid)
    {
        foreach (var keyValuePair in PhoneSystem.Root.GetActiveConnectionsByCallID())
        {
            foreach (var call in keyValuePair.Value)
            {
                if (callid != call.CallID)
                {
                    if (call.DN.Number.Equals(caller) || call.ExternalParty.Equals(dest))
                    {
                        return (uint)call.CallID;
                    }
                }
            }
        }
        return 0;
    }



    /// <summary>
    /// Classifies a connection by the ToString text of its DN, InternalParty and OriginatedBy
    /// objects. Any connection that is not in Connected status, and anything no rule matches, falls
    /// through to Outbound.
    /// </summary>
    internal string CallDirection(ActiveConnection call)
    {
        // Extension-to-extension while connected counts as Internal. This test runs first, so such
        // a call is never reported as Inbound.
        if (call.DN != null && call.InternalParty != null &&
            call.DN.ToString().Contains("extension") && call.Status == ConnectionStatus.Connected &&
            call.InternalParty.ToString().Contains("extension"))
        {
            return "Internal";
        }
        
        if (call.DN != null && call.InternalParty != null)
        {
            if (call.DN.ToString().Contains("extension") || call.DN.ToString().Contains("queue"))
            {
                if (call.Status == ConnectionStatus.Connected)
                {
                    if (call.InternalParty.ToString().Contains("externalline") ||
                        call.InternalParty.ToString().Contains("queue") || 
                        call.InternalParty.ToString().Contains("ivr"))
                    {
                        return "Inbound";
                    }
                }
            }
        }

        // A ring-group call answered by an extension has no InternalParty, so it is recognized
        // through OriginatedBy instead.
        if (call.DN != null && call.InternalParty == null && call.OriginatedBy != null
            && call.OriginatedBy.ToString().Contains("ringgroup")
            && call.DN.ToString().Contains("extension") && call.Status == ConnectionStatus.Connected)
        {
            return "Inbound";
        }

        return "Outbound";



    }

    /// <summary>
    /// Registers every call that is already dialing in ActiveCalls with a null value. The
    /// ContainsKey check keeps a call with several dialing legs from being added twice.
    /// </summary>
    internal void CheckCallsBeforeCallCheck()
    {
        foreach (var keyValuePair in PhoneSystem.Root.GetActiveConnectionsByCallID())
        {
            foreach (var call in keyValuePair.Value)
            {
                if (call.Status == ConnectionStatus.Dialing && !_callChecker.Value.ActiveCalls.ContainsKey((uint)call.CallID))
                {
                    _callChecker.Value.ActiveCalls.Add((uint)call.CallID, null);
                }
            }
        }
    }

    /// <summary>
    /// True only if the number exactly equals the number of one of the PBX's external lines.
    /// </summary>
    internal bool checkExternalLines(string number)
    {
        foreach (var externalLine in PhoneSystem.Root.GetExternalLines())
        {
            if (externalLine.Number.Equals(number))
            {
                return true; 
            }
        }

        return false;
    }

    /// <summary>
    /// Scans every CustomerDictionary entry for one with the same CallID string and call type. The
    /// loop does not stop at the first hit, but the result is the same.
    /// </summary>
    internal bool isAttendedTransferCall(string callId, CallType callType)
    {
        bool isAttendedCall = false;
        foreach (var customer in _callChecker.Value.CustomerDictionary)
        {
            if (customer.Value.CallID == callId && customer.Value.CallType == callType)
            {
                isAttendedCall = true;
            }
        }
        return isAttendedCall;
    }
    //blind transfer

    internal string isBlindTransfer(CallData_new check, ActiveConnection update)
    {
        // Compares the stored call with a fresh connection of the same call and returns the number
        // of the new party when either party changed. The DN number is preferred when it differs
        // from the stored destination; otherwise the external party is returned when it differs
        // from the stored caller. The result is null when nothing changed or the call ids differ.
        if (check.direction.Equals("Inbound"))
        {
            if (check.callId == update.CallID &&
                (update.DN.Number != check.callerNumber || check.destinationNumber != update.ExternalParty))
            {
                // Example: stored caller 100 and destination 200. An update with DN 300 and
                // external party 100 passes the outer test (300 differs from 100) and returns 300.
                if (check.destinationNumber != update.DN.Number)
                {
                    return update.DN.Number;
                }

                if (check.callerNumber != update.ExternalParty)
                {
                    return update.ExternalParty;
                }

            }
        }
        else
        {
            if (check.callId == update.CallID)
            {
                if (update.DN.Number != check.callerNumber ||
                    check.destinationNumber != update.ExternalParty)
                {
                    if (check.destinationNumber != update.DN.Number)
                    {
                        return update.DN.Number;
                    }

                    if (check.callerNumber != update.ExternalParty)
                    {
                        return update.ExternalParty;
                    }

                }

            }
        }

        return null;
    }

    /// <summary>
    /// True when any CustomerDictionary entry already holds this CallID.
    /// </summary>
    internal bool IsPrevCallExist(string CallID)
    {
        bool isExist = false;
        foreach (var callid in _callChecker.Value.CustomerDictionary)
        {
            if (callid.Value.CallID == CallID)
            {
                isExist = true;
            }
        }

        return isExist;
    }
        /// <summary>
        /// For each ring-group leg, removes its destination from destNumbers and broadcasts a
        /// HANGUP with reason NO_ANSWER to all hub clients. destNumbers is changed in place and the
        /// same list is returned.
        /// </summary>
        internal List<string> RingGroupHangups(List<string> destNumbers, Dictionary<uint,Dictionary<string,CallData_new>> ringGroup)
        {
            foreach (var calls in ringGroup)
            {
                foreach (var call_info in calls.Value)
                {
                    destNumbers.Remove(call_info.Value.destinationNumber);
                    SocketMessage messageRings = new SocketMessage();
                    messageRings.callerNumber = call_info.Value.callerNumber;
                    messageRings.callId = call_info.Value.callId.ToString();
                    messageRings.destinationNumber = call_info.Value.destinationNumber;
                    messageRings.direction = call_info.Value.direction;
                    // The extension to notify is the caller on internal calls and the destination
                    // otherwise. Its mail address is looked up by number, or null when no
                    // extension has that number.
                    messageRings.extensionId = call_info.Value.direction.Equals("Internal")
                        ? call_info.Value.callerNumber : call_info.Value.destinationNumber;
                    messageRings.extensionMailAddress = PhoneSystem.Root.GetExtensions().Where(x =>
                        x.Number == (call_info.Value.direction.Equals("Internal")
                            ? call_info.Value.callerNumber : call_info.Value.destinationNumber)).FirstOrDefault()
                        ?.EmailAddress;
                    messageRings.message = "CALLSTATE";
                    messageRings.status = "HANGUP";
                    messageRings.hangupReason = "NO_ANSWER";
                    messageRings.LineNumber = "249";
                    var _responseBodyRings = JsonConvert.SerializeObject(messageRings);
                    Serilog.Log.Information(_responseBodyRings);
                    // SendAsync is not awaited, so a failed send is not observed here and the loop
                    // moves on to the next leg.
                    _messageHubContext.Clients.All.SendAsync("ServerMessage",
                        _responseBodyRings);
                }
            }
            return destNumbers;
        }
    
}
