/*
 * Drives outbound calls through PBX connection events posted by the shared fixture, and checks the
 * call states that the service pushes to a signed-in hub client. Each test makes sure the service
 * is running and connects a hub. It then posts Inserted, Updated and Deleted legs in order and
 * takes each state with Expect, which fails if the next message for that call id has another
 * status. Every test ends by deleting all the legs it inserted. Each test uses its own call ids
 * (2001, 2011, 2021 and so on), so one test's messages never match another test's Expect.
 */
using static O365Service.Tests.ServiceFixture;

namespace O365Service.Tests;

/// <summary>Outbound calls, which CallChecker follows through the PBX's Inserted, Updated and Deleted events.</summary>
[Collection("service")]
public class PbxEventTests
{
    /// <summary>
    /// The external number on every outbound leg unless Dial is given another, as the last test
    /// does.
    /// </summary>
    private const string Called = "05559998877";
    private readonly ServiceFixture _service;

    public PbxEventTests(ServiceFixture service)
    {
        _service = service;
    }

    /// <summary>
    /// Posts both legs of an outbound call in one request: the extension's Dialing leg under id,
    /// then the external line's Ringing leg under id + 1. Cleanup must delete both ids, for example
    /// 201 and 202.
    /// </summary>
    private Task Dial(int id, int callId, string extension, string number = Called) => _service.Pbx(
        Leg("Inserted", id, callId, "extension." + extension, "Dialing", number, "externalline.10000"),
        Leg("Inserted", id + 1, callId, "externalline.10000", "Ringing", number, "extension." + extension));

    [Fact]
    public async Task OutboundCall_RingsWhenItsLineLegIsInserted()
    {
        await _service.EnsureRunning();
        await using var hub = await _service.ConnectHub();

        await Dial(201, 2001, "102");
        // Expect searches messages already queued in the hub client, so a state the service sent
        // before this call is still found.
        var ringing = hub.Expect(2001, "RINGING");
        // An outbound call names the extension as caller and extensionId, and the dialled number
        // as destination.
        Assert.Equal(("Outbound", "102", Called, "102", "102@pbx.example"),
            ((string)ringing["direction"], (string)ringing["callerNumber"], (string)ringing["destinationNumber"], (string)ringing["extensionId"], (string)ringing["extensionMailAddress"]));

        // Cleanup only, in reverse order of insertion; no state is taken for these deletions.
        await _service.Pbx(
            Leg("Deleted", 202, 2001, "externalline.10000", "Ringing", Called, "extension.102"),
            Leg("Deleted", 201, 2001, "extension.102", "Dialing", Called, "externalline.10000"));
    }

    [Fact]
    public async Task OutboundCall_IsActiveOnItsAnswer_AndATransferIsActiveAtItsTarget()
    {
        await _service.EnsureRunning();
        await using var hub = await _service.ConnectHub();

        await Dial(211, 2011, "102");
        hub.Expect(2011, "RINGING");
        // The same line leg (id 212), updated to Connected, makes the call ACTIVE while it is
        // still attributed to 102.
        await _service.Pbx(Leg("Updated", 212, 2011, "externalline.10000", "Connected", Called, "extension.102"));
        Assert.Equal("102", (string)hub.Expect(2011, "ACTIVE")["extensionId"]);

        // A new leg at extension 104 whose attached data has onbehlfof set to 102 rings with the
        // external number as caller and 104 as destination.
        await _service.Pbx(Leg("Inserted", 213, 2011, "extension.104", "Ringing", Called, "extension.102", data: ("onbehlfof", "102")));
        var transferRinging = hub.Expect(2011, "RINGING");
        Assert.Equal((Called, "104"), ((string)transferRinging["callerNumber"], (string)transferRinging["destinationNumber"]));

        // The line leg now joins extension.104 on behalf of extension.102, so the ACTIVE state
        // moves to 104 and its mail address.
        await _service.Pbx(Leg("Updated", 212, 2011, "externalline.10000", "Connected", Called, "extension.104", onBehalfOf: "extension.102"));
        var transferred = hub.Expect(2011, "ACTIVE");
        Assert.Equal(("104", "104@pbx.example"), ((string)transferred["destinationNumber"], (string)transferred["extensionMailAddress"]));

        // Deletes the transfer leg, the line leg and the first dialing leg, so no leg of 2011
        // stays behind.
        await _service.Pbx(
            Leg("Deleted", 213, 2011, "extension.104", "Ringing", Called, "extension.102", data: ("onbehlfof", "102")),
            Leg("Deleted", 212, 2011, "externalline.10000", "Connected", Called, "extension.104", onBehalfOf: "extension.102"),
            Leg("Deleted", 211, 2011, "extension.102", "Dialing", Called, "externalline.10000"));
    }

