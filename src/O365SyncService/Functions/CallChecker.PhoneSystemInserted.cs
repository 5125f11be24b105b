/*
 * Keeps a shared table of tracked calls in step with connection-insert notifications from the
 * phone system and pushes each call-state change as JSON to every SignalR client. Records in
 * CustomerDictionary are keyed by an outside number. The handler first looks up a record by the
 * connection's outside party and drops it if it no longer matches the connection and its previous
 * call is gone. It then takes the first matching branch. For an untracked call, the branches
 * create a record for a new outbound call or a blind transfer. For a tracked call, the branches
 * annotate ringing transfers, finish attended transfers by removing the record, or mark a pickup.
 * Every exception is logged and kept inside the handler.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using Microsoft.AspNetCore.SignalR;
using Newtonsoft.Json;
using O365Service.Objects;
using O365SyncService;
using O365SyncService.Functions;
using O365SyncService.Objects;
using Serilog;
using TCX.Configuration;

namespace O365SyncService.Functions;

public partial class CallChecker
{
    /// <summary>
    /// Handler for insert notifications; the sender is not read. Both try blocks log an exception
    /// and swallow it, so a failing notification does not leave the method.
    /// </summary>
    internal void PhoneSystemInserted(object sender, NotificationEventArgs e)
    {
        try
        {
            // Only connection notifications are handled; any other entity name returns at once.
            if (e.EntityName != "CONNECTION")
                return;

            // Any other object type becomes null through the as cast, and the method stops.
            var ac = e.ConfObject as ActiveConnection;
            if (ac == null) return;
                if (ac != null)
                {
                    try
                    {   
                        // The lookup is by the outside party number. When nothing is filed under
                        // it, a fresh CallData takes its place, so the code below can read fields
                        // without a null check on the record itself.
                        var incomingCostumer =   CustomerDictionary.TryGetValue(ac.ExternalParty, out var value) ? value : new CallData();

                        // Only a record that carries a CallID goes through the staleness check
                        // that follows.
                        if (!String.IsNullOrEmpty(incomingCostumer.CallID))
                        {
                            // Because && binds tighter than ||, a CallID mismatch alone satisfies
                            // this test. For example, a record with CallID "100" seen on a
                            // connection with CallID 101 passes regardless of the numbers.
                            // int.Parse throws on a non-numeric CallID, and the inner catch logs
                            // it. The unbraced if on the next line is this condition's body.
                            if ((ac.ExternalParty == incomingCostumer.CallerNumber || ac.ExternalParty == incomingCostumer.DestinationNumber)
                            && (ac.AttachedData["prevCall"] != "0" && ac.AttachedData["prevCall"] != incomingCostumer.CallID && ac.AttachedData.ContainsKey("onbehlfof") && (ac.AttachedData["onbehlfof"] != incomingCostumer.DestinationNumber || ac.AttachedData["onbehlfof"] != incomingCostumer.CallerNumber)) || int.Parse(incomingCostumer.CallID) != ac.CallID)
                            
                            if (!_callCheckHelperMethods.Value.IsPrevCallExist(ac.AttachedData["prevCall"]))
                            {
                                // Writes a marker line and then both the stored record and the
                                // connection, so the dropped entry can be traced in the log.
                                LogHelper.Log("Hatalı kayıt bulundu => ");
                                LogHelper.Log(incomingCostumer.ToString());
                                LogHelper.Log(ac.ToString());
                                // The record is removed under whichever of its numbers it is
                                // filed under.
                                if (CustomerDictionary.ContainsKey(incomingCostumer.CallerNumber))
                                {
                                    // The caller-number key is tried first; the destination-number
                                    // key is only tried when the caller number is not a key.
                                    CustomerDictionary.Remove(incomingCostumer.CallerNumber);
                                }
                                else if (CustomerDictionary.ContainsKey(incomingCostumer.DestinationNumber))
                                {
                                    // Either way, incomingCostumer still refers to the removed
                                    // record, so the branches below can still read and change it.
                                    CustomerDictionary.Remove(incomingCostumer.DestinationNumber);
                                }
                            }
                        }
                        // When a record was found, a ring-group leg ringing an extension from an
                        // outside line is ignored entirely.
                        if (ac.DN != null && ac.InternalParty != null && ac.OriginatedBy != null && incomingCostumer.CallID != null && ac.DN.ToString().Contains("extension") && ac.Status == ConnectionStatus.Ringing && ac.InternalParty.ToString().Contains("externalline") && ac.OriginatedBy.ToString().Contains("ringgroup"))
                            return;
                        // For this party value the lookup by outside number cannot find the call,
                        // so the record is taken by CallID instead; when nothing matches, the call
                        // goes on as one with no tracked record.
                        if (ac.ExternalParty == "*20*")
                        {
                            // Dictionary'yi döngüye sokup CallID ac.CallID ile eşleşen ilk öğeyi bulun
                            incomingCostumer = CustomerDictionary.FirstOrDefault(x => int.Parse(x.Value.CallID) == ac.CallID).Value ?? new CallData();
                        }

                        // Writes every tracked entry to the log on each notification that gets
                        // this far.
                        foreach (var c in CustomerDictionary)
                        {
                            LogHelper.Log(c.Key + " Key Values => " + c.Value);
                        }
                        
                        // Untracked path, taken when the table is empty or the looked-up record
                        // has no CallID. The else-if chain further down only runs for tracked
                        // records.
                        if (CustomerDictionary.Count == 0 || String.IsNullOrEmpty(incomingCostumer.CallID))
                        {
                            // Untracked legs that a ring group started are not recorded.
                            if (ac.OriginatedBy != null && ac.OriginatedBy.ToString().Contains("ringgroup"))
                                return;
                            // Calls already held in ActiveCalls (keyed by CallID cast to uint) or
                            // QueueIdDictionary are skipped, so no second record is made for them.
                            if (ActiveCalls.ContainsKey((uint)ac.CallID) || QueueIdDictionary.ContainsKey(ac.CallID))
                                return;
                            // An untracked extension ringing from an outside line with no
                            // onbehlfof marker is left alone here.
                            if (ac.DN != null && ac.InternalParty != null && ac.DN.ToString().Contains("extension") && ac.Status == ConnectionStatus.Ringing && ac.InternalParty.ToString().Contains("externalline") && !ac.AttachedData.ContainsKey("onbehlfof"))
                            {
                                return;
                            }
                            
                            else if (ac.DN != null && ac.InternalParty != null && ac.DN.ToString().Contains("externalline") && ac.Status == ConnectionStatus.Ringing && ac.InternalParty.ToString().Contains("extension"))
                            {
                                // An extension dialling out, seen ringing on the external line,
                                // starts an outbound record. CallStartTime is LastChangeStatus
                                // moved forward a fixed three hours, so 09:00 becomes 12:00.
                                CallData callData = new CallData()
                                {
                                    CallerNumber = ac.InternalParty.Number,
                                    CallID = ac.CallID.ToString(),
                                    CallStartTime = ac.LastChangeStatus.AddHours(3),
                                    DestinationNumber = ac.ExternalParty,
                                    CallType = CallType.Outbound
                                };

                                // extensionId and the mail address both come from the calling
                                // extension. The address is null when no extension has that
                                // number.
                                SocketMessage message = new SocketMessage()
                                {
                                    callerNumber = callData.CallerNumber,
                                    callId = callData.CallID,
                                    destinationNumber = callData.DestinationNumber,
                                    direction = callData.CallType.ToString(),
                                    extensionId = callData.CallerNumber,
                                    extensionMailAddress = PhoneSystem.Root.GetExtensions().FirstOrDefault(x => x.Number == callData.CallerNumber)?.EmailAddress,
                                    message = "CALLSTATE",
                                    status = "RINGING",
                                    LineNumber = "1178"
                                };

                                string jsonMessage = JsonConvert.SerializeObject(message);

                                Log.Information(jsonMessage);

                                // SendAsync is not awaited, so the handler goes on at once. Faults
                                // that show up later in the returned task are not seen by the
                                // catch blocks.
                                _messageHubContext.Clients.All.SendAsync("ServerMessage", jsonMessage);

                                // Any matches by substring, but Remove needs the exact key. If a
                                // key "905551234" exists and the destination is "5551234", Any is
                                // true but Remove finds nothing to delete.
                                if (CustomerDictionary.Keys.Any(key => key.Contains(callData.DestinationNumber)))
                                {
                                    CustomerDictionary.Remove(callData.DestinationNumber);
                                }

                                // The record is filed under the dialled outside number, which is
                                // the key the lookup at the top uses on the next notification.
                                CustomerDictionary.Add(callData.DestinationNumber, callData);
                            }
                            else if (ac.DN != null && ac.InternalParty != null && ac.DN.ToString().Contains("extension") && ac.Status == ConnectionStatus.Ringing && ac.InternalParty.ToString().Contains("extension") && ac.ExternalParty != "MakeCall")
                            {
                                // Untracked extension-to-extension rings are ignored, except the
                                // one whose outside party is "MakeCall".
                                return;
                            }
                            else if (ac.DN != null && ac.InternalParty != null && ac.InternalParty.ToString().Contains("externalline") && ac.Status == ConnectionStatus.Ringing && ac.AttachedData.ContainsKey("onbehlfof"))
                            {
                                // Blind transfer on an untracked outside-line leg: the extension
                                // in onbehlfof hands the call to the ringing DN.
                                LogHelper.Log(ac.InternalParty.Number + " nolu numara " + ac.DN.Number + " nolu numaraya outgoing blind normal transfer başlatıyor. (Blind Normal Call transfer). Durumu = Ringing , Yön = Outbound");
                                // The onbehlfof extension becomes both caller and transferer; the
                                // ringing DN becomes the transferred number.
                                CallData callData = new CallData()
                                {
                                    CallerNumber = ac.AttachedData["onbehlfof"],
                                    CallID = ac.CallID.ToString(),
                                    CallStartTime = ac.LastChangeStatus.AddHours(3),
                                    DestinationNumber = ac.ExternalParty,
                                    CallType = CallType.Outbound,
                                    TransfererNumber = ac.AttachedData["onbehlfof"],
                                    TransferedNumber = ac.DN.Number
                                };
                                // The record is marked not connected while the transfer target
                                // rings.
                                callData.IsConnected = false;

                                // The message shows the outside number as caller and the ringing
                                // extension as destination. extensionId and the mail address
                                // belong to the transferring extension.
                                SocketMessage message = new SocketMessage()
                                {
                                    callerNumber = callData.DestinationNumber,
                                    callId = callData.CallID,
                                    destinationNumber = callData.TransferedNumber,
                                    direction = callData.CallType.ToString(),
                                    extensionId = callData.CallerNumber,
                                    extensionMailAddress = PhoneSystem.Root.GetExtensions().FirstOrDefault(x => x.Number == callData.CallerNumber)?.EmailAddress,
                                    message = "CALLSTATE",
                                    status = "RINGING",
                                    LineNumber = "463"
                                };

                                string jsonMessage = JsonConvert.SerializeObject(message);

                                Log.Information(jsonMessage);

                                _messageHubContext.Clients.All.SendAsync("ServerMessage", jsonMessage);

                                if (CustomerDictionary.Keys.Any(key => key.Contains(callData.DestinationNumber)))
                                {
                                    CustomerDictionary.Remove(callData.DestinationNumber);
                                }

                                // Filed under the outside number, the same keying as the outbound
                                // record above.
                                CustomerDictionary.Add(callData.DestinationNumber, callData);

                            }
                        }
                        else if (ac.DN != null && ac.InternalParty != null && ac.Status == ConnectionStatus.Ringing && ac.AttachedData.ContainsKey("onbehlfof") && String.IsNullOrEmpty(incomingCostumer.TransfererNumber) && incomingCostumer.CallType == CallType.Outbound)
                        {
                            // Tracked outbound call with no transferer yet and an onbehlfof
                            // marker: an extension is transferring the call it placed.
                            LogHelper.Log(ac.InternalParty.Number + " nolu numara " + ac.DN.Number + " nolu numaraya outgoing transfer başlatıyor. (Make Call transfer). Durumu = Ringing , Yön = Outbound");
                            // The record is searched by its DestinationNumber instead of by key.
                            // If none matches, postdata is null, the next line throws
                            // NullReferenceException, and the inner catch logs it.
                            var postdata = CustomerDictionary.FirstOrDefault(x => x.Value.DestinationNumber == ac.ExternalParty).Value;
                            postdata.TransfererNumber = ac.AttachedData["onbehlfof"];
                            postdata.TransferedNumber = ac.DN.Number;
                            postdata.IsConnected = false;

                            // callId comes from the looked-up record; the other fields come from
                            // postdata, which may be a different entry.
                            SocketMessage message = new SocketMessage()
                            {
                                callerNumber = postdata.DestinationNumber,
                                callId = incomingCostumer.CallID,
                                destinationNumber = postdata.TransferedNumber,
                                direction = postdata.CallType.ToString(),
                                extensionId = postdata.CallerNumber,
                                extensionMailAddress = PhoneSystem.Root.GetExtensions().FirstOrDefault(x => x.Number == postdata.CallerNumber)?.EmailAddress,
                                message = "CALLSTATE",
                                status = "RINGING",
                                LineNumber = "528"
                            };

                            string jsonMessage = JsonConvert.SerializeObject(message);

                            Log.Information(jsonMessage);

                            _messageHubContext.Clients.All.SendAsync("ServerMessage", jsonMessage);

                        }
                        else if (ac.DN != null && ac.InternalParty != null && ac.InternalParty.ToString().Contains("externalline") && ac.DN.ToString().Contains("extension") && ac.Status == ConnectionStatus.Ringing && ac.AttachedData.ContainsKey("onbehlfof") && incomingCostumer.CallType == CallType.Inbound)
                        {
                            // Tracked inbound call moving from an outside line to another
                            // extension. The record is changed in place and stays in the table.
                            incomingCostumer.TransfererNumber = ac.AttachedData["onbehlfof"];
                            incomingCostumer.TransferedNumber = ac.DN.Number;

                            SocketMessage message = new SocketMessage()
                            {
                                callerNumber = ac.ExternalParty,
                                callId = incomingCostumer.CallID,
                                destinationNumber = ac.DN.Number,
                                direction = incomingCostumer.CallType.ToString(),
                                extensionId = incomingCostumer.TransfererNumber,
                                extensionMailAddress = PhoneSystem.Root.GetExtensions().FirstOrDefault(x => x.Number == ac.DN.Number)?.EmailAddress,
                                message = "CALLSTATE",
                                status = "RINGING",
                                LineNumber = "563"
                            };

                            string jsonMessage = JsonConvert.SerializeObject(message);

                            Log.Information(jsonMessage);

                            _messageHubContext.Clients.All.SendAsync("ServerMessage", jsonMessage);
                            // The log line is written after the broadcast has been started.
                            LogHelper.Log(ac.ExternalParty + " nolu numara " + ac.DN.Number + " nolu extensionı arıyor (Incoming Call transfer). Durumu = Ringing , Yön = Inbound");
                        }
                        else if (ac.DN != null && ac.InternalParty != null && ac.ExternalParty == incomingCostumer.CallerNumber && ac.AttachedData["prevCall"] != "0" && ac.AttachedData["prevCall"] == incomingCostumer.CallID && _callCheckHelperMethods.Value.isAttendedTransferCall(ac.CallID.ToString(), CallType.Inbound) && ac.Status == ConnectionStatus.Connected && !incomingCostumer.isMobile)
                        {
                            // Attended inbound transfer: the connection's outside party equals the
                            // record's caller, and prevCall names the record's call. The record is
                            // found again by CallID. int.Parse runs on every stored CallID, so one
                            // non-numeric value throws, and no match leaves postdata null.
                            var postdata = CustomerDictionary.FirstOrDefault(x => int.Parse(x.Value.CallID) == ac.CallID).Value;
                            postdata.isInboundAttendedTransfer = true;
                            postdata.TransferedNumber = ac.DN.Number;
                            postdata.TransfererNumber = ac.ExternalParty;

                            // CALLUPDATE/TRANSFER gives the original destination extension as
                            // updateNumber, so clients can tell which extension handed the call
                            // on.
                            SocketMessage message = new SocketMessage()
                            {
                                callerNumber = postdata.CallerNumber,
                                callId = postdata.CallID,
                                destinationNumber = ac.DN.Number,
                                extensionId = postdata.DestinationNumber,
                                extensionMailAddress = PhoneSystem.Root.GetExtensions().FirstOrDefault(x => x.Number == postdata.DestinationNumber)?.EmailAddress,
                                message = "CALLUPDATE",
                                status = "TRANSFER",
                                updateNumber = postdata.DestinationNumber,
                                LineNumber = "612",
                            };

                            string jsonMessage = JsonConvert.SerializeObject(message);

                            Log.Information(jsonMessage);

                            _messageHubContext.Clients.All.SendAsync("ServerMessage", jsonMessage);
                            // The finished transfer is no longer tracked. The removal uses the
                            // caller number, the key an inbound record is read under at the top.
                            CustomerDictionary.Remove(incomingCostumer.CallerNumber);
                            LogHelper.Log(ac.ExternalParty + " nolu numara " + ac.DN.Number + " nolu extensionı attended transfer etti. Durumu = Transfer , Yön = Inbound");
                        }
                        else if (ac.DN != null && ac.InternalParty != null && ac.InternalParty.ToString().Contains("extension") && ac.ExternalParty == incomingCostumer.CallerNumber && _callCheckHelperMethods.Value.isAttendedTransferCall(ac.CallID.ToString(), CallType.Internal) && ac.AttachedData["prevCall"] != "0" && ac.AttachedData["prevCall"] == incomingCostumer.CallID && ac.Status == ConnectionStatus.Connected)
                        {
                            // Same flow as the inbound case, but the helper is asked about an
                            // internal call and the internal party must be an extension. Because
                            // the inbound branch comes first, a non-mobile record that both tests
                            // accept goes there.
                            var postdata = CustomerDictionary.FirstOrDefault(x => int.Parse(x.Value.CallID) == ac.CallID).Value;
                            postdata.isInternalAttendedTransfer = true;
                            postdata.TransferedNumber = ac.DN.Number;
                            postdata.TransfererNumber = ac.ExternalParty;

                            SocketMessage message = new SocketMessage()
                            {
                                callerNumber = postdata.CallerNumber,
                                callId = postdata.CallID,
                                destinationNumber = ac.DN.Number,
                                extensionId = postdata.DestinationNumber,
                                extensionMailAddress = PhoneSystem.Root.GetExtensions().FirstOrDefault(x => x.Number == postdata.DestinationNumber)?.EmailAddress,
                                message = "CALLUPDATE",
                                status = "TRANSFER",
                                updateNumber = postdata.DestinationNumber,
                                LineNumber = "656",
                            };

                            string jsonMessage = JsonConvert.SerializeObject(message);

                            Log.Information(jsonMessage);

                            _messageHubContext.Clients.All.SendAsync("ServerMessage", jsonMessage);
                            CustomerDictionary.Remove(incomingCostumer.CallerNumber);
                            LogHelper.Log(ac.ExternalParty + " nolu numara " + ac.DN.Number + " nolu extensionı attended transfer etti. Durumu = Transfer , Yön = Internal");
                        }
                        else if (ac.DN != null && ac.InternalParty != null && ac.ExternalParty == incomingCostumer.CallerNumber && ac.AttachedData["prevCall"] != "0" && ac.AttachedData["prevCall"] == incomingCostumer.CallID && _callCheckHelperMethods.Value.isAttendedTransferCall(ac.CallID.ToString(), CallType.Outbound) && ac.Status == ConnectionStatus.Connected)
                        {
                            // Attended transfer of an outbound call, found by CallID as in the two
                            // branches above.
                            var postdata = CustomerDictionary.FirstOrDefault(x => int.Parse(x.Value.CallID) == ac.CallID).Value;
                            postdata.isOutboundAttendedTransfer = true;
                            postdata.TransferedNumber = ac.DN.Number;
                            postdata.TransfererNumber = ac.ExternalParty;
                            // The flag is set on the looked-up record as well, which may or may
                            // not be the same object as postdata.
                            incomingCostumer.isOutboundAttendedTransfer = true;
                            // IsTransferHangup is cleared as part of this transfer.
                            postdata.IsTransferHangup = false;

                            SocketMessage message = new SocketMessage()
                            {
                                callerNumber = postdata.CallerNumber,
                                callId = postdata.CallID,
                                destinationNumber = ac.DN.Number,
                                extensionId = postdata.CallerNumber,
                                extensionMailAddress = PhoneSystem.Root.GetExtensions().FirstOrDefault(x => x.Number == postdata.DestinationNumber)?.EmailAddress,
                                message = "CALLUPDATE",
                                status = "TRANSFER",
                                updateNumber = postdata.DestinationNumber,
                                LineNumber = "702",
                            };

                            string jsonMessage = JsonConvert.SerializeObject(message);

                            Log.Information(jsonMessage);

                            _messageHubContext.Clients.All.SendAsync("ServerMessage", jsonMessage);
                            // Outbound records are filed under the dialled number, so removal uses
                            // DestinationNumber here, not the caller.
                            CustomerDictionary.Remove(incomingCostumer.DestinationNumber);
                            LogHelper.Log(ac.ExternalParty + " nolu numara " + ac.DN.Number + " nolu extensionı attended transfer etti. Durumu = Transfer , Yön = Outbound");
                        }
                        else if (ac.DN != null && ac.InternalParty != null && ac.DN.ToString().Contains("extension") && ac.Status == ConnectionStatus.Ringing && ac.InternalParty.ToString().Contains("extension") && ac.AttachedData.ContainsKey("onbehlfof") && String.IsNullOrEmpty(incomingCostumer.TransfererNumber) && incomingCostumer.CallType != CallType.Outbound)
                        {
                            // An extension rings another extension on behalf of a third, on a
                            // tracked record that is not outbound and has no transferer yet.
                            LogHelper.Log(ac.ExternalParty + " nolu numara " + ac.DN.Number + " nolu extensionı arıyor (Incoming Call transfer). Durumu = Ringing , Yön = Internal");
                            // Once TransfererNumber is set, a later ring on the same record fails
                            // this branch's empty-transferer test.
                            incomingCostumer.TransfererNumber = ac.AttachedData["onbehlfof"];
                            incomingCostumer.TransferedNumber = ac.DN.Number;

                            // Both destinationNumber and extensionId are the ringing extension,
                            // and the mail address is looked up for it.
                            SocketMessage message = new SocketMessage()
                            {
                                callerNumber = ac.ExternalParty,
                                callId = incomingCostumer.CallID,
                                destinationNumber = incomingCostumer.TransferedNumber,
                                direction = incomingCostumer.CallType.ToString(),
                                extensionId = incomingCostumer.TransferedNumber,
                                extensionMailAddress = PhoneSystem.Root.GetExtensions().FirstOrDefault(x => x.Number == incomingCostumer.TransferedNumber)?.EmailAddress,
                                message = "CALLSTATE",
                                status = "RINGING",
                                LineNumber = "743",
                            };

                            string jsonMessage = JsonConvert.SerializeObject(message);

                            Log.Information(jsonMessage);

                            _messageHubContext.Clients.All.SendAsync("ServerMessage", jsonMessage);
                        }
                        else if (ac.DN != null && ac.DN.ToString().Contains("extension") && ac.Status == ConnectionStatus.Connected && ac.InternalParty != null && ac.InternalParty.ToString().Contains("externalline") && ac.ExternalParty == Program.PBXPICKUPNUMBER)
                        {
                            // Dictionary'yi döngüye sokup CallID ac.CallID ile eşleşen ilk öğeyi bulun
                            incomingCostumer = CustomerDictionary.FirstOrDefault(x => int.Parse(x.Value.CallID) == ac.CallID).Value;
                            // Pickup answered through Program.PBXPICKUPNUMBER. This lookup has no
                            // fallback, so a missing record ends handling. An already-set LostRace
                            // also ends it, which lets the pickup be reported only once per
                            // record.
                            if (incomingCostumer == null || incomingCostumer.LostRace)
                                return;

                            // Setting LostRace here makes any repeated pickup notification for
                            // this call return at the check above.
                            incomingCostumer.LostRace = true;
                            incomingCostumer.IsConnected = true;

                            // ACTIVE_PICKUP names the answering extension as both destination and
                            // extension, next to the original caller.
                            SocketMessage message = new SocketMessage()
                            {
                                callerNumber = incomingCostumer.CallerNumber,
                                callId = incomingCostumer.CallID,
                                destinationNumber = ac.DN.Number,
                                extensionId = ac.DN.Number,
                                extensionMailAddress = PhoneSystem.Root.GetExtensions().FirstOrDefault(x => x.Number == ac.DN.Number)?.EmailAddress,
                                message = "CALLSTATE",
                                status = "ACTIVE_PICKUP",
                                LineNumber = "780",
                            };

                            string jsonMessage = JsonConvert.SerializeObject(message);

                            Log.Information(jsonMessage);

                            _messageHubContext.Clients.All.SendAsync("ServerMessage", jsonMessage);

                            LogHelper.Log($"{ac.CallID} callid {ac.ExternalParty} numara {ac.DN.Number} numaralı dahiliye connected oldu. (LOST RACE) Durumu = Connected-Transfer , Yön = Inbound");
                        }
                    }
                    catch (Exception exception)
                    {
                        // Logs failures such as a FormatException from int.Parse or a null record,
                        // then ends handling of this notification.
                        Log.Error(exception.ToString());
                    }
                }
        }
        catch (Exception exception)
        {
            // Outer guard; it logs anything thrown before the inner try is reached.
            Log.Error(exception.ToString());
        }
    }
}
