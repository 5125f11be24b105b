using static O365Service.Tests.ServiceFixture;

namespace O365Service.Tests;

/// <summary>Calls that CallChecker.Check follows by polling the PBX's live connections every second.</summary>
[Collection("service")]
public class CallPollingTests
{
    /// <summary>
    /// The inbound number shared by most scenarios; the two ring-group calls use numbers of their
    /// own so their legs differ.
    /// </summary>
    private const string Caller = "05551112233";
    private readonly ServiceFixture _service;

    public CallPollingTests(ServiceFixture service)
    {
        _service = service;
    }

    [Fact]
    public async Task InboundCall_RingsThenIsActiveWhenItsLegFinishes_ThenHangsUpNormal()
    {
        // The hub is disposed by await using when the test returns, so each test listens on a
        // connection of its own.
        await _service.EnsureRunning();
        await using var hub = await _service.ConnectHub();

        // Each leg carries the PBX event, a leg ID and the call ID, here 1001, then a DN and a
        // status. In the stub's ConnectionStatus, Established and Connected are one value, so
        // these two legs differ by DN, not by status.
        await _service.Pbx(
            Leg("Inserted", 101, 1001, "externalline.10000", "Connected", Caller, "extension.101"),
            Leg("Inserted", 102, 1001, "extension.101", "Established", Caller, "externalline.10000"));
        var ringing = hub.Expect(1001, "RINGING");
        // The tuple form reports every one of the five fields when any of them mismatches.
        Assert.Equal(("Inbound", Caller, "101", "101@pbx.example", "127.0.0.1"),
            ((string)ringing["direction"], (string)ringing["callerNumber"], (string)ringing["destinationNumber"], (string)ringing["extensionMailAddress"], (string)ringing["pbxUrl"]));

        // Extension 101's leg turning Finished while the external line's leg stays is the answer,
        // expected as ACTIVE.
        await _service.Pbx(Leg("Updated", 102, 1001, "extension.101", "Finished", Caller, "externalline.10000"));
        Assert.Equal("101", (string)hub.Expect(1001, "ACTIVE")["destinationNumber"]);

        // Both legs go in one batch after the answer, so the reason is NORMAL; the next test's
        // calls, never answered, end with NO_ANSWER.
        await _service.Pbx(
            Leg("Deleted", 102, 1001, "extension.101", "Finished", Caller, "externalline.10000"),
            Leg("Deleted", 101, 1001, "externalline.10000", "Connected", Caller, "extension.101"));
        Assert.Equal("NORMAL", (string)hub.Expect(1001, "HANGUP")["hangupReason"]);
    }

    [Fact]
    public async Task UnansweredCall_HangsUpNoAnswer_AndAnInternalCallIsReportedForItsCaller()
    {
        await _service.EnsureRunning();
        await using var hub = await _service.ConnectHub();

        // Call 1011 has only a leg at extension 102 whose other fields name 101. It is expected as
        // Internal, with extensionId and mail address taken from the caller 101 rather than the
        // destination 102.
        await _service.Pbx(
            Leg("Inserted", 111, 1011, "extension.102", "Established", "101", "extension.101"),
            Leg("Inserted", 112, 1012, "extension.103", "Established", Caller, "externalline.10000"));
        var internalCall = hub.Expect(1011, "RINGING");
        Assert.Equal(("Internal", "101", "102", "101", "101@pbx.example"),
            ((string)internalCall["direction"], (string)internalCall["callerNumber"], (string)internalCall["destinationNumber"], (string)internalCall["extensionId"], (string)internalCall["extensionMailAddress"]));
        hub.Expect(1012, "RINGING");

        // Neither leg ever turns Finished, so both calls end unanswered and each is expected to
        // hang up with NO_ANSWER.
        await _service.Pbx(
            Leg("Deleted", 111, 1011, "extension.102", "Established", "101", "extension.101"),
            Leg("Deleted", 112, 1012, "extension.103", "Established", Caller, "externalline.10000"));
        Assert.Equal("NO_ANSWER", (string)hub.Expect(1011, "HANGUP")["hangupReason"]);
        Assert.Equal("NO_ANSWER", (string)hub.Expect(1012, "HANGUP")["hangupReason"]);
    }

