/*
 * Reconciles the PBX's live connections with the calls this class tracks, and pushes each change
 * it finds to every client of a SignalR hub as a JSON CALLSTATE or CALLUPDATE message under the
 * method name ServerMessage. Check works in three stages over the shared fields ActiveCalls,
 * RingGroup and QueueIdDictionary. It first scans every connection of every active call, then
 * hangs up ring-group members that the scan did not see, and last retires tracked calls that have
 * left the PBX. The second stage reads the list of member numbers that the scan fills, so the
 * stages must run in this order. State carries over from one call of Check to the next, so what a
 * pass reports depends on what earlier passes recorded. Any exception is logged and ends the pass,
 * with the state left as it was changed so far.
 */
using O365Service.Objects;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Serilog;
using TCX.Configuration;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using Microsoft.AspNetCore.SignalR;

namespace O365SyncService.Functions
{
    public partial class CallChecker
    {
        /// <summary>
        /// Runs one reconciliation pass and takes no arguments. Nothing is returned and no
        /// exception escapes, so a caller can run it repeatedly; each run reads and mutates the
        /// dictionaries declared on this class.
        /// </summary>
        public async Task Check()
        {
            // Any exception thrown inside the pass lands in the catch below. For example, a
            // missing key in one of the dictionaries stops the pass at that point. Messages
            // already sent and state already changed stay as they are, and the next call starts
            // from that state.
            try
            {
                // The list starts empty on every call. destinationNumbersRingAll collects the
                // ring-group member numbers seen in this pass, for the check after the scan.
                var destinationNumbersRingAll = new List<string>();
                // The snapshot is keyed by call id, as the key comparison in the retirement step
                // shows. Each value holds that call's connections, one per party leg.
                foreach (var activeCall in PhoneSystem.Root.GetActiveConnectionsByCallID())
                {
                    // Legs of the same call share one ActiveCalls entry. Handling one leg can
                    // therefore change the status, destination or flags that the next leg of that
                    // call is tested against in the same pass.
                    foreach (var activeConnection in activeCall.Value)
                    {
                        
                        // This matches a leg whose internal party text contains ivr but not
                        // ROUTER, whose DN text contains queue, and whose call is tracked in both
                        // ActiveCalls and QueueIdDictionary. CallID is cast to UInt32 for
                        // ActiveCalls and RingGroup but used as an int for QueueIdDictionary,
                        // which follows the key types of those fields.
                        if (activeConnection.InternalParty != null && activeConnection.InternalParty.ToString().Contains("ivr") &&
                            activeConnection.DN != null && !activeConnection.InternalParty.ToString().Contains("ROUTER") &&
                            activeConnection.DN.ToString().Contains("queue") && ActiveCalls.ContainsKey((UInt32)activeConnection.CallID) && QueueIdDictionary.ContainsKey(activeConnection.CallID))
                        {
                            // Dropping the group here means the group check after the scan sends
                            // no NO_ANSWER hangups for this call's members.
                            if (RingGroup.ContainsKey((UInt32)activeConnection.CallID))
                            {
                                RingGroup.Remove((UInt32)activeConnection.CallID);
                            }
                            
                            // Tracking is dropped without sending any message. The lookup just
                            // below then misses, so this leg falls to the untracked branch, where
                            // the call can be registered again from this leg.
                            ActiveCalls.Remove((UInt32) activeConnection.CallID);
                            QueueIdDictionary.Remove(activeConnection.CallID);
                        }
                        
                        
                        // callData comes back null in two cases: when the call id is unknown, or
                        // when its entry holds null because the call was already reported. In the
                        // first case the lookup returns false. In the second it returns true, and
                        // the Finished test below still lets the leg in.
                        if (ActiveCalls.TryGetValue((UInt32)activeConnection.CallID, out CallData_new? callData))
                        {
                            // The block handles ordinary tracked calls on any leg, plus any leg
                            // whose status is Finished, ring-group calls included. A ring-group
                            // leg that is still going skips straight to the membership update
                            // further down.
                            if ((callData != null && !callData.ringGroup) || activeConnection.Status == ConnectionStatus.Finished)
                            {

                                // && binds before ||, so a leg is skipped when the entry is null,
                                // or when the call is Inbound and checkExternalLines accepts the
                                // leg's DN number.
                                if (callData == null || callData.direction.Equals("Inbound") && _callCheckHelperMethods.Value.checkExternalLines(activeConnection.DN.Number))
                                {
                                    continue;
                                }

                                // This case is an IVR leg that has finished while the tracked call
                                // still reads Established.
                                if (activeConnection.DN != null && activeConnection.DN.ToString().Contains("ivr") &&
                                    activeConnection.Status == ConnectionStatus.Finished &&
                                    callData.status == ConnectionStatus.Established)
                                {
                                    // Ring-group calls are left to the group handling whatever
                                    // their destinationNumber holds, including the ivr_pass mark.
                                    // Only ordinary calls are hung up here.
                                    if ((callData.ringGroup && callData.destinationNumber.Equals("ivr_pass")) ||
                                        callData.ringGroup)
                                    {
                                        continue;
                                    }
                                    else
                                    {
                                        // extensionId is the caller for Internal calls and the
                                        // destination otherwise. The mail address is the
                                        // EmailAddress of the first extension whose Number equals
                                        // that id, or null when no extension matches. The same
                                        // choice recurs in most messages below.
                                        var hangupCall = new SocketMessage()
                                        {
                                            callerNumber = callData.callerNumber,
                                            callId = callData.callId.ToString(),
                                            destinationNumber = callData.destinationNumber,
                                            direction = callData.direction,
                                            extensionId = callData.direction.Equals("Internal")
                                                ? callData.callerNumber
                                                : callData.destinationNumber,
                                            extensionMailAddress = PhoneSystem.Root.GetExtensions().Where(x =>
                                                x.Number == (callData.direction.Equals("Internal")
                                                    ? callData.callerNumber
                                                    : callData.destinationNumber)).FirstOrDefault()?.EmailAddress,
                                            message = "CALLSTATE",
                                            status = "HANGUP",
                                            hangupReason = $"NO_ANSWER",
                                            LineNumber = "347"
                                        };
                                        // Messages are serialized with Newtonsoft.Json, written to
                                        // the Serilog log, and sent to every hub client. The
                                        // hangup is pushed before the tracked state is changed.
                                        string socketMessage = Newtonsoft.Json.JsonConvert.SerializeObject(hangupCall);
                                        Log.Information(socketMessage);
                                        await _messageHubContext.Clients.All.SendAsync("ServerMessage", socketMessage);
                                        // The entry stays tracked, but its destination becomes the
                                        // text skip. Later legs of this call then no longer match
                                        // it as their destination in the checks below, and that
                                        // stops a second NO_ANSWER for the same ringing party.
                                        callData.destinationNumber = "skip";
                                        continue;
                                    }
                                }

                                // This is reached for any tracked, non-null call whose leg DN text
                                // contains specialmenu, whatever the leg's status.
                                if (activeConnection.DN.ToString().Contains("specialmenu"))
                                {
                                    // The indexer returns the same object that the lookup above
                                    // placed in callData, so both names refer to one entry. For
                                    // non-Internal calls the extension shown is the leg's DN
                                    // number, not the stored destination.
                                    var hangupCall = ActiveCalls[(UInt32) activeConnection.CallID];
                                    var make_call = new SocketMessage()
                                    {
                                        callerNumber = hangupCall.callerNumber,
                                        callId = hangupCall.callId.ToString(),
                                        destinationNumber = hangupCall.destinationNumber,
                                        direction = hangupCall.direction,
                                        extensionId = callData.direction.Equals("Internal") ? callData.callerNumber : activeConnection.DN.Number,
                                        extensionMailAddress = PhoneSystem.Root.GetExtensions().Where(x =>
                                            x.Number == (callData.direction.Equals("Internal") ? callData.callerNumber : activeConnection.DN.Number)).FirstOrDefault()?.EmailAddress,
                                        message = "CALLSTATE",
                                        status = "HANGUP",
                                        hangupReason = $"NO_ANSWER",
                                        LineNumber = "327"
                                    };
                                    string socketMessage = Newtonsoft.Json.JsonConvert.SerializeObject(make_call);
                                    Log.Information(socketMessage);
                                    await _messageHubContext.Clients.All.SendAsync("ServerMessage", socketMessage);
                                    // The key is kept with a null value, not removed. Later legs
                                    // then hit the null skip above, and the retirement step drops
                                    // the key without a message once the call leaves the PBX.
                                    ActiveCalls[(UInt32) activeConnection.CallID] = null;
                                    continue;
                                }
                                

                                                                
                                // A leg has finished while the tracked call is still Established.
                                // What the code sends depends on whether the leg met the pickup
                                // number, belongs to a ring group, or is the destination's own
                                // leg.
                                if (callData.status == ConnectionStatus.Established && activeConnection.Status == ConnectionStatus.Finished)
                                {
                                    // The leg's external party is the configured pickup number.
                                    // The leg's DN becomes the destination, and ACTIVE_PICKUP is
                                    // sent to that extension with no direction.
                                    if (activeConnection.ExternalParty == Program.PBXPICKUPNUMBER)
                                    {
                                        callData.destinationNumber = activeConnection.DN.Number;
                                        var activeToRinging = new SocketMessage()
                                        {
                                            callerNumber = callData.callerNumber,
                                            callId = activeConnection.CallID.ToString(),
                                            destinationNumber = activeConnection.DN.Number,
                                            extensionId = activeConnection.DN.Number,
                                            extensionMailAddress = PhoneSystem.Root.GetExtensions().Where(x =>
                                                    x.Number == activeConnection.DN.Number)
                                                .FirstOrDefault()?.EmailAddress,
                                            message = "CALLSTATE",
                                            status = "ACTIVE_PICKUP", 
                                            LineNumber = "780"
                                        };
                                        
                                        
                                        string socketMessage = JsonConvert.SerializeObject(activeToRinging);
                                        Log.Information(socketMessage);
                                        await _messageHubContext.Clients.All.SendAsync("ServerMessage", socketMessage);
                                        // Setting Finished keeps this branch from firing again for
                                        // the call, because it requires the tracked status to be
                                        // Established.
                                        callData.status = ConnectionStatus.Finished;
                                        continue;
                                    }

                                    // For an ordinary call, only the current destination's leg
                                    // counts. A finished leg on any other number is ignored.
                                    if ( !callData.ringGroup && callData.destinationNumber != activeConnection.DN.Number)
                                    {
                                    
                                        continue;
                                    }
                                    
                                    if (callData.ringGroup)
                                    {
                                        // The leg is skipped when its DN is an external line or a
                                        // queue number, or when an Internal call's external party
                                        // is a queue number. QueueGroupStrats is keyed by queue
                                        // numbers read in the constructor. The other member legs
                                        // of a group then decide the answer.
                                        if (_callCheckHelperMethods.Value.checkExternalLines(activeConnection.DN.Number) || (callData.direction.Equals("Internal") && QueueGroupStrats.ContainsKey(activeConnection.ExternalParty)) || QueueGroupStrats.ContainsKey(activeConnection.DN.Number))
                                        {
                                            continue;
                                        }
                                        // The answering member is taken out first.
                                        // RingGroupHangups then receives the running member list
                                        // and a one-entry map holding only this call's remaining
                                        // members, and its return replaces the list. The indexer
                                        // requires the call id to be in RingGroup; otherwise the
                                        // pass ends in the catch.
                                        RingGroup[callData.callId].Remove(activeConnection.DN.Number);
                                        destinationNumbersRingAll =
                                            _callCheckHelperMethods.Value.RingGroupHangups(destinationNumbersRingAll,
                                                new() { [callData.callId] = RingGroup[callData.callId] });
                                        // Removing the group keeps the group check after the scan
                                        // from treating its members as missing.
                                        RingGroup.Remove(callData.callId);
                                        // The answering member is reported ACTIVE under the
                                        // ring-group call's id.
                                        var activeToRinging = new SocketMessage()
                                        {
                                            callerNumber = callData.callerNumber,
                                            callId = callData.callId.ToString(),
                                            destinationNumber = activeConnection.DN.Number,
                                            direction = callData.direction,
                                            extensionId = callData.direction.Equals("Internal")? callData.callerNumber :activeConnection.DN.Number, 
                                            extensionMailAddress = PhoneSystem.Root.GetExtensions().Where(x =>
                                                    x.Number == (callData.direction.Equals("Internal")? callData.callerNumber :activeConnection.DN.Number))
                                                .FirstOrDefault()?.EmailAddress, 
                                            message = "CALLSTATE",
                                            status = "ACTIVE",
                                            LineNumber = "386"
                                        };

                                        string socketMessage = JsonConvert.SerializeObject(activeToRinging);
                                        Log.Information(socketMessage);
                                        await _messageHubContext.Clients.All.SendAsync("ServerMessage", socketMessage);
                                        // From here the answering member is the call's
                                        // destination, which the ordinary-call tests in later
                                        // passes compare legs against.
                                        callData.destinationNumber = activeConnection.DN.Number;
                                        callIDsinCallcheck.Add(activeConnection.CallID);
                                        
                                    }
                                    else
                                    {
                                        // The destination's own leg reported Finished while the
                                        // tracked status was still Established, and that is sent
                                        // as ACTIVE to the same extension choice as elsewhere.
                                        var activeToRinging = new SocketMessage()
                                        {
                                            callerNumber = callData.callerNumber,
                                            callId = callData.callId.ToString(),
                                            destinationNumber = activeConnection.DN.Number,
                                            direction = callData.direction,
                                            extensionId = callData.direction.Equals("Internal")? callData.callerNumber :activeConnection.DN.Number, 
                                            extensionMailAddress = PhoneSystem.Root.GetExtensions().Where(x =>
                                                    x.Number == (callData.direction.Equals("Internal")? callData.callerNumber :activeConnection.DN.Number)).FirstOrDefault()?.EmailAddress, 
                                            message = "CALLSTATE",
                                            status = "ACTIVE", 
                                            LineNumber = "408"
                                        };
                                        
                                        string socketMessage = JsonConvert.SerializeObject(activeToRinging);
                                        Log.Information(socketMessage);
                                        await _messageHubContext.Clients.All.SendAsync("ServerMessage", socketMessage);
                                    }

                                    // The leg's status is Finished here, so the call leaves the
                                    // Established state and later passes fall through to the
                                    // transfer check instead.
                                    callData.status = activeConnection.Status;
                                    continue;
                                }

                                // This is a leg on a different number becoming Established while
                                // the call still rings, on a call that is not Outbound. The old
                                // destination is hung up with NO_ANSWER, the destination moves to
                                // the new number, and RINGING is sent for it. Example: destination
                                // 101 with an Established leg on 102 gives HANGUP for 101, then
                                // RINGING for 102.
                                if (callData.callId == activeConnection.CallID &&
                                    callData.destinationNumber != activeConnection.DN.Number &&
                                    activeConnection.Status == ConnectionStatus.Established &&
                                    callData.status == ConnectionStatus.Established 
                                    && callData.direction != "Outbound")
                                {
                                    // This message has to be built before the destination is
                                    // overwritten, because it reports the old number.
                                    var ringingToHangup = new SocketMessage()
                                    {
                                        callerNumber = callData.callerNumber,
                                        callId = callData.callId.ToString(),
                                        destinationNumber = callData.destinationNumber,
                                        direction = callData.direction,
                                        extensionId = callData.direction.Equals("Internal")? callData.callerNumber :callData.destinationNumber,
                                        extensionMailAddress = PhoneSystem.Root.GetExtensions().Where(x =>
                                            x.Number == (callData.direction.Equals("Internal")? callData.callerNumber :callData.destinationNumber)).FirstOrDefault()?.EmailAddress,
                                        message = "CALLSTATE",
                                        status = "HANGUP",
                                        hangupReason = $"NO_ANSWER", 
                                        LineNumber = "476"
                                    };
                                    string socketMessage = JsonConvert.SerializeObject(ringingToHangup);
                                    Log.Information(socketMessage);
                                    await _messageHubContext.Clients.All.SendAsync("ServerMessage", socketMessage);
                                    callData.destinationNumber = activeConnection.DN.Number;
                                    // updateNumber carries the caller so clients can show who is
                                    // ringing the new destination.
                                    var hangupToRinging = new SocketMessage()
                                    {
                                        callerNumber = callData.callerNumber,
                                        callId = callData.callId.ToString(),
                                        destinationNumber = callData.destinationNumber,
                                        extensionId = callData.direction.Equals("Internal") ? callData.callerNumber : callData.destinationNumber, 
                                        extensionMailAddress = PhoneSystem.Root.GetExtensions().Where(x =>
                                            x.Number == (callData.direction.Equals("Internal")? callData.callerNumber :callData.destinationNumber)).FirstOrDefault()?.EmailAddress, 
                                        message = "CALLSTATE",
                                        status = "RINGING",
                                        updateNumber = callData.callerNumber, 
                                        LineNumber = "507"
                                    };
                                    socketMessage = JsonConvert.SerializeObject(hangupToRinging);
                                    Log.Information(socketMessage);
                                    await _messageHubContext.Clients.All.SendAsync("ServerMessage", socketMessage);
                                }
                                
                                // isBlindTransfer yields a number, or null when it finds none. The
                                // test then requires a new party: not an external line, not the
                                // caller, the current destination or the pickup number, no
                                // originating party on the leg, a tracked status of Finished, and
                                // a DN that is not an IVR.
                                string? changedNumber = _callCheckHelperMethods.Value.isBlindTransfer(callData, activeConnection);
                                if (changedNumber != null && !_callCheckHelperMethods.Value.checkExternalLines(changedNumber) &&  
                                    changedNumber != callData.destinationNumber
                                    && changedNumber != callData.callerNumber
                                    && changedNumber != Program.PBXPICKUPNUMBER
                                    && activeConnection.OriginatedBy == null
                                    && callData.status == ConnectionStatus.Finished
                                    && !activeConnection.DN.ToString().Contains("ivr"))
                                {
                                    LogHelper.Log("Transfer acsi aşağıda");
                                    LogHelper.Log(activeConnection.ToString());
                                    // The flag and AttendedCallId are set further down, when a
                                    // later call is linked to this one. AttendedCallId then holds
                                    // that later call's id. Once that call is no longer tracked,
                                    // the transfer is reported as a blind one.
                                    if (callData.AttendedCallFlag && ActiveCalls.GetValueOrDefault(callData.AttendedCallId) != null)
                                    {
                                        // The call's own message is a CALLUPDATE marked TRANSFER
                                        // that shows the new number. Its extension is the caller
                                        // of the linked call.
                                        var hangupParentCall = new SocketMessage()
                                        {
                                            callerNumber = callData.callerNumber,
                                            callId = callData.callId.ToString(),
                                            destinationNumber = changedNumber,
                                            direction = callData.direction,
                                            extensionId = ActiveCalls[callData.AttendedCallId].callerNumber,
                                            extensionMailAddress = PhoneSystem.Root.GetExtensions().Where(x =>
                                                x.Number == (ActiveCalls[callData.AttendedCallId].callerNumber)).FirstOrDefault()?.EmailAddress,
                                            message = "CALLUPDATE",
                                            status = "TRANSFER",
                                            updateNumber = callData.callerNumber,
                                            LineNumber = "490"
                                        };
                                        string socketMessage = Newtonsoft.Json.JsonConvert.SerializeObject(hangupParentCall);
                                        Log.Information(socketMessage);
                                        await _messageHubContext.Clients.All.SendAsync("ServerMessage", socketMessage);
                                        
                                        // The linked call is hung up with reason TRANSFER at its
                                        // own destination.
                                        hangupParentCall = new SocketMessage()
                                        {
                                            callerNumber = ActiveCalls[callData.AttendedCallId].callerNumber,
                                            callId = ActiveCalls[callData.AttendedCallId].callId.ToString(),
                                            destinationNumber = ActiveCalls[callData.AttendedCallId].destinationNumber,
                                            direction = ActiveCalls[callData.AttendedCallId].direction,
                                            extensionId = ActiveCalls[callData.AttendedCallId].destinationNumber,
                                            extensionMailAddress = PhoneSystem.Root.GetExtensions().Where(x =>
                                                x.Number == (ActiveCalls[callData.AttendedCallId].destinationNumber)).FirstOrDefault()?.EmailAddress,
                                            message = "CALLSTATE",
                                            status = "HANGUP",
                                            hangupReason = "TRANSFER", 
                                            LineNumber = "592"
                                        };
                                        socketMessage = Newtonsoft.Json.JsonConvert.SerializeObject(hangupParentCall);
                                        Log.Information(socketMessage);
                                        await _messageHubContext.Clients.All.SendAsync("ServerMessage", socketMessage);
                                        
                                        // Removing the linked call keeps the retirement step from
                                        // reporting it a second time.
                                        ActiveCalls.Remove(callData.AttendedCallId);
                                        
                                        
                                    }
                                    else
                                    {
                                        // The old destination is hung up with reason TRANSFER, and
                                        // then RINGING is sent to the transfer target.
                                        var hangupParentCall = new SocketMessage()
                                        {
                                            callerNumber = callData.callerNumber,
                                            callId = callData.callId.ToString(),
                                            destinationNumber = callData.destinationNumber,
                                            direction = callData.direction,
                                            extensionId = callData.destinationNumber,
                                            extensionMailAddress = PhoneSystem.Root.GetExtensions().Where(x =>
                                                x.Number == (callData.destinationNumber)).FirstOrDefault()?.EmailAddress,
                                            message = "CALLSTATE",
                                            status = "HANGUP", 
                                            hangupReason = "TRANSFER", 
                                            LineNumber = "614"
                                        };
                                        string socketMessage = Newtonsoft.Json.JsonConvert.SerializeObject(hangupParentCall);
                                        Log.Information(socketMessage);
                                        await _messageHubContext.Clients.All.SendAsync("ServerMessage", socketMessage);

                                        var ringingNumber = new SocketMessage()
                                        {
                                            callerNumber = callData.callerNumber,
                                            callId = callData.callId.ToString(),
                                            destinationNumber = changedNumber,
                                            extensionId = changedNumber,
                                            extensionMailAddress = PhoneSystem.Root.GetExtensions().Where(x =>
                                                x.Number == changedNumber).FirstOrDefault()?.EmailAddress,
                                            message = "CALLSTATE",
                                            status = "RINGING", 
                                            updateNumber = callData.callerNumber, 
                                            LineNumber = "507"
                                        };
                                        socketMessage = JsonConvert.SerializeObject(ringingNumber);
                                        Log.Information(socketMessage);
                                        await _messageHubContext.Clients.All.SendAsync("ServerMessage", socketMessage);
                                        
                                        
                                        // Back to Established, so the ringing tests above handle
                                        // the target's legs in later passes.
                                        callData.status = ConnectionStatus.Established;
                                    }

                                    // Both branches end with the transfer target as the
                                    // destination.
                                    callData.destinationNumber = changedNumber;
                                    // If the entry is no longer in ActiveCalls, it is added back
                                    // under its own call id.
                                    if (!ActiveCalls.ContainsKey(callData.callId))
                                    {
                                        ActiveCalls.Add(callData.callId, callData);
                                    }
                                    
                                }

                            }
                            
                        }
                        
                        // Ring-group membership is updated for calls tracked as a group. callData
                        // is still in scope from the lookup above, and it is null when the call is
                        // untracked or already reported, which sends those legs to the else
                        // branch.
                        if (callData != null && callData.ringGroup)
                        {
                            
                            // Inbound legs whose DN checkExternalLines accepts are not group
                            // members.
                            if (!(callData.direction == "Inbound" && _callCheckHelperMethods.Value.checkExternalLines(activeConnection.DN.Number)))
                            {
                                var callIds = new Dictionary<string, CallData_new>();
                                // A per-leg record is built the same way as for new calls in the
                                // else branch.
                                var newCall = new CallData_new()
                                {
                                    status = activeConnection.Status,
                                    callId = (UInt32)activeConnection.CallID,
                                    direction = _callCheckHelperMethods.Value.CallDirection(activeConnection)
                                };
                                // For Inbound and Internal calls the leg's external party is the
                                // caller and its DN is the destination. For any other direction
                                // the roles swap. Example: an Inbound leg with external party X on
                                // DN 101 gives caller X and destination 101.
                                newCall.callerNumber = newCall.direction.Equals("Inbound") || newCall.direction.Equals("Internal") ? activeConnection.ExternalParty : activeConnection.DN.Number;
                                newCall.destinationNumber = newCall.direction.Equals("Inbound") || newCall.direction.Equals("Internal") ? activeConnection.DN.Number : activeConnection.ExternalParty;
                                newCall.AttendedCallId = _callCheckHelperMethods.Value.AttendedTransferID(newCall.callerNumber, newCall.destinationNumber, newCall.callId);
                                // Outbound legs never add or refresh members.
                                if (newCall.direction != "Outbound")
                                {

                                    // A member the group has not yet stored is added, marked as
                                    // seen in this pass, and reported RINGING under the group
                                    // call's id.
                                    if (RingGroup.ContainsKey(newCall.callId) &&
                                        !RingGroup[newCall.callId].ContainsKey(newCall.destinationNumber))
                                    {
                                        destinationNumbersRingAll.Add(activeConnection.DN.Number);
                                        RingGroup[newCall.callId].Add(newCall.destinationNumber, newCall);
                                        
                                        var ringingToRinging = new SocketMessage()
                                        {
                                            callerNumber = callData.callerNumber,
                                            callId = callData.callId.ToString(),
                                            destinationNumber = activeConnection.DN.Number,
                                            direction = callData.direction,
                                            extensionId = activeConnection.DN.Number, 
                                            extensionMailAddress = PhoneSystem.Root.GetExtensions().Where(x =>
                                                x.Number == activeConnection.DN.Number).FirstOrDefault()?.EmailAddress, 
                                            message = "CALLSTATE",
                                            status = "RINGING", 
                                            LineNumber = "374"
                                        };
                                        string socketMessage = Newtonsoft.Json.JsonConvert.SerializeObject(ringingToRinging);
                                        Log.Information(socketMessage);
                                        await _messageHubContext.Clients.All.SendAsync("ServerMessage", socketMessage);
                                        
                                        
                                    }
                                    else
                                    {
                                        // A member already known is marked as seen only once. Its
                                        // stored record is replaced with this leg's record, but
                                        // only when the group exists. If RingGroup has no entry
                                        // for the call, only the list grows.
                                        if (!destinationNumbersRingAll.Contains(newCall.destinationNumber))
                                        {
                                            destinationNumbersRingAll.Add(newCall.destinationNumber);
                                        }

                                        if (RingGroup.ContainsKey(newCall.callId) &&
                                            RingGroup[newCall.callId].ContainsKey(newCall.destinationNumber))
                                        {
                                            RingGroup[newCall.callId][newCall.destinationNumber] = newCall;
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            // This covers legs of untracked calls and of calls whose entry is
                            // null. The flag becomes true when the call came through a queue whose
                            // strategy rings several members.
                            var isQueueRingAll = false;
                            // Legs on external lines never start tracking.
                            if (!_callCheckHelperMethods.Value.checkExternalLines(activeConnection.DN.Number))
                            {
                                // Only an Established leg starts tracking. Any other leg ends
                                // here; a Finished leg on a queue DN first records that queue
                                // number for its call, once per call id.
                                if (activeConnection.Status != ConnectionStatus.Established)
                                {
                                    if (activeConnection.Status == ConnectionStatus.Finished && activeConnection.DN.ToString().Contains("queue") && !QueueIdDictionary.ContainsKey(activeConnection.CallID))
                                    {
                                        QueueIdDictionary.Add(activeConnection.CallID, activeConnection.DN.Number);
                                    }

                                    continue;
                                }
                                var newCall = new CallData_new()
                                {
                                    status = activeConnection.Status,
                                    callId = (UInt32)activeConnection.CallID,
                                    direction = _callCheckHelperMethods.Value.CallDirection(activeConnection)
                                };
                                newCall.callerNumber = newCall.direction.Equals("Inbound") || newCall.direction.Equals("Internal") ? activeConnection.ExternalParty : activeConnection.DN.Number;
                                newCall.destinationNumber = newCall.direction.Equals("Inbound") || newCall.direction.Equals("Internal") ? activeConnection.DN.Number : activeConnection.ExternalParty;
                                // A result that ActiveCalls holds is an already tracked call.
                                // That call is linked to this one and flagged, which the transfer
                                // branch above relies on. Any other result links nothing.
                                newCall.AttendedCallId = _callCheckHelperMethods.Value.AttendedTransferID(newCall.callerNumber, newCall.destinationNumber, newCall.callId);
                                                
                                                
                                // Outbound calls and calls whose caller is the text MakeCall are
                                // not tracked by this branch.
                                if (!newCall.direction.Equals("Outbound") && !newCall.callerNumber.Equals("MakeCall"))
                                {
                                    
                                    if (ActiveCalls.GetValueOrDefault(newCall.AttendedCallId) != null)
                                    {
                                        ActiveCalls[newCall.AttendedCallId].AttendedCallId = newCall.callId;
                                        ActiveCalls[newCall.AttendedCallId].AttendedCallFlag = true;
                                    }
                                    // The queue number recorded for the call must be a key of
                                    // QueueGroupStrats, which the constructor fills. Otherwise the
                                    // lookup throws and the pass ends in the catch.
                                    if (QueueIdDictionary.ContainsKey(activeConnection.CallID))
                                    {
                                        // Strategies are matched by Contains on their text. A
                                        // queue with any other strategy is handled as an ordinary
                                        // call: RINGING once to the destination, then it is
                                        // tracked. A call already in ActiveCalls, a null entry
                                        // included, gets nothing here.
                                        if (!(QueueGroupStrats[(QueueIdDictionary[activeConnection.CallID])].Contains("RingAll") || QueueGroupStrats[(QueueIdDictionary[activeConnection.CallID])].Contains("HuntBy3s") || QueueGroupStrats[(QueueIdDictionary[activeConnection.CallID])].Contains("First3Available")))
                                        {
                                            if (ActiveCalls.TryGetValue((UInt32)activeConnection.CallID, out var call))
                                            {
                                                continue;
                                            }
                                            var queueMessage = new SocketMessage()
                                            {
                                                callerNumber = newCall.callerNumber,
                                                callId = newCall.callId.ToString(),
                                                destinationNumber = newCall.destinationNumber,
                                                direction = newCall.direction,
                                                extensionId = newCall.destinationNumber, 
                                                extensionMailAddress = PhoneSystem.Root.GetExtensions().Where(x =>
                                                    x.Number == newCall.destinationNumber).FirstOrDefault()?.EmailAddress, 
                                                message = "CALLSTATE",
                                                status = "RINGING", 
                                                LineNumber = "573"
                                            };
                                            string socketMessage = Newtonsoft.Json.JsonConvert.SerializeObject(queueMessage);
                                            Log.Information(socketMessage);
                                            await _messageHubContext.Clients.All.SendAsync("ServerMessage", socketMessage);
                                            ActiveCalls.TryAdd(newCall.callId, newCall);
                                            continue;
                                        }
                                        
                                        isQueueRingAll = true;
                                    }
                                    // The call is handled as a ring group when the leg's
                                    // originator text contains ringgroup or the queue check above
                                    // set the flag.
                                    if ((activeConnection.OriginatedBy != null &&
                                         activeConnection.OriginatedBy.ToString().Contains("ringgroup")) || isQueueRingAll)
                                    {
                                        newCall.ringGroup = true;
                                        var ringGroupIncomings = new Dictionary<string, CallData_new>();
                                        // The first member of a call creates its group and sends
                                        // RINGING. A later new member is added with RINGING, and a
                                        // member already known only has its record replaced,
                                        // without a message.
                                        if (RingGroup.ContainsKey(newCall.callId))
                                        {
                                            if (!RingGroup[newCall.callId].ContainsKey(newCall.destinationNumber))
                                            {
                                                RingGroup[newCall.callId].Add(newCall.destinationNumber, newCall);
                                                var ringToRinging = new SocketMessage()
                                                {
                                                    callerNumber = newCall.callerNumber,
                                                    callId = newCall.callId.ToString(),
                                                    destinationNumber = activeConnection.DN.Number,
                                                    direction = newCall.direction,
                                                    extensionId = activeConnection.DN.Number, 
                                                    extensionMailAddress = PhoneSystem.Root.GetExtensions().Where(x =>
                                                        x.Number == activeConnection.DN.Number).FirstOrDefault()?.EmailAddress,
                                                    message = "CALLSTATE",
                                                    status = "RINGING", 
                                                    LineNumber = "433"
                                                };
                                                string socketMessage = Newtonsoft.Json.JsonConvert.SerializeObject(ringToRinging);
                                                Log.Information(socketMessage);
                                                await _messageHubContext.Clients.All.SendAsync("ServerMessage", socketMessage);
                                            }
                                            else
                                            {
                                                RingGroup[newCall.callId][newCall.destinationNumber] = newCall;
                                            }
                                        }
                                        else
                                        {
                                            ringGroupIncomings.Add(newCall.destinationNumber, newCall);
                                            RingGroup.Add(newCall.callId, ringGroupIncomings);
                                            var ringToRinging = new SocketMessage()
                                            {
                                                callerNumber = newCall.callerNumber,
                                                callId = newCall.callId.ToString(),
                                                destinationNumber = activeConnection.DN.Number,
                                                direction = newCall.direction,
                                                extensionId = activeConnection.DN.Number, 
                                                extensionMailAddress =  PhoneSystem.Root.GetExtensions().Where(x =>
                                                    x.Number == activeConnection.DN.Number).FirstOrDefault()?.EmailAddress, 
                                                message = "CALLSTATE",
                                                status = "RINGING", 
                                                LineNumber = "670"
                                            };
                                            string socketMessage = Newtonsoft.Json.JsonConvert.SerializeObject(ringToRinging);
                                            Log.Information(socketMessage);
                                            await _messageHubContext.Clients.All.SendAsync("ServerMessage", socketMessage);
                                        }
                                        // The member counts as seen in this pass, which the group
                                        // check after the scan relies on. A call tracked until now
                                        // as an ordinary one is tracked as a ring group from here.
                                        destinationNumbersRingAll.Add(newCall.destinationNumber);
                                        ActiveCalls[(UInt32) activeConnection.CallID] = newCall;
                                    }
                                    else if (!ActiveCalls.TryGetValue((UInt32)activeConnection.CallID, out var call))
                                    {
                                        var make_call = new SocketMessage()
                                        {
                                            callerNumber = newCall.callerNumber,
                                            callId = newCall.callId.ToString(),
                                            destinationNumber = activeConnection.DN.Number,
                                            direction = newCall.direction,
                                            extensionId = newCall.direction.Equals("Internal")? newCall.callerNumber : activeConnection.DN.Number,
                                            extensionMailAddress =  PhoneSystem.Root.GetExtensions().Where(x =>
                                                x.Number == (newCall.direction.Equals("Internal")? newCall.callerNumber : activeConnection.DN.Number)).FirstOrDefault()?.EmailAddress, 
                                            message = "CALLSTATE",
                                            status = "RINGING", 
                                            LineNumber = "693"
                                        };
                                        string socketMessage = Newtonsoft.Json.JsonConvert.SerializeObject(make_call);
                                        Log.Information(socketMessage);
                                        await _messageHubContext.Clients.All.SendAsync("ServerMessage", socketMessage);
                                        // The key is absent here, as the lookup above showed, so
                                        // Add does not throw.
                                        ActiveCalls.Add((UInt32) activeConnection.CallID, newCall);

                                    }
                                }
                            }
                        }
                    }
                }

                // This runs after the scan because it reads the members seen during it.
                foreach (var item in RingGroup)
                {
                    // Members whose number was not seen in this pass are taken as gone. Example:
                    // group keys 101, 102 and 103 with list 101 and 103 give 102.
                    var missingNumbers = RingGroup[item.Key].Keys.Except(destinationNumbersRingAll).ToList();
                    if (missingNumbers.Count > 0)
                    {
                        foreach (var number in missingNumbers)
                        {
                            // The id is kept for the queue lookup after the member is removed.
                            var callId = RingGroup[item.Key][number].callId;
                            // Each missing member is hung up with NO_ANSWER, and the member itself
                            // is the extension.
                            var hangup_ringgroupcall = new SocketMessage()
                            {
                                callerNumber = RingGroup[item.Key][number].callerNumber,
                                callId = RingGroup[item.Key][number].callId.ToString(),
                                destinationNumber = RingGroup[item.Key][number].destinationNumber,
                                direction = RingGroup[item.Key][number].direction,
                                extensionId = RingGroup[item.Key][number].destinationNumber,
                                extensionMailAddress = PhoneSystem.Root.GetExtensions().Where(x =>
                                    x.Number == RingGroup[item.Key][number].destinationNumber).FirstOrDefault()?.EmailAddress, 
                                message = "CALLSTATE", 
                                status = "HANGUP",
                                hangupReason = $"NO_ANSWER", 
                                LineNumber = "253"
                            }; 
                            string socketMessage = Newtonsoft.Json.JsonConvert.SerializeObject(hangup_ringgroupcall);
                            Log.Information(socketMessage);
                            await _messageHubContext.Clients.All.SendAsync("ServerMessage", socketMessage);
                            // The member leaves both the seen list and its group, so it is
                            // reported only once.
                            destinationNumbersRingAll.Remove(number);
                            LogHelper.Log(string.Join(",", destinationNumbersRingAll));
                            if (RingGroup.ContainsKey(item.Key))
                            {
                                RingGroup[item.Key].Remove(number);
                            }

                            // Once the group is empty, a call from a RingAll queue stays tracked,
                            // marked ivr_pass, and a HuntBy3s or First3Available queue keeps its
                            // group for the members that ring next. Otherwise the group is removed
                            // and the call is nulled.
                            if (RingGroup.ContainsKey(item.Key) && RingGroup[item.Key].Count == 0)
                            {
                                // Here strategies are compared with Equals on the whole text,
                                // while the queue check in the scan uses Contains. A group whose
                                // call has no recorded queue is left in place, empty.
                                if(QueueIdDictionary.ContainsKey((Int32)callId) && (!QueueGroupStrats[QueueIdDictionary[(Int32)callId]].Equals("HuntBy3s") && !QueueGroupStrats[QueueIdDictionary[(Int32)callId]].Equals("First3Available"))){
                                    if (QueueGroupStrats[QueueIdDictionary[(Int32)callId]].Equals("RingAll"))
                                    {
                                        // The call's ActiveCalls entry must exist and be non-null
                                        // here, or the pass ends in the catch.
                                        ActiveCalls[item.Key].destinationNumber = "ivr_pass";
                                        LogHelper.Log("IFe girdi");
                                    }
                                    else
                                    {
                                    RingGroup.Remove(item.Key);
                                    ActiveCalls[item.Key] = null;
                                    }
                                }
                            }
                        }
                    }
                }

                // Tracked calls that are no longer live are retired. For example, tracked 10, 11
                // and 12 against live 11 and 13 leave 10 and 12.
                var trackedCallIds = new List<UInt32>(ActiveCalls.Keys);
                // A fresh snapshot of live calls is taken. When every tracked id is still live,
                // the method ends without this step.
                if (trackedCallIds.Except(PhoneSystem.Root.GetActiveConnectionsByCallID().Keys).Any())
                {

                    // The ids to retire are collected into a list first, so ActiveCalls can be
                    // changed inside the loop without altering what it walks.
                    var liveCallIds = new List<UInt32>(PhoneSystem.Root.GetActiveConnectionsByCallID().Keys);
                    var missings = trackedCallIds.Except(liveCallIds).ToList();
                    foreach (var id in missings)
                    {
                        Console.WriteLine(id);
                        // For a call with a group, every stored member is hung up with NO_ANSWER,
                        // and then both the call and its group are dropped.
                        if (RingGroup.ContainsKey(id))
                        {
                            Console.WriteLine("RingGroup içinde var");
                            foreach (var call_info in RingGroup[id].Values)
                            {
                                // Null records and records with call id 0 send nothing.
                                if (call_info != null && call_info.callId != 0)
                                {
                                    var hangupCall = new SocketMessage()
                                    {
                                        callerNumber = call_info.callerNumber,
                                        callId = call_info.callId.ToString(),
                                        destinationNumber = call_info.destinationNumber,
                                        direction = call_info.direction,
                                        extensionId = call_info.direction.Equals("Internal")? call_info.callerNumber : call_info.destinationNumber, 
                                        extensionMailAddress = PhoneSystem.Root.GetExtensions().Where(x =>
                                            x.Number == (call_info.direction.Equals("Internal")? call_info.callerNumber : call_info.destinationNumber)).FirstOrDefault()?.EmailAddress, 
                                        message = "CALLSTATE",
                                        status = "HANGUP", 
                                        hangupReason = $"NO_ANSWER",
                                        LineNumber = "1011"
                                    };
                                    string socketMessage = Newtonsoft.Json.JsonConvert.SerializeObject(hangupCall);
                                    Log.Information(socketMessage);
                                    await _messageHubContext.Clients.All.SendAsync("ServerMessage", socketMessage);
                                }
                            }

                            if (ActiveCalls.ContainsKey(id))
                            {

                                Console.WriteLine(ActiveCalls.Remove(id));
                            }

                            if (RingGroup.ContainsKey(id))
                            {
                                Console.WriteLine(RingGroup.Remove(id));
                            }
                        }
                        else if (ActiveCalls[id] == null)
                        {
                            ActiveCalls.Remove(id);
                        }
                        else
                        {
                            // The record is read before its key is removed. It is then hung up
                            // with NO_ANSWER if it was still Established, and NORMAL otherwise.
                            // Example: a call reported ACTIVE has status Finished, so its end is
                            // sent as NORMAL.
                            var hangupCall = ActiveCalls[id];
                            ActiveCalls.Remove(id);
                            var missingActiveToHangup = new SocketMessage()
                            {
                                callerNumber = hangupCall.callerNumber,
                                callId = hangupCall.callId.ToString(),
                                destinationNumber = hangupCall.destinationNumber,
                                direction = hangupCall.direction,
                                extensionId = hangupCall.direction.Equals("Internal")? hangupCall.callerNumber : hangupCall.destinationNumber, 
                                extensionMailAddress = PhoneSystem.Root.GetExtensions().Where(x =>
                                    x.Number == (hangupCall.direction.Equals("Internal")? hangupCall.callerNumber : hangupCall.destinationNumber)).FirstOrDefault()?.EmailAddress, 
                                message = "CALLSTATE",
                                status = "HANGUP", 
                                hangupReason = hangupCall.status == ConnectionStatus.Established
                                    ? "NO_ANSWER"
                                    : "NORMAL",
                                LineNumber = "1053"
                            };
                            string socketMessage = Newtonsoft.Json.JsonConvert.SerializeObject(missingActiveToHangup);
                            Log.Information(socketMessage);
                            await _messageHubContext.Clients.All.SendAsync("ServerMessage", socketMessage);
                        }

                        

                    }

                    return;

                }
            }
            catch (Exception ex)
            {
                // The full exception text, stack trace included, goes to the Serilog error log,
                // and the method returns normally.
                Log.Error(ex.ToString());
            }
        }
        
    }
}
