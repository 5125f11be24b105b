/*
 * Turns phone-system connection notifications into call-state messages for SignalR clients,
 * keeping per-call flags on the CallData records held in CustomerDictionary. PhoneSystemUpdated
 * drops any notification that is not an ActiveConnection, and any call already present in
 * ActiveCalls or QueueIdDictionary. It then looks up the record by the connection's external party
 * and acts only when that record carries a CallID. Connections originated by a ring group run
 * through one copy of the case logic and all other connections through a near-identical copy,
 * which tests isMobile where the first copy tests RingAllMobileFlags for the destination. Each
 * copy runs, in order, a scan of all active connections, an else-if chain where the first matching
 * case wins, and two standalone checks for pickup and mobile transfers. Each matching case may
 * send a JSON SocketMessage named "ServerMessage" to all hub clients and sets flags such as
 * IsConnected that keep later events from repeating it.
 */
using Coravel.Invocable;
using Microsoft.AspNetCore.SignalR;
using O365Service;
using O365Service.Objects;
using Serilog;
using System.Data;
using System.Xml.Serialization;
using Task = System.Threading.Tasks.Task;

using Newtonsoft.Json;
using O365SyncService.Objects;
using TCX.Configuration;
using System.IO.Pipes;
using System.Net.Http.Headers;
using O365SyncService.Functions;
using System.Collections.Concurrent;
using System;
using System.Linq;
using System.Net.Http.Json;
using Microsoft.AspNetCore.Http;

namespace O365SyncService.Functions
{
    public partial class CallChecker
    {