    [Fact]
    public async Task RingGroupCall_RingsEachMember_AndTheAnswerHangsUpTheOthers()
    {
        await _service.EnsureRunning();
        await using var hub = await _service.ConnectHub();

        // Member legs name the group through originatedBy instead of a positional party, and each
        // member is expected to ring with its own destination number, 101 then 102.
        await _service.Pbx(
            Leg("Inserted", 121, 1021, "externalline.10000", "Connected", Caller, "ringgroup.700"),
            Leg("Inserted", 122, 1021, "extension.101", "Established", Caller, originatedBy: "ringgroup.700"),
            Leg("Inserted", 123, 1021, "extension.102", "Established", Caller, originatedBy: "ringgroup.700"));
        Assert.Equal("101", (string)hub.Expect(1021, "RINGING")["destinationNumber"]);
        Assert.Equal("102", (string)hub.Expect(1021, "RINGING")["destinationNumber"]);

        // 102 answers by turning Finished in the same batch that removes 101's leg. So 101 is
        // expected to hang up with NO_ANSWER and 102 to become ACTIVE, each message naming its own
        // member.
        await _service.Pbx(
            Leg("Updated", 123, 1021, "extension.102", "Finished", Caller, originatedBy: "ringgroup.700"),
            Leg("Deleted", 122, 1021, "extension.101", "Established", Caller, originatedBy: "ringgroup.700"));
        var missed = hub.Expect(1021, "HANGUP");
        Assert.Equal(("101", "NO_ANSWER"), ((string)missed["destinationNumber"], (string)missed["hangupReason"]));
        Assert.Equal("102", (string)hub.Expect(1021, "ACTIVE")["destinationNumber"]);

        // Only the answered member is left, so the final hangup names 102 with NORMAL.
        await _service.Pbx(
            Leg("Deleted", 123, 1021, "extension.102", "Finished", Caller, originatedBy: "ringgroup.700"),
            Leg("Deleted", 121, 1021, "externalline.10000", "Connected", Caller, "ringgroup.700"));
        var hangup = hub.Expect(1021, "HANGUP");
        Assert.Equal(("102", "NORMAL"), ((string)hangup["destinationNumber"], (string)hangup["hangupReason"]));
    }

