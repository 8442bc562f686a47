/*
 * Checks AddinUpdater.CheckForUpdates against a loopback HTTP listener whose address is supplied
 * through the MELVITRO_HUB_URL environment variable. One test serves a version string and expects
 * it printed only when it is newer than the add-in assembly's version. The other test points at a
 * port where nothing is listening and expects no console output and a log entry instead.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using MelviTro.Core;

namespace MelviTro.Tests;

public class UpdaterTests
{
    private static int FreeLoopbackPort()
    {
        // Port 0 lets the OS choose a free port. The listener is stopped at once, so the port is
        // free only until something else takes it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task HubVersionIsAnnouncedOnlyWhenNewer(bool newer)
    {
        var current = typeof(AddinUpdater).Assembly.GetName().Version!;
        var served = (newer ? new Version(current.Major, current.Minor + 1, 0, 0) : current).ToString();
        var port = FreeLoopbackPort();
        using var hub = new HttpListener();
        hub.Prefixes.Add($"http://127.0.0.1:{port}/addin/version/");
        hub.Start();
        var serving = Task.Run(async () =>
        {
            var context = await hub.GetContextAsync();
            context.Response.OutputStream.Write(Encoding.UTF8.GetBytes(served));
            context.Response.Close();
        });
        Environment.SetEnvironmentVariable("MELVITRO_HUB_URL", $"http://127.0.0.1:{port}/");

        var output = TestSupport.CaptureConsole(AddinUpdater.CheckForUpdates);

        // Waits until the single request has been answered; if no request arrives within five
        // seconds, WaitAsync throws TimeoutException.
        await serving.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Equal(newer, output.Contains(served));
    }

    [Fact]
    public void UnreachableHubIsLoggedAndTheCommandGoesOn()
    {
        // The URL is set before the check, and the environment variable outlives this test, so
        // each test sets its own value.
        Environment.SetEnvironmentVariable("MELVITRO_HUB_URL", $"http://127.0.0.1:{FreeLoopbackPort()}");
        var output = "";

        var log = TestSupport.ReadLogAfter(() => output = TestSupport.CaptureConsole(AddinUpdater.CheckForUpdates));

        Assert.Equal("", output);
        Assert.Contains("Kontrola aktualizací na hubu", log);
    }
}
