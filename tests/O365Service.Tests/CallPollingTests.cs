using static O365Service.Tests.ServiceFixture;

namespace O365Service.Tests;

/// <summary>Calls that CallChecker.Check follows by polling the PBX's live connections every second.</summary>
[Collection("service")]
public class CallPollingTests
{
    private const string Caller = "05551112233";
    private readonly ServiceFixture _service;

    public CallPollingTests(ServiceFixture service)
    {
        _service = service;
    }

    [Fact]
    public async Task InboundCall_RingsThenIsActiveWhenItsLegFinishes_ThenHangsUpNormal()
    {
        await _service.EnsureRunning();
        await using var hub = await _service.ConnectHub();

        await _service.Pbx(
            Leg("Inserted", 101, 1001, "externalline.10000", "Connected", Caller, "extension.101"),
            Leg("Inserted", 102, 1001, "extension.101", "Established", Caller, "externalline.10000"));
        var ringing = hub.Expect(1001, "RINGING");
        Assert.Equal(("Inbound", Caller, "101", "101@pbx.example", "127.0.0.1"),
            ((string)ringing["direction"], (string)ringing["callerNumber"], (string)ringing["destinationNumber"], (string)ringing["extensionMailAddress"], (string)ringing["pbxUrl"]));

        await _service.Pbx(Leg("Updated", 102, 1001, "extension.101", "Finished", Caller, "externalline.10000"));
        Assert.Equal("101", (string)hub.Expect(1001, "ACTIVE")["destinationNumber"]);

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

        await _service.Pbx(
            Leg("Inserted", 111, 1011, "extension.102", "Established", "101", "extension.101"),
            Leg("Inserted", 112, 1012, "extension.103", "Established", Caller, "externalline.10000"));
        var internalCall = hub.Expect(1011, "RINGING");
        Assert.Equal(("Internal", "101", "102", "101", "101@pbx.example"),
            ((string)internalCall["direction"], (string)internalCall["callerNumber"], (string)internalCall["destinationNumber"], (string)internalCall["extensionId"], (string)internalCall["extensionMailAddress"]));
        hub.Expect(1012, "RINGING");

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

        await _service.Pbx(
            Leg("Inserted", 121, 1021, "externalline.10000", "Connected", Caller, "ringgroup.700"),
            Leg("Inserted", 122, 1021, "extension.101", "Established", Caller, originatedBy: "ringgroup.700"),
            Leg("Inserted", 123, 1021, "extension.102", "Established", Caller, originatedBy: "ringgroup.700"));
        Assert.Equal("101", (string)hub.Expect(1021, "RINGING")["destinationNumber"]);
        Assert.Equal("102", (string)hub.Expect(1021, "RINGING")["destinationNumber"]);

        await _service.Pbx(
            Leg("Updated", 123, 1021, "extension.102", "Finished", Caller, originatedBy: "ringgroup.700"),
            Leg("Deleted", 122, 1021, "extension.101", "Established", Caller, originatedBy: "ringgroup.700"));
        var missed = hub.Expect(1021, "HANGUP");
        Assert.Equal(("101", "NO_ANSWER"), ((string)missed["destinationNumber"], (string)missed["hangupReason"]));
        Assert.Equal("102", (string)hub.Expect(1021, "ACTIVE")["destinationNumber"]);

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
        var hunted = hub.Expect(1031, "RINGING");
        Assert.Equal(("103", "573"), ((string)hunted["destinationNumber"], (string)hunted["LineNumber"]));

        // Queue 800 rings all: its members are followed as a ring group.
        await _service.Pbx(
            Leg("Inserted", 134, 1032, "externalline.10000", "Connected", Caller, "queue.800"),
            Leg("Inserted", 135, 1032, "queue.800", "Finished", Caller, "externalline.10000"),
            Leg("Inserted", 136, 1032, "extension.101", "Established", Caller, "queue.800"),
            Leg("Inserted", 137, 1032, "extension.102", "Established", Caller, "queue.800"));
        var first = hub.Expect(1032, "RINGING");
        var second = hub.Expect(1032, "RINGING");
        Assert.Equal(("101", "670", "102", "374"),
            ((string)first["destinationNumber"], (string)first["LineNumber"], (string)second["destinationNumber"], (string)second["LineNumber"]));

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
        await _service.Pbx(
            Leg("Deleted", 142, 1041, "extension.101", "Established", Caller, "externalline.10000"),
            Leg("Inserted", 143, 1041, "extension.103", "Finished", "*20*", "externalline.10000"));
        Assert.Equal("103", (string)hub.Expect(1041, "ACTIVE_PICKUP")["destinationNumber"]);

        // Answered at 101, then handed blind to 104.
        await _service.Pbx(
            Leg("Inserted", 144, 1042, "externalline.10000", "Connected", Caller, "extension.101"),
            Leg("Inserted", 145, 1042, "extension.101", "Established", Caller, "externalline.10000"));
        hub.Expect(1042, "RINGING");
        await _service.Pbx(Leg("Updated", 145, 1042, "extension.101", "Finished", Caller, "externalline.10000"));
        hub.Expect(1042, "ACTIVE");
        await _service.Pbx(
            Leg("Deleted", 145, 1042, "extension.101", "Finished", Caller, "externalline.10000"),
            Leg("Inserted", 146, 1042, "extension.104", "Established", Caller, "externalline.10000"));
        var transferred = hub.Expect(1042, "HANGUP");
        Assert.Equal(("101", "TRANSFER"), ((string)transferred["destinationNumber"], (string)transferred["hangupReason"]));
        var target = hub.Expect(1042, "RINGING");
        Assert.Equal(("104", Caller), ((string)target["destinationNumber"], (string)target["updateNumber"]));
        await _service.Pbx(Leg("Updated", 146, 1042, "extension.104", "Finished", Caller, "externalline.10000"));
        Assert.Equal("104", (string)hub.Expect(1042, "ACTIVE")["destinationNumber"]);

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
        Assert.Null(hub.Next(1052, TimeSpan.FromSeconds(2.5)));
    }
}