    [Fact]
    public async Task QueueCalls_FollowTheQueuesPollingStrategy()
    {
        await _service.EnsureRunning();
        await using var hub = await _service.ConnectHub();

        // Queue 801 hunts: its member rings as a single destination.
        await _service.Pbx(
            Leg("Inserted", 131, 1031, "externalline.10000", "Connected", Caller, "queue.801"),
            Leg("Inserted", 132, 1031, "queue.801", "Finished", Caller, "externalline.10000"),
            Leg("Inserted", 133, 1031, "extension.103", "Established", Caller, "queue.801"));
        // A queue leg that is already Finished sits between the external line's leg and the
        // member's Established leg; only the member is expected to ring.
        var hunted = hub.Expect(1031, "RINGING");
        Assert.Equal(("103", "573"), ((string)hunted["destinationNumber"], (string)hunted["LineNumber"]));

        // Queue 800 rings all: its members are followed as a ring group.
        await _service.Pbx(
            Leg("Inserted", 134, 1032, "externalline.10000", "Connected", Caller, "queue.800"),
            Leg("Inserted", 135, 1032, "queue.800", "Finished", Caller, "externalline.10000"),
            Leg("Inserted", 136, 1032, "extension.101", "Established", Caller, "queue.800"),
            Leg("Inserted", 137, 1032, "extension.102", "Established", Caller, "queue.800"));
        // Two RINGING messages are expected for 1032, one for each member, where hunting queue 801
        // gave one for 1031.
        var first = hub.Expect(1032, "RINGING");
        var second = hub.Expect(1032, "RINGING");
        Assert.Equal(("101", "670", "102", "374"),
            ((string)first["destinationNumber"], (string)first["LineNumber"], (string)second["destinationNumber"], (string)second["LineNumber"]));

        // One batch removes both calls. None of the members answered, so three NO_ANSWER hangups
        // follow: one for 1031 and two for 1032.
        await _service.Pbx(
            Leg("Deleted", 133, 1031, "extension.103", "Established", Caller, "queue.801"),
            Leg("Deleted", 132, 1031, "queue.801", "Finished", Caller, "externalline.10000"),
            Leg("Deleted", 131, 1031, "externalline.10000", "Connected", Caller, "queue.801"),
            Leg("Deleted", 136, 1032, "extension.101", "Established", Caller, "queue.800"),
            Leg("Deleted", 137, 1032, "extension.102", "Established", Caller, "queue.800"),
            Leg("Deleted", 135, 1032, "queue.800", "Finished", Caller, "externalline.10000"),
            Leg("Deleted", 134, 1032, "externalline.10000", "Connected", Caller, "queue.800"));
        Assert.Equal("NO_ANSWER", (string)hub.Expect(1031, "HANGUP")["hangupReason"]);
        Assert.Equal("NO_ANSWER", (string)hub.Expect(1032, "HANGUP")["hangupReason"]);
        Assert.Equal("NO_ANSWER", (string)hub.Expect(1032, "HANGUP")["hangupReason"]);
    }

    [Fact]
    public async Task PickupAndBlindTransfer_MoveTheCallToTheirExtension()
    {
        await _service.EnsureRunning();
        await using var hub = await _service.ConnectHub();

        // Picked up from 103 while it rings at 101.
        await _service.Pbx(
            Leg("Inserted", 141, 1041, "externalline.10000", "Connected", Caller, "extension.101"),
            Leg("Inserted", 142, 1041, "extension.101", "Established", Caller, "externalline.10000"));
        hub.Expect(1041, "RINGING");
        // 101's ringing leg goes, and 103 joins the same call already Finished with "*20*" as its
        // external party; the expected status is ACTIVE_PICKUP at 103, not ACTIVE.
        await _service.Pbx(
            Leg("Deleted", 142, 1041, "extension.101", "Established", Caller, "externalline.10000"),
            Leg("Inserted", 143, 1041, "extension.103", "Finished", "*20*", "externalline.10000"));
        Assert.Equal("103", (string)hub.Expect(1041, "ACTIVE_PICKUP")["destinationNumber"]);

        // Answered at 101, then handed blind to 104.
        await _service.Pbx(
            Leg("Inserted", 144, 1042, "externalline.10000", "Connected", Caller, "extension.101"),
            Leg("Inserted", 145, 1042, "extension.101", "Established", Caller, "externalline.10000"));
        hub.Expect(1042, "RINGING");
        // The call is answered at 101 first, so the move that follows is expected as a TRANSFER
        // hangup of 101.
        await _service.Pbx(Leg("Updated", 145, 1042, "extension.101", "Finished", Caller, "externalline.10000"));
        hub.Expect(1042, "ACTIVE");
        // 101's answered leg goes and 104 rings in its place on the same call. 104 is expected to
        // ring with updateNumber set to the caller and with its own mail address.
        await _service.Pbx(
            Leg("Deleted", 145, 1042, "extension.101", "Finished", Caller, "externalline.10000"),
            Leg("Inserted", 146, 1042, "extension.104", "Established", Caller, "externalline.10000"));
        var transferred = hub.Expect(1042, "HANGUP");
        Assert.Equal(("101", "TRANSFER"), ((string)transferred["destinationNumber"], (string)transferred["hangupReason"]));
        var target = hub.Expect(1042, "RINGING");
        Assert.Equal(("104", Caller, "104@pbx.example"), ((string)target["destinationNumber"], (string)target["updateNumber"], (string)target["extensionMailAddress"]));
        await _service.Pbx(Leg("Updated", 146, 1042, "extension.104", "Finished", Caller, "externalline.10000"));
        Assert.Equal("104", (string)hub.Expect(1042, "ACTIVE")["destinationNumber"]);

        // Both calls end in one batch; 1041 is expected to hang up NORMAL at 103, the extension
        // that picked it up.
        await _service.Pbx(
            Leg("Deleted", 143, 1041, "extension.103", "Finished", "*20*", "externalline.10000"),
            Leg("Deleted", 141, 1041, "externalline.10000", "Connected", Caller, "extension.101"),
            Leg("Deleted", 146, 1042, "extension.104", "Finished", Caller, "externalline.10000"),
            Leg("Deleted", 144, 1042, "externalline.10000", "Connected", Caller, "extension.101"));
        var pickedUp = hub.Expect(1041, "HANGUP");
        Assert.Equal(("103", "NORMAL"), ((string)pickedUp["destinationNumber"], (string)pickedUp["hangupReason"]));
        Assert.Equal("NORMAL", (string)hub.Expect(1042, "HANGUP")["hangupReason"]);
    }

