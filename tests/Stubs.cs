/*
 * Test helpers that find a free local port, start a Python script from the stubs folder of the
 * build output with its standard output redirected, and poll a condition until it holds.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace AirPlayReceiver.Tests;

/// <summary>Starts the stand-ins of stubs/ for the tests.</summary>
internal static class Stubs
{
    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        // The listener is stopped so that the process under test can bind the returned port
        // itself.
        listener.Stop();
        return port;
    }

    public static Process Python(params string[] args) => Process.Start(
        new ProcessStartInfo("python3", [Path.Combine(AppContext.BaseDirectory, "stubs", args[0]), .. args[1..]])
        { RedirectStandardOutput = true })!;

    public static void WaitFor(Func<bool> done)
    {
        for (var tries = 0; !done(); tries++)
        {
            // 100 tries of 100 ms each make a limit of about 10 s before the test fails.
            Assert.True(tries < 100, "timed out");
            Thread.Sleep(100);
        }
    }
}
