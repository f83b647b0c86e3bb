/*
 * Tests Core against an executable that sits beside it, giving each test its own temporary
 * directory. Events from the core are queued in a BlockingCollection, and Next waits up to 10 s
 * for one. AIRPLAY_CORE_SESSION names a file whose lines come back as events. AIRPLAY_CORE_LOG
 * names a file that receives each command as a JSON line. The test covering stop reports uses
 * neither variable and checks which kind of ending produces a "stopped" event.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;

namespace AirPlayReceiver.Tests;

/// <summary>Core with the stand-in stubs/airplay-core.exe beside it.</summary>
public sealed class CoreTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory().FullName;
    private readonly Core _core = new();
    private readonly BlockingCollection<CoreEvent> _events = new();

    public CoreTests()
    {
        // Environment variables are shared by the whole process. Clearing them keeps a value set
        // by an earlier test from reaching this core.
        Environment.SetEnvironmentVariable("AIRPLAY_CORE_SESSION", null);
        Environment.SetEnvironmentVariable("AIRPLAY_CORE_LOG", null);
        // Events are added from the core's own thread, and the test thread takes them here in the
        // same order.
        _core.EventReceived += _events.Add;
    }

    public void Dispose() => _core.Dispose();

    private CoreEvent Next() =>
        _events.TryTake(out var e, 10_000) ? e : throw new TimeoutException("no event");

    [Fact]
    public void SessionEventsArriveInOrderAndABrokenLineIsSkipped()
    {
        var session = Path.Combine(_dir, "session.jsonl");
        // The third line is cut-off JSON. The next event must still be the volume 0.5, so the
        // broken line is skipped. The artwork text arrives as bytes, which the test checks equal
        // [1, 2, 3].
        File.WriteAllLines(session, [
            """{"type":"client","client":"iPhone"}""",
            """{"type":"track","title":"Blue Morning","artist":"Les Ondes","artwork":"AQID","position":12.5,"duration":245,"playing":true}""",
            """{"type":"volume",""",
            """{"type":"volume","volume":0.5}""",
        ]);
        Environment.SetEnvironmentVariable("AIRPLAY_CORE_SESSION", session);
        _core.Start("Salon", Stubs.FreePort());

        // The ready event, with the name passed to Start, comes before any session line.
        var ready = Next();
        Assert.Equal(("ready", "Salon"), (ready.Type, ready.Name));
        Assert.Equal("iPhone", Next().Client);
        var track = Next();
        Assert.Equal(("Blue Morning", "Les Ondes", 12.5, 245.0, true),
                     (track.Title, track.Artist, track.Position, track.Duration, track.Playing));
        Assert.Equal([1, 2, 3], track.Artwork);
        Assert.Equal(0.5, Next().Volume);
    }

    [Fact]
    public void CommandsReachTheCoreAsJsonLines()
    {
        var log = Path.Combine(_dir, "log.jsonl");
        Environment.SetEnvironmentVariable("AIRPLAY_CORE_LOG", log);
        _core.Start("Salon", Stubs.FreePort());
        // Consumes the ready event so the next Next sees the answer to SetName.
        Next();

        _core.SetName("Salon \"Bleu\"");
        Assert.Equal("Salon \"Bleu\"", Next().Name);
        _core.Remote("nextitem");
        _core.SetEq([1, -2.5]);
        _core.SetConcert(true, 0.4);
        // Polls for up to about 10 s until all four commands are in the log.
        Stubs.WaitFor(() => File.ReadAllLines(log).Length == 4);
        Assert.Equal([
            """{"type":"setName","name":"Salon \u0022Bleu\u0022"}""",
            """{"type":"remote","action":"nextitem"}""",
            """{"type":"setEq","gains":[1,-2.5]}""",
            """{"type":"setConcert","enabled":true,"amount":0.4}""",
        ], File.ReadAllLines(log));
    }

    [Fact]
    public void OnlyACoreThatEndsByItselfReportsStopped()
    {
        _core.Start("Salon", Stubs.FreePort());
        Assert.Equal("ready", Next().Type);
        // A new Start ends the first core without a report, and so does Stop.
        _core.Start("Salon", Stubs.FreePort());
        Assert.Equal("ready", Next().Type);
        _core.Stop();
        // A full second with no event shows that neither the restart nor Stop reported "stopped".
        Assert.False(_events.TryTake(out _, 1000));

        // The listener keeps the port occupied, so the core fails to bind. It reports an error and
        // then stops by itself.
        var taken = new TcpListener(IPAddress.Loopback, 0);
        taken.Start();
        _core.Start("Salon", ((IPEndPoint)taken.LocalEndpoint).Port);
        var error = Next();
        Assert.Equal("error", error.Type);
        Assert.NotNull(error.Error);
        Assert.Equal("stopped", Next().Type);
        taken.Stop();
    }
}