    [Fact]
    public async Task IvrAndSpecialMenuLegs_EndTheRingingWithNoAnswer()
    {
        await _service.EnsureRunning();
        await using var hub = await _service.ConnectHub();

        await _service.Pbx(
            Leg("Inserted", 151, 1051, "extension.101", "Established", Caller, "externalline.10000"),
            Leg("Inserted", 152, 1052, "extension.102", "Established", Caller, "externalline.10000"));
        hub.Expect(1051, "RINGING");
        hub.Expect(1052, "RINGING");

        // The IVR leg is Finished and the special-menu leg is Connected, yet both end the ringing.
        // Each call is expected to hang up with NO_ANSWER, naming the extension that rang, while
        // that extension's leg is still live.
        await _service.Pbx(
            Leg("Inserted", 153, 1051, "ivr.900", "Finished", Caller, "externalline.10000"),
            Leg("Inserted", 154, 1052, "specialmenu.999", "Connected", Caller, "externalline.10000"));
        var ivr = hub.Expect(1051, "HANGUP");
        Assert.Equal(("101", "NO_ANSWER"), ((string)ivr["destinationNumber"], (string)ivr["hangupReason"]));
        var menu = hub.Expect(1052, "HANGUP");
        Assert.Equal(("102", "NO_ANSWER"), ((string)menu["destinationNumber"], (string)menu["hangupReason"]));

        await _service.Pbx(
            Leg("Deleted", 151, 1051, "extension.101", "Established", Caller, "externalline.10000"),
            Leg("Deleted", 153, 1051, "ivr.900", "Finished", Caller, "externalline.10000"),
            Leg("Deleted", 152, 1052, "extension.102", "Established", Caller, "externalline.10000"),
            Leg("Deleted", 154, 1052, "specialmenu.999", "Connected", Caller, "externalline.10000"));
        // After the legs go, nothing more may arrive for 1052 within 2.5 seconds, which spans at
        // least two one-second polls, so the hangup already sent is not repeated.
        Assert.Null(hub.Next(1052, TimeSpan.FromSeconds(2.5)));
    }

