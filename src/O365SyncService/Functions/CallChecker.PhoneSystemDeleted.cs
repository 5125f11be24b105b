/*
 * Turns the notification for a deleted PBX connection leg into call-state messages for web
 * clients, and keeps the shared CustomerDictionary of CallData records in step with them.
 * Notifications for other entity types are ignored, and so are calls found in ActiveCalls or
 * QueueIdDictionary. For the rest, the code finds the matching record by the leg's numbers or call
 * id, with a second search for legs whose ExternalParty is MakeCall. A long if/else-if chain then
 * compares the leg's status, parties and attached data with the record's flags. The one branch
 * that matches builds a SocketMessage, serializes it with Newtonsoft.Json, logs it with Serilog,
 * broadcasts it through the SignalR hub, and often changes the record's flags or removes it. A set
 * of separate mobile checks and a short final chain run after the main chain and can send more
 * messages for the same event, unless a branch has returned.
 */
using Microsoft.AspNetCore.SignalR;
using Newtonsoft.Json;
using O365Service.Hubs;
using O365Service.Objects;
using O365SyncService.Objects;
using System.Xml.Linq;
using TCX.Configuration;

namespace O365SyncService.Functions
{
    public partial class CallChecker
    {

        /// <summary>
        /// The (object?, NotificationEventArgs) signature is that of an event handler. It returns
        /// nothing and reports its work only through hub messages, log lines and changes to
        /// CustomerDictionary records. An exception thrown before the try block, such as int.Parse
        /// failing on a record's CallID, leaves the method. An exception thrown inside the try
        /// block is logged and swallowed.
        /// </summary>
        internal void PhoneSystemDeleted(object? sender, TCX.Configuration.NotificationEventArgs e)
        {

            // Only CONNECTION notifications are handled here; any other entity name ends the
            // handler at once.
            if (e.EntityName != "CONNECTION")
                return;

            // The as cast yields null when ConfObject is not an ActiveConnection, and the next
            // check then returns without touching any state.
            var ac = e.ConfObject as ActiveConnection;
            if (ac == null)
                return;

            // A call found in ActiveCalls (keyed by the call id cast to uint) or in
            // QueueIdDictionary (keyed by the int call id) is left alone by this handler. Only
            // calls known through CustomerDictionary alone go on.
            if (ActiveCalls.ContainsKey((uint)ac.CallID) || QueueIdDictionary.ContainsKey(ac.CallID))
                return;

            if (ac != null)
            {
                // postdata stays null until one of the two searches below finds a record. If both
                // fail, the handler logs and returns before the try block.
                CallData postdata = null;

                // Every entry is tested and a later match overwrites an earlier one, so the result
                // is the last matching entry the loop reaches. For one entry, a key equal to the
                // DN number is tested before a key equal to ExternalParty, and the call-id test
                // runs only when neither key matches. For example, with ac.DN.Number 101 and an
                // entry keyed 101, that entry is chosen for this step even if its CallID differs
                // from the leg's.
                foreach (var data in CustomerDictionary)
                {
                    if (data.Key == ac.DN.Number)
                        postdata = CustomerDictionary[ac.DN.Number];

                    else if (data.Key == ac.ExternalParty)
                        postdata = CustomerDictionary[ac.ExternalParty];

                    else if (int.Parse(data.Value.CallID) == ac.CallID)
                    {
                        // Reached when an entry's CallID parses to the leg's call id. int.Parse
                        // throws on a CallID that is not a whole number, and this loop is outside
                        // the try block, so the exception leaves the handler. An outbound record
                        // that is not an outbound attended transfer is looked up again under its
                        // DestinationNumber, and any other record under its CallerNumber. The
                        // record used is therefore the one stored under that number, which need
                        // not be the entry being examined.
                        if (data.Value.CallType == CallType.Outbound && !data.Value.isOutboundAttendedTransfer)
                            postdata = CustomerDictionary[data.Value.DestinationNumber];

                        else
                            postdata = CustomerDictionary[data.Value.CallerNumber];
                    }
                }

                // This second pass matters only for legs whose ExternalParty is the literal
                // MakeCall when the first pass found nothing. Once postdata is set, the outer test
                // fails for every later entry, so here the first entry that yields a record wins,
                // unlike in the first pass.
                foreach (var data in CustomerDictionary)
                {
                    if (ac.ExternalParty == "MakeCall" && postdata == null)
                    {
                        // Logs the leg and each candidate's caller, destination and key, so that a
                        // failed match can be traced from the log.
                        LogHelper.Log("Makecall datası geldi postdata aranıyor... ac datası aşağıda");
                        LogHelper.Log(ac.ToString());
                        LogHelper.Log(data.Value.CallerNumber + " " + data.Value.DestinationNumber + " key " + data.Key);

                        // Only entries whose CallID parses to the leg's call id are used. As in
                        // the first loop, int.Parse runs outside the try block and throws on a
                        // CallID that is not numeric.
                        if (ac.CallID == int.Parse(data.Value.CallID))
                        {
                            // The internal party is tried first. InternalParty can be null on this
                            // kind of leg, so it is guarded.
                            if (ac.InternalParty != null)
                            {
                                // When the entry's caller is the internal party, the record stored
                                // under the entry's DestinationNumber is preferred. The record
                                // under CallerNumber is the fallback when that lookup gives null.
                                if (data.Value.CallerNumber == ac.InternalParty.Number)
                                {
                                    postdata = CustomerDictionary[data.Value.DestinationNumber];
                                    if (postdata == null)
                                        postdata = CustomerDictionary[data.Value.CallerNumber];
                                }
                                if (postdata != null)
                                {
                                    LogHelper.Log("Makecall datası internal party numberda bulundu...");
                                    LogHelper.Log(ac.ToString());
                                    LogHelper.Log(postdata.ToString());
                                }
                            }
                            // The DN test runs after the internal-party test. When its caller
                            // check also holds, it replaces whatever the internal-party test
                            // found, so the DN match wins when both succeed.
                            if (ac.DN != null)
                            {
                                if (data.Value.CallerNumber == ac.DN.Number)
                                {
                                    postdata = CustomerDictionary[data.Value.DestinationNumber];
                                    if (postdata == null)
                                        postdata = CustomerDictionary[data.Value.CallerNumber];
                                }
                                if (postdata != null)
                                {
                                    LogHelper.Log("Makecall datası DN  numberda bulundu...");
                                    LogHelper.Log(ac.ToString());
                                    LogHelper.Log(postdata.ToString());
                                }
                            }
                        }

                        // Logged for each entry that still leaves postdata null, so one unmatched
                        // event can produce several of these lines.
                        if (postdata == null)
                        {
                            LogHelper.Log("Makecall için postdata bulunamadı detay ac aşağıda");
                            LogHelper.Log(ac.ToString());
                        }

                    }
                }

                // With no record from either search there is nothing to report. The handler logs
                // the leg's external party and DN number and returns.
                if (postdata == null)
                {
                    LogHelper.Log("Postdata null" + ac.ExternalParty + " " + ac.DN.Number);
                    return;
                }


                // Runs for every event that found a record, before and apart from the main chain.
                // A party on the same call whose external number contains Program.PBXPICKUPNUMBER,
                // while the record's LostRace flag is set, produces a HANGUP with reason LOST RACE
                // addressed to the destination extension. LostRace is cleared before sending, so a
                // second such party in this loop, or a later event, does not repeat the message.
                // The main chain below still runs afterwards with the same record.
                foreach (var actCon in ac.OtherCallParties)
                {
                    if (actCon.CallID == int.Parse(postdata.CallID) && actCon.ExternalParty.Contains(Program.PBXPICKUPNUMBER) && postdata.LostRace)
                    {
                        LogHelper.Log("Lost Race oluştu");
                        LogHelper.Log(actCon.ToString());

                        postdata.LostRace = false;

                        // Every branch builds its message in the same order: caller, call id,
                        // destination, the extension the message is addressed to, that extension's
                        // e-mail address, then message type, status and reason.
                        SocketMessage awm = new SocketMessage();

                        awm.callerNumber = postdata.CallerNumber;
                        awm.callId = postdata.CallID;
                        awm.destinationNumber = postdata.DestinationNumber;
                        awm.extensionId = postdata.DestinationNumber;
                        // The e-mail address comes from the first PBX extension whose Number
                        // equals the given number. FirstOrDefault returns null when none does, for
                        // example for an external number, and ?. then leaves the address null
                        // instead of throwing.
                        awm.extensionMailAddress = PhoneSystem.Root.GetExtensions().Where(x => x.Number == postdata.DestinationNumber).FirstOrDefault()?.EmailAddress;
                        awm.message = "CALLSTATE";
                        awm.status = "HANGUP";
                        awm.hangupReason = "LOST RACE";
                        // LineNumber is a fixed tag string that each branch sets. It travels in
                        // the JSON beside the call fields.
                        awm.LineNumber = "1791";

                        // SerializeObject is called without settings, so Newtonsoft.Json writes
                        // any field a branch leaves unset as null.
                        string serializedData = JsonConvert.SerializeObject(awm);

                        Serilog.Log.Information(serializedData);

                        // SendAsync sends to every connected hub client under the method name
                        // ServerMessage. The returned task is not awaited, so the code goes on at
                        // once and does not wait for delivery.
                        _messageHubContext.Clients.All.SendAsync("ServerMessage", serializedData);

                    }
                }



                // Everything from here to the end runs inside this try. An exception thrown while
                // testing conditions, parsing call ids or sending is logged by the catch at the
                // end, and the handler then returns normally.
                try
                {
                    // A connected leg on an external-line DN that carries an OnBehalfOf party is
                    // reported here, before the main chain. This is a separate if, so the chain
                    // below still runs afterwards, with postdata pointing at the record just
                    // removed.
                    if (ac.Status == ConnectionStatus.Connected && ac.DN != null && ac.DN.ToString().Contains("externalline") && ac.OnBehalfOf != null)
                    {
                        // The record is fetched again by the leg's ExternalParty, the same key it
                        // is removed under below. A null result ends the handler through the
                        // return inside the try.
                        postdata = CustomerDictionary[ac.ExternalParty];
                        if (postdata == null) { return; }

                        LogHelper.Log(ac.ExternalParty + " numara " + postdata.CallerNumber + " numaralı dahiliye ile görüşerek CALLER NUMBER (Makecaller) kapattı. Durumu = Hangup-Normal , Yön = Outbound");

                        // Setting isMakeCall stops later checks from reporting this record again.
                        // Both the DN-external-line branch in the main chain and the outbound
                        // Dialing check in the final chain require !isMakeCall.
                        postdata.isMakeCall = true;

                        SocketMessage awm = new SocketMessage();

                        // The message is addressed to the calling extension, so extensionId and
                        // the e-mail lookup both use CallerNumber.
                        awm.callerNumber = postdata.CallerNumber;
                        awm.callId = postdata.CallID;
                        awm.destinationNumber = postdata.DestinationNumber;
                        awm.extensionId = postdata.CallerNumber;
                        awm.extensionMailAddress = PhoneSystem.Root.GetExtensions().Where(x => x.Number == postdata.CallerNumber).FirstOrDefault()?.EmailAddress;
                        awm.message = "CALLSTATE";
                        awm.status = "HANGUP";
                        awm.hangupReason = "NORMAL";
                        awm.LineNumber = "1847";

                        string serializedData = JsonConvert.SerializeObject(awm);

                        Serilog.Log.Information(serializedData);

                        _messageHubContext.Clients.All.SendAsync("ServerMessage", serializedData);

                        // The removal uses ExternalParty, the key used for the lookup above,
                        // instead of DestinationNumber as most outbound branches use.
                        bool isdeleted = CustomerDictionary.Remove(ac.ExternalParty);
                        LogHelper.Log("Kayıt silindi mi => " + isdeleted.ToString());
                    }

                    // Start of the main chain. At most one of the following branches runs per
                    // event, and their order decides which applies when conditions overlap. This
                    // first one matches a connected outbound leg whose DN is the record's
                    // transferer and which is not an outbound attended transfer. It reports a
                    // TRANSFER hangup.
                    if (ac.Status == ConnectionStatus.Connected && ac.CallID == int.Parse(postdata.CallID) && postdata.CallType == CallType.Outbound
                        && ac.DN.Number == postdata.TransfererNumber && !postdata.isOutboundAttendedTransfer)
                    {
                        LogHelper.Log("blind transfer normal");
                        // Replaces postdata with the record stored under the DestinationNumber of
                        // an entry whose caller is this DN. With several such entries the last one
                        // wins. With none, postdata keeps the record found earlier.
                        foreach (var data in CustomerDictionary)
                        {
                            if (data.Value.CallerNumber == ac.DN.Number)
                            {
                                postdata = CustomerDictionary[data.Value.DestinationNumber];
                            }
                        }

                        // The message is built from whichever record the loop settled on, not
                        // necessarily the one that passed the branch condition.
                        SocketMessage awm = new SocketMessage();

                        awm.callerNumber = postdata.CallerNumber;
                        awm.callId = postdata.CallID;
                        // The destination sent is TransferedNumber, the number the call was moved
                        // to, not the original DestinationNumber.
                        awm.destinationNumber = postdata.TransferedNumber;
                        awm.extensionId = postdata.CallerNumber;
                        awm.extensionMailAddress = PhoneSystem.Root.GetExtensions().Where(x => x.Number == postdata.CallerNumber).FirstOrDefault()?.EmailAddress;
                        awm.message = "CALLSTATE";
                        awm.status = "HANGUP";
                        awm.hangupReason = "TRANSFER";
                        awm.LineNumber = "1895";

                        string serializedData = JsonConvert.SerializeObject(awm);

                        Serilog.Log.Information(serializedData);

                        _messageHubContext.Clients.All.SendAsync("ServerMessage", serializedData);

                        // Only a log line follows, so this branch leaves the record in
                        // CustomerDictionary.
                        LogHelper.Log($"{postdata.CallerNumber} numarası {postdata.TransfererNumber} numarasını aradı ancak çağrı daha sonra {postdata.TransferedNumber} a internal transfer edildi." +
                                        $"Durumu = Hangup-Transfer, Yön = Outbound");
                    }

                    else if (ac.Status == ConnectionStatus.Dialing && ac.ExternalParty != null && ac.ExternalParty == postdata.CallerNumber
                        && ac.DN.Number != null && ac.InternalParty == null && postdata.CallType == CallType.Inbound && ac.OriginatedBy != null && ac.OriginatedBy.ToString().Contains("ringgroup"))
                    {
                        // Matches an inbound leg in Dialing state that a ring group originated,
                        // with no internal party and the caller as external party. The HANGUP is
                        // addressed to the extension on this leg, ac.DN.Number, with reason
                        // NO_ANSWER_OR_BUSY. The record is removed under DestinationNumber.
                        SocketMessage awm = new SocketMessage();

                        awm.callerNumber = postdata.CallerNumber;
                        awm.callId = postdata.CallID;
                        awm.destinationNumber = ac.DN.Number;
                        awm.extensionId = ac.DN.Number;
                        awm.extensionMailAddress = PhoneSystem.Root.GetExtensions().Where(x => x.Number == ac.DN.Number).FirstOrDefault()?.EmailAddress;
                        awm.message = "CALLSTATE";
                        awm.status = "HANGUP";
                        awm.hangupReason = "NO_ANSWER_OR_BUSY";
                        // The same tag value 2298 is used by the not-connected external-line
                        // branch further down, so these two branches share a tag.
                        awm.LineNumber = "2298";
                        string serializedData = JsonConvert.SerializeObject(awm);

                        Serilog.Log.Information(serializedData);

                        _messageHubContext.Clients.All.SendAsync("ServerMessage", serializedData);

                        // The logged flag shows whether a record existed under DestinationNumber
                        // and was removed.
                        bool isdeleted = CustomerDictionary.Remove(postdata.DestinationNumber);
                        LogHelper.Log("Kayıt silindi mi => " + isdeleted.ToString());
                    }

                    else if (ac.Status == ConnectionStatus.Connected && ac.InternalParty != null && ac.DN != null && ac.AttachedData["prevCall"] != "0"
                        && ac.InternalParty.ToString().Contains("externalline") && ac.CallID == int.Parse(postdata.CallID) && postdata.CallType == CallType.Outbound)
                    {
                        // Matches a connected outbound leg for the record's call id whose internal
                        // party is an external line and whose prevCall attached value is not 0.
                        // Because it comes before the three-way outbound case below, which has the
                        // same test without prevCall, such a leg is always reported here. The
                        // message names TransferedNumber as caller and is addressed to the
                        // record's CallerNumber, reason NORMAL. The record is removed under
                        // DestinationNumber.
                        LogHelper.Log(ac.ExternalParty + " numara " + postdata.CallerNumber + " numaralı dahiliye ile görüşerek CALLER NUMBER kapattı. Durumu = Hangup-AttTransfer , Yön = Outbound");

                        SocketMessage awm = new SocketMessage();

                        awm.callerNumber = postdata.TransferedNumber;
                        awm.callId = postdata.CallID;
                        awm.destinationNumber = postdata.DestinationNumber;
                        awm.extensionId = postdata.CallerNumber;
                        awm.extensionMailAddress = PhoneSystem.Root.GetExtensions().Where(x => x.Number == postdata.TransferedNumber).FirstOrDefault()?.EmailAddress;
                        awm.message = "CALLSTATE";
                        awm.status = "HANGUP";
                        awm.hangupReason = "NORMAL";
                        awm.LineNumber = "1958";
                        string serializedData = JsonConvert.SerializeObject(awm);

                        Serilog.Log.Information(serializedData);

                        _messageHubContext.Clients.All.SendAsync("ServerMessage", serializedData);

                        bool isdeleted = CustomerDictionary.Remove(postdata.DestinationNumber);
                        LogHelper.Log("Kayıt silindi mi => " + isdeleted.ToString());

                    }

                    else if ((ac.OriginatedBy == null || !ac.OriginatedBy.ToString().Contains("ringgroup"))
                        && ac.ExternalParty != null && ac.ExternalParty == postdata.CallerNumber &&
                        ac.DN.Number != null && ac.DN.Number == postdata.DestinationNumber
                        && ac.InternalParty != null && ac.InternalParty.ToString().Contains("externalline")
                        && postdata.CallType == CallType.Inbound && !postdata.IsConnected)
                    {
                        // Matches an inbound leg, in any connection status, that was not
                        // originated by a ring group. Its external party must be the record's
                        // caller, its DN the destination and its internal party an external line,
                        // and the record must never have been marked connected. It sends
                        // NO_ANSWER_OR_BUSY and removes the record under DestinationNumber.
                        LogHelper.Log(ac.ExternalParty + " numara " + postdata.CallerNumber + " numaralı dahiliye ile görüşerek CALLER NUMBER kapattı. Durumu = Hangup-AttTransfer , Yön = Outbound");

                        SocketMessage awm = new SocketMessage();

                        awm.callerNumber = postdata.TransferedNumber;
                        awm.callId = postdata.CallID;
                        awm.destinationNumber = postdata.DestinationNumber;
                        awm.extensionId = postdata.CallerNumber;
                        awm.extensionMailAddress = PhoneSystem.Root.GetExtensions().Where(x => x.Number == postdata.TransferedNumber).FirstOrDefault()?.EmailAddress;
                        awm.message = "CALLSTATE";
                        awm.status = "HANGUP";
                        awm.hangupReason = "NO_ANSWER_OR_BUSY";
                        awm.LineNumber = "2298";
                        string serializedData = JsonConvert.SerializeObject(awm);

                        Serilog.Log.Information(serializedData);

                        _messageHubContext.Clients.All.SendAsync("ServerMessage", serializedData);

                        bool isdeleted = CustomerDictionary.Remove(postdata.DestinationNumber);
                        LogHelper.Log("Kayıt silindi mi => " + isdeleted.ToString());

                    }

                    else if (ac.Status == ConnectionStatus.Connected && ac.InternalParty != null && ac.DN != null && ac.InternalParty.ToString().Contains("externalline") && ac.CallID == int.Parse(postdata.CallID) && postdata.CallType == CallType.Outbound)
                    {
                        // Connected outbound leg with an external-line internal party, on the
                        // record's call id. Three inner cases are tried in order. The first is an
                        // outbound attended transfer whose dialed and external numbers are the
                        // destination and whose internal party is the transfer target. The second
                        // is a leg with onbehlfof attached data. The third is any record that is
                        // not an outbound attended transfer. Only the third removes the record. An
                        // attended-transfer record that fails the first test and has no onbehlfof
                        // entry sends nothing.
                        if (postdata.isOutboundAttendedTransfer && ac.DialedNumber == postdata.DestinationNumber && ac.ExternalParty == postdata.DestinationNumber && ac.InternalParty.Number == postdata.TransferedNumber)
                        {
                            LogHelper.Log(ac.ExternalParty + " numara " + postdata.TransferedNumber + " numaralı dahiliye ile görüşerek kapattı. Durumu = Hangup-Normal-isOutboundAttendedTransfer , Yön = Outbound");

                            SocketMessage awm = new SocketMessage();

                            // Here the original destination is reported as the caller, and the
                            // transfer target is both destination and addressed extension.
                            awm.callerNumber = postdata.DestinationNumber;
                            awm.callId = postdata.CallID;
                            awm.destinationNumber = postdata.TransferedNumber;
                            awm.extensionId = postdata.TransferedNumber;
                            awm.extensionMailAddress = PhoneSystem.Root.GetExtensions().Where(x => x.Number == postdata.TransferedNumber).FirstOrDefault()?.EmailAddress;
                            awm.message = "CALLSTATE";
                            awm.status = "HANGUP";
                            awm.hangupReason = "NORMAL";
                            awm.LineNumber = "1996";
                            string serializedData = JsonConvert.SerializeObject(awm);
                            Serilog.Log.Information(serializedData);

                            _messageHubContext.Clients.All.SendAsync("ServerMessage", serializedData);

                        }
                        else if (ac.AttachedData.ContainsKey("onbehlfof"))
                        {
                            // The onbehlfof key is only checked for presence. Its value is not
                            // compared here, unlike in the inbound onbehlfof branches further
                            // down.
                            LogHelper.Log(ac.ExternalParty + " numara " + postdata.CallerNumber + " numaralı dahiliye ile görüşerek CALLER NUMBER kapattı. Durumu = Hangup-Normal-Transfer , Yön = Outbound");

                            SocketMessage awm = new SocketMessage();

                            awm.callerNumber = postdata.TransferedNumber;
                            awm.callId = postdata.CallID;
                            awm.destinationNumber = postdata.DestinationNumber;
                            awm.extensionId = postdata.TransferedNumber;
                            awm.extensionMailAddress = PhoneSystem.Root.GetExtensions().Where(x => x.Number == postdata.TransferedNumber).FirstOrDefault()?.EmailAddress;
                            awm.message = "CALLSTATE";
                            awm.status = "HANGUP";
                            awm.hangupReason = "NORMAL";
                            awm.LineNumber = "2022";
                            string serializedData = JsonConvert.SerializeObject(awm);

                            Serilog.Log.Information(serializedData);

                            _messageHubContext.Clients.All.SendAsync("ServerMessage", serializedData);

                        }
                        else if (!postdata.isOutboundAttendedTransfer)
                        {
                            // Plain outbound hangup addressed to the calling extension.
                            LogHelper.Log(ac.ExternalParty + " numara " + postdata.CallerNumber + " numaralı dahiliye ile görüşerek CALLER NUMBER kapattı. Durumu = Hangup-Normal , Yön = Outbound");

                            SocketMessage awm = new SocketMessage();

                            awm.callerNumber = postdata.CallerNumber;
                            awm.callId = postdata.CallID;
                            awm.destinationNumber = postdata.DestinationNumber;
                            awm.extensionId = postdata.CallerNumber;
                            awm.extensionMailAddress = PhoneSystem.Root.GetExtensions().Where(x => x.Number == postdata.CallerNumber).FirstOrDefault()?.EmailAddress;
                            awm.message = "CALLSTATE";
                            awm.status = "HANGUP";
                            awm.hangupReason = "NORMAL";
                            awm.LineNumber = "2049";
                            string serializedData = JsonConvert.SerializeObject(awm);

                            Serilog.Log.Information(serializedData);

                            _messageHubContext.Clients.All.SendAsync("ServerMessage", serializedData);

                            // Removal is keyed by DestinationNumber, the key the first lookup uses
                            // for outbound records that are not attended transfers.
                            bool isdeleted = CustomerDictionary.Remove(postdata.DestinationNumber);
                            LogHelper.Log("Kayıt silindi mi => " + isdeleted.ToString());
                        }
                    }

                    else if (ac.Status == ConnectionStatus.Connected && ac.DN != null && ac.InternalParty != null && ac.DN.ToString().Contains("externalline") && ac.CallID == int.Parse(postdata.CallID) && postdata.CallType == CallType.Outbound && !postdata.isMakeCall)
                    {
                        // Connected outbound leg whose DN is an external line and which has an
                        // internal party, for records not flagged isMakeCall. A leg whose DN and
                        // internal party are both external lines is taken by the earlier
                        // internal-party branch instead. For an outbound attended transfer the
                        // message speaks for TransferedNumber, otherwise for CallerNumber. Both
                        // send NORMAL.
                        if (postdata.isOutboundAttendedTransfer)
                        {
                            LogHelper.Log(ac.ExternalParty + " numara " + postdata.CallerNumber + " numaralı dahiliye ile görüşerek DEST NUMBER kapattı. Durumu = Hangup-Normal-Transfer , Yön = Outbound");

                            SocketMessage awm = new SocketMessage();

                            awm.callerNumber = postdata.TransferedNumber;
                            awm.callId = postdata.CallID;
                            awm.destinationNumber = postdata.DestinationNumber;
                            awm.extensionId = postdata.TransferedNumber;
                            awm.extensionMailAddress = PhoneSystem.Root.GetExtensions().Where(x => x.Number == postdata.TransferedNumber).FirstOrDefault()?.EmailAddress;
                            awm.message = "CALLSTATE";
                            awm.status = "HANGUP";
                            awm.hangupReason = "NORMAL";
                            awm.LineNumber = "2085";
                            string serializedData = JsonConvert.SerializeObject(awm);

                            Serilog.Log.Information(serializedData);

                            _messageHubContext.Clients.All.SendAsync("ServerMessage", serializedData);


                        }

                        else
                        {
                            LogHelper.Log(ac.ExternalParty + " numara " + postdata.CallerNumber + " numaralı dahiliye ile görüşerek DEST NUMBER kapattı. Durumu = Hangup-Normal , Yön = Outbound");

                            SocketMessage awm = new SocketMessage();

                            awm.callerNumber = postdata.CallerNumber;
                            awm.callId = postdata.CallID;
                            awm.destinationNumber = postdata.DestinationNumber;
                            awm.extensionId = postdata.CallerNumber;
                            awm.extensionMailAddress = PhoneSystem.Root.GetExtensions().Where(x => x.Number == postdata.CallerNumber).FirstOrDefault()?.EmailAddress;
                            awm.message = "CALLSTATE";
                            awm.status = "HANGUP";
                            awm.hangupReason = "NORMAL";
                            awm.LineNumber = "2109";
                            string serializedData = JsonConvert.SerializeObject(awm);

                            Serilog.Log.Information(serializedData);

                            _messageHubContext.Clients.All.SendAsync("ServerMessage", serializedData);

                        }


                        // Runs after either inner case, so the record is removed under
                        // DestinationNumber in both.
                        bool isdeleted = CustomerDictionary.Remove(postdata.DestinationNumber);
                        LogHelper.Log("Kayıt silindi mi => " + isdeleted.ToString());
                    }

                    else if (ac.Status == ConnectionStatus.Connected && ac.InternalParty != null && ac.OnBehalfOf != null && ac.DN.ToString().Contains("externalline") && ac.OnBehalfOf.Number == postdata.TransfererNumber && ac.InternalParty.ToString().Contains("externalline"))
                    {
                        // Connected leg on an external-line DN, made on behalf of the record's
                        // transferer, whose internal party is also an external line. No message is
                        // sent; only the record stored under ExternalParty is removed.
                        LogHelper.Log(postdata.CallerNumber + " numara " + ac.ExternalParty + " ile görüşerek kapattı. Durumu = Hangup-OutgoingCallTransfer , Yön = Outbound");

                        bool isdeleted = CustomerDictionary.Remove(ac.ExternalParty);
                        LogHelper.Log("Kayıt silindi mi => " + isdeleted.ToString());
                    }

                    else if (ac.Status == ConnectionStatus.Connected && ac.InternalParty == null && ac.OnBehalfOf != null && ac.OnBehalfOf.Number == postdata.TransfererNumber && ac.DN.ToString().Contains("externalline"))
                    {
                        // Same as the branch above but for a leg with no internal party. Again the
                        // record is removed by ExternalParty and nothing is broadcast.
                        LogHelper.Log(postdata.CallerNumber + " numara " + ac.ExternalParty + " ile görüşerek kapattı. Durumu = Hangup-OutgoingCallTransfer , Yön = Outbound");

                        bool isdeleted = CustomerDictionary.Remove(ac.ExternalParty);
                        LogHelper.Log("Kayıt silindi mi => " + isdeleted.ToString());
                    }

                    else if (ac.Status == ConnectionStatus.Connected && ac.InternalParty != null &&
                        ac.InternalParty.ToString().Contains("externalline") && ac.ExternalParty == postdata.CallerNumber &&
                        !postdata.isMobile && ac.DN.Number == postdata.DestinationNumber && postdata.IsConnected && !postdata.isTransferred && ac.CallID == int.Parse(postdata.CallID))
                    {
                        // Connected inbound leg for the record's call id whose external party is
                        // the caller and whose DN is the destination. The record must be
                        // connected, not mobile and not yet transferred. With no transferer and no
                        // inbound attended transfer, this case sends a NORMAL hangup and removes
                        // the record by CallerNumber. The other two cases send TRANSFER and keep
                        // the record.
                        if (String.IsNullOrEmpty(postdata.TransfererNumber) && !postdata.isInboundAttendedTransfer)
                        {
                            LogHelper.Log(ac.ExternalParty + " numara " + postdata.DestinationNumber + " numaralı dahiliye ile görüşerek DEST NUMBER kapattı. Durumu = Hangup-Normal , Yön = Inbound");

                            SocketMessage awm = new SocketMessage();

                            awm.callerNumber = postdata.CallerNumber;
                            awm.callId = postdata.CallID;
                            awm.destinationNumber = postdata.DestinationNumber;
                            awm.extensionId = postdata.DestinationNumber;
                            awm.extensionMailAddress = PhoneSystem.Root.GetExtensions().Where(x => x.Number == postdata.DestinationNumber).FirstOrDefault()?.EmailAddress;
                            awm.message = "CALLSTATE";
                            awm.status = "HANGUP";
                            awm.hangupReason = "NORMAL";
                            awm.LineNumber = "2181";
                            string serializedData = JsonConvert.SerializeObject(awm);

                            Serilog.Log.Information(serializedData);

                            _messageHubContext.Clients.All.SendAsync("ServerMessage", serializedData);

                            // Removal by CallerNumber, the key the first lookup uses for records
                            // that are not plain outbound ones.
                            bool isdeleted = CustomerDictionary.Remove(postdata.CallerNumber);
                            LogHelper.Log("Kayıt silindi mi => " + isdeleted.ToString());
                        }

                        else if (!String.IsNullOrEmpty(postdata.TransfererNumber) && postdata.isInboundAttendedTransfer)
                        {
                            // Transferer set and inbound attended transfer flagged: the message
                            // speaks for the transferer, with the transfer target as destination.
                            SocketMessage awm = new SocketMessage();

                            awm.callerNumber = postdata.TransfererNumber;
                            awm.callId = postdata.CallID;
                            awm.destinationNumber = postdata.TransferedNumber;
                            awm.extensionId = postdata.TransfererNumber;
                            awm.extensionMailAddress = PhoneSystem.Root.GetExtensions().Where(x => x.Number == postdata.TransfererNumber).FirstOrDefault()?.EmailAddress;
                            awm.message = "CALLSTATE";
                            awm.status = "HANGUP";
                            awm.hangupReason = "TRANSFER";
                            // updateNumber is filled only on the TRANSFER messages of this branch.
                            // Here it carries the transferer.
                            awm.updateNumber = postdata.TransfererNumber;
                            awm.LineNumber = "2209";
                            string serializedData = JsonConvert.SerializeObject(awm);

                            Serilog.Log.Information(serializedData);

                            _messageHubContext.Clients.All.SendAsync("ServerMessage", serializedData);

                            // Marking the record transferred and not connected keeps it in
                            // CustomerDictionary, while this branch, which needs IsConnected and
                            // !isTransferred, no longer matches it.
                            postdata.isTransferred = true;
                            postdata.IsConnected = false;
                            LogHelper.Log(ac.ExternalParty + " numara2 " + postdata.DestinationNumber + " (DEST NUMBER KAPATTI) numaralı dahiliye ile transfer edildi. Durumu = Transfer, Yön = Inbound");
                        }

                        else
                        {


                            // Reached when only one of the two transfer indicators is set, for
                            // example a TransfererNumber without isInboundAttendedTransfer, or the
                            // flag without a number. It reports TRANSFER from the destination's
                            // side, with updateNumber set to the caller.
                            SocketMessage awm = new SocketMessage();

                            awm.callerNumber = postdata.CallerNumber;
                            awm.callId = postdata.CallID;
                            awm.destinationNumber = postdata.DestinationNumber;
                            awm.extensionId = postdata.DestinationNumber;
                            awm.extensionMailAddress = PhoneSystem.Root.GetExtensions().Where(x => x.Number == postdata.DestinationNumber).FirstOrDefault()?.EmailAddress;
                            awm.message = "CALLSTATE";
                            awm.status = "HANGUP";
                            awm.hangupReason = "TRANSFER";
                            awm.updateNumber = postdata.CallerNumber;
                            awm.LineNumber = "2247";
                            string serializedData = JsonConvert.SerializeObject(awm);

                            Serilog.Log.Information(serializedData);

                            _messageHubContext.Clients.All.SendAsync("ServerMessage", serializedData);

                            // Same state change as in the attended case above: the record stays
                            // but no longer passes the IsConnected and !isTransferred test.
                            postdata.isTransferred = true;
                            postdata.IsConnected = false;
                            LogHelper.Log(ac.ExternalParty + " numara3 " + postdata.DestinationNumber + " (DEST NUMBER KAPATTI) numaralı dahiliye ile transfer edildi. Durumu = Transfer, Yön = Inbound");
                        }

                    }

                    else if (ac.Status == ConnectionStatus.Connected && ac.DN.ToString().Contains("externalline")
                        && ac.ExternalParty == postdata.CallerNumber && ac.InternalParty != null && postdata.IsConnected
                        && ac.InternalParty.Number == postdata.DestinationNumber && !postdata.isTransferred)
                    {
                        // Connected inbound leg on an external-line DN whose internal party is the
                        // record's destination, for a connected record not yet transferred. An
                        // empty TransfererNumber gives a NORMAL hangup and removal by
                        // CallerNumber. Otherwise a TRANSFER hangup is sent and the record is kept
                        // with its flags changed.
                        if (String.IsNullOrEmpty(postdata.TransfererNumber))
                        {
                            LogHelper.Log(ac.ExternalParty + " numara " + postdata.DestinationNumber + " numaralı dahiliye ile görüşerek CALLER NUMBER kapattı. Durumu = Hangup-Normal , Yön = Inbound");

                            SocketMessage awm = new SocketMessage();

                            awm.callerNumber = postdata.CallerNumber;
                            awm.callId = postdata.CallID;
                            awm.destinationNumber = postdata.DestinationNumber;
                            awm.extensionId = postdata.DestinationNumber;
                            awm.extensionMailAddress = PhoneSystem.Root.GetExtensions().Where(x => x.Number == postdata.DestinationNumber).FirstOrDefault()?.EmailAddress;
                            awm.message = "CALLSTATE";
                            awm.status = "HANGUP";
                            awm.hangupReason = "NORMAL";
                            awm.LineNumber = "2284";
                            string serializedData = JsonConvert.SerializeObject(awm);
                            Serilog.Log.Information(serializedData);

                            _messageHubContext.Clients.All.SendAsync("ServerMessage", serializedData);

                            bool isdeleted = CustomerDictionary.Remove(postdata.CallerNumber);
                            LogHelper.Log("Kayıt silindi mi => " + isdeleted.ToString());
                        }

                        else
                        {
                            SocketMessage awm = new SocketMessage();

                            awm.callerNumber = postdata.CallerNumber;
                            awm.callId = postdata.CallID;
                            awm.destinationNumber = postdata.DestinationNumber;
                            awm.extensionId = postdata.DestinationNumber;
                            awm.extensionMailAddress = PhoneSystem.Root.GetExtensions().Where(x => x.Number == postdata.DestinationNumber).FirstOrDefault()?.EmailAddress;
                            awm.message = "CALLSTATE";
                            awm.status = "HANGUP";
                            awm.hangupReason = "TRANSFER";
                            awm.LineNumber = "2320";
                            string serializedData = JsonConvert.SerializeObject(awm);

                            Serilog.Log.Information(serializedData);

                            _messageHubContext.Clients.All.SendAsync("ServerMessage", serializedData);

                            // The flags change as in the branch above, so this branch will not
                            // match the record again.
                            postdata.isTransferred = true;
                            postdata.IsConnected = false;
                            LogHelper.Log(ac.ExternalParty + " numara4 " + postdata.DestinationNumber + " (CALLER NUMBER KAPATTI) numaralı dahiliye ile transfer edildi. Durumu = Transfer, Yön = Inbound");
                        }

                    }

                    else if (ac.Status == ConnectionStatus.Connected &&
                        ac.ExternalParty == Program.PBXPICKUPNUMBER && postdata.CallType == CallType.Inbound && int.Parse(postdata.CallID) == ac.CallID)
                    {
                        // Connected leg whose own external party is exactly
                        // Program.PBXPICKUPNUMBER, on an inbound record with the same call id. The
                        // lost-race loop at the top tests the leg's other parties with Contains,
                        // while this test compares the leg's own external party for equality. The
                        // HANGUP NORMAL goes to ac.DN.Number, and the record is removed by
                        // CallerNumber.
                        LogHelper.Log(ac.ExternalParty + " numara " + postdata.DestinationNumber + " numaralı dahiliye ile görüşerek LOST RACE olarak kapattı. Durumu = Hangup-Normal , Yön = Inbound");

                        SocketMessage awm = new SocketMessage();

                        awm.callerNumber = postdata.CallerNumber;
                        awm.callId = postdata.CallID;
                        awm.destinationNumber = ac.DN.Number;
                        awm.extensionId = ac.DN.Number;
                        awm.extensionMailAddress = PhoneSystem.Root.GetExtensions().Where(x => x.Number == ac.DN.Number).FirstOrDefault()?.EmailAddress;
                        awm.message = "CALLSTATE";
                        awm.status = "HANGUP";
                        awm.hangupReason = "NORMAL";
                        awm.LineNumber = "2352";
                        string serializedData = JsonConvert.SerializeObject(awm);
                        Serilog.Log.Information(serializedData);
                        _messageHubContext.Clients.All.SendAsync("ServerMessage", serializedData);
                        bool isdeleted = CustomerDictionary.Remove(postdata.CallerNumber);
                        LogHelper.Log("Kayıt silindi mi => " + isdeleted.ToString());
                    }

                    else if (ac.Status == ConnectionStatus.Connected && postdata.CallType == CallType.Normal && ac.InternalParty != null &&
                        !ac.AttachedData.ContainsKey("public_push_callerid") && !postdata.isMobile &&
                        ac.InternalParty.ToString().Contains("extension") && ac.InternalParty.Number == postdata.CallerNumber && ac.DN.Number == postdata.DestinationNumber)
                    {
                        // Connected internal call (CallType Normal) seen from the caller's side:
                        // the internal party is the caller's extension and the DN is the
                        // destination. The leg has no public_push_callerid attached data and the
                        // record is not mobile. The inner cases split on the transfer flags, and
                        // the first that holds runs. The first case needs a transferer, no inbound
                        // attended transfer, no web-client transfer and a record not marked
                        // connected.
                        if (!String.IsNullOrEmpty(postdata.TransfererNumber) && !postdata.isInboundAttendedTransfer
                            && !postdata.isTransferredFromWebClient && postdata.CallType == CallType.Normal && !postdata.IsConnected)
                        {
                            // IsTransferHangup set here later stops the outbound mobile
                            // attended-transfer check after the chain from sending a second
                            // TRANSFER, since that check requires !IsTransferHangup.
                            postdata.isTransferred = true;
                            postdata.IsTransferHangup = true;
                            SocketMessage awm = new SocketMessage();

                            awm.callerNumber = postdata.CallerNumber;
                            awm.callId = postdata.CallID;
                            awm.destinationNumber = postdata.DestinationNumber;
                            awm.extensionId = postdata.CallerNumber;
                            awm.extensionMailAddress = PhoneSystem.Root.GetExtensions().Where(x => x.Number == postdata.CallerNumber).FirstOrDefault()?.EmailAddress;
                            awm.message = "CALLSTATE";
                            awm.status = "HANGUP";
                            awm.hangupReason = "TRANSFER";
                            awm.updateNumber = postdata.CallerNumber;
                            awm.LineNumber = "2402";
                            string serializedData = JsonConvert.SerializeObject(awm);

                            Serilog.Log.Information(serializedData);

                            _messageHubContext.Clients.All.SendAsync("ServerMessage", serializedData);

                            LogHelper.Log($"{postdata.DestinationNumber} numara5 {postdata.CallerNumber} numarasını {postdata.TransferedNumber} dahilisine (Attended Transfer) aktarıldı. Durumu = Hangup-Transfer , Yön = Internal");
                            // This case removes by DestinationNumber, while the other removing
                            // cases in this branch use CallerNumber.
                            bool isdeleted = CustomerDictionary.Remove(postdata.DestinationNumber);
                            LogHelper.Log("Attended Kayıt silindi mi => " + isdeleted.ToString());

                        }
                        else if (postdata.isTransferredFromWebClient)
                        {
                            // A transfer started from the web client is only logged. No message is
                            // sent and the record is kept.
                            LogHelper.Log($"{postdata.DestinationNumber} numara {postdata.CallerNumber} numarasını {postdata.TransferedNumber} dahilisine DELETED TA (Attended Transfer) aktarıldı. Durumu = TRANSFER-Normal , Yön = Internal");
                        }

                        else if (postdata.isInboundAttendedTransfer)
                        {
                            // Inbound attended transfer: TRANSFER hangup for the caller's
                            // extension, and the record stays.
                            SocketMessage awm = new SocketMessage();

                            awm.callerNumber = postdata.CallerNumber;
                            awm.callId = postdata.CallID;
                            awm.destinationNumber = postdata.DestinationNumber;
                            awm.extensionId = postdata.CallerNumber;
                            awm.extensionMailAddress = PhoneSystem.Root.GetExtensions().Where(x => x.Number == postdata.CallerNumber).FirstOrDefault()?.EmailAddress;
                            awm.message = "CALLSTATE";
                            awm.status = "HANGUP";
                            awm.hangupReason = "TRANSFER";
                            awm.LineNumber = "2440";
                            string serializedData = JsonConvert.SerializeObject(awm);

                            Serilog.Log.Information(serializedData);

                            _messageHubContext.Clients.All.SendAsync("ServerMessage", serializedData);

                            LogHelper.Log(postdata.CallerNumber + " numara6 " + postdata.DestinationNumber + " numaralı dahiliye ile görüşerek DESTINATION NUMBER kapattı. Durumu = Hangup-Normal , Yön = Internal-InboundTransfer");

                            LogHelper.Log($"Inbound Attended Transfer İşlemi tamamlandı.(Dest Number Kapattı)");

                        }
                        else if (postdata.isInternalAttendedTransfer)
                        {
                            // Internal attended transfer: the same message as the inbound case
                            // with its own tag, and the record is kept.
                            SocketMessage awm = new SocketMessage();

                            awm.callerNumber = postdata.CallerNumber;
                            awm.callId = postdata.CallID;
                            awm.destinationNumber = postdata.DestinationNumber;
                            awm.extensionId = postdata.CallerNumber;
                            awm.extensionMailAddress = PhoneSystem.Root.GetExtensions().Where(x => x.Number == postdata.CallerNumber).FirstOrDefault()?.EmailAddress;
                            awm.message = "CALLSTATE";
                            awm.status = "HANGUP";
                            awm.hangupReason = "TRANSFER";
                            awm.LineNumber = "2465";
                            string serializedData = JsonConvert.SerializeObject(awm);
                            Serilog.Log.Information(serializedData);

                            _messageHubContext.Clients.All.SendAsync("ServerMessage", serializedData);

                            LogHelper.Log(postdata.CallerNumber + " numara7 " + postdata.DestinationNumber + " numaralı dahiliye ile görüşerek DESTINATION NUMBER kapattı. Durumu = Hangup-Normal , Yön = Internal-Internal-Transfer");

                            LogHelper.Log($"Internal Attended Transfer İşlemi tamamlandı.(Dest Number Kapattı)");
                        }

                        else if (postdata.isOutboundAttendedTransfer)
                        {
                            // Outbound attended transfer: TRANSFER hangup and, unlike the two
                            // attended cases above, removal by CallerNumber.
                            SocketMessage awm = new SocketMessage();

                            awm.callerNumber = postdata.CallerNumber;
                            awm.callId = postdata.CallID;
                            awm.destinationNumber = postdata.DestinationNumber;
                            awm.extensionId = postdata.CallerNumber;
                            awm.extensionMailAddress = PhoneSystem.Root.GetExtensions().Where(x => x.Number == postdata.CallerNumber).FirstOrDefault()?.EmailAddress;
                            awm.message = "CALLSTATE";
                            awm.status = "HANGUP";
                            awm.hangupReason = "TRANSFER";
                            awm.LineNumber = "2490";
                            string serializedData = JsonConvert.SerializeObject(awm);

                            Serilog.Log.Information(serializedData);

                            _messageHubContext.Clients.All.SendAsync("ServerMessage", serializedData);

                            LogHelper.Log(postdata.CallerNumber + " numara8 " + postdata.DestinationNumber + " numaralı dahiliye ile görüşerek transfer dolayısıyla kapattı. Durumu = Hangup-Normal , Yön = Outbound-Internal-Transfer");

                            bool isdeleted = CustomerDictionary.Remove(postdata.CallerNumber);
                            LogHelper.Log("Kayıt silindi mi => " + isdeleted.ToString());
                        }

                        else
                        {
                            // No transfer flag applies: NORMAL hangup for the caller's extension
                            // and removal by CallerNumber.
                            SocketMessage awm = new SocketMessage();

                            awm.callerNumber = postdata.CallerNumber;
                            awm.callId = postdata.CallID;
                            awm.destinationNumber = postdata.DestinationNumber;
                            awm.extensionId = postdata.CallerNumber;
                            awm.extensionMailAddress = PhoneSystem.Root.GetExtensions().Where(x => x.Number == postdata.CallerNumber).FirstOrDefault()?.EmailAddress;
                            awm.message = "CALLSTATE";
                            awm.status = "HANGUP";
                            awm.hangupReason = "NORMAL";
                            awm.LineNumber = "2519";
                            string serializedData = JsonConvert.SerializeObject(awm);

                            Serilog.Log.Information(serializedData);

                            _messageHubContext.Clients.All.SendAsync("ServerMessage", serializedData);

                            LogHelper.Log("isYealink setted");
                            bool isdeleted = CustomerDictionary.Remove(postdata.CallerNumber);
                            LogHelper.Log("Kayıt silindi mi => " + isdeleted.ToString());
                        }

                    }

                    else if (ac.Status == ConnectionStatus.Connected && ac.InternalParty != null && ac.InternalParty.ToString().Contains("extension") && ac.InternalParty.Number == postdata.DestinationNumber &&
                        ac.DN.Number == postdata.CallerNumber && !ac.AttachedData.ContainsKey("public_push_callerid") && !postdata.isMobile)
                    {

                        // The same call seen with the roles swapped: the internal party is the
                        // destination extension and the DN is the caller. This branch has no
                        // CallType test of its own; only the first inner case requires CallType
                        // Normal. The inner cases test the same flags as the caller-side branch,
                        // but the web-client case comes after the inbound attended one.
                        if (!String.IsNullOrEmpty(postdata.TransfererNumber) && !postdata.isTransferredFromWebClient && !postdata.isInboundAttendedTransfer
                            && postdata.CallType == CallType.Normal && !postdata.IsConnected)
                        {
                            // Unlike the caller-side case, this sets only isTransferred, not
                            // IsTransferHangup, and removes nothing.
                            postdata.isTransferred = true;
                            SocketMessage awm = new SocketMessage();

                            awm.callerNumber = postdata.CallerNumber;
                            awm.callId = postdata.CallID;
                            awm.destinationNumber = postdata.DestinationNumber;
                            awm.extensionId = postdata.CallerNumber;
                            awm.extensionMailAddress = PhoneSystem.Root.GetExtensions().Where(x => x.Number == postdata.CallerNumber).FirstOrDefault()?.EmailAddress;
                            awm.message = "CALLSTATE";
                            awm.status = "HANGUP";
                            awm.hangupReason = "TRANSFER";
                            // updateNumber carries the caller, as in the caller-side transfer
                            // case.
                            awm.updateNumber = postdata.CallerNumber;
                            awm.LineNumber = "2625";
                            string serializedData = JsonConvert.SerializeObject(awm);

                            Serilog.Log.Information(serializedData);

                            _messageHubContext.Clients.All.SendAsync("ServerMessage", serializedData);


                            LogHelper.Log($"{postdata.DestinationNumber} numara9 {postdata.CallerNumber} numarasını {postdata.TransferedNumber} dahilisine (Attended Transfer) aktardır. (Internal call başarılı kapatma (Caller number kapattı)) Durumu = Hangup-Normal , Yön = Internal");
                        }

                        else if (postdata.isInboundAttendedTransfer)
                        {
                            // TRANSFER for the caller's extension; the record is kept.
                            SocketMessage awm = new SocketMessage();

                            awm.callerNumber = postdata.CallerNumber;
                            awm.callId = postdata.CallID;
                            awm.destinationNumber = postdata.DestinationNumber;
                            awm.extensionId = postdata.CallerNumber;
                            awm.extensionMailAddress = PhoneSystem.Root.GetExtensions().Where(x => x.Number == postdata.CallerNumber).FirstOrDefault()?.EmailAddress;
                            awm.message = "CALLSTATE";
                            awm.status = "HANGUP";
                            awm.hangupReason = "TRANSFER";
                            awm.LineNumber = "2651";
                            string serializedData = JsonConvert.SerializeObject(awm);

                            Serilog.Log.Information(serializedData);

                            _messageHubContext.Clients.All.SendAsync("ServerMessage", serializedData);

                            LogHelper.Log(postdata.CallerNumber + " numara10 " + postdata.DestinationNumber + " numaralı dahiliye ile görüşerek CALLER NUMBER kapattı. Durumu = Hangup-Normal , Yön = Internal");

                            LogHelper.Log($"Inbound Attended Transfer İşlemi tamamlandı (Caller Number Kapattı).");
                        }
                        else if (postdata.isTransferredFromWebClient)
                        {
                            // Web-client transfer: a log line only, no message and no removal.
                            LogHelper.Log($"{postdata.DestinationNumber} numara {postdata.CallerNumber} numarasını {postdata.TransferedNumber} dahilisine UPDATEDTA (Attended Transfer) aktarıldı. Durumu = TRANSFER-Normal , Yön = Internal");
                        }
                        else
                        {
                            // NORMAL hangup for the caller's extension and removal by
                            // CallerNumber.
                            SocketMessage awm = new SocketMessage();

                            awm.callerNumber = postdata.CallerNumber;
                            awm.callId = postdata.CallID;
                            awm.destinationNumber = postdata.DestinationNumber;
                            awm.extensionId = postdata.CallerNumber;
                            awm.extensionMailAddress = PhoneSystem.Root.GetExtensions().Where(x => x.Number == postdata.CallerNumber).FirstOrDefault()?.EmailAddress;
                            awm.message = "CALLSTATE";
                            awm.status = "HANGUP";
                            awm.hangupReason = "NORMAL";
                            awm.LineNumber = "2690";
                            string serializedData = JsonConvert.SerializeObject(awm);

                            Serilog.Log.Information(serializedData);

                            _messageHubContext.Clients.All.SendAsync("ServerMessage", serializedData);

                            LogHelper.Log(postdata.CallerNumber + " numara " + postdata.DestinationNumber + " numaralı dahiliye ile görüşerek CALLER NUMBER kapattı. Durumu = Hangup-Normal , Yön = Internal");
                            bool isdeleted = CustomerDictionary.Remove(postdata.CallerNumber);
                            LogHelper.Log("Kayıt silindi mi => " + isdeleted.ToString());
                        }

                    }

                    else
                    {
                        // The final else holds a chain of its own, reached only when no branch
                        // above matched. This first case is a connected mobile call between the
                        // record's caller and destination with at most one ring-all extension; a
                        // count of 0 or 1 passes, 2 does not. After removing the record it
                        // returns, so the mobile checks after the chain do not run for this event.
                        if (postdata.isMobile && postdata.DestinationNumber == ac.DN.Number && postdata.CallerNumber == ac.ExternalParty && ac.Status == ConnectionStatus.Connected && postdata.RingAllExtensions.Count <= 1)
                        {
                            SocketMessage awm = new SocketMessage();

                            awm.callerNumber = postdata.CallerNumber;
                            awm.callId = postdata.CallID;
                            awm.destinationNumber = postdata.DestinationNumber;
                            awm.extensionId = postdata.CallerNumber;
                            awm.extensionMailAddress = PhoneSystem.Root.GetExtensions().Where(x => x.Number == postdata.CallerNumber).FirstOrDefault()?.EmailAddress;
                            awm.message = "CALLSTATE";
                            awm.status = "HANGUP";
                            awm.hangupReason = "NORMAL";
                            awm.LineNumber = "3029";
                            string serializedData = JsonConvert.SerializeObject(awm);

                            Serilog.Log.Information(serializedData);

                            _messageHubContext.Clients.All.SendAsync("ServerMessage", serializedData);

                            LogHelper.Log(postdata.CallerNumber + " numara " + postdata.DestinationNumber + " numaralı dahiliye ile görüşerek CALLER NUMBER kapattı. Durumu = Hangup-Normal , Yön = Internal");
                            bool isdeleted = CustomerDictionary.Remove(postdata.CallerNumber);
                            LogHelper.Log("Kayıt silindi mi => " + isdeleted.ToString());
                            return;
                        }

                        else if (ac.Status == ConnectionStatus.Connected && ac.DN != null && ac.InternalParty == null && ac.DN.ToString().Contains("extension") && ac.DN.Number == postdata.CallerNumber && !String.IsNullOrEmpty(postdata.TransferedNumber) && ac.ExternalParty == postdata.DestinationNumber && ac.CallID == int.Parse(postdata.CallID) &&
                            !postdata.isInboundAttendedTransfer && !postdata.isMobile && !postdata.isTransferred)
                        {
                            // Connected leg on an extension DN that is the record's caller, with
                            // no internal party, a transfer target set and the destination as
                            // external party. Here the record is removed by DestinationNumber
                            // before the message is built. The message is CALLUPDATE with status
                            // TRANSFER, and hangupReason is not set.
                            bool isdeleted = CustomerDictionary.Remove(postdata.DestinationNumber);
                            LogHelper.Log("Kayıt silindi mi => " + isdeleted.ToString());

                            SocketMessage awm = new SocketMessage();

                            awm.callerNumber = postdata.CallerNumber;
                            awm.callId = postdata.CallID;
                            awm.destinationNumber = postdata.DestinationNumber;
                            awm.extensionId = postdata.CallerNumber;
                            awm.extensionMailAddress = PhoneSystem.Root.GetExtensions().Where(x => x.Number == postdata.CallerNumber).FirstOrDefault()?.EmailAddress;
                            awm.message = "CALLUPDATE";
                            awm.status = "TRANSFER";
                            awm.updateNumber = postdata.CallerNumber;
                            awm.LineNumber = "2727";
                            string serializedData = JsonConvert.SerializeObject(awm);

                            Serilog.Log.Information(serializedData);

                            _messageHubContext.Clients.All.SendAsync("ServerMessage", serializedData);

                            LogHelper.Log($"{postdata.DestinationNumber} numara {postdata.CallerNumber} numarasını {postdata.TransferedNumber} dahilisine (Attended Transfer) aktardır. (Internal call başarılı ATTENDED TRANSFER işleminden sonra kapatma) Durumu = Hangup-Normal , Yön = Internal");
                        }

                        else if (ac.Status == ConnectionStatus.Connected && ac.CallID == int.Parse(postdata.CallID) && ac.DN.Number == postdata.TransfererNumber && ac.ExternalParty == postdata.CallerNumber && ac.InternalParty != null && ac.InternalParty.ToString().Contains("extension"))
                        {
                            // Connected leg on the record's call id whose DN is the transferer,
                            // whose external party is the caller and whose internal party is an
                            // extension. The HANGUP is addressed to the transferer and the record
                            // stays.
                            SocketMessage awm = new SocketMessage();

                            awm.callerNumber = postdata.CallerNumber;
                            awm.callId = postdata.CallID;
                            awm.destinationNumber = postdata.TransfererNumber;
                            awm.extensionId = postdata.TransfererNumber;
                            awm.extensionMailAddress = PhoneSystem.Root.GetExtensions().Where(x => x.Number == postdata.TransfererNumber).FirstOrDefault()?.EmailAddress;
                            awm.message = "CALLSTATE";
                            awm.status = "HANGUP";
                            awm.LineNumber = "2765";
                            // The reason is TRANSFER when the record was ever marked connected
                            // through IsConnected or InternalCallConnected, and CANCELLED
                            // otherwise. A mobile record always gets TRANSFER. For example,
                            // IsConnected false, InternalCallConnected true and isMobile false
                            // give TRANSFER.
                            awm.hangupReason = (postdata.IsConnected || postdata.InternalCallConnected) ? "TRANSFER" : "CANCELLED";

                            if (postdata.isMobile)
                                awm.hangupReason = "TRANSFER";

                            string serializedData = JsonConvert.SerializeObject(awm);

                            Serilog.Log.Information(serializedData);

                            _messageHubContext.Clients.All.SendAsync("ServerMessage", serializedData);

                            LogHelper.Log($"{postdata.CallerNumber} numarası {postdata.TransfererNumber} numarasını aradı ancak çağrı daha sonra {postdata.TransferedNumber} a internal transfer edildi." +
                                               $"Durumu = Hangup-Transfer, Yön = Internal");
                        }

                        else if (ac.Status == ConnectionStatus.Connected && ac.InternalParty != null && ac.InternalParty.ToString().Contains("extension") &&
                                ac.AttachedData["prevCall"] != "0" && ac.ExternalParty == postdata.CallerNumber &&
                                ac.DN.Number == postdata.TransferedNumber)
                        {
                            // Connected leg with an extension as internal party, a prevCall value
                            // other than 0, the caller as external party and the transfer target
                            // on the DN. It sends a NORMAL hangup addressed to the caller and
                            // removes the record by CallerNumber.
                            SocketMessage awm = new SocketMessage();

                            awm.callerNumber = postdata.CallerNumber;
                            awm.callId = postdata.CallID;
                            awm.destinationNumber = postdata.TransferedNumber;
                            awm.extensionId = postdata.CallerNumber;
                            awm.extensionMailAddress = PhoneSystem.Root.GetExtensions().Where(x => x.Number == postdata.CallerNumber).FirstOrDefault()?.EmailAddress;
                            awm.message = "CALLSTATE";
                            awm.status = "HANGUP";
                            awm.hangupReason = "NORMAL";
                            awm.LineNumber = "2807";
                            string serializedData = JsonConvert.SerializeObject(awm);

                            Serilog.Log.Information(serializedData);

                            _messageHubContext.Clients.All.SendAsync("ServerMessage", serializedData);

                            LogHelper.Log($"{ac.CallID} ac.call id ile {postdata.CallerNumber} numarası {postdata.TransferedNumber} a attended transfer edildi. Çağrı başarı ile tamamlandı. Durumu = Hangup-Normal, Yön = Internal");
                            bool isdeleted = CustomerDictionary.Remove(postdata.CallerNumber);
                            LogHelper.Log("Kayıt silindi mi => " + isdeleted.ToString());

                        }

                        else if (ac.Status == ConnectionStatus.Connected && ac.AttachedData.ContainsKey("onbehlfof") && ac.AttachedData["onbehlfof"] == postdata.TransfererNumber &&
                            ac.ExternalParty == postdata.CallerNumber && postdata.CallType == CallType.Inbound && ac.InternalParty != null
                            && ac.InternalParty.ToString().Contains("externalline"))
                        {
                            // Inbound leg whose onbehlfof attached value equals the record's
                            // transferer, with the caller as external party and an external-line
                            // internal party. ContainsKey comes first in the condition, so the
                            // onbehlfof value is read only when the key exists. The transfer
                            // target gets a NORMAL hangup and the record is removed by
                            // CallerNumber.
                            SocketMessage awm = new SocketMessage();

                            awm.callerNumber = postdata.CallerNumber;
                            awm.callId = postdata.CallID;
                            awm.destinationNumber = postdata.TransferedNumber;
                            awm.extensionId = postdata.TransferedNumber;
                            awm.extensionMailAddress = PhoneSystem.Root.GetExtensions().Where(x => x.Number == postdata.TransferedNumber).FirstOrDefault()?.EmailAddress;
                            awm.message = "CALLSTATE";
                            awm.status = "HANGUP";
                            awm.hangupReason = "NORMAL";
                            awm.LineNumber = "2840";
                            string serializedData = JsonConvert.SerializeObject(awm);

                            Serilog.Log.Information(serializedData);

                            _messageHubContext.Clients.All.SendAsync("ServerMessage", serializedData);

                            LogHelper.Log($"{postdata.CallerNumber} numarası {postdata.DestinationNumber} numarasını aradı ancak çağrı daha sonra {ac.DN.Number} a transfer edildi. Çağrı başarı ile tamamlandı. Durumu = Hangup-Normal, Yön = Inbound");

                            bool isdeleted = CustomerDictionary.Remove(postdata.CallerNumber);
                            LogHelper.Log("Kayıt silindi mi => " + isdeleted.ToString());

                        }

                        else if (ac.Status == ConnectionStatus.Connected && ac.AttachedData.ContainsKey("onbehlfof") && ac.AttachedData["onbehlfof"] == postdata.TransfererNumber
                            && ac.ExternalParty == postdata.CallerNumber && postdata.CallType == CallType.Inbound &&
                            ac.DN.Number == postdata.TransferedNumber)
                        {
                            // Same onbehlfof match as above, but it requires the DN to be the
                            // transfer target instead of testing the internal party. It is reached
                            // only when the branch above did not match.
                            SocketMessage awm = new SocketMessage();

                            awm.callerNumber = postdata.CallerNumber;
                            awm.callId = postdata.CallID;
                            awm.destinationNumber = postdata.TransferedNumber;
                            awm.extensionId = postdata.TransferedNumber;
                            awm.extensionMailAddress = PhoneSystem.Root.GetExtensions().Where(x => x.Number == postdata.TransferedNumber).FirstOrDefault()?.EmailAddress;
                            awm.message = "CALLSTATE";
                            awm.status = "HANGUP";
                            awm.hangupReason = "NORMAL";
                            awm.LineNumber = "2877";
                            string serializedData = JsonConvert.SerializeObject(awm);

                            Serilog.Log.Information(serializedData);

                            _messageHubContext.Clients.All.SendAsync("ServerMessage", serializedData);

                            LogHelper.Log($"{postdata.CallerNumber} numarası {postdata.DestinationNumber} numarasını aradı ancak çağrı daha sonra {postdata.TransferedNumber} a transfer edildi. Çağrı başarı ile tamamlandı. Durumu = Hangup-Normal, Yön = Inbound");

                            bool isdeleted = CustomerDictionary.Remove(postdata.CallerNumber);
                            LogHelper.Log("Kayıt silindi mi => " + isdeleted.ToString());

                        }

                        else if (ac.Status == ConnectionStatus.Connected &&
                            ac.InternalParty != null && ac.AttachedData["prevCall"] != "0" &&
                            ac.ExternalParty == postdata.CallerNumber && ac.InternalParty.Number == postdata.TransferedNumber)
                        {
                            // Connected leg whose internal party is the transfer target, with
                            // prevCall other than 0 and the caller as external party. The message
                            // is addressed to the caller's extension.
                            SocketMessage awm = new SocketMessage();

                            awm.callerNumber = postdata.CallerNumber;
                            awm.callId = postdata.CallID;
                            awm.destinationNumber = postdata.TransferedNumber;
                            awm.extensionId = postdata.CallerNumber;
                            awm.extensionMailAddress = PhoneSystem.Root.GetExtensions().Where(x => x.Number == postdata.CallerNumber).FirstOrDefault()?.EmailAddress;
                            awm.message = "CALLSTATE";
                            awm.status = "HANGUP";
                            awm.hangupReason = "NORMAL";
                            awm.LineNumber = "2909";
                            string serializedData = JsonConvert.SerializeObject(awm);

                            Serilog.Log.Information(serializedData);

                            _messageHubContext.Clients.All.SendAsync("ServerMessage", serializedData);

                            LogHelper.Log($"{ac.CallID} ac.call id ile {postdata.CallerNumber} numarası {postdata.TransferedNumber} a attended transfer edildi. (--Closed by Caller Number ) Çağrı başarı ile tamamlandı. Durumu = Hangup-Normal, Yön = Inbound");

                            bool isdeleted = CustomerDictionary.Remove(postdata.CallerNumber);
                            LogHelper.Log("Kayıt silindi mi => " + isdeleted.ToString());

                        }

                        else if (ac.Status == ConnectionStatus.Connected && ac.InternalParty != null &&
                            ac.InternalParty.ToString().Contains("externalline") && ac.AttachedData["prevCall"] != "0" &&
                            ac.ExternalParty == postdata.CallerNumber && ac.DN.Number == postdata.TransferedNumber)
                        {
                            // Like the branch above, but with an external-line internal party and
                            // the transfer target on the DN. The message is addressed to
                            // DestinationNumber.
                            SocketMessage awm = new SocketMessage();

                            awm.callerNumber = postdata.CallerNumber;
                            awm.callId = postdata.CallID;
                            awm.destinationNumber = postdata.TransferedNumber;
                            awm.extensionId = postdata.DestinationNumber;
                            awm.extensionMailAddress = PhoneSystem.Root.GetExtensions().Where(x => x.Number == postdata.DestinationNumber).FirstOrDefault()?.EmailAddress;
                            awm.message = "CALLSTATE";
                            awm.status = "HANGUP";
                            awm.hangupReason = "NORMAL";
                            awm.LineNumber = "2941";
                            string serializedData = JsonConvert.SerializeObject(awm);

                            Serilog.Log.Information(serializedData);

                            _messageHubContext.Clients.All.SendAsync("ServerMessage", serializedData);

                            LogHelper.Log($"{ac.CallID} ac.call id ile {postdata.CallerNumber} numarası {postdata.TransferedNumber} a attended transfer edildi. (--Closed by Dest Number ) Çağrı başarı ile tamamlandı. Durumu = Hangup-Normal, Yön = Inbound");

                            bool isdeleted = CustomerDictionary.Remove(postdata.CallerNumber);
                            LogHelper.Log("Kayıt silindi mi => " + isdeleted.ToString());

                        }

                        else if (ac.Status == ConnectionStatus.Connected && ac.InternalParty == null && ac.AttachedData["prevCall"] != "0" &&
                            ac.ExternalParty == postdata.CallerNumber && ac.DN.Number == postdata.TransferedNumber)
                        {
                            // Variant with no internal party at all, and the message goes to the
                            // transfer target's extension. All three prevCall branches remove the
                            // record by CallerNumber.
                            SocketMessage awm = new SocketMessage();

                            awm.callerNumber = postdata.CallerNumber;
                            awm.callId = postdata.CallID;
                            awm.destinationNumber = postdata.TransferedNumber;
                            awm.extensionId = postdata.TransferedNumber;
                            awm.extensionMailAddress = PhoneSystem.Root.GetExtensions().Where(x => x.Number == postdata.TransferedNumber).FirstOrDefault()?.EmailAddress;
                            awm.message = "CALLSTATE";
                            awm.status = "HANGUP";
                            awm.hangupReason = "NORMAL";
                            awm.LineNumber = "2973";
                            string serializedData = JsonConvert.SerializeObject(awm);

                            Serilog.Log.Information(serializedData);

                            _messageHubContext.Clients.All.SendAsync("ServerMessage", serializedData);

                            LogHelper.Log($"{ac.CallID} ac.call id ile {postdata.CallerNumber} numarası {postdata.TransferedNumber} a attended transfer edildi. (Type 2 Softphone için olan) Çağrı başarı ile tamamlandı. Durumu = Hangup-Normal, Yön = Inbound");

                            bool isdeleted = CustomerDictionary.Remove(postdata.CallerNumber);
                            LogHelper.Log("Kayıt silindi mi => " + isdeleted.ToString());

                        }

                        else if (ac.Status == ConnectionStatus.Dialing && ac.InternalParty != null && ac.ExternalParty == postdata.CallerNumber && !postdata.LostRace &&
                            ac.OriginatedBy != null && ac.InternalParty.ToString().Contains("externalline") && ac.OriginatedBy.ToString().Contains("ringgroup") && postdata.CallType == CallType.Inbound && !postdata.IsConnected)
                        {

                            // A Dialing leg from a ring group with an external-line internal
                            // party, on an inbound record that is not connected and not marked
                            // LostRace. Only the extension on this leg gets NO_ANSWER. The record
                            // is not removed, so the call's other legs can still find it. The
                            // main-chain ring-group branch handles the same kind of leg without an
                            // internal party and removes the record.
                            LogHelper.Log(postdata.CallerNumber + " numara " + ac.DN.Number + " numarasını aradı ancak telefon cevap vermedi. Durumu = CallTimeOutNotAnswered-RingAll, Yön = Inbound");

                            SocketMessage awm = new SocketMessage();

                            awm.callerNumber = postdata.CallerNumber;
                            awm.callId = postdata.CallID;
                            awm.destinationNumber = ac.DN.Number;
                            awm.extensionId = ac.DN.Number;
                            awm.extensionMailAddress = PhoneSystem.Root.GetExtensions().Where(x => x.Number == ac.DN.Number).FirstOrDefault()?.EmailAddress;
                            awm.message = "CALLSTATE";
                            awm.status = "HANGUP";
                            awm.hangupReason = "NO_ANSWER";
                            awm.LineNumber = "3016";
                            string serializedData = JsonConvert.SerializeObject(awm);

                            Serilog.Log.Information(serializedData);

                            _messageHubContext.Clients.All.SendAsync("ServerMessage", serializedData);

                        }


                        else if (ac.Status == ConnectionStatus.Dialing && ac.OnBehalfOf != null && ac.OnBehalfOf.Number == postdata.CallerNumber && postdata.CallType == CallType.Outbound && !postdata.LostRace)
                        {
                            // A Dialing leg placed on behalf of the record's caller for an
                            // outbound call. It reports CANCELLED and sets isMakeCall. The e-mail
                            // is looked up by OnBehalfOf.Number, which the condition makes equal
                            // to CallerNumber.
                            LogHelper.Log(postdata.CallerNumber + " numara " + postdata.DestinationNumber + " numarasını aradı ancak çağrı iptal edildi. Durumu = Cancelled-MakeCall, Yön = Outbound");

                            postdata.isMakeCall = true;

                            SocketMessage awm = new SocketMessage();

                            awm.callerNumber = postdata.CallerNumber;
                            awm.callId = postdata.CallID;
                            awm.destinationNumber = postdata.DestinationNumber;
                            awm.extensionId = postdata.CallerNumber;
                            awm.extensionMailAddress = PhoneSystem.Root.GetExtensions().Where(x => x.Number == ac.OnBehalfOf.Number).FirstOrDefault()?.EmailAddress;
                            awm.message = "CALLSTATE";
                            awm.status = "HANGUP";
                            awm.hangupReason = "CANCELLED";
                            awm.LineNumber = "3049";
                            string serializedData = JsonConvert.SerializeObject(awm);

                            Serilog.Log.Information(serializedData);

                            _messageHubContext.Clients.All.SendAsync("ServerMessage", serializedData);

                            // The removal key is the message's destinationNumber, copied from
                            // DestinationNumber just above, so this is the usual outbound key.
                            bool isdeleted = CustomerDictionary.Remove(awm.destinationNumber);
                            LogHelper.Log(awm.destinationNumber + " listeden silindi mi =>" + isdeleted.ToString());
                        }

                        else if (ac.DN.ToString().Contains("extension") && ac.DN.Number == postdata.TransferedNumber && ac.Status == ConnectionStatus.Dialing && ac.AttachedData.ContainsKey("onbehlfof") &&
                            ac.AttachedData["onbehlfof"] == postdata.TransfererNumber && ac.InternalParty != null && ac.InternalParty.ToString().Contains("externalline") && postdata.CallType == CallType.Outbound)
                        {
                            // Outbound blind transfer to an extension DN whose onbehlfof attached
                            // value is the transferer, with an external-line internal party and
                            // the leg still Dialing. NO_ANSWER_OR_BUSY is addressed to the
                            // original destination's extension, and the record is removed by
                            // DestinationNumber.
                            LogHelper.Log(postdata.CallerNumber + " numara " + postdata.DestinationNumber + " numarasını arada ancak çağrıyı karşı taraf REJECT etti. (MakeCall Blind Call transfer Failed) Durumu = Rejected by Destination, Yön = Outbound");

                            SocketMessage awm = new SocketMessage();

                            awm.callerNumber = postdata.CallerNumber;
                            awm.callId = postdata.CallID;
                            awm.destinationNumber = postdata.TransferedNumber;
                            awm.extensionId = postdata.DestinationNumber;
                            awm.extensionMailAddress = PhoneSystem.Root.GetExtensions().Where(x => x.Number == postdata.DestinationNumber).FirstOrDefault()?.EmailAddress;
                            awm.message = "CALLSTATE";
                            awm.status = "HANGUP";
                            awm.hangupReason = "NO_ANSWER_OR_BUSY";
                            awm.LineNumber = "3088";
                            string serializedData = JsonConvert.SerializeObject(awm);

                            Serilog.Log.Information(serializedData);

                            _messageHubContext.Clients.All.SendAsync("ServerMessage", serializedData);
                            bool isdeleted = CustomerDictionary.Remove(postdata.DestinationNumber);
                            LogHelper.Log("Kayıt silindi mi => " + isdeleted.ToString());
                        }

                        else if (ac.Status == ConnectionStatus.Dialing && ac.InternalParty != null && ac.DN != null &&
                           ac.ExternalParty == postdata.DestinationNumber && ac.DN.Number == postdata.TransferedNumber && ac.InternalParty.Number == postdata.CallerNumber &&
                           !postdata.isMobile && !postdata.LostRace && postdata.CallType == CallType.Outbound)
                        {
                            // Outbound, non-mobile record not marked LostRace. The leg runs from
                            // the caller's extension (internal party) to the transfer target (DN),
                            // with the destination as external party, and ended while Dialing.
                            // Both transfer numbers are cleared, so the record goes back to a
                            // plain call between caller and destination and stays stored.
                            LogHelper.Log(postdata.CallerNumber + " numara " + postdata.TransferedNumber + " numarasını aradı ancak telefon cevap vermedi. Durumu = CallTimeOutNotAnswered-Blind-Safe, Yön = Outbound");

                            postdata.TransferedNumber = null;
                            postdata.TransfererNumber = null;

                            SocketMessage awm = new SocketMessage();

                            awm.callerNumber = postdata.CallerNumber;
                            awm.callId = postdata.CallID;
                            // TransferedNumber is null by now, so the destination is read from
                            // ac.DN.Number, which the condition made equal to the old
                            // TransferedNumber.
                            awm.destinationNumber = ac.DN.Number;
                            awm.extensionId = postdata.CallerNumber;
                            awm.extensionMailAddress = PhoneSystem.Root.GetExtensions().Where(x => x.Number == postdata.CallerNumber).FirstOrDefault()?.EmailAddress;
                            awm.message = "CALLSTATE";
                            awm.status = "HANGUP";
                            awm.hangupReason = "NO_ANSWER";
                            awm.LineNumber = "3133";
                            string serializedData = JsonConvert.SerializeObject(awm);

                            Serilog.Log.Information(serializedData);

                            _messageHubContext.Clients.All.SendAsync("ServerMessage", serializedData);
                        }


                        else if (ac.DN.ToString().Contains("extension") && ac.DN.Number == postdata.TransferedNumber && ac.Status == ConnectionStatus.Dialing && ac.AttachedData.ContainsKey("onbehlfof") &&
                           ac.AttachedData["onbehlfof"] == postdata.TransfererNumber && ac.InternalParty != null && ac.InternalParty.ToString().Contains("externalline") && postdata.CallType == CallType.Inbound && !postdata.IsConnected)
                        {
                            // Inbound counterpart of the outbound rejected-transfer branch, only
                            // while the record is not connected. The record is removed by
                            // CallerNumber.
                            LogHelper.Log(postdata.CallerNumber + " numara " + postdata.DestinationNumber + " numarasını arada ancak çağrıyı karşı taraf REJECT etti. (Incoming Blind Call transfer Failed) Durumu = Rejected by Destination, Yön = Inbound");

                            SocketMessage awm = new SocketMessage();

                            awm.callerNumber = postdata.CallerNumber;
                            awm.callId = postdata.CallID;
                            awm.destinationNumber = postdata.TransferedNumber;
                            awm.extensionId = postdata.DestinationNumber;
                            awm.extensionMailAddress = PhoneSystem.Root.GetExtensions().Where(x => x.Number == postdata.DestinationNumber).FirstOrDefault()?.EmailAddress;
                            awm.message = "CALLSTATE";
                            awm.status = "HANGUP";
                            awm.hangupReason = "NO_ANSWER_OR_BUSY";
                            awm.LineNumber = "3167";
                            string serializedData = JsonConvert.SerializeObject(awm);

                            Serilog.Log.Information(serializedData);

                            _messageHubContext.Clients.All.SendAsync("ServerMessage", serializedData);

                            bool isdeleted = CustomerDictionary.Remove(postdata.CallerNumber);
                            LogHelper.Log("Kayıt silindi mi => " + isdeleted.ToString());
                        }

                        else if (ac.DN.ToString().Contains("extension") && ac.DN.Number == postdata.TransferedNumber && ac.Status == ConnectionStatus.Dialing && ac.AttachedData.ContainsKey("onbehlfof") &&
                            ac.AttachedData["onbehlfof"] == postdata.TransfererNumber && ac.InternalParty != null && ac.InternalParty.ToString().Contains("extension") && !postdata.isMobile)
                        {
                            // Same onbehlfof blind-transfer test with an extension as internal
                            // party, for non-mobile records. Inbound records only drop their
                            // transfer numbers. Internal records split on who the internal party
                            // is: the caller gets NO_ANSWER_OR_BUSY and removal, the transferer
                            // only clears the transfer numbers. Outbound records, and internal
                            // ones already connected, match here but do nothing.
                            if (postdata.CallType == CallType.Inbound)
                            {
                                postdata.TransferedNumber = null;
                                postdata.TransfererNumber = null;

                                LogHelper.Log(postdata.CallerNumber + " numara " + postdata.DestinationNumber + " numarasını arada ancak çağrıyı karşı taraf cevaplamadı. (Incoming Blind Call transfer Failed) Durumu = No Answer by Destination, Yön = Inbound");
                            }

                            else if (postdata.CallType == CallType.Normal && postdata.CallerNumber == ac.InternalParty.Number && !postdata.IsConnected)
                            {
                                // When the caller's own extension is the internal party, a
                                // NO_ANSWER_OR_BUSY hangup names the transfer target as
                                // destination, and the record is removed by CallerNumber.
                                LogHelper.Log("Kapatınca");

                                SocketMessage awm = new SocketMessage();

                                awm.callerNumber = postdata.CallerNumber;
                                awm.callId = postdata.CallID;
                                awm.destinationNumber = postdata.TransferedNumber;
                                awm.extensionId = postdata.DestinationNumber;
                                awm.extensionMailAddress = PhoneSystem.Root.GetExtensions().Where(x => x.Number == postdata.DestinationNumber).FirstOrDefault()?.EmailAddress;
                                awm.message = "CALLSTATE";
                                awm.status = "HANGUP";
                                awm.hangupReason = "NO_ANSWER_OR_BUSY";
                                awm.LineNumber = "3217";
                                string serializedData = JsonConvert.SerializeObject(awm);

                                Serilog.Log.Information(serializedData);

                                _messageHubContext.Clients.All.SendAsync("ServerMessage", serializedData);

                                bool isdeleted = CustomerDictionary.Remove(postdata.CallerNumber);
                                LogHelper.Log("Kayıt silindi mi => " + isdeleted.ToString());

                                LogHelper.Log(postdata.CallerNumber + " numara " + postdata.DestinationNumber + " numarasını arada ancak çağrıyı karşı taraf cevaplamadı. (Internal Blind Call transfer Failed) Durumu = No Answer by Destination, Yön = Internal");

                            }
                            else if (postdata.CallType == CallType.Normal && postdata.TransfererNumber == ac.InternalParty.Number && !postdata.IsConnected)
                            {
                                // When the transferer is the internal party, the transfer numbers
                                // are cleared and the record is kept, with no message.
                                LogHelper.Log("Kapatmayınca");

                                postdata.TransferedNumber = null;
                                postdata.TransfererNumber = null;

                                LogHelper.Log(postdata.CallerNumber + " numara " + postdata.DestinationNumber + " numarasını arada ancak çağrıyı karşı taraf cevaplamadı. (Internal Blind Call transfer Failed) Durumu = No Answer by Destination, Yön = Internal");

                            }
                        }

                        else if (postdata.CallType == CallType.Inbound && postdata.TransferedNumber == ac.DN.Number && !postdata.IsConnected && ac.Status == ConnectionStatus.Dialing)
                        {
                            // Inbound record, not connected, whose transfer target's leg ended
                            // while Dialing. CANCELLED goes to the transfer target and the record
                            // stays. Because this branch comes first, a Dialing leg whose DN
                            // equals both TransferedNumber and DestinationNumber is handled here,
                            // not by the caller-cancelled branch that follows.
                            SocketMessage awm = new SocketMessage();
                            awm.callerNumber = postdata.CallerNumber;
                            awm.callId = postdata.CallID;
                            awm.destinationNumber = postdata.TransferedNumber;
                            awm.extensionId = postdata.TransferedNumber;
                            awm.extensionMailAddress = PhoneSystem.Root.GetExtensions().Where(x => x.Number == postdata.TransferedNumber).FirstOrDefault()?.EmailAddress;
                            awm.message = "CALLSTATE";
                            awm.status = "HANGUP";
                            awm.hangupReason = "CANCELLED";
                            awm.LineNumber = "3265";
                            string serializedData = JsonConvert.SerializeObject(awm);

                            Serilog.Log.Information(serializedData);

                            _messageHubContext.Clients.All.SendAsync("ServerMessage", serializedData);
                            LogHelper.Log(postdata.CallerNumber + " numara " + postdata.TransferedNumber + " numarasına transfer edildi ancak karşı taraf açmadan kapattı. Yön = Inbound " +
                                "HangupReason = Cancelled-TransferFailed");
                        }

                        else if (ac.Status == ConnectionStatus.Dialing && ac.DN.Number == postdata.DestinationNumber && ac.ExternalParty == postdata.CallerNumber && ac.InternalParty == null)
                        {
                            // A Dialing leg to the destination with the caller as external party
                            // and no internal party.
                            LogHelper.Log(postdata.CallerNumber + " numara " + postdata.DestinationNumber + " numarasını arada ancak çağrıyı karşı taraf açmadan kapattı. Durumu = Cancelled by Caller, Yön = Inbound");
                            SocketMessage awm = new SocketMessage();

                            awm.callerNumber = postdata.CallerNumber;
                            awm.callId = postdata.CallID;
                            awm.destinationNumber = postdata.DestinationNumber;
                            awm.extensionId = postdata.DestinationNumber;
                            awm.extensionMailAddress = PhoneSystem.Root.GetExtensions().Where(x => x.Number == postdata.DestinationNumber).FirstOrDefault()?.EmailAddress;
                            awm.message = "CALLSTATE";
                            awm.status = "HANGUP";
                            // With RingAllExtensions holding 3 entries the reason is NO_ANSWER;
                            // with 0 it is CANCELLED.
                            awm.hangupReason = postdata.RingAllExtensions.Count > 0 ? "NO_ANSWER" : "CANCELLED";
                            awm.LineNumber = "3298";
                            string serializedData = JsonConvert.SerializeObject(awm);

                            Serilog.Log.Information(serializedData);

                            _messageHubContext.Clients.All.SendAsync("ServerMessage", serializedData);
                            bool isdeleted = CustomerDictionary.Remove(postdata.CallerNumber);
                            LogHelper.Log("Kayıt silindi mi => " + isdeleted.ToString());
                        }
                        else if (ac.Status == ConnectionStatus.Dialing && ac.InternalParty != null && ac.InternalParty.ToString().Contains("externalline")
                            && ac.DN.Number == postdata.DestinationNumber && ac.ExternalParty == postdata.CallerNumber && postdata.CallType == CallType.Inbound && !postdata.IsConnected && !postdata.isMobile)
                        {
                            // Inbound, not connected, non-mobile record with an external-line
                            // internal party. VoiceMail selects the VOICEMAIL reason, otherwise
                            // BUSY.
                            if (postdata.VoiceMail)
                            {
                                LogHelper.Log(postdata.CallerNumber + " numara " + postdata.DestinationNumber + " numarasını arada ancak VoiceMail'e düştü. Durumu = VoiceMail, Yön = Inbound");

                                SocketMessage awm = new SocketMessage();

                                awm.callerNumber = postdata.CallerNumber;
                                awm.callId = postdata.CallID;
                                awm.destinationNumber = postdata.DestinationNumber;
                                awm.extensionId = postdata.DestinationNumber;
                                awm.extensionMailAddress = PhoneSystem.Root.GetExtensions().Where(x => x.Number == postdata.DestinationNumber).FirstOrDefault()?.EmailAddress;
                                awm.message = "CALLSTATE";
                                awm.status = "HANGUP";
                                awm.hangupReason = "VOICEMAIL";
                                awm.LineNumber = "3337";
                                string serializedData = JsonConvert.SerializeObject(awm);

                                Serilog.Log.Information(serializedData);

                                _messageHubContext.Clients.All.SendAsync("ServerMessage", serializedData);
                            }
                            else
                            {
                                LogHelper.Log(postdata.CallerNumber + " numara " + postdata.DestinationNumber + " numarasını arada ancak DEST reject etti. Durumu = CallRejected, Yön = Inbound");
                                SocketMessage awm = new SocketMessage();

                                awm.callerNumber = postdata.CallerNumber;
                                awm.callId = postdata.CallID;
                                awm.destinationNumber = postdata.DestinationNumber;
                                awm.extensionId = postdata.DestinationNumber;
                                awm.extensionMailAddress = PhoneSystem.Root.GetExtensions().Where(x => x.Number == postdata.DestinationNumber).FirstOrDefault()?.EmailAddress;
                                awm.message = "CALLSTATE";
                                awm.status = "HANGUP";
                                awm.hangupReason = "BUSY";
                                awm.LineNumber = "3362";
                                string serializedData = JsonConvert.SerializeObject(awm);

                                Serilog.Log.Information(serializedData);

                                _messageHubContext.Clients.All.SendAsync("ServerMessage", serializedData);

                            }
                            // Runs after either inner case, so the record is removed by
                            // CallerNumber in both.
                            bool isdeleted = CustomerDictionary.Remove(postdata.CallerNumber);
                            LogHelper.Log("Kayıt silindi mi => " + isdeleted.ToString());
                        }
                        else if (ac.Status == ConnectionStatus.Dialing && ac.InternalParty != null && !ac.InternalParty.ToString().Contains("externalline") && !ac.InternalParty.ToString().Contains("extension")
                            && (ac.DN.Number == postdata.DestinationNumber && ac.ExternalParty == postdata.CallerNumber && !postdata.IsConnected && !postdata.isMobile && !postdata.LostRace) &&
                            (ac.OriginatedBy == null || ac.InternalParty == null && ac.OriginatedBy != null && ac.OriginatedBy.ToString().Contains("ringgroup")))
                        {
                            // Dialing leg whose internal party is neither an external line nor an
                            // extension. The last part of the condition can hold only through
                            // OriginatedBy == null, because its other alternative needs
                            // InternalParty to be null, while the condition already requires it
                            // non-null. The result is NO_ANSWER and removal by CallerNumber.
                            LogHelper.Log(postdata.CallerNumber + " numara " + postdata.DestinationNumber + " numarasını aradı ancak telefon cevap vermedi. Durumu = CallTimeOutNotAnswered, Yön = Inbound");

                            SocketMessage awm = new SocketMessage();

                            awm.callerNumber = postdata.CallerNumber;
                            awm.callId = postdata.CallID;
                            awm.destinationNumber = postdata.DestinationNumber;
                            awm.extensionId = postdata.DestinationNumber;
                            awm.extensionMailAddress = PhoneSystem.Root.GetExtensions().Where(x => x.Number == postdata.DestinationNumber).FirstOrDefault()?.EmailAddress;
                            awm.message = "CALLSTATE";
                            awm.status = "HANGUP";
                            awm.hangupReason = "NO_ANSWER";
                            awm.LineNumber = "3400";
                            string serializedData = JsonConvert.SerializeObject(awm);
                            Serilog.Log.Information(serializedData);
                            _messageHubContext.Clients.All.SendAsync("ServerMessage", serializedData);

                            bool isdeleted = CustomerDictionary.Remove(postdata.CallerNumber);
                            LogHelper.Log("Kayıt silindi mi => " + isdeleted.ToString());
                        }
                        else if (ac.Status == ConnectionStatus.Dialing && ac.InternalParty != null && ac.InternalParty.ToString().Contains("extension")
                                && ac.DN.Number == postdata.DestinationNumber && ac.ExternalParty == postdata.CallerNumber && !postdata.InternalCallConnected && !postdata.isMobile && !postdata.LostRace)
                        {
                            // The internal party is an extension and the record never reached
                            // InternalCallConnected. The message is addressed to the caller's
                            // extension with NO_ANSWER_OR_BUSY, and the record is removed.
                            LogHelper.Log(postdata.CallerNumber + " numara " + postdata.DestinationNumber + " numarasını arada ancak çağrı başarısız oldu. Durumu = CallRejectedOrNotAnswered t, Yön = Internal");
                            SocketMessage awm = new SocketMessage();

                            awm.callerNumber = postdata.CallerNumber;
                            awm.callId = postdata.CallID;
                            awm.destinationNumber = postdata.DestinationNumber;
                            awm.extensionId = postdata.CallerNumber;
                            awm.extensionMailAddress = PhoneSystem.Root.GetExtensions().Where(x => x.Number == postdata.CallerNumber).FirstOrDefault()?.EmailAddress;
                            awm.message = "CALLSTATE";
                            awm.status = "HANGUP";
                            awm.hangupReason = "NO_ANSWER_OR_BUSY";
                            awm.LineNumber = "3437";
                            string serializedData = JsonConvert.SerializeObject(awm);

                            Serilog.Log.Information(serializedData);

                            _messageHubContext.Clients.All.SendAsync("ServerMessage", serializedData);

                            bool isdeleted = CustomerDictionary.Remove(postdata.CallerNumber);
                            LogHelper.Log("Kayıt silindi mi => " + isdeleted.ToString());
                        }
                        else if (ac.Status == ConnectionStatus.Dialing && ac.DN != null && ac.InternalParty != null && postdata.isMobile && ac.ExternalParty == postdata.CallerNumber
                                && ac.InternalParty.ToString().Contains("extension") && !postdata.IsConnected && !postdata.isMobileRingAll)
                        {
                            // For a mobile record whose Dialing leg to an extension disappears,
                            // this case reports ACTIVE, not a hangup: IsConnected is set and the
                            // record kept. Records flagged isMobileRingAll skip this case.
                            postdata.IsConnected = true;

                            SocketMessage awm = new SocketMessage();

                            awm.callerNumber = postdata.CallerNumber;
                            awm.callId = postdata.CallID;
                            awm.destinationNumber = postdata.DestinationNumber;
                            awm.extensionId = postdata.DestinationNumber;
                            awm.extensionMailAddress = PhoneSystem.Root.GetExtensions().Where(x => x.Number == postdata.DestinationNumber).FirstOrDefault()?.EmailAddress;
                            awm.message = "CALLSTATE";
                            // ACTIVE messages leave hangupReason unset.
                            awm.status = "ACTIVE";
                            awm.LineNumber = "3470";
                            string serializedData = JsonConvert.SerializeObject(awm);

                            Serilog.Log.Information(serializedData);

                            _messageHubContext.Clients.All.SendAsync("ServerMessage", serializedData);

                            LogHelper.Log($" MOBILE {ac.CallID} callid {postdata.CallerNumber} numara {postdata.DestinationNumber} numaralı dahiliye connected oldu. Durumu = Connected/Active , Yön = Inbound");
                        }
                        else if (ac.Status == ConnectionStatus.Connected && postdata.isMobile && ac.DN != null && ac.InternalParty == null && !String.IsNullOrEmpty(postdata.TransferedNumber)
                                && ac.DN.ToString().Contains("extension") && (ac.DN.Number == postdata.TransferedNumber && ac.ExternalParty == postdata.CallerNumber && postdata.isMobile
                                || ac.DN.Number == postdata.CallerNumber && ac.ExternalParty == postdata.TransfererNumber))
                        {
                            // Connected mobile transfer leg on an extension DN with no internal
                            // party. Because && binds tighter than ||, it matches either of two
                            // pairs. In the first, the DN is the transfer target and the external
                            // party is the caller. In the second, the DN is the caller and the
                            // external party is the transferer. An outbound attended transfer
                            // returns at once, which also skips every check after the chain.
                            if (postdata.isOutboundAttendedTransfer)
                                return;

                            LogHelper.Log(postdata.CallerNumber + " numara " + postdata.TransferedNumber + " numarasını transfer edildi ve   çağrı başarılı oldu. Durumu = CallTransfered_Mobile, Yön = Internal");

                            SocketMessage awm = new SocketMessage();

                            awm.callerNumber = postdata.CallerNumber;
                            awm.callId = postdata.CallID;
                            awm.destinationNumber = postdata.TransferedNumber;
                            awm.extensionId = postdata.CallerNumber;
                            awm.extensionMailAddress = PhoneSystem.Root.GetExtensions().Where(x => x.Number == postdata.CallerNumber).FirstOrDefault()?.EmailAddress;
                            awm.message = "CALLSTATE";
                            awm.status = "HANGUP";
                            awm.LineNumber = "3499";
                            // The reason is NORMAL when the record is marked connected and
                            // CANCELLED otherwise. The record is then removed by CallerNumber.
                            awm.hangupReason = postdata.IsConnected ? "NORMAL" : "CANCELLED";
                            string serializedData = JsonConvert.SerializeObject(awm);

                            Serilog.Log.Information(serializedData);

                            _messageHubContext.Clients.All.SendAsync("ServerMessage", serializedData);

                            bool isdeleted = CustomerDictionary.Remove(postdata.CallerNumber);
                            LogHelper.Log("Kayıt silindi mi => " + isdeleted.ToString());
                        }
                        else if (ac.Status == ConnectionStatus.Connected && postdata.isMobile && ac.DN != null && ac.InternalParty != null && ac.InternalParty.ToString().Contains("externalline")
                                && !String.IsNullOrEmpty(postdata.TransferedNumber) && ac.DN.ToString().Contains("extension") && ac.DN.Number == postdata.TransferedNumber
                                && ac.ExternalParty == postdata.CallerNumber && postdata.isMobile)
                        {
                            // Same transfer-target match as above, but with an external-line
                            // internal party.
                            LogHelper.Log(postdata.CallerNumber + " numara " + postdata.TransferedNumber + " numarasını transfer edildi ve   çağrı başarılı oldu. Durumu = CallTransfered_Mobile, Yön = Inbound");

                            SocketMessage awm = new SocketMessage();

                            awm.callerNumber = postdata.CallerNumber;
                            awm.callId = postdata.CallID;
                            awm.destinationNumber = postdata.DestinationNumber;
                            // extensionId and the e-mail lookup both choose DestinationNumber for
                            // inbound records and CallerNumber for any other type.
                            awm.extensionId = postdata.CallType == CallType.Inbound ? postdata.DestinationNumber : postdata.CallerNumber;
                            awm.extensionMailAddress = PhoneSystem.Root.GetExtensions().Where(x => x.Number == (postdata.CallType == CallType.Inbound ? postdata.DestinationNumber : postdata.CallerNumber)).FirstOrDefault()?.EmailAddress;
                            awm.message = "CALLSTATE";
                            awm.status = "HANGUP";
                            awm.hangupReason = "NORMAL";
                            awm.LineNumber = "3536";
                            string serializedData = JsonConvert.SerializeObject(awm);

                            Serilog.Log.Information(serializedData);

                            _messageHubContext.Clients.All.SendAsync("ServerMessage", serializedData);

                            bool isdeleted = CustomerDictionary.Remove(postdata.CallerNumber);
                            LogHelper.Log("Kayıt silindi mi => " + isdeleted.ToString());
                        }
                    }

                    // From here on each check is a separate if that runs after the main chain
                    // whatever it did, unless a branch returned. postdata still refers to the
                    // record even when a branch above removed it from CustomerDictionary, so these
                    // checks read its flags as they were left. This one matches a connected mobile
                    // leg whose two ends are the record's caller and destination in either order.
                    if (ac.Status == ConnectionStatus.Connected && ac.DN != null && postdata.isMobile
                        && (ac.ExternalParty == postdata.CallerNumber || ac.ExternalParty == postdata.DestinationNumber)
                        && (ac.DN.Number == postdata.DestinationNumber || ac.DN.Number == postdata.CallerNumber))
                    {
                        // Only a connected record with no transfer target, which the helper does
                        // not report as an attended-transfer call, gets this NORMAL hangup.
                        if (postdata.IsConnected && String.IsNullOrEmpty(postdata.TransferedNumber) && !_callCheckHelperMethods.Value.isAttendedTransferCall(postdata.CallID, postdata.CallType))
                        {
                            // If the removal below finds nothing and the method goes on, clearing
                            // IsConnected first makes the later checks that need IsConnected skip
                            // the record. These include the outbound attended one and the
                            // transferer-on-both-sides one.
                            postdata.IsConnected = false;

                            SocketMessage awm = new SocketMessage();

                            awm.callerNumber = postdata.CallerNumber;
                            awm.callId = postdata.CallID;
                            awm.destinationNumber = postdata.DestinationNumber;
                            awm.extensionId = postdata.CallerNumber;
                            awm.extensionMailAddress = PhoneSystem.Root.GetExtensions().Where(x => x.Number == postdata.CallerNumber).FirstOrDefault()?.EmailAddress;
                            awm.message = "CALLSTATE";
                            awm.status = "HANGUP";
                            awm.hangupReason = "NORMAL";
                            awm.LineNumber = "3570";
                            string serializedData = JsonConvert.SerializeObject(awm);

                            Serilog.Log.Information(serializedData);

                            _messageHubContext.Clients.All.SendAsync("ServerMessage", serializedData);

                            bool isdeleted = CustomerDictionary.Remove(postdata.CallerNumber);
                            LogHelper.Log("Kayıt silindi mi => " + isdeleted.ToString());
                            LogHelper.Log($"MOBILE {ac.CallID} callid {postdata.CallerNumber} numara {postdata.DestinationNumber} numaralı dahiliye ile görüştü. Telefon mobile istemci tarafından kapatıldı.Durumu = HANGUP-Normal , Yön = Internal");
                            // Once its record is removed the call is closed, and the checks below,
                            // which all read the record, have nothing left to do.
                            if (isdeleted)
                                return;
                        }
                    }

                    // Outbound counterpart for attended-transfer calls. It uses the same leg
                    // match, but the helper must report an attended transfer and IsTransferHangup
                    // must still be clear. The reason is TRANSFER.
                    if (ac.Status == ConnectionStatus.Connected && ac.DN != null && postdata.isMobile && postdata.CallType == CallType.Outbound
                        && (ac.ExternalParty == postdata.CallerNumber || ac.ExternalParty == postdata.DestinationNumber)
                        && (ac.DN.Number == postdata.DestinationNumber || ac.DN.Number == postdata.CallerNumber))
                    {
                        if (postdata.IsConnected && String.IsNullOrEmpty(postdata.TransferedNumber) && _callCheckHelperMethods.Value.isAttendedTransferCall(postdata.CallID, postdata.CallType) && !postdata.IsTransferHangup)
                        {
                            // Cleared for the same reason as in the check above.
                            postdata.IsConnected = false;

                            SocketMessage awm = new SocketMessage();

                            awm.callerNumber = postdata.CallerNumber;
                            awm.callId = postdata.CallID;
                            awm.destinationNumber = postdata.DestinationNumber;
                            awm.extensionId = postdata.CallerNumber;
                            awm.extensionMailAddress = PhoneSystem.Root.GetExtensions().Where(x => x.Number == postdata.CallerNumber).FirstOrDefault()?.EmailAddress;
                            awm.message = "CALLSTATE";
                            awm.status = "HANGUP";
                            awm.hangupReason = "TRANSFER";
                            awm.LineNumber = "3634";
                            string serializedData = JsonConvert.SerializeObject(awm);

                            Serilog.Log.Information(serializedData);

                            _messageHubContext.Clients.All.SendAsync("ServerMessage", serializedData);

                            bool isdeleted = CustomerDictionary.Remove(postdata.CallerNumber);
                            LogHelper.Log("Kayıt silindi mi => " + isdeleted.ToString());
                            LogHelper.Log($"MOBILE {ac.CallID} callid {postdata.CallerNumber} numara {postdata.DestinationNumber} numaralı dahiliye ile görüştü. Telefon mobile istemci tarafından kapatıldı.Durumu = HANGUP-Normal , Yön = Internal");
                            // Once its record is removed the call is closed, and the checks below,
                            // which all read the record, have nothing left to do.
                            if (isdeleted)
                                return;
                        }
                    }

                    if (ac.Status == ConnectionStatus.Dialing && ac.DN != null && ac.InternalParty != null && postdata.isMobile && ac.ExternalParty == postdata.CallerNumber
                        && ac.InternalParty.Number == postdata.DestinationNumber && ac.DN.Number == postdata.DestinationNumber && !postdata.IsConnected)
                    {
                        // A mobile Dialing leg where the destination is both internal party and DN
                        // marks the record connected and reports ACTIVE. The record stays.
                        postdata.IsConnected = true;
                        postdata.isMobile = true;

                        SocketMessage awm = new SocketMessage();

                        awm.callerNumber = postdata.CallerNumber;
                        awm.callId = postdata.CallID;
                        awm.destinationNumber = postdata.DestinationNumber;
                        awm.extensionId = postdata.CallerNumber;
                        awm.extensionMailAddress = PhoneSystem.Root.GetExtensions().Where(x => x.Number == postdata.CallerNumber).FirstOrDefault()?.EmailAddress;
                        awm.message = "CALLSTATE";
                        awm.status = "ACTIVE";
                        awm.LineNumber = "3605";
                        string serializedData = JsonConvert.SerializeObject(awm);

                        Serilog.Log.Information(serializedData);

                        _messageHubContext.Clients.All.SendAsync("ServerMessage", serializedData);

                        LogHelper.Log($"MOBILE {ac.CallID} callid {postdata.CallerNumber} numara {postdata.DestinationNumber} numaralı dahiliye connected oldu. (Mobile Internal) Durumu = Connected/Active , Yön = Internal");
                    }

                    if (ac.Status == ConnectionStatus.Connected && ac.DN != null && ac.InternalParty != null && postdata.isMobile && ac.ExternalParty == postdata.CallerNumber
                        && ac.InternalParty.Number == postdata.TransferedNumber && ac.DN.Number == postdata.DestinationNumber && !postdata.isInboundAttendedTransfer)
                    {
                        // Connected mobile leg handed to the transfer target (internal party)
                        // while the DN is still the destination. The record is marked transferred,
                        // and an ACTIVE message names the transfer target as destination. Records
                        // in an inbound attended transfer are excluded.
                        postdata.isTransferred = true;

                        SocketMessage awm = new SocketMessage();

                        awm.callerNumber = postdata.CallerNumber;
                        awm.callId = postdata.CallID;
                        awm.destinationNumber = postdata.TransferedNumber;
                        // For inbound records the message is addressed to the destination
                        // extension, and for any other type to the caller.
                        awm.extensionId = postdata.CallType == CallType.Inbound ? postdata.DestinationNumber : postdata.CallerNumber;
                        awm.extensionMailAddress = PhoneSystem.Root.GetExtensions().Where(x => x.Number == (postdata.CallType == CallType.Inbound ? postdata.DestinationNumber : postdata.CallerNumber)).FirstOrDefault()?.EmailAddress;
                        awm.message = "CALLSTATE";
                        awm.status = "ACTIVE";
                        awm.LineNumber = "3984";
                        string serializedData = JsonConvert.SerializeObject(awm);

                        Serilog.Log.Information(serializedData);

                        _messageHubContext.Clients.All.SendAsync("ServerMessage", serializedData);

                        LogHelper.Log($"MOBILE {ac.CallID} callid {postdata.CallerNumber} numara {postdata.TransferedNumber} numaralı dahiliye connected oldu.(Blind Transfer Connected -- Mobile App Transfer to Other) Durumu = Connected/Active , Yön = Internal");
                    }

                    if (ac.Status == ConnectionStatus.Connected && ac.DN != null && ac.InternalParty != null && postdata.isMobile && ac.ExternalParty == postdata.TransfererNumber
                        && ac.InternalParty.Number == postdata.TransferedNumber && ac.DN.Number == postdata.DestinationNumber)
                    {
                        // Connected mobile leg between the transferer (external party) and the
                        // transfer target (internal party) on the destination's DN. It sends a
                        // TRANSFER hangup with updateNumber set to the caller and removes nothing.
                        SocketMessage awm = new SocketMessage();

                        awm.callerNumber = postdata.CallerNumber;
                        awm.callId = postdata.CallID;
                        awm.destinationNumber = postdata.DestinationNumber;
                        awm.extensionId = postdata.CallerNumber;
                        awm.extensionMailAddress = PhoneSystem.Root.GetExtensions().Where(x => x.Number == postdata.CallerNumber).FirstOrDefault()?.EmailAddress;
                        awm.message = "CALLSTATE";
                        awm.status = "HANGUP";
                        awm.hangupReason = "TRANSFER";
                        awm.updateNumber = postdata.CallerNumber;
                        awm.LineNumber = "3666";
                        string serializedData = JsonConvert.SerializeObject(awm);

                        Serilog.Log.Information(serializedData);

                        _messageHubContext.Clients.All.SendAsync("ServerMessage", serializedData);

                        LogHelper.Log($"{postdata.DestinationNumber} numara {postdata.CallerNumber} numarasını {postdata.TransferedNumber} dahilisine (Attended Transfer) aktardır. ( MOBİLE INTERNAL BLIND TRANSFER COMPLETED (HANGUP-TRANSFER) ) Durumu = Hangup-Normal , Yön = Internal");
                    }

                    if (ac.Status == ConnectionStatus.Connected && ac.DN != null && ac.InternalParty == null && postdata.isMobile && ac.ExternalParty == postdata.DestinationNumber
                        && postdata.isInternalAttendedTransfer && ac.DN.Number == postdata.TransfererNumber)
                    {
                        // Internal attended transfer on a mobile record: a connected leg with no
                        // internal party, the destination as external party and the transferer on
                        // the DN. It sends the same TRANSFER message shape as the check above with
                        // its own tag, and keeps the record.
                        SocketMessage awm = new SocketMessage();

                        awm.callerNumber = postdata.CallerNumber;
                        awm.callId = postdata.CallID;
                        awm.destinationNumber = postdata.DestinationNumber;
                        awm.extensionId = postdata.CallerNumber;
                        awm.extensionMailAddress = PhoneSystem.Root.GetExtensions().Where(x => x.Number == postdata.CallerNumber).FirstOrDefault()?.EmailAddress;
                        awm.message = "CALLSTATE";
                        awm.status = "HANGUP";
                        awm.hangupReason = "TRANSFER";
                        awm.updateNumber = postdata.CallerNumber;
                        awm.LineNumber = "3703";
                        string serializedData = JsonConvert.SerializeObject(awm);

                        Serilog.Log.Information(serializedData);

                        _messageHubContext.Clients.All.SendAsync("ServerMessage", serializedData);

                        LogHelper.Log($"{postdata.DestinationNumber} numara {postdata.CallerNumber} numarasını {postdata.TransferedNumber} dahilisine (Attended Transfer) aktardır. MOBİLE INTERNAL attended TRANSFER COMPLETED (HANGUP-TRANSFER)  Durumu = Hangup-Normal , Yön = Internal");
                    }

                    if (ac.Status == ConnectionStatus.Connected && ac.DN != null && ac.InternalParty != null && postdata.isMobile && ac.ExternalParty == postdata.TransfererNumber
                        && ac.InternalParty.Number == postdata.TransfererNumber && ac.DN.Number == postdata.TransferedNumber && postdata.IsConnected
                        && !postdata.isInternalAttendedTransfer && !postdata.isInboundAttendedTransfer)
                    {
                        // The transferer is on both the external and the internal side with the
                        // target on the DN, for a connected mobile record outside attended
                        // transfers. IsConnected is cleared, a NORMAL hangup speaks for the
                        // transferer, and the record is removed by CallerNumber.
                        postdata.IsConnected = false;

                        SocketMessage awm = new SocketMessage();

                        awm.callerNumber = postdata.TransfererNumber;
                        awm.callId = postdata.CallID;
                        awm.destinationNumber = postdata.TransferedNumber;
                        awm.extensionId = postdata.TransfererNumber;
                        awm.extensionMailAddress = PhoneSystem.Root.GetExtensions().Where(x => x.Number == postdata.TransfererNumber).FirstOrDefault()?.EmailAddress;
                        awm.message = "CALLSTATE";
                        awm.status = "HANGUP";
                        awm.hangupReason = "NORMAL";
                        awm.LineNumber = "3741";
                        string serializedData = JsonConvert.SerializeObject(awm);

                        Serilog.Log.Information(serializedData);

                        _messageHubContext.Clients.All.SendAsync("ServerMessage", serializedData);

                        bool isdeleted = CustomerDictionary.Remove(postdata.CallerNumber);
                        LogHelper.Log("Kayıt silindi mi => " + isdeleted.ToString());
                        LogHelper.Log($"MOBILE {ac.CallID} callid {postdata.CallerNumber} numara {postdata.DestinationNumber} (MOBİLE INTERNAL BLIND TRANSFER CALL FINISHED) numaralı dahiliye ile görüştü. Telefon mobile istemci tarafından kapatıldı.Durumu = HANGUP-Normal , Yön = Internal");
                    }

                    if (ac.Status == ConnectionStatus.Connected && ac.DN != null && ac.InternalParty != null && postdata.isMobile && !String.IsNullOrEmpty(postdata.TransferedNumber)
                        && ac.ExternalParty == postdata.CallerNumber && ac.InternalParty.Number == postdata.CallerNumber && ac.DN.Number == postdata.TransferedNumber
                        && !postdata.isInternalAttendedTransfer && !postdata.isInboundAttendedTransfer)
                    {
                        // The caller is on both sides with the transfer target on the DN. The
                        // NORMAL hangup names the target as destination and TransfererNumber as
                        // the addressed extension, then the record is removed by CallerNumber.
                        SocketMessage awm = new SocketMessage();

                        awm.callerNumber = postdata.CallerNumber;
                        awm.callId = postdata.CallID;
                        awm.destinationNumber = postdata.TransferedNumber;
                        awm.extensionId = postdata.TransfererNumber;
                        awm.extensionMailAddress = PhoneSystem.Root.GetExtensions().Where(x => x.Number == postdata.CallerNumber).FirstOrDefault()?.EmailAddress;
                        awm.message = "CALLSTATE";
                        awm.status = "HANGUP";
                        awm.hangupReason = "NORMAL";
                        awm.LineNumber = "3777";
                        string serializedData = JsonConvert.SerializeObject(awm);

                        Serilog.Log.Information(serializedData);

                        _messageHubContext.Clients.All.SendAsync("ServerMessage", serializedData);

                        bool isdeleted = CustomerDictionary.Remove(postdata.CallerNumber);
                        LogHelper.Log("Kayıt silindi mi => " + isdeleted.ToString());
                        LogHelper.Log($"MOBILE {ac.CallID} callid {postdata.CallerNumber} numara {postdata.DestinationNumber} numaralı dahiliye ile görüştü. (MOBİLE INTERNAL BLIND TRANSFER CALL FINISHED (Transfer edilen Kapattı ve Aktarmayı Yapan Mobile Client)) Telefon mobile istemci tarafından kapatıldı.Durumu = HANGUP-Normal , Yön = Internal");
                    }

                    if (ac.Status == ConnectionStatus.Dialing && ac.DN != null && ac.InternalParty != null && postdata.isMobile && ac.ExternalParty == postdata.TransfererNumber
                        && ac.InternalParty.Number == postdata.TransferedNumber && ac.DN.Number == postdata.TransferedNumber && !postdata.IsConnected)
                    {
                        // Dialing mobile leg from the transferer to the target. The record becomes
                        // connected and an ACTIVE message is sent for the original caller and
                        // destination.
                        postdata.IsConnected = true;

                        SocketMessage awm = new SocketMessage();

                        awm.callerNumber = postdata.CallerNumber;
                        awm.callId = postdata.CallID;
                        awm.destinationNumber = postdata.DestinationNumber;
                        awm.extensionId = postdata.CallerNumber;
                        awm.extensionMailAddress = PhoneSystem.Root.GetExtensions().Where(x => x.Number == postdata.CallerNumber).FirstOrDefault()?.EmailAddress;
                        awm.message = "CALLSTATE";
                        awm.status = "ACTIVE";
                        awm.LineNumber = "3811";
                        string serializedData = JsonConvert.SerializeObject(awm);

                        Serilog.Log.Information(serializedData);

                        _messageHubContext.Clients.All.SendAsync("ServerMessage", serializedData);

                        LogHelper.Log($"MOBILE {ac.CallID} callid {postdata.CallerNumber} numara {postdata.DestinationNumber} numaralı dahiliye connected oldu. (Mobile Internal Transfer) Durumu = Connected/Active , Yön = Internal");
                    }

                    // Last chain of the handler: this if and its else-ifs pick at most one more
                    // case. A connected inbound mobile leg from the caller to the destination with
                    // an external-line internal party sends a HANGUP and leaves the record in
                    // place.
                    if (ac.Status == ConnectionStatus.Connected && ac.DN != null && ac.InternalParty != null && postdata.isMobile && postdata.CallType == CallType.Inbound
                        && ac.ExternalParty == postdata.CallerNumber && ac.InternalParty.ToString().Contains("externalline") && ac.DN.Number == postdata.DestinationNumber)
                    {
                        SocketMessage awm = new SocketMessage();

                        awm.callerNumber = postdata.CallerNumber;
                        awm.callId = postdata.CallID;
                        awm.destinationNumber = postdata.DestinationNumber;
                        awm.extensionId = postdata.DestinationNumber;
                        awm.extensionMailAddress = PhoneSystem.Root.GetExtensions().Where(x => x.Number == postdata.DestinationNumber).FirstOrDefault()?.EmailAddress;
                        awm.message = "CALLSTATE";
                        awm.status = "HANGUP";
                        // isTransferred chooses TRANSFER with updateNumber set to the caller;
                        // otherwise the reason is NORMAL and updateNumber is null.
                        awm.hangupReason = postdata.isTransferred ? "TRANSFER" : "NORMAL";
                        awm.updateNumber = postdata.isTransferred ? postdata.CallerNumber : null;
                        awm.LineNumber = "3843";
                        string serializedData = JsonConvert.SerializeObject(awm);

                        Serilog.Log.Information(serializedData);

                        _messageHubContext.Clients.All.SendAsync("ServerMessage", serializedData);

                        LogHelper.Log($"{postdata.DestinationNumber} numara {postdata.CallerNumber} numarasını {postdata.TransferedNumber} dahilisine (Blind Transfer) aktardır. ( MOBİLE INTERNAL BLIND TRANSFER COMPLETED (HANGUP-TRANSFER) ) Durumu = Hangup-Normal , Yön = Inbound");
                    }

                    else if (ac.Status == ConnectionStatus.Dialing && ac.DN != null && ac.InternalParty != null && postdata.isMobile
                            && ac.ExternalParty == postdata.CallerNumber && ac.InternalParty.Number == postdata.CallerNumber
                            && ac.DN.Number == postdata.DestinationNumber && !postdata.IsConnected)
                    {
                        // Mobile Dialing leg where the caller is both external and internal party
                        // and the destination is on the DN, before any connection. It sends
                        // NO_ANSWER_OR_BUSY_MOBILE and removes the record by CallerNumber.
                        SocketMessage awm = new SocketMessage();

                        awm.callerNumber = postdata.CallerNumber;
                        awm.callId = postdata.CallID;
                        awm.destinationNumber = postdata.DestinationNumber;
                        awm.extensionId = postdata.CallerNumber;
                        awm.extensionMailAddress = PhoneSystem.Root.GetExtensions().Where(x => x.Number == postdata.CallerNumber).FirstOrDefault()?.EmailAddress;
                        awm.message = "CALLSTATE";
                        awm.status = "HANGUP";
                        awm.hangupReason = "NO_ANSWER_OR_BUSY_MOBILE";
                        awm.LineNumber = "3880";
                        string serializedData = JsonConvert.SerializeObject(awm);

                        Serilog.Log.Information(serializedData);

                        _messageHubContext.Clients.All.SendAsync("ServerMessage", serializedData);

                        bool isdeleted = CustomerDictionary.Remove(postdata.CallerNumber);
                        LogHelper.Log("Kayıt silindi mi => " + isdeleted.ToString());

                        LogHelper.Log($"{ac.CallID} callid {postdata.CallerNumber} numara {postdata.DestinationNumber} numaralı dahiliyeye bağlanamadı. Durumu = FAIL , Yön = Internal");
                    }

                    else if (ac.Status == ConnectionStatus.Dialing && ac.InternalParty != null && ac.InternalParty.ToString().Contains("extension")
                            && ac.InternalParty.Number == postdata.CallerNumber && ac.DialedNumber == postdata.DestinationNumber &&
                            ac.DN.ToString().Contains("externalline")
                            && !postdata.isMakeCall)
                    {

                        // Outbound Dialing leg from the caller's extension on an external-line DN
                        // whose dialed number is the destination, for records not flagged
                        // isMakeCall. The record and every CustomerDictionary entry are written to
                        // the log first; this dump changes no state.
                        LogHelper.Log(postdata.ToString());

                        foreach (var data in CustomerDictionary)
                        {
                            LogHelper.Log(data.Key + " " + data.Value.CallerNumber + " " + data.Value.DestinationNumber);
                        }


                        LogHelper.Log(postdata.CallerNumber + " numara " + postdata.DestinationNumber + " numarasını arada ancak cevap vermedi. Durumu = CallRejected, Yön = Outbound");

                        SocketMessage awm = new SocketMessage();

                        awm.callerNumber = postdata.CallerNumber;
                        awm.callId = postdata.CallID;
                        awm.destinationNumber = postdata.DestinationNumber;
                        awm.extensionId = postdata.CallerNumber;
                        awm.extensionMailAddress = PhoneSystem.Root.GetExtensions().Where(x => x.Number == postdata.CallerNumber).FirstOrDefault()?.EmailAddress;
                        awm.message = "CALLSTATE";
                        awm.status = "HANGUP";
                        awm.hangupReason = "BUSY_OR_NO_ANSWER";
                        awm.LineNumber = "3972";
                        string serializedData = JsonConvert.SerializeObject(awm);

                        Serilog.Log.Information(serializedData);

                        _messageHubContext.Clients.All.SendAsync("ServerMessage", serializedData);
                        // Removal by DestinationNumber, the key outbound records are looked up
                        // under.
                        bool isdeleted = CustomerDictionary.Remove(postdata.DestinationNumber);
                        LogHelper.Log("Kayıt silindi mi => " + isdeleted.ToString());
                    }
                    else if (ac.Status == ConnectionStatus.Dialing && ac.DN != null && ac.DN.ToString().Contains("externalline")
                                && ac.DialedNumber == postdata.DestinationNumber && ac.ExternalParty == postdata.DestinationNumber && int.Parse(postdata.CallID) == ac.CallID && postdata.CallType == CallType.Outbound)
                    {

                        // Outbound Dialing leg on an external-line DN where the dialed number and
                        // the external party are both the destination and the call id matches; it
                        // is reported as CANCELLED. The inner try logs an exception from this case
                        // by itself, in the same form the outer catch uses.
                        try
                        {
                            LogHelper.Log(postdata.CallerNumber + " numara " + postdata.DestinationNumber + " numarasını arada ancak çağrıyı karşı taraf açmadan kapattı. Durumu = Cancelled by Caller, Yön = Outbound");
                            SocketMessage awm = new SocketMessage();

                            awm.callerNumber = postdata.CallerNumber;
                            awm.callId = postdata.CallID;
                            awm.destinationNumber = postdata.DestinationNumber;
                            awm.extensionId = postdata.CallerNumber;
                            awm.extensionMailAddress = PhoneSystem.Root.GetExtensions().Where(x => x.Number == postdata.CallerNumber).FirstOrDefault()?.EmailAddress;
                            awm.message = "CALLSTATE";
                            awm.status = "HANGUP";
                            awm.hangupReason = "CANCELLED";
                            awm.LineNumber = "4013";
                            string serializedData = JsonConvert.SerializeObject(awm);

                            Serilog.Log.Information(serializedData);

                            _messageHubContext.Clients.All.SendAsync("ServerMessage", serializedData);
                            bool isdeleted = CustomerDictionary.Remove(postdata.DestinationNumber);
                            LogHelper.Log("Kayıt silindi mi => " + isdeleted.ToString());
                        }
                        catch (Exception ex)
                        {
                            Serilog.Log.Error(ex.ToString());
                        }

                    }
                }
                catch (Exception ex)
                {
                    // Catches anything thrown inside the outer try, logs the full exception text
                    // and lets the handler return, so an exception from the chains does not
                    // propagate to the caller. Messages already sent and records already removed
                    // stay as they are.
                    Serilog.Log.Error(ex.ToString());
                }
            }
        }
    }
}