    [Fact]
    public async Task OutboundCall_HangsUpNormal_AndAPickupThatWinsReportsTheLostRace()
    {
        await _service.EnsureRunning();
        await using var hub = await _service.ConnectHub();

        await Dial(221, 2021, "102");
        hub.Expect(2021, "RINGING");
        await _service.Pbx(Leg("Updated", 222, 2021, "externalline.10000", "Connected", Called, "extension.102"));
        hub.Expect(2021, "ACTIVE");
        // Deleting the connected line leg and then the dialing leg ends the call with reason
        // NORMAL, still naming 102 as caller.
        await _service.Pbx(
            Leg("Deleted", 222, 2021, "externalline.10000", "Connected", Called, "extension.102"),
            Leg("Deleted", 221, 2021, "extension.102", "Dialing", Called, "externalline.10000"));
        var hangup = hub.Expect(2021, "HANGUP");
        Assert.Equal(("NORMAL", "102"), ((string)hangup["hangupReason"], (string)hangup["callerNumber"]));

        await Dial(223, 2022, "101");
        hub.Expect(2022, "RINGING");
        // Extension 103 enters call 2022 with a Connected leg whose external party is the pickup
        // number, and the line leg ringing at 101 is deleted. Expect takes states for one call id
        // in the order they came, so ACTIVE_PICKUP must come before the LOST RACE hangup.
        await _service.Pbx(
            Leg("Inserted", 225, 2022, "extension.103", "Connected", "*20*", "externalline.10000"),
            Leg("Deleted", 224, 2022, "externalline.10000", "Ringing", Called, "extension.101"));
        Assert.Equal("103", (string)hub.Expect(2022, "ACTIVE_PICKUP")["destinationNumber"]);
        Assert.Equal("LOST RACE", (string)hub.Expect(2022, "HANGUP")["hangupReason"]);

        await _service.Pbx(
            Leg("Deleted", 225, 2022, "extension.103", "Connected", "*20*", "externalline.10000"),
            Leg("Deleted", 223, 2022, "extension.101", "Dialing", Called, "externalline.10000"));
    }

    [Fact]
    public async Task OutboundCall_ToANumberOnRecordForAnotherCall_RingsOnceThatRecordIsDropped()
    {
        await _service.EnsureRunning();
        await using var hub = await _service.ConnectHub();
        // The log's current length, so that only text written during this test is searched for
        // errors.
        var logMark = LogText().Length;

        // 104's call is filed under a number that holds "102", and 102's under the number that 103 dials next.
        await Dial(231, 2031, "104", "05551020000");
        hub.Expect(2031, "RINGING");
        await Dial(233, 2032, "102");
        hub.Expect(2032, "RINGING");

        // 103 dials it from an earlier call of its own, which carries no onbehlfof.
        await _service.Pbx(
            Leg("Inserted", 235, 2033, "extension.103", "Dialing", Called, "externalline.10000", data: ("prevCall", "2030")),
            Leg("Inserted", 236, 2033, "externalline.10000", "Ringing", Called, "extension.103"));
        // Call 2033 must ring as 103's own, even though 2032 already rings from 102 to the same
        // number.
        var ringing = hub.Expect(2033, "RINGING");
        Assert.Equal(("103", Called), ((string)ringing["callerNumber"], (string)ringing["destinationNumber"]));
        // No error may be logged while the three overlapping calls are handled.
        Assert.DoesNotContain("[ERR]", LogText()[logMark..]);

        // Removes the legs of all three calls, including 232 and 234, the line legs that Dial
        // added at id + 1.
        await _service.Pbx(
            Leg("Deleted", 236, 2033, "externalline.10000", "Ringing", Called, "extension.103"),
            Leg("Deleted", 235, 2033, "extension.103", "Dialing", Called, "externalline.10000", data: ("prevCall", "2030")),
            Leg("Deleted", 234, 2032, "externalline.10000", "Ringing", Called, "extension.102"),
            Leg("Deleted", 233, 2032, "extension.102", "Dialing", Called, "externalline.10000"),
            Leg("Deleted", 232, 2031, "externalline.10000", "Ringing", "05551020000", "extension.104"),
            Leg("Deleted", 231, 2031, "extension.104", "Dialing", "05551020000", "externalline.10000"));
    }
}