    [Fact]
    public async Task ConsultFromAnOutboundCall_RingsAndHangsUp_AndCallsBesideItGoOn()
    {
        await _service.EnsureRunning();
        await using var hub = await _service.ConnectHub();

        // 101 is on an outbound call, which Check does not follow, and consults 102 from it.
        await _service.Pbx(
            Leg("Inserted", 161, 1061, "extension.101", "Dialing", "05559990001", "externalline.10000"),
            Leg("Inserted", 162, 1061, "externalline.10000", "Ringing", "05559990001", "extension.101"),
            Leg("Updated", 162, 1061, "externalline.10000", "Connected", "05559990001", "extension.101"),
            Leg("Inserted", 163, 1062, "extension.102", "Established", "101", "extension.101"),
            Leg("Inserted", 164, 1063, "extension.103", "Established", Caller, "externalline.10000"));
        // The consult 1062 is a leg at 102 with 101 as its external party and rings; 1063 is a
        // plain inbound call beside it. No message for the outbound call 1061 is checked.
        Assert.Equal("102", (string)hub.Expect(1062, "RINGING")["destinationNumber"]);
        Assert.Equal("103", (string)hub.Expect(1063, "RINGING")["destinationNumber"]);

        // The consult ends while the outbound call and the other call live on.
        await _service.Pbx(Leg("Deleted", 163, 1062, "extension.102", "Established", "101", "extension.101"));
        // The consult was never answered, so its reason is NO_ANSWER, though 101's outbound call
        // stays live.
        Assert.Equal("NO_ANSWER", (string)hub.Expect(1062, "HANGUP")["hangupReason"]);

        // The last batch also removes the outbound legs, so no leg inserted in this test stays
        // live.
        await _service.Pbx(
            Leg("Deleted", 164, 1063, "extension.103", "Established", Caller, "externalline.10000"),
            Leg("Deleted", 162, 1061, "externalline.10000", "Connected", "05559990001", "extension.101"),
            Leg("Deleted", 161, 1061, "extension.101", "Dialing", "05559990001", "externalline.10000"));
        Assert.Equal("NO_ANSWER", (string)hub.Expect(1063, "HANGUP")["hangupReason"]);
    }

    [Fact]
    public async Task AttendedTransferWhoseConsultEndsAPassBefore_MovesTheCallToItsTarget()
    {
        await _service.EnsureRunning();
        await using var hub = await _service.ConnectHub();

        // Call 1071 is answered at 103 first, so the later move of the call is reported against an
        // active call.
        await _service.Pbx(
            Leg("Inserted", 171, 1071, "externalline.10000", "Connected", Caller, "extension.103"),
            Leg("Inserted", 172, 1071, "extension.103", "Established", Caller, "externalline.10000"));
        hub.Expect(1071, "RINGING");
        await _service.Pbx(Leg("Updated", 172, 1071, "extension.103", "Finished", Caller, "externalline.10000"));
        hub.Expect(1071, "ACTIVE");

        // 103 consults 104; the consult and 103's leg go, and a pass later the call is at 104.
        await _service.Pbx(
            Leg("Inserted", 173, 1072, "extension.103", "Dialing", "104", "extension.104"),
            Leg("Inserted", 174, 1072, "extension.104", "Established", "103", "extension.103"));
        hub.Expect(1072, "RINGING");
        await _service.Pbx(Leg("Updated", 174, 1072, "extension.104", "Finished", "103", "extension.103"));
        hub.Expect(1072, "ACTIVE");
        // One batch removes the answered consult and 103's leg on 1071, which leaves 1071 with
        // only its external line's leg, and the consult is expected to hang up.
        await _service.Pbx(
            Leg("Deleted", 174, 1072, "extension.104", "Finished", "103", "extension.103"),
            Leg("Deleted", 173, 1072, "extension.103", "Dialing", "104", "extension.104"),
            Leg("Deleted", 172, 1071, "extension.103", "Finished", Caller, "externalline.10000"));
        hub.Expect(1072, "HANGUP");
        // 104's leg joins 1071 already Finished in a later Pbx call. 103 is expected to hang up
        // with TRANSFER, and from this single leg 104 is expected both to ring and to go ACTIVE.
        await _service.Pbx(Leg("Inserted", 175, 1071, "extension.104", "Finished", Caller, "externalline.10000"));
        var left = hub.Expect(1071, "HANGUP");
        Assert.Equal(("103", "TRANSFER"), ((string)left["destinationNumber"], (string)left["hangupReason"]));
        Assert.Equal("104", (string)hub.Expect(1071, "RINGING")["destinationNumber"]);
        Assert.Equal("104", (string)hub.Expect(1071, "ACTIVE")["destinationNumber"]);

        await _service.Pbx(
            Leg("Deleted", 175, 1071, "extension.104", "Finished", Caller, "externalline.10000"),
            Leg("Deleted", 171, 1071, "externalline.10000", "Connected", Caller, "extension.103"));
        Assert.Equal("NORMAL", (string)hub.Expect(1071, "HANGUP")["hangupReason"]);
    }