        /// <summary>
        /// One notification can produce several messages, because the scan, the else-if chain and
        /// the two trailing checks are tested one after another. Most cases are guarded by a flag
        /// on the stored record that the same case sets, so a repeated notification for an
        /// unchanged connection normally sends nothing new. Exceptions raised inside the try block
        /// are logged and not rethrown, so the notification source never sees them.
        /// </summary>
        internal void PhoneSystemUpdated(object sender, TCX.Configuration.NotificationEventArgs e)
        {
            // Only connection changes matter here; every other configuration entity returns at
            // once without touching any state.
            if (e.EntityName != "CONNECTION")
                return;

            // The as-cast yields null when ConfObject is some other type, and the following check
            // then drops the event rather than throwing.
            TCX.Configuration.ActiveConnection ac = e.ConfObject as TCX.Configuration.ActiveConnection;
            if (ac == null)
                return;

            // ActiveCalls is keyed by uint, so the call ID is cast before the lookup, while
            // QueueIdDictionary takes the ID as it is.
            var currentCall = ActiveCalls.ContainsKey((uint)ac.CallID);
            var currentQueue = QueueIdDictionary.ContainsKey(ac.CallID);

            // A call already present in either map is not processed by this handler at all, not
            // even for the mobile flags below.
            if (currentCall ||
                currentQueue)
                return;

            if (ac != null)
            {
                // Everything from the record lookup onward sits inside this try, so a failing
                // parse, dictionary index or null dereference in any case ends the handler with an
                // error log instead of an unhandled exception.
                try
                {
                    CallData postdata;
                    // Records are keyed by the connection's external party number. A miss yields a
                    // fresh CallData that is never added to the dictionary, so no change made
                    // below to that instance outlives this call.
                    postdata = CustomerDictionary.TryGetValue(ac.ExternalParty, out postdata) ? postdata : new CallData();

                    // All handling depends on the record having a CallID. The
                    // int.Parse(postdata.CallID) calls further down throw for a non-numeric value,
                    // which the catch then logs.
                    if (!String.IsNullOrEmpty(postdata.CallID))
                    {
                        // A leg carrying the public_push_callerid attached-data key marks the call
                        // as mobile. The !isMobile test makes this happen once per record, so
                        // isMobileRingAll is also only decided on that first marking event.
                        if (ac.AttachedData.ContainsKey("public_push_callerid") && !postdata.isMobile)
                        {
                            postdata.isMobile = true;
                            // isMobileRingAll is set only when the first mobile-marking leg was
                            // originated by a ring group; later ring-group legs do not set it.
                            if (ac.OriginatedBy != null && ac.OriginatedBy.ToString().Contains("ringgroup"))
                                postdata.isMobileRingAll = true;

                        }
                        // The origin DN's string form decides which copy of the case logic runs. A
                        // null OriginatedBy, or one whose text lacks "ringgroup", falls to the
                        // else copy further down.
                        if (ac.OriginatedBy != null && ac.OriginatedBy.ToString().Contains("ringgroup"))
                        {
                            // Scans every active connection in the system, not only the one in the
                            // notification. This lets a connected mobile leg of the same call be
                            // found even when the event came from a different leg.
                            foreach (var kvp in TCX.Configuration.PhoneSystem.Root.GetActiveConnectionsByCallID())
                            {
                                foreach (var ev in kvp.Value)
                                {
                                    // For example, take a record with CallID "42", caller 5551234
                                    // and destination 101 whose mobile flag for 101 is true. Only
                                    // a Connected leg with CallID 42, external party 5551234 and
                                    // DN 101 matches, and only while the call is inbound and not
                                    // yet connected. Because && short-circuits, the
                                    // RingAllMobileFlags lookup runs only for legs that already
                                    // matched on call ID and caller.
                                    if (ev.CallID == int.Parse(postdata.CallID) && ev.ExternalParty == postdata.CallerNumber && postdata.RingAllMobileFlags[postdata.DestinationNumber]
                                        && ev.InternalParty != null && ev.DN != null && ev.Status == TCX.Configuration.ConnectionStatus.Connected && ev.DN.Number == postdata.DestinationNumber && postdata.CallType == CallType.Inbound && !postdata.IsConnected)
                                    {

                                        // Setting IsConnected first makes this condition false for
                                        // every later connection in the scan, so the scan sends at
                                        // most one message. It also closes every !IsConnected case
                                        // in the chain below for this same event.
                                        postdata.IsConnected = true;
                                        SocketMessage sm = new SocketMessage();
                                        sm.callerNumber = postdata.CallerNumber;
                                        sm.callId = postdata.CallID;
                                        sm.destinationNumber = postdata.DestinationNumber;
                                        sm.extensionId = postdata.DestinationNumber;
                                        // FirstOrDefault plus ?. leave the mail address null when
                                        // no extension has that number. Each such lookup walks the
                                        // full extension list from the phone system.
                                        sm.extensionMailAddress = (TCX.Configuration.PhoneSystem.Root.GetExtensions().Where(x => x.Number == postdata.DestinationNumber).FirstOrDefault())?.EmailAddress;
                                        sm.message = "CALLSTATE";
                                        sm.status = "ACTIVE";
                                        // LineNumber is a fixed tag per case. The matching case in
                                        // the other copy of this logic uses the same tag, so a
                                        // client cannot tell the two copies apart by it.
                                        sm.LineNumber = "931";
                                        // The serialized JSON is written to the Serilog log and
                                        // then broadcast, so the log holds exactly what clients
                                        // were sent.
                                        var jsonString = JsonConvert.SerializeObject(sm);
                                        Log.Information(jsonString);
                                        // Goes to every connected hub client, not only the owner
                                        // of extensionId. Any narrowing to one extension depends
                                        // on the message fields.
                                        _messageHubContext.Clients.All.SendAsync("ServerMessage", jsonString);                    
                                        LogHelper.Log($" MOBILE {ac.CallID} callid {postdata.CallerNumber} numara {postdata.DestinationNumber} numaralı dahiliye connected oldu. Durumu = Connected/Active , Yön = Inbound-Mobile");

                                    }
                                }
                            }
                            // Start of the else-if chain: at most one of the following cases runs
                            // per event, and the earlier case wins when several would match. This
                            // first case covers an inbound ring-group call that has just been
                            // answered by an internal party.
                            if (ac.InternalParty != null && postdata.CallerNumber == ac.ExternalParty && ac.Status == TCX.Configuration.ConnectionStatus.Connected  && postdata.CallType == CallType.Inbound && ac.OriginatedBy != null && ac.OriginatedBy.ToString().Contains("ringgroup") && !postdata.IsConnected)
                            {

                                // If the outer test holds but the answering DN is not one of the
                                // ring group's extensions, nothing happens, and no later case in
                                // this chain is tried for this event.
                                if (postdata.RingAllExtensions.Any(x => x == ac.DN.Number))
                                {
                                    // DestinationNumber is overwritten with the extension that
                                    // answered, so every later case and lookup treats that member
                                    // as the call's destination.
                                    postdata.DestinationNumber = ac.DN.Number;
                                    postdata.IsConnected = true;
                                    SocketMessage sm = new SocketMessage();
                                    sm.callerNumber = postdata.CallerNumber;
                                    sm.callId = postdata.CallID;
                                    sm.destinationNumber = ac.DN.Number;
                                    sm.extensionId = ac.DN.Number;
                                    sm.extensionMailAddress = (TCX.Configuration.PhoneSystem.Root.GetExtensions().Where(x => x.Number == ac.DN.Number).FirstOrDefault())?.EmailAddress;
                                    sm.message = "CALLSTATE";
                                    sm.status = "ACTIVE";
                                    sm.LineNumber = "1005";
                                    var jsonString = JsonConvert.SerializeObject(sm);
                                    Log.Information(jsonString);
                                    _messageHubContext.Clients.All.SendAsync("ServerMessage", jsonString);
                                    LogHelper.Log($"{ac.CallID} callid {ac.ExternalParty} numara {ac.DN.Number} numaralı dahiliye connected oldu. Durumu = Connected/Active-RingGroup , Yön = Inbound");
                                }
                            }
                            else if (ac.DN.ToString().Contains("externalline") && ac.Status == TCX.Configuration.ConnectionStatus.Connected && ac.CallID == int.Parse(postdata.CallID) && ac.InternalParty != null && ac.InternalParty.ToString().Contains("extension") && ac.InternalParty.Number == postdata.CallerNumber && postdata.CallType == CallType.Outbound && !postdata.IsConnected && String.IsNullOrEmpty(postdata.TransferedNumber))
                            {
                                postdata.IsConnected = true;
                                SocketMessage sm = new SocketMessage();
                                sm.callerNumber = postdata.CallerNumber;
                                sm.callId = postdata.CallID;
                                sm.destinationNumber = postdata.DestinationNumber;
                                // For outbound calls the calling extension owns the event, so
                                // extensionId and the mail lookup use CallerNumber rather than the
                                // external destination.
                                sm.extensionId = postdata.CallerNumber;
                                sm.extensionMailAddress = (TCX.Configuration.PhoneSystem.Root.GetExtensions().Where(x => x.Number == postdata.CallerNumber).FirstOrDefault())?.EmailAddress;
                                sm.message = "CALLSTATE";
                                sm.status = "ACTIVE";
                                sm.LineNumber = "1035";
                                var jsonString = JsonConvert.SerializeObject(sm);
                                Log.Information(jsonString);
                                _messageHubContext.Clients.All.SendAsync("ServerMessage", jsonString);
                                LogHelper.Log($"{ac.CallID} callid {ac.ExternalParty} numara {ac.InternalParty.Number} numaralı dahiliye connected oldu. Durumu = Connected/Active , Yön = Outbound");
                            }
                            else if (ac.DN != null && ac.DN.ToString().Contains("extension") && ac.Status == TCX.Configuration.ConnectionStatus.Connected && ac.InternalParty != null && !String.IsNullOrEmpty(postdata.TransfererNumber) && ac.ExternalParty == postdata.CallerNumber && postdata.CallType == CallType.Inbound && !postdata.isTransferredFromWebClient && !postdata.IsConnected && !postdata.isInboundAttendedTransfer)
                            {

                                // IsConnected stays false here, so the !IsConnected cases further
                                // down remain reachable on later events for this call.
                                postdata.isTransferredFromWebClient = true;
                                SocketMessage sm = new SocketMessage();
                                sm.callerNumber = postdata.CallerNumber;
                                sm.callId = postdata.CallID;
                                // The message reports the transfer target as destination and the
                                // transferer as extension owner. The mail address, however, comes
                                // from the connection's DN and not from extensionId.
                                sm.destinationNumber = postdata.TransferedNumber;
                                sm.extensionId = postdata.TransfererNumber;
                                sm.extensionMailAddress = (TCX.Configuration.PhoneSystem.Root.GetExtensions().Where(x => x.Number == ac.DN.Number).FirstOrDefault())?.EmailAddress;
                                sm.message = "CALLSTATE";
                                sm.status = "ACTIVE";
                                sm.LineNumber = "1067";
                                var jsonString = JsonConvert.SerializeObject(sm);
                                Log.Information(jsonString);
                                _messageHubContext.Clients.All.SendAsync("ServerMessage", jsonString);

                                LogHelper.Log($"{ac.CallID} callid {ac.ExternalParty} numara {ac.DN.Number} numaralı dahiliye connected oldu. (BLIND TRANSFER) Durumu = Connected-Transfer , Yön = Inbound");
                            }
                            else if (ac.DN != null && ac.DN.ToString().Contains("extension") && ac.Status == TCX.Configuration.ConnectionStatus.Connected && ac.InternalParty != null && !String.IsNullOrEmpty(postdata.TransfererNumber) && ac.ExternalParty == postdata.CallerNumber && postdata.CallType == CallType.Inbound && !postdata.isTransferredFromWebClient && postdata.IsConnected  && !postdata.isInboundAttendedTransfer && !postdata.RingAllMobileFlags[postdata.DestinationNumber])
                            {

                                // IsConnected is already true by the condition. It is
                                // isTransferredFromWebClient that stops both transfer cases from
                                // firing again.
                                postdata.IsConnected = true;
                                postdata.isTransferredFromWebClient = true;
                                SocketMessage sm = new SocketMessage();
                                sm.callerNumber = postdata.CallerNumber;
                                sm.callId = postdata.CallID;
                                sm.destinationNumber = postdata.TransferedNumber;
                                sm.extensionId = postdata.TransfererNumber;
                                sm.extensionMailAddress = (TCX.Configuration.PhoneSystem.Root.GetExtensions().Where(x => x.Number == ac.DN.Number).FirstOrDefault())?.EmailAddress;
                                sm.message = "CALLSTATE";
                                sm.status = "ACTIVE";
                                sm.LineNumber = "1099";
                                var jsonString = JsonConvert.SerializeObject(sm);
                                Log.Information(jsonString);
                                _messageHubContext.Clients.All.SendAsync("ServerMessage", jsonString);

                                LogHelper.Log($"{ac.CallID} callid {ac.ExternalParty} numara {ac.DN.Number} numaralı dahiliye connected oldu. (BLIND TRANSFER safe) Durumu = Connected-Transfer , Yön = Inbound");
                            }
                            else if (ac.DN != null && ac.DN.ToString().Contains("extension") && ac.Status == TCX.Configuration.ConnectionStatus.Dialing && ac.AttachedData["prevCall"] != "0" && ac.AttachedData["prevLeg"] != "0" && ac.CallID == int.Parse(postdata.CallID) && ac.InternalParty != null && ac.ExternalParty == postdata.CallerNumber && (int)postdata.CallType == 0 && !postdata.IsTransferHangup)
                            {

                                // The calling extension becomes the transferer and the dialled DN
                                // the transfer target. IsTransferHangup keeps this case from
                                // firing again while the new leg keeps dialing.
                                postdata.TransfererNumber = postdata.CallerNumber;
                                postdata.TransferedNumber = ac.DN.Number;
                                postdata.isInternalAttendedTransfer = true;
                                postdata.IsTransferHangup = true;
                                SocketMessage sm = new SocketMessage();
                                sm.callerNumber = postdata.CallerNumber;
                                sm.callId = postdata.CallID;
                                sm.destinationNumber = postdata.DestinationNumber;
                                sm.extensionId = postdata.CallerNumber;
                                sm.extensionMailAddress = (TCX.Configuration.PhoneSystem.Root.GetExtensions().Where(x => x.Number == postdata.CallerNumber).FirstOrDefault())?.EmailAddress;
                                sm.message = "CALLSTATE";
                                // The transferer's view of the call is closed with a HANGUP whose
                                // reason is TRANSFER, addressed to the calling extension.
                                sm.status = "HANGUP";
                                sm.hangupReason = "TRANSFER";
                                sm.updateNumber = postdata.CallerNumber;
                                sm.LineNumber = "1136";
                                var jsonString = JsonConvert.SerializeObject(sm);
                                Log.Information(jsonString);
                                _messageHubContext.Clients.All.SendAsync("ServerMessage", jsonString);
                                LogHelper.Log($"{ac.CallID} callid {ac.ExternalParty} numara1 {ac.DN.Number} numaralı dahiliye connected  (Attended Transfer Internal ). Durumu = Connected/Active , Yön = Internal");
                            }
                            else if (ac.DN.ToString().Contains("extension") && ac.Status == TCX.Configuration.ConnectionStatus.Connected && ac.InternalParty != null && postdata.CallType == CallType.Inbound && !postdata.IsConnected && !postdata.RingAllMobileFlags[postdata.DestinationNumber])
                            {
                                postdata.IsConnected = true;
                                // With no transferer recorded, TransferedNumber is cleared to
                                // null. With TransfererNumber "101" and answering DN "102", it
                                // becomes "102".
                                postdata.TransferedNumber = (String.IsNullOrEmpty(postdata.TransfererNumber)) ? null : ac.DN.Number;
                                LogHelper.Log($"{ac.CallID} callid {ac.ExternalParty} numara {ac.DN.Number} numaralı dahiliye connected oldu. Durumu = Connected/Active , Yön = Inbound");
                                // When a transfer is under way, the answer is logged but no ACTIVE
                                // message is sent. This return leaves the whole method, so the
                                // pickup and mobile-transfer checks at the end are not run for
                                // this event either.
                                if (!String.IsNullOrEmpty(postdata.TransfererNumber))
                                    return;
                                SocketMessage sm = new SocketMessage();
                                sm.callerNumber = postdata.CallerNumber;
                                sm.callId = postdata.CallID;
                                sm.destinationNumber = postdata.DestinationNumber;
                                sm.extensionId = postdata.DestinationNumber;
                                sm.extensionMailAddress = (TCX.Configuration.PhoneSystem.Root.GetExtensions().Where(x => x.Number == postdata.DestinationNumber).FirstOrDefault())?.EmailAddress;
                                sm.message = "CALLSTATE";
                                sm.status = "ACTIVE";
                                sm.LineNumber = "1203";
                                var jsonString = JsonConvert.SerializeObject(sm);
                                Log.Information(jsonString);
                                _messageHubContext.Clients.All.SendAsync("ServerMessage", jsonString);

                            }
                            else if (ac.Status == TCX.Configuration.ConnectionStatus.Connected && !postdata.InternalCallConnected && ac.InternalParty != null && ac.InternalParty.ToString().Contains("extension") && ac.DN.Number == postdata.DestinationNumber && ac.ExternalParty == postdata.CallerNumber && ac.IsInbound && (int)postdata.CallType == 0 && !postdata.RingAllMobileFlags[postdata.DestinationNumber])
                            {
                                postdata.InternalCallConnected = true;
                                SocketMessage sm = new SocketMessage();
                                sm.callerNumber = postdata.CallerNumber;
                                sm.callId = postdata.CallID;
                                sm.destinationNumber = postdata.DestinationNumber;
                                // For internal calls the caller's extension owns the event, so
                                // extensionId and the mail lookup use CallerNumber.
                                sm.extensionId = postdata.CallerNumber;
                                sm.extensionMailAddress = (TCX.Configuration.PhoneSystem.Root.GetExtensions().Where(x => x.Number == postdata.CallerNumber).FirstOrDefault())?.EmailAddress;
                                sm.message = "CALLSTATE";
                                sm.status = "ACTIVE";
                                sm.LineNumber = "1225";
                                var jsonString = JsonConvert.SerializeObject(sm);
                                Log.Information(jsonString);
                                _messageHubContext.Clients.All.SendAsync("ServerMessage", jsonString);
                                LogHelper.Log($"{ac.CallID} callid {postdata.CallerNumber} numara {postdata.DestinationNumber} numaralı dahiliye connected oldu. (Internal Normal) Durumu = Connected/Active , Yön = Internal");
                            }
                            else if (ac.DN.ToString().Contains("extension") && ac.Status == TCX.Configuration.ConnectionStatus.Connected && ac.AttachedData.ContainsKey("onbehlfof") && ac.AttachedData["onbehlfof"] == postdata.TransfererNumber && ac.InternalParty != null && ac.InternalParty.ToString().Contains("externalline") && !postdata.IsConnected && postdata.CallType == CallType.Inbound)
                            {

                                postdata.IsConnected = true;
                                // The new answering extension becomes the destination for every
                                // later case and message about this call.
                                postdata.DestinationNumber = ac.DN.Number;
                                LogHelper.Log($"{ac.CallID} callid {ac.ExternalParty} numara {ac.DN.Number} numaralı dahiliye connected oldu (Incoming Call Transfer). Durumu = Connected/Active , Yön = Inbound");
                            }
                            else if (ac.DN.ToString().Contains("extension") && ac.Status == TCX.Configuration.ConnectionStatus.Connected && ac.AttachedData.ContainsKey("onbehlfof") && ac.AttachedData["onbehlfof"] == postdata.TransfererNumber && ac.InternalParty != null && ac.InternalParty.ToString().Contains("extension") && !postdata.IsConnected && (int)postdata.CallType == 0)
                            {
                                postdata.IsConnected = true;
                                postdata.DestinationNumber = ac.DN.Number;
                                SocketMessage sm = new SocketMessage();
                                sm.callerNumber = postdata.CallerNumber;
                                sm.callId = postdata.CallID;
                                sm.destinationNumber = postdata.DestinationNumber;
                                sm.extensionId = postdata.CallerNumber;
                                sm.extensionMailAddress = (TCX.Configuration.PhoneSystem.Root.GetExtensions().Where(x => x.Number == postdata.CallerNumber).FirstOrDefault())?.EmailAddress;
                                sm.message = "CALLSTATE";
                                sm.status = "ACTIVE";
                                sm.LineNumber = "1272";
                                var jsonString = JsonConvert.SerializeObject(sm);
                                Log.Information(jsonString);
                                _messageHubContext.Clients.All.SendAsync("ServerMessage", jsonString);
                                LogHelper.Log($"{ac.CallID} callid {ac.ExternalParty} dahili no  {ac.DN.Number} numaralı dahiliye connected oldu (Internal Transfer). Durumu = Connected/Active , Yön = Internal");
                            }
                            else if (ac.Status == TCX.Configuration.ConnectionStatus.Connected && !String.IsNullOrEmpty(postdata.TransferedNumber) && ac.CallID == int.Parse(postdata.CallID) && postdata.CallType == CallType.Outbound && !postdata.IsConnected && ac.ExternalParty == postdata.DestinationNumber && ac.OnBehalfOf != null && ac.OnBehalfOf.Number == postdata.TransfererNumber && ac.InternalParty.Number == postdata.TransferedNumber)
                            {

                                postdata.IsConnected = true;
                                SocketMessage sm = new SocketMessage();
                                // In outbound-transfer messages the external number is reported as
                                // callerNumber, and the transfer target is both destination and
                                // extension owner.
                                sm.callerNumber = postdata.DestinationNumber;
                                sm.callId = postdata.CallID;
                                sm.destinationNumber = postdata.TransferedNumber;
                                sm.extensionId = postdata.TransferedNumber;
                                sm.extensionMailAddress = (TCX.Configuration.PhoneSystem.Root.GetExtensions().Where(x => x.Number == postdata.TransferedNumber).FirstOrDefault())?.EmailAddress;
                                sm.message = "CALLSTATE";
                                sm.status = "ACTIVE";
                                sm.LineNumber = "1301";

                                var jsonString = JsonConvert.SerializeObject(sm);
                                Log.Information(jsonString);
                                _messageHubContext.Clients.All.SendAsync("ServerMessage", jsonString);
                                LogHelper.Log($"{ac.CallID} callid {postdata.DestinationNumber} external numara  {postdata.TransferedNumber} numaralı dahiliye connected oldu (Outbound Transfer). Durumu = Connected/Active , Yön = Outbound");
                            }
                            else if (ac.Status == TCX.Configuration.ConnectionStatus.Connected && !String.IsNullOrEmpty(postdata.TransferedNumber) && ac.CallID == int.Parse(postdata.CallID) && postdata.CallType == CallType.Outbound && !postdata.IsConnected && ac.ExternalParty == postdata.DestinationNumber && ac.InternalParty.Number == postdata.TransfererNumber)
                            {

                                postdata.IsConnected = true;
                                SocketMessage sm = new SocketMessage();
                                sm.callerNumber = postdata.DestinationNumber;
                                sm.callId = postdata.CallID;
                                sm.destinationNumber = postdata.TransferedNumber;
                                sm.extensionId = postdata.TransferedNumber;
                                sm.extensionMailAddress = (TCX.Configuration.PhoneSystem.Root.GetExtensions().Where(x => x.Number == postdata.TransferedNumber).FirstOrDefault())?.EmailAddress;
                                sm.message = "CALLSTATE";
                                sm.status = "ACTIVE";
                                sm.LineNumber = "1328";
                                var jsonString = JsonConvert.SerializeObject(sm);
                                Log.Information(jsonString);
                                _messageHubContext.Clients.All.SendAsync("ServerMessage", jsonString);
                                LogHelper.Log($"{ac.CallID} callid {postdata.DestinationNumber} external numara  {postdata.TransferedNumber} numaralı dahiliye connected oldu (Outbound Transfer). Durumu = Connected/Active , Yön = Outbound");
                            }
                            else if (ac.Status == TCX.Configuration.ConnectionStatus.Connected && !String.IsNullOrEmpty(postdata.TransferedNumber) && ac.CallID == int.Parse(postdata.CallID) && postdata.CallType == CallType.Outbound && !postdata.IsConnected && ac.ExternalParty == postdata.DestinationNumber && ac.DN.Number == postdata.TransferedNumber)
                            {

                                postdata.IsConnected = true;
                                SocketMessage sm = new SocketMessage();
                                sm.callerNumber = postdata.DestinationNumber;
                                sm.callId = postdata.CallID;
                                sm.destinationNumber = postdata.TransferedNumber;
                                sm.extensionId = postdata.TransferedNumber;
                                sm.extensionMailAddress = (TCX.Configuration.PhoneSystem.Root.GetExtensions().Where(x => x.Number == postdata.TransferedNumber).FirstOrDefault())?.EmailAddress;
                                sm.message = "CALLSTATE";
                                sm.status = "ACTIVE";
                                sm.LineNumber = "1355";
                                var jsonString = JsonConvert.SerializeObject(sm);
                                Log.Information(jsonString);
                                _messageHubContext.Clients.All.SendAsync("ServerMessage", jsonString);
                                LogHelper.Log($"{ac.CallID} callid {postdata.DestinationNumber} external numara  {postdata.TransferedNumber} numaralı dahiliye connected oldu (Outbound BLIND Transfer). Durumu = Connected/Active , Yön = Outbound");
                            }
                            else if (ac.DN != null && ac.DN.ToString().Contains("extension") && ac.Status == TCX.Configuration.ConnectionStatus.Connected && ac.AttachedData["prevCall"] != "0" && ac.AttachedData["prevLeg"] != "0" && ac.CallID == int.Parse(postdata.CallID) && ac.InternalParty != null && ac.InternalParty.ToString().Contains("externalline") && postdata.TransferedNumber != ac.DN.Number && postdata.CallType == CallType.Inbound)
                            {

                                // The old destination becomes the transferer. Because
                                // TransfererNumber is set before the message is built,
                                // callerNumber below carries the previous destination, not the
                                // external caller.
                                postdata.TransferedNumber = ac.DN.Number;
                                postdata.TransfererNumber = postdata.DestinationNumber;
                                SocketMessage sm = new SocketMessage();
                                sm.callerNumber = postdata.TransfererNumber;
                                sm.callId = postdata.CallID;
                                sm.destinationNumber = postdata.TransferedNumber;
                                sm.extensionId = postdata.DestinationNumber;
                                sm.extensionMailAddress = (TCX.Configuration.PhoneSystem.Root.GetExtensions().Where(x => x.Number == postdata.DestinationNumber).FirstOrDefault())?.EmailAddress;
                                // CALLUPDATE with status TRANSFER, addressed to the previous
                                // destination's extension, with the external caller given in
                                // updateNumber.
                                sm.message = "CALLUPDATE";
                                sm.status = "TRANSFER";
                                sm.updateNumber = postdata.CallerNumber;
                                sm.LineNumber = "1429";
                                var jsonString = JsonConvert.SerializeObject(sm);
                                Log.Information(jsonString);
                                _messageHubContext.Clients.All.SendAsync("ServerMessage", jsonString);
                                LogHelper.Log($"{ac.CallID} callid {ac.ExternalParty} numara {ac.DN.Number} numaralı dahiliye connected oldu (Attended Transfer Inbound TYPE 1). Durumu = Connected/Active , Yön = Inbound");
                            }
                            else if (ac.DN != null && ac.DN.ToString().Contains("extension") && ac.Status == TCX.Configuration.ConnectionStatus.Connected && ac.AttachedData["prevCall"] != "0" && ac.AttachedData["prevLeg"] != "0" && ac.CallID == int.Parse(postdata.CallID) && ac.InternalParty != null && ac.InternalParty.Number == postdata.DestinationNumber && postdata.TransferedNumber != ac.DN.Number)
                            {

                                // DestinationNumber is not changed here, so a further transfer
                                // from the same original destination matches this case again with
                                // the new DN.
                                postdata.TransfererNumber = postdata.DestinationNumber;
                                postdata.TransferedNumber = ac.DN.Number;
                                postdata.isTransferred = true;
                                SocketMessage sm = new SocketMessage();
                                sm.callerNumber = postdata.CallerNumber;
                                sm.callId = postdata.CallID;
                                // This message goes to the new target extension, and updateNumber
                                // carries the connection's external party.
                                sm.destinationNumber = ac.DN.Number;
                                sm.extensionId = ac.DN.Number;
                                sm.extensionMailAddress = (TCX.Configuration.PhoneSystem.Root.GetExtensions().Where(x => x.Number == ac.DN.Number).FirstOrDefault())?.EmailAddress;
                                sm.message = "CALLUPDATE";
                                sm.status = "TRANSFER";
                                sm.updateNumber = ac.ExternalParty;
                                sm.LineNumber = "1462";
                                var jsonString = JsonConvert.SerializeObject(sm);
                                Log.Information(jsonString);
                                _messageHubContext.Clients.All.SendAsync("ServerMessage", jsonString);
                                LogHelper.Log($"{ac.CallID} callid {ac.ExternalParty} numara {ac.DN.Number} numaralı dahiliye connected oldu (Attended Transfer Inbound TYPE 2 ). Durumu = Connected/Active , Yön = Inbound");
                            }
                            // Standalone check run after the chain whatever it did. It fires when
                            // an extension's leg is connected to an external line whose external
                            // party equals Program.PBXPICKUPNUMBER.
                            if (ac.DN != null && ac.DN.ToString().Contains("extension") && ac.Status == TCX.Configuration.ConnectionStatus.Connected && ac.InternalParty != null && ac.InternalParty.ToString().Contains("externalline") && ac.ExternalParty == Program.PBXPICKUPNUMBER)
                            {

                                // The record is found again by call ID rather than by external
                                // party, and the result replaces postdata for the rest of the
                                // method. The search runs int.Parse on the CallID of every stored
                                // record.
                                postdata = CustomerDictionary.Where(x => int.Parse(x.Value.CallID) == ac.CallID).FirstOrDefault().Value;
                                // LostRace marks a pickup already reported for this record; only
                                // the first matching event gets past this check.
                                if (postdata == null || postdata.LostRace)
                                    return;
                                postdata.IsConnected = true;
                                postdata.LostRace = true;
                                SocketMessage sm = new SocketMessage();
                                sm.callerNumber = postdata.CallerNumber;
                                sm.callId = postdata.CallID;
                                sm.destinationNumber = ac.DN.Number;
                                sm.extensionId = ac.DN.Number;
                                sm.extensionMailAddress = (TCX.Configuration.PhoneSystem.Root.GetExtensions().Where(x => x.Number == ac.DN.Number).FirstOrDefault())?.EmailAddress;
                                sm.message = "CALLSTATE";
                                // The status ACTIVE_PICKUP tells clients the call was answered
                                // through pickup, sent to the extension that picked it up.
                                sm.status = "ACTIVE_PICKUP";
                                sm.LineNumber = "1534";
                                var jsonString = JsonConvert.SerializeObject(sm);
                                Log.Information(jsonString);
                                _messageHubContext.Clients.All.SendAsync("ServerMessage", jsonString);

                                LogHelper.Log($"{ac.CallID} callid {ac.ExternalParty} numara {ac.DN.Number} numaralı dahiliye connected oldu. PICK UP  Durumu = Connected-Transfer , Yön = Inbound");
                            }
                            // Mobile blind transfer under a ring-group origin: the transferer's
                            // leg is connected to the recorded target DN while the destination's
                            // mobile flag is set. Since the pickup check may have replaced
                            // postdata, this test reads whichever record is current at this point.
                            if (ac.Status == TCX.Configuration.ConnectionStatus.Connected && ac.DN != null && ac.InternalParty != null && postdata.RingAllMobileFlags[postdata.DestinationNumber] && ac.ExternalParty == postdata.CallerNumber && ac.InternalParty.Number == postdata.TransfererNumber & ac.DN.Number == postdata.TransferedNumber && !postdata.isTransferred && !postdata.isInboundAttendedTransfer)
                            {

                                // isTransferred blocks repeats; the type 2 attended-transfer case
                                // above also sets it, and that stops this message as well.
                                postdata.isTransferred = true;
                                SocketMessage sm = new SocketMessage();
                                sm.callerNumber = postdata.CallerNumber;
                                sm.callId = postdata.CallID;
                                sm.destinationNumber = postdata.TransferedNumber;
                                sm.extensionId = postdata.TransferedNumber;
                                sm.extensionMailAddress = (TCX.Configuration.PhoneSystem.Root.GetExtensions().Where(x => x.Number == postdata.TransferedNumber).FirstOrDefault())?.EmailAddress;
                                sm.message = "CALLSTATE";
                                sm.status = "ACTIVE";
                                sm.LineNumber = "1564";
                                var jsonString = JsonConvert.SerializeObject(sm);
                                Log.Information(jsonString);
                                _messageHubContext.Clients.All.SendAsync("ServerMessage", jsonString);
                                LogHelper.Log($"MOBILE {ac.CallID} callid {postdata.CallerNumber} numara {postdata.TransferedNumber} numaralı dahiliye connected oldu.(Blind Transfer Connected -- Mobile App Transfer to Other) Durumu = Connected/Active , Yön = Internal");
                            }

                        }
                        else
                        {
                            // Non-ring-group copy of the scan. It requires the record's isMobile
                            // flag instead of the per-destination RingAllMobileFlags entry, and
                            // otherwise matches and reports exactly as the ring-group scan does.
                            foreach (var kvp in TCX.Configuration.PhoneSystem.Root.GetActiveConnectionsByCallID())
                            {
                                foreach (var ev in kvp.Value)
                                {
                                    if (ev.CallID == int.Parse(postdata.CallID) && ev.ExternalParty == postdata.CallerNumber && postdata.isMobile
                                        && ev.InternalParty != null && ev.DN != null && ev.Status == TCX.Configuration.ConnectionStatus.Connected && ev.DN.Number == postdata.DestinationNumber && postdata.CallType == CallType.Inbound && !postdata.IsConnected)
                                    {

                                        // As in the ring-group scan, marking the record connected
                                        // limits the scan to one message and closes the
                                        // !IsConnected cases in the chain below.
                                        postdata.IsConnected = true;
                                        SocketMessage sm = new SocketMessage();
                                        sm.callerNumber = postdata.CallerNumber;
                                        sm.callId = postdata.CallID;
                                        sm.destinationNumber = postdata.DestinationNumber;
                                        sm.extensionId = postdata.DestinationNumber;
                                        sm.extensionMailAddress = (TCX.Configuration.PhoneSystem.Root.GetExtensions().Where(x => x.Number == postdata.DestinationNumber).FirstOrDefault())?.EmailAddress;
                                        sm.message = "CALLSTATE";
                                        sm.status = "ACTIVE";
                                        sm.LineNumber = "931";
                                        var jsonString = JsonConvert.SerializeObject(sm);
                                        Log.Information(jsonString);
                                        _messageHubContext.Clients.All.SendAsync("ServerMessage", jsonString);                   
                                        LogHelper.Log($" MOBILE {ac.CallID} callid {postdata.CallerNumber} numara {postdata.DestinationNumber} numaralı dahiliye connected oldu. Durumu = Connected/Active , Yön = Inbound-Mobile");

                                    }
                                }
                            }
                            // The chain below repeats the ring-group copy case for case and in the
                            // same order, with the same tags and message bodies. The cases that
                            // tested !RingAllMobileFlags for the destination there test !isMobile
                            // here.
                            if (ac.InternalParty != null && postdata.CallerNumber == ac.ExternalParty && ac.Status == TCX.Configuration.ConnectionStatus.Connected  && postdata.CallType == CallType.Inbound && ac.OriginatedBy != null && ac.OriginatedBy.ToString().Contains("ringgroup") && !postdata.IsConnected)
                            {

                                // When the answering DN is not a ring-group extension, nothing is
                                // sent and the rest of the chain is skipped, as in the ring-group
                                // copy.
                                if (postdata.RingAllExtensions.Any(x => x == ac.DN.Number))
                                {
                                    postdata.DestinationNumber = ac.DN.Number;
                                    postdata.IsConnected = true;
                                    SocketMessage sm = new SocketMessage();
                                    sm.callerNumber = postdata.CallerNumber;
                                    sm.callId = postdata.CallID;
                                    sm.destinationNumber = ac.DN.Number;
                                    sm.extensionId = ac.DN.Number;
                                    sm.extensionMailAddress = (TCX.Configuration.PhoneSystem.Root.GetExtensions().Where(x => x.Number == ac.DN.Number).FirstOrDefault())?.EmailAddress;
                                    sm.message = "CALLSTATE";
                                    sm.status = "ACTIVE";
                                    sm.LineNumber = "1005";
                                    var jsonString = JsonConvert.SerializeObject(sm);
                                    Log.Information(jsonString);
                                    _messageHubContext.Clients.All.SendAsync("ServerMessage", jsonString);
                                    LogHelper.Log($"{ac.CallID} callid {ac.ExternalParty} numara {ac.DN.Number} numaralı dahiliye connected oldu. Durumu = Connected/Active-RingGroup , Yön = Inbound");
                                }
                            }
                            else if (ac.DN.ToString().Contains("externalline") && ac.Status == TCX.Configuration.ConnectionStatus.Connected && ac.CallID == int.Parse(postdata.CallID) && ac.InternalParty != null && ac.InternalParty.ToString().Contains("extension") && ac.InternalParty.Number == postdata.CallerNumber && postdata.CallType == CallType.Outbound && !postdata.IsConnected && String.IsNullOrEmpty(postdata.TransferedNumber))
                            {
                                postdata.IsConnected = true;
                                SocketMessage sm = new SocketMessage();
                                sm.callerNumber = postdata.CallerNumber;
                                sm.callId = postdata.CallID;
                                sm.destinationNumber = postdata.DestinationNumber;
                                sm.extensionId = postdata.CallerNumber;
                                sm.extensionMailAddress = (TCX.Configuration.PhoneSystem.Root.GetExtensions().Where(x => x.Number == postdata.CallerNumber).FirstOrDefault())?.EmailAddress;
                                sm.message = "CALLSTATE";
                                sm.status = "ACTIVE";
                                sm.LineNumber = "1035";
                                var jsonString = JsonConvert.SerializeObject(sm);
                                Log.Information(jsonString);
                                _messageHubContext.Clients.All.SendAsync("ServerMessage", jsonString);
                                LogHelper.Log($"{ac.CallID} callid {ac.ExternalParty} numara {ac.InternalParty.Number} numaralı dahiliye connected oldu. Durumu = Connected/Active , Yön = Outbound");
                            }
                            else if (ac.DN != null && ac.DN.ToString().Contains("extension") && ac.Status == TCX.Configuration.ConnectionStatus.Connected && ac.InternalParty != null && !String.IsNullOrEmpty(postdata.TransfererNumber) && ac.ExternalParty == postdata.CallerNumber && postdata.CallType == CallType.Inbound && !postdata.isTransferredFromWebClient && !postdata.IsConnected && !postdata.isInboundAttendedTransfer)
                            {

                                postdata.isTransferredFromWebClient = true;
                                SocketMessage sm = new SocketMessage();
                                sm.callerNumber = postdata.CallerNumber;
                                sm.callId = postdata.CallID;
                                sm.destinationNumber = postdata.TransferedNumber;
                                sm.extensionId = postdata.TransfererNumber;
                                sm.extensionMailAddress = (TCX.Configuration.PhoneSystem.Root.GetExtensions().Where(x => x.Number == ac.DN.Number).FirstOrDefault())?.EmailAddress;
                                sm.message = "CALLSTATE";
                                sm.status = "ACTIVE";
                                sm.LineNumber = "1067";
                                var jsonString = JsonConvert.SerializeObject(sm);
                                Log.Information(jsonString);
                                _messageHubContext.Clients.All.SendAsync("ServerMessage", jsonString);

                                LogHelper.Log($"{ac.CallID} callid {ac.ExternalParty} numara {ac.DN.Number} numaralı dahiliye connected oldu. (BLIND TRANSFER) Durumu = Connected-Transfer , Yön = Inbound");
                            }
                            else if (ac.DN != null && ac.DN.ToString().Contains("extension") && ac.Status == TCX.Configuration.ConnectionStatus.Connected && ac.InternalParty != null && !String.IsNullOrEmpty(postdata.TransfererNumber) && ac.ExternalParty == postdata.CallerNumber && postdata.CallType == CallType.Inbound && !postdata.isTransferredFromWebClient && postdata.IsConnected && !postdata.isInboundAttendedTransfer && !postdata.isMobile)
                            {

                                postdata.IsConnected = true;
                                postdata.isTransferredFromWebClient = true;
                                SocketMessage sm = new SocketMessage();
                                sm.callerNumber = postdata.CallerNumber;
                                sm.callId = postdata.CallID;
                                sm.destinationNumber = postdata.TransferedNumber;
                                sm.extensionId = postdata.TransfererNumber;
                                sm.extensionMailAddress = (TCX.Configuration.PhoneSystem.Root.GetExtensions().Where(x => x.Number == ac.DN.Number).FirstOrDefault())?.EmailAddress;
                                sm.message = "CALLSTATE";
                                sm.status = "ACTIVE";
                                sm.LineNumber = "1099";
                                var jsonString = JsonConvert.SerializeObject(sm);
                                Log.Information(jsonString);
                                _messageHubContext.Clients.All.SendAsync("ServerMessage", jsonString);

                                LogHelper.Log($"{ac.CallID} callid {ac.ExternalParty} numara {ac.DN.Number} numaralı dahiliye connected oldu. (BLIND TRANSFER safe) Durumu = Connected-Transfer , Yön = Inbound");
                            }
                            else if (ac.DN != null && ac.DN.ToString().Contains("extension") && ac.Status == TCX.Configuration.ConnectionStatus.Dialing && ac.AttachedData["prevCall"] != "0" && ac.AttachedData["prevLeg"] != "0" && ac.CallID == int.Parse(postdata.CallID) && ac.InternalParty != null && ac.ExternalParty == postdata.CallerNumber && (int)postdata.CallType == 0 && !postdata.IsTransferHangup)
                            {

                                postdata.TransfererNumber = postdata.CallerNumber;
                                postdata.TransferedNumber = ac.DN.Number;
                                postdata.isInternalAttendedTransfer = true;
                                postdata.IsTransferHangup = true;
                                SocketMessage sm = new SocketMessage();
                                sm.callerNumber = postdata.CallerNumber;
                                sm.callId = postdata.CallID;
                                sm.destinationNumber = postdata.DestinationNumber;
                                sm.extensionId = postdata.CallerNumber;
                                sm.extensionMailAddress = (TCX.Configuration.PhoneSystem.Root.GetExtensions().Where(x => x.Number == postdata.CallerNumber).FirstOrDefault())?.EmailAddress;
                                sm.message = "CALLSTATE";
                                sm.status = "HANGUP";
                                sm.hangupReason = "TRANSFER";
                                sm.updateNumber = postdata.CallerNumber;
                                sm.LineNumber = "1136";
                                var jsonString = JsonConvert.SerializeObject(sm);
                                Log.Information(jsonString);
                                _messageHubContext.Clients.All.SendAsync("ServerMessage", jsonString);
                                LogHelper.Log($"{ac.CallID} callid {ac.ExternalParty} numara1 {ac.DN.Number} numaralı dahiliye connected  (Attended Transfer Internal ). Durumu = Connected/Active , Yön = Internal");
                            }
                            else if (ac.DN.ToString().Contains("extension") && ac.Status == TCX.Configuration.ConnectionStatus.Connected && ac.InternalParty != null && postdata.CallType == CallType.Inbound && !postdata.IsConnected && !postdata.isMobile)
                            {
                                postdata.IsConnected = true;
                                // The rule matches the ring-group copy: TransferedNumber becomes
                                // null without a transferer, and otherwise becomes the answering
                                // DN.
                                postdata.TransferedNumber = (String.IsNullOrEmpty(postdata.TransfererNumber)) ? null : ac.DN.Number;
                                LogHelper.Log($"{ac.CallID} callid {ac.ExternalParty} numara {ac.DN.Number} numaralı dahiliye connected oldu. Durumu = Connected/Active , Yön = Inbound");
                                if (!String.IsNullOrEmpty(postdata.TransfererNumber))
                                    return;
                                SocketMessage sm = new SocketMessage();
                                sm.callerNumber = postdata.CallerNumber;
                                sm.callId = postdata.CallID;
                                sm.destinationNumber = postdata.DestinationNumber;
                                sm.extensionId = postdata.DestinationNumber;
                                sm.extensionMailAddress = (TCX.Configuration.PhoneSystem.Root.GetExtensions().Where(x => x.Number == postdata.DestinationNumber).FirstOrDefault())?.EmailAddress;
                                sm.message = "CALLSTATE";
                                sm.status = "ACTIVE";
                                sm.LineNumber = "1203";
                                var jsonString = JsonConvert.SerializeObject(sm);
                                Log.Information(jsonString);
                                _messageHubContext.Clients.All.SendAsync("ServerMessage", jsonString);

                            }
                            else if (ac.Status == TCX.Configuration.ConnectionStatus.Connected && !postdata.InternalCallConnected && ac.InternalParty != null && ac.InternalParty.ToString().Contains("extension") && ac.DN.Number == postdata.DestinationNumber && ac.ExternalParty == postdata.CallerNumber && ac.IsInbound && (int)postdata.CallType == 0 && !postdata.isMobile)
                            {
                                postdata.InternalCallConnected = true;
                                SocketMessage sm = new SocketMessage();
                                sm.callerNumber = postdata.CallerNumber;
                                sm.callId = postdata.CallID;
                                sm.destinationNumber = postdata.DestinationNumber;
                                sm.extensionId = postdata.CallerNumber;
                                sm.extensionMailAddress = (TCX.Configuration.PhoneSystem.Root.GetExtensions().Where(x => x.Number == postdata.CallerNumber).FirstOrDefault())?.EmailAddress;
                                sm.message = "CALLSTATE";
                                sm.status = "ACTIVE";
                                sm.LineNumber = "1225";
                                var jsonString = JsonConvert.SerializeObject(sm);
                                Log.Information(jsonString);
                                _messageHubContext.Clients.All.SendAsync("ServerMessage", jsonString);
                                LogHelper.Log($"{ac.CallID} callid {postdata.CallerNumber} numara {postdata.DestinationNumber} numaralı dahiliye connected oldu. (Internal Normal) Durumu = Connected/Active , Yön = Internal");
                            }
                            else if (ac.DN.ToString().Contains("extension") && ac.Status == TCX.Configuration.ConnectionStatus.Connected && ac.AttachedData.ContainsKey("onbehlfof") && ac.AttachedData["onbehlfof"] == postdata.TransfererNumber && ac.InternalParty != null && ac.InternalParty.ToString().Contains("externalline") && !postdata.IsConnected && postdata.CallType == CallType.Inbound)
                            {

                                postdata.IsConnected = true;
                                postdata.DestinationNumber = ac.DN.Number;
                                LogHelper.Log($"{ac.CallID} callid {ac.ExternalParty} numara {ac.DN.Number} numaralı dahiliye connected oldu (Incoming Call Transfer). Durumu = Connected/Active , Yön = Inbound");
                            }
                            else if (ac.DN.ToString().Contains("extension") && ac.Status == TCX.Configuration.ConnectionStatus.Connected && ac.AttachedData.ContainsKey("onbehlfof") && ac.AttachedData["onbehlfof"] == postdata.TransfererNumber && ac.InternalParty != null && ac.InternalParty.ToString().Contains("extension") && !postdata.IsConnected && (int)postdata.CallType == 0)
                            {
                                postdata.IsConnected = true;
                                postdata.DestinationNumber = ac.DN.Number;
                                SocketMessage sm = new SocketMessage();
                                sm.callerNumber = postdata.CallerNumber;
                                sm.callId = postdata.CallID;
                                sm.destinationNumber = postdata.DestinationNumber;
                                sm.extensionId = postdata.CallerNumber;
                                sm.extensionMailAddress = (TCX.Configuration.PhoneSystem.Root.GetExtensions().Where(x => x.Number == postdata.CallerNumber).FirstOrDefault())?.EmailAddress;
                                sm.message = "CALLSTATE";
                                sm.status = "ACTIVE";
                                sm.LineNumber = "1272";
                                var jsonString = JsonConvert.SerializeObject(sm);
                                Log.Information(jsonString);
                                _messageHubContext.Clients.All.SendAsync("ServerMessage", jsonString);
                                LogHelper.Log($"{ac.CallID} callid {ac.ExternalParty} dahili no  {ac.DN.Number} numaralı dahiliye connected oldu (Internal Transfer). Durumu = Connected/Active , Yön = Internal");
                            }
                            else if (ac.Status == TCX.Configuration.ConnectionStatus.Connected && !String.IsNullOrEmpty(postdata.TransferedNumber) && ac.CallID == int.Parse(postdata.CallID) && postdata.CallType == CallType.Outbound && !postdata.IsConnected && ac.ExternalParty == postdata.DestinationNumber && ac.OnBehalfOf != null && ac.OnBehalfOf.Number == postdata.TransfererNumber && ac.InternalParty.Number == postdata.TransferedNumber)
                            {

                                postdata.IsConnected = true;
                                SocketMessage sm = new SocketMessage();
                                sm.callerNumber = postdata.DestinationNumber;
                                sm.callId = postdata.CallID;
                                sm.destinationNumber = postdata.TransferedNumber;
                                sm.extensionId = postdata.TransferedNumber;
                                sm.extensionMailAddress = (TCX.Configuration.PhoneSystem.Root.GetExtensions().Where(x => x.Number == postdata.TransferedNumber).FirstOrDefault())?.EmailAddress;
                                sm.message = "CALLSTATE";
                                sm.status = "ACTIVE";
                                sm.LineNumber = "1301";
                                var jsonString = JsonConvert.SerializeObject(sm);
                                Log.Information(jsonString);
                                _messageHubContext.Clients.All.SendAsync("ServerMessage", jsonString);
                                LogHelper.Log($"{ac.CallID} callid {postdata.DestinationNumber} external numara  {postdata.TransferedNumber} numaralı dahiliye connected oldu (Outbound Transfer). Durumu = Connected/Active , Yön = Outbound");
                            }
                            else if (ac.Status == TCX.Configuration.ConnectionStatus.Connected && !String.IsNullOrEmpty(postdata.TransferedNumber) && ac.CallID == int.Parse(postdata.CallID) && postdata.CallType == CallType.Outbound && !postdata.IsConnected && ac.ExternalParty == postdata.DestinationNumber && ac.InternalParty.Number == postdata.TransfererNumber)
                            {

                                postdata.IsConnected = true;
                                SocketMessage sm = new SocketMessage();
                                sm.callerNumber = postdata.DestinationNumber;
                                sm.callId = postdata.CallID;
                                sm.destinationNumber = postdata.TransferedNumber;
                                sm.extensionId = postdata.TransferedNumber;
                                sm.extensionMailAddress = (TCX.Configuration.PhoneSystem.Root.GetExtensions().Where(x => x.Number == postdata.TransferedNumber).FirstOrDefault())?.EmailAddress;
                                sm.message = "CALLSTATE";
                                sm.status = "ACTIVE";
                                sm.LineNumber = "1328";
                                var jsonString = JsonConvert.SerializeObject(sm);
                                Log.Information(jsonString);
                                _messageHubContext.Clients.All.SendAsync("ServerMessage", jsonString);
                                LogHelper.Log($"{ac.CallID} callid {postdata.DestinationNumber} external numara  {postdata.TransferedNumber} numaralı dahiliye connected oldu (Outbound Transfer). Durumu = Connected/Active , Yön = Outbound");
                            }
                            else if (ac.Status == TCX.Configuration.ConnectionStatus.Connected && !String.IsNullOrEmpty(postdata.TransferedNumber) && ac.CallID == int.Parse(postdata.CallID) && postdata.CallType == CallType.Outbound && !postdata.IsConnected && ac.ExternalParty == postdata.DestinationNumber && ac.DN.Number == postdata.TransferedNumber)
                            {

                                postdata.IsConnected = true;
                                SocketMessage sm = new SocketMessage();
                                sm.callerNumber = postdata.DestinationNumber;
                                sm.callId = postdata.CallID;
                                sm.destinationNumber = postdata.TransferedNumber;
                                sm.extensionId = postdata.TransferedNumber;
                                sm.extensionMailAddress = (TCX.Configuration.PhoneSystem.Root.GetExtensions().Where(x => x.Number == postdata.TransferedNumber).FirstOrDefault())?.EmailAddress;
                                sm.message = "CALLSTATE";
                                sm.status = "ACTIVE";
                                sm.LineNumber = "1355";
                                var jsonString = JsonConvert.SerializeObject(sm);
                                Log.Information(jsonString);
                                _messageHubContext.Clients.All.SendAsync("ServerMessage", jsonString);
                                LogHelper.Log($"{ac.CallID} callid {postdata.DestinationNumber} external numara  {postdata.TransferedNumber} numaralı dahiliye connected oldu (Outbound BLIND Transfer). Durumu = Connected/Active , Yön = Outbound");
                            }
                            else if (ac.DN != null && ac.DN.ToString().Contains("extension") && ac.Status == TCX.Configuration.ConnectionStatus.Connected && ac.AttachedData["prevCall"] != "0" && ac.AttachedData["prevLeg"] != "0" && ac.CallID == int.Parse(postdata.CallID) && ac.InternalParty != null && ac.InternalParty.ToString().Contains("externalline") && postdata.TransferedNumber != ac.DN.Number && postdata.CallType == CallType.Inbound)
                            {

                                postdata.TransferedNumber = ac.DN.Number;
                                postdata.TransfererNumber = postdata.DestinationNumber;
                                SocketMessage sm = new SocketMessage();
                                sm.callerNumber = postdata.TransfererNumber;
                                sm.callId = postdata.CallID;
                                sm.destinationNumber = postdata.TransferedNumber;
                                sm.extensionId = postdata.DestinationNumber;
                                sm.extensionMailAddress = (TCX.Configuration.PhoneSystem.Root.GetExtensions().Where(x => x.Number == postdata.DestinationNumber).FirstOrDefault())?.EmailAddress;
                                sm.message = "CALLUPDATE";
                                sm.status = "TRANSFER";
                                sm.updateNumber = postdata.CallerNumber;
                                sm.LineNumber = "1429";
                                var jsonString = JsonConvert.SerializeObject(sm);
                                Log.Information(jsonString);
                                _messageHubContext.Clients.All.SendAsync("ServerMessage", jsonString);
                                LogHelper.Log($"{ac.CallID} callid {ac.ExternalParty} numara {ac.DN.Number} numaralı dahiliye connected oldu (Attended Transfer Inbound TYPE 1). Durumu = Connected/Active , Yön = Inbound");
                            }
                            else if (ac.DN != null && ac.DN.ToString().Contains("extension") && ac.Status == TCX.Configuration.ConnectionStatus.Connected && ac.AttachedData["prevCall"] != "0" && ac.AttachedData["prevLeg"] != "0" && ac.CallID == int.Parse(postdata.CallID) && ac.InternalParty != null && ac.InternalParty.Number == postdata.DestinationNumber && postdata.TransferedNumber != ac.DN.Number)
                            {

                                postdata.TransfererNumber = postdata.DestinationNumber;
                                postdata.TransferedNumber = ac.DN.Number;
                                postdata.isTransferred = true;
                                SocketMessage sm = new SocketMessage();
                                sm.callerNumber = postdata.CallerNumber;
                                sm.callId = postdata.CallID;
                                sm.destinationNumber = ac.DN.Number;
                                sm.extensionId = ac.DN.Number;
                                sm.extensionMailAddress = (TCX.Configuration.PhoneSystem.Root.GetExtensions().Where(x => x.Number == ac.DN.Number).FirstOrDefault())?.EmailAddress;
                                sm.message = "CALLUPDATE";
                                sm.status = "TRANSFER";
                                sm.updateNumber = ac.ExternalParty;
                                sm.LineNumber = "1462";
                                var jsonString = JsonConvert.SerializeObject(sm);
                                Log.Information(jsonString);
                                _messageHubContext.Clients.All.SendAsync("ServerMessage", jsonString);
                                LogHelper.Log($"{ac.CallID} callid {ac.ExternalParty} numara {ac.DN.Number} numaralı dahiliye connected oldu (Attended Transfer Inbound TYPE 2 ). Durumu = Connected/Active , Yön = Inbound");
                            }
                            // Pickup check identical to the ring-group copy. It reassigns postdata
                            // from a call-ID search, and LostRace lets only the first pickup event
                            // through.
                            if (ac.DN != null && ac.DN.ToString().Contains("extension") && ac.Status == TCX.Configuration.ConnectionStatus.Connected && ac.InternalParty != null && ac.InternalParty.ToString().Contains("externalline") && ac.ExternalParty == Program.PBXPICKUPNUMBER)
                            {

                                postdata = CustomerDictionary.Where(x => int.Parse(x.Value.CallID) == ac.CallID).FirstOrDefault().Value;
                                if (postdata == null || postdata.LostRace)
                                    return;
                                postdata.IsConnected = true;
                                postdata.LostRace = true;
                                SocketMessage sm = new SocketMessage();
                                sm.callerNumber = postdata.CallerNumber;
                                sm.callId = postdata.CallID;
                                sm.destinationNumber = ac.DN.Number;
                                sm.extensionId = ac.DN.Number;
                                sm.extensionMailAddress = (TCX.Configuration.PhoneSystem.Root.GetExtensions().Where(x => x.Number == ac.DN.Number).FirstOrDefault())?.EmailAddress;
                                sm.message = "CALLSTATE";
                                sm.status = "ACTIVE_PICKUP";
                                sm.LineNumber = "1534";
                                var jsonString = JsonConvert.SerializeObject(sm);
                                Log.Information(jsonString);
                                _messageHubContext.Clients.All.SendAsync("ServerMessage", jsonString);

                                LogHelper.Log($"{ac.CallID} callid {ac.ExternalParty} numara {ac.DN.Number} numaralı dahiliye connected oldu. PICK UP  Durumu = Connected-Transfer , Yön = Inbound");
                            }
                            // Mobile blind transfer for non-ring-group calls, keyed on isMobile
                            // instead of the destination's ring-group mobile flag. It runs against
                            // postdata as possibly replaced by the pickup check.
                            if (ac.Status == TCX.Configuration.ConnectionStatus.Connected && ac.DN != null && ac.InternalParty != null && postdata.isMobile && ac.ExternalParty == postdata.CallerNumber && ac.InternalParty.Number == postdata.TransfererNumber & ac.DN.Number == postdata.TransferedNumber && !postdata.isTransferred && !postdata.isInboundAttendedTransfer)
                            {

                                postdata.isTransferred = true;
                                SocketMessage sm = new SocketMessage();
                                sm.callerNumber = postdata.CallerNumber;
                                sm.callId = postdata.CallID;
                                sm.destinationNumber = postdata.TransferedNumber;
                                sm.extensionId = postdata.TransferedNumber;
                                sm.extensionMailAddress = (TCX.Configuration.PhoneSystem.Root.GetExtensions().Where(x => x.Number == postdata.TransferedNumber).FirstOrDefault())?.EmailAddress;
                                sm.message = "CALLSTATE";
                                sm.status = "ACTIVE";
                                sm.LineNumber = "1564";
                                var jsonString = JsonConvert.SerializeObject(sm);
                                Log.Information(jsonString);
                                _messageHubContext.Clients.All.SendAsync("ServerMessage", jsonString);
                                LogHelper.Log($"MOBILE {ac.CallID} callid {postdata.CallerNumber} numara {postdata.TransferedNumber} numaralı dahiliye connected oldu.(Blind Transfer Connected -- Mobile App Transfer to Other) Durumu = Connected/Active , Yön = Internal");
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The full exception text goes to the Serilog error log and the handler
                    // returns normally. State changes made before the failing step stay on the
                    // record.
                    Log.Error(ex.ToString());
                }
            }


        }
    }
}
