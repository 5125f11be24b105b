/*
 * Checks how the service starts and how its periodic checks behave, against the shared fixture.
 * The version test runs the built dll as a separate dotnet process. The other tests call Program's
 * static members directly. They stop or restart the host through the fixture and read results from
 * Program's fields or from the console output written since an OutputMark. The port and expiry
 * tests reset Program.isServiceRestarting first, so a true value afterwards can only come from the
 * check itself.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using O365SyncService;
using static O365Service.Tests.ServiceFixture;

namespace O365Service.Tests;

[Collection("service")]
public class StartAndChecksTests
{
    private readonly ServiceFixture _service;

    public StartAndChecksTests(ServiceFixture service)
    {
        _service = service;
    }

    [Fact]
    public void Version_PrintsTheFileVersionAndEnds()
    {
        var dll = Path.Combine(AppContext.BaseDirectory, "O365Service.dll");
        // Standard output is redirected and read to the end before the wait, and WaitForExit gives
        // false if the process has not ended within 30 seconds.
        using var process = Process.Start(new ProcessStartInfo("dotnet") { ArgumentList = { dll, "--version" }, RedirectStandardOutput = true });
        var output = process.StandardOutput.ReadToEnd();
        Assert.True(process.WaitForExit(30000));
        // The expected text uses the file version of the same dll that was run.
        Assert.Contains("File version : " + FileVersionInfo.GetVersionInfo(dll).FileVersion, output);
    }

    [Fact]
    public async Task Start_ConnectsToThePbxReadsItsParameters_AndLeavesCallsAlreadyDialingAlone()
    {
        await _service.EnsureRunning();
        // Call 3001 is posted before the restart; after the restart the test expects no state for
        // it, while 3002, first posted afterwards, rings.
        await _service.Pbx(Leg("Inserted", 301, 3001, "extension.101", "Dialing", "104", "extension.104"));

        await _service.Restart();
        Assert.True(Program._phoneSystem.Connected);
        // Values the service holds after start; here all of them point to the local machine or the
        // fixture's pickup number.
        Assert.Equal(("127.0.0.1", "*20*", "127.0.0.1"), (Program.PBXFQDN, Program.PBXPICKUPNUMBER, Program.externalIpAddress));

        await using var hub = await _service.ConnectHub();
        await _service.Pbx(
            Leg("Updated", 301, 3001, "extension.101", "Established", "104", "extension.104"),
            Leg("Inserted", 302, 3002, "extension.102", "Established", "103", "extension.103"));
        hub.Expect(3002, "RINGING");
        // Null after two seconds means the service sent nothing for 3001, even though it was
        // updated.
        Assert.Null(hub.Next(3001, TimeSpan.FromSeconds(2)));

        await _service.Pbx(
            Leg("Deleted", 301, 3001, "extension.101", "Established", "104", "extension.104"),
            Leg("Deleted", 302, 3002, "extension.102", "Established", "103", "extension.103"));
        hub.Expect(3002, "HANGUP");
    }

    [Fact]
    public async Task PortCheck_IsHealthyWhileTheServiceListens_AndRestartsItOtherwise()
    {
        await _service.EnsureRunning();
        var mark = _service.OutputMark;
        await Program.HealthyPortCheck();
        Assert.Contains("Port status : Healthy", _service.OutputSince(mark));

        await Program.host.StopAsync();
        await _service.Service.WaitAsync(TimeSpan.FromSeconds(30));
        // Cleared so that the assertion at the end shows only what this port check set.
        Program.isServiceRestarting = false;
        mark = _service.OutputMark;
        // Another port whose number starts with 443 does not count.
        using var other = new TcpListener(IPAddress.Loopback, 4433);
        other.Start();
        await Program.HealthyPortCheck();
        Assert.Contains("Port status : unHealthy", _service.OutputSince(mark));
        Assert.True(Program.isServiceRestarting);
    }

    [Fact]
    public async Task ExpiryChecks_StopTheServiceOnTheRefusedLicence_StartTheUpdater_AndRestartOnAnUnverifiedCertificate()
    {
        await _service.EnsureRunning();
        Program.isServiceRestarting = false;
        var mark = _service.OutputMark;

        // ExpiryChecks ends the service, so the test waits up to 30 seconds for the Service task
        // before it reads the output.
        await Program.ExpiryChecks();
        await _service.Service.WaitAsync(TimeSpan.FromSeconds(30));

        var output = _service.OutputSince(mark);
        Assert.Contains("Update is starting...", output);
        Assert.Contains("Cert is valid ? : False", output);
        Assert.True(Program.isServiceRestarting);
    }
}