    [Fact]
    public async Task TwoRingGroupCallsAtOnce_EachMemberRingsOnceAndHangsUpOnce()
    {
        await _service.EnsureRunning();
        await using var hub = await _service.ConnectHub();

        // Two calls to the same ring group with different external numbers. Members 101 and 102
        // belong to 1081, and 103 and 104 to 1082, so each expectation can tell the calls apart.
        await _service.Pbx(
            Leg("Inserted", 181, 1081, "externalline.10000", "Connected", "05550000001", "ringgroup.700"),
            Leg("Inserted", 182, 1081, "extension.101", "Established", "05550000001", originatedBy: "ringgroup.700"),
            Leg("Inserted", 183, 1081, "extension.102", "Established", "05550000001", originatedBy: "ringgroup.700"),
            Leg("Inserted", 184, 1082, "externalline.10000", "Connected", "05550000002", "ringgroup.700"),
            Leg("Inserted", 185, 1082, "extension.103", "Established", "05550000002", originatedBy: "ringgroup.700"),
            Leg("Inserted", 186, 1082, "extension.104", "Established", "05550000002", originatedBy: "ringgroup.700"));
        Assert.Equal("101", (string)hub.Expect(1081, "RINGING")["destinationNumber"]);
        Assert.Equal("102", (string)hub.Expect(1081, "RINGING")["destinationNumber"]);
        Assert.Equal("103", (string)hub.Expect(1082, "RINGING")["destinationNumber"]);
        Assert.Equal("104", (string)hub.Expect(1082, "RINGING")["destinationNumber"]);

        // Only 102's leg turns Finished and 101's leg stays live, yet 101 is expected to hang up
        // with NO_ANSWER once the other member answers.
        await _service.Pbx(Leg("Updated", 183, 1081, "extension.102", "Finished", "05550000001", originatedBy: "ringgroup.700"));
        var missed = hub.Expect(1081, "HANGUP");
        Assert.Equal(("101", "NO_ANSWER"), ((string)missed["destinationNumber"], (string)missed["hangupReason"]));
        Assert.Equal("102", (string)hub.Expect(1081, "ACTIVE")["destinationNumber"]);
        // Nothing more may come for 1081 within 2.5 seconds, two or more polls, so 101's live leg
        // gives no second hangup. 1082, asked with a zero timeout, must give nothing either.
        Assert.Null(hub.Next(1081, TimeSpan.FromSeconds(2.5)));
        Assert.Null(hub.Next(1082, TimeSpan.Zero));

        // A member whose leg goes while the other still rings is hung up at once.
        await _service.Pbx(Leg("Deleted", 185, 1082, "extension.103", "Established", "05550000002", originatedBy: "ringgroup.700"));
        Assert.Equal("103", (string)hub.Expect(1082, "HANGUP")["destinationNumber"]);

        // 1081 was answered at 102, so its hangup is NORMAL; 1082's remaining member 104 never
        // answered and ends with NO_ANSWER.
        await _service.Pbx(
            Leg("Deleted", 182, 1081, "extension.101", "Established", "05550000001", originatedBy: "ringgroup.700"),
            Leg("Deleted", 183, 1081, "extension.102", "Finished", "05550000001", originatedBy: "ringgroup.700"),
            Leg("Deleted", 181, 1081, "externalline.10000", "Connected", "05550000001", "ringgroup.700"),
            Leg("Deleted", 186, 1082, "extension.104", "Established", "05550000002", originatedBy: "ringgroup.700"),
            Leg("Deleted", 184, 1082, "externalline.10000", "Connected", "05550000002", "ringgroup.700"));
        Assert.Equal("NORMAL", (string)hub.Expect(1081, "HANGUP")["hangupReason"]);
        var last = hub.Expect(1082, "HANGUP");
        Assert.Equal(("104", "NO_ANSWER"), ((string)last["destinationNumber"], (string)last["hangupReason"]));
    }

    [Fact]
    public async Task HuntBy3sQueueCall_HangsUpItsFirstMembers_ThenRingsTheNext()
    {
        await _service.EnsureRunning();
        await using var hub = await _service.ConnectHub();
        // The log's length now marks where this test's output starts, so the final [ERR] check
        // reads only what was written after it.
        var logMark = LogText().Length;

        // Queue 802's first three members ring together, each expected as its own RINGING message
        // in member order.
        await _service.Pbx(
            Leg("Inserted", 191, 1091, "externalline.10000", "Connected", Caller, "queue.802"),
            Leg("Inserted", 192, 1091, "queue.802", "Finished", Caller, "externalline.10000"),
            Leg("Inserted", 193, 1091, "extension.101", "Established", Caller, "queue.802"),
            Leg("Inserted", 194, 1091, "extension.102", "Established", Caller, "queue.802"),
            Leg("Inserted", 195, 1091, "extension.103", "Established", Caller, "queue.802"));
        for (var member = 101; member <= 103; member++)
        {
            Assert.Equal(member.ToString(), (string)hub.Expect(1091, "RINGING")["destinationNumber"]);
        }

        // These three legs go unanswered, so each is expected to hang up with NO_ANSWER, again in
        // order from 101 to 103.
        await _service.Pbx(
            Leg("Deleted", 193, 1091, "extension.101", "Established", Caller, "queue.802"),
            Leg("Deleted", 194, 1091, "extension.102", "Established", Caller, "queue.802"),
            Leg("Deleted", 195, 1091, "extension.103", "Established", Caller, "queue.802"));
        for (var member = 101; member <= 103; member++)
        {
            var gone = hub.Expect(1091, "HANGUP");
            Assert.Equal((member.ToString(), "NO_ANSWER"), ((string)gone["destinationNumber"], (string)gone["hangupReason"]));
        }

        // The next member, 104, joins the same call after the first three are gone and is expected
        // to ring as a new destination.
        await _service.Pbx(Leg("Inserted", 196, 1091, "extension.104", "Established", Caller, "queue.802"));
        Assert.Equal("104", (string)hub.Expect(1091, "RINGING")["destinationNumber"]);

        await _service.Pbx(
            Leg("Deleted", 196, 1091, "extension.104", "Established", Caller, "queue.802"),
            Leg("Deleted", 192, 1091, "queue.802", "Finished", Caller, "externalline.10000"),
            Leg("Deleted", 191, 1091, "externalline.10000", "Connected", Caller, "queue.802"));
        Assert.Equal("104", (string)hub.Expect(1091, "HANGUP")["destinationNumber"]);
        Assert.DoesNotContain("[ERR]", LogText()[logMark..]);
    }

    [Fact]
    public async Task PickupOfACallThatTheEventsDoNotFollow_IsActiveWithNoError()
    {
        await _service.EnsureRunning();
        await using var hub = await _service.ConnectHub();
        var logMark = LogText().Length;

        // 104's outbound call gives the events a record of their own.
        await _service.Pbx(
            Leg("Inserted", 301, 1101, "extension.104", "Dialing", "05559990002", "externalline.10000"),
            Leg("Inserted", 302, 1101, "externalline.10000", "Ringing", "05559990002", "extension.104"),
            Leg("Inserted", 303, 1102, "externalline.10000", "Connected", Caller, "extension.101"),
            Leg("Inserted", 304, 1102, "extension.101", "Established", Caller, "externalline.10000"));
        // The outbound call 1101 is expected to ring here as well as the inbound call 1102.
        hub.Expect(1101, "RINGING");
        hub.Expect(1102, "RINGING");
        // This is the same pickup shape as earlier, with another call live beside it; it must give
        // ACTIVE_PICKUP at 103 and log no [ERR].
        await _service.Pbx(
            Leg("Deleted", 304, 1102, "extension.101", "Established", Caller, "externalline.10000"),
            Leg("Inserted", 305, 1102, "extension.103", "Finished", "*20*", "externalline.10000"));
        Assert.Equal("103", (string)hub.Expect(1102, "ACTIVE_PICKUP")["destinationNumber"]);
        Assert.DoesNotContain("[ERR]", LogText()[logMark..]);

        // Only 1102's hangup is expected; 1101's legs are removed in the same batch so that no leg
        // of the test stays live.
        await _service.Pbx(
            Leg("Deleted", 305, 1102, "extension.103", "Finished", "*20*", "externalline.10000"),
            Leg("Deleted", 303, 1102, "externalline.10000", "Connected", Caller, "extension.101"),
            Leg("Deleted", 302, 1101, "externalline.10000", "Ringing", "05559990002", "extension.104"),
            Leg("Deleted", 301, 1101, "extension.104", "Dialing", "05559990002", "externalline.10000"));
        hub.Expect(1102, "HANGUP");
    }

    [Fact]
    public async Task AnsweredCallHandedToARingAllQueue_IsFollowedAsARingGroup()
    {
        await _service.EnsureRunning();
        await using var hub = await _service.ConnectHub();
        var logMark = LogText().Length;

        await _service.Pbx(
            Leg("Inserted", 311, 1111, "externalline.10000", "Connected", Caller, "extension.103"),
            Leg("Inserted", 312, 1111, "extension.103", "Established", Caller, "externalline.10000"));
        hub.Expect(1111, "RINGING");
        await _service.Pbx(Leg("Updated", 312, 1111, "extension.103", "Finished", Caller, "externalline.10000"));
        hub.Expect(1111, "ACTIVE");

        // 103 hands the call to queue 800, which rings all its members.
        await _service.Pbx(
            Leg("Deleted", 312, 1111, "extension.103", "Finished", Caller, "externalline.10000"),
            Leg("Inserted", 313, 1111, "queue.800", "Finished", Caller, "externalline.10000"));
        // 103 is expected to hang up with TRANSFER, as in the blind transfer, though the leg that
        // takes the call is a queue rather than an extension.
        var left = hub.Expect(1111, "HANGUP");
        Assert.Equal(("103", "TRANSFER"), ((string)left["destinationNumber"], (string)left["hangupReason"]));
        await _service.Pbx(
            Leg("Inserted", 314, 1111, "extension.101", "Established", Caller, "queue.800"),
            Leg("Inserted", 315, 1111, "extension.102", "Established", Caller, "queue.800"));
        // Only 102's ringing is looked up, by status and destination; no check is made here on
        // 101's.
        Assert.NotNull(hub.Next(1111, "RINGING", "102"));

        await _service.Pbx(Leg("Updated", 314, 1111, "extension.101", "Finished", Caller, "queue.800"));
        Assert.NotNull(hub.Next(1111, "ACTIVE", "101"));

        await _service.Pbx(
            Leg("Deleted", 315, 1111, "extension.102", "Established", Caller, "queue.800"),
            Leg("Deleted", 314, 1111, "extension.101", "Finished", Caller, "queue.800"),
            Leg("Deleted", 313, 1111, "queue.800", "Finished", Caller, "externalline.10000"),
            Leg("Deleted", 311, 1111, "externalline.10000", "Connected", Caller, "extension.103"));
        // The null-conditional index turns a missing hangup into a failed comparison with null
        // instead of a NullReferenceException.
        Assert.Equal("NORMAL", (string)hub.Next(1111, "HANGUP", "101")?["hangupReason"]);
        Assert.DoesNotContain("[ERR]", LogText()[logMark..]);
    }
}
