/*
 * Tests DiscordPresence against a Python process. The process prints "listening" once and then
 * prints each activity it receives as one JSON line on standard output. Listen starts it and waits
 * for that first line. Sent calls Set and parses the next line, or fails after 10 s.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;

namespace AirPlayReceiver.Tests;

/// <summary>DiscordPresence with the stand-in stubs/discord.py; one test at a time, as they share the pipe.</summary>
public sealed class DiscordTests : IDisposable
{
    private readonly DiscordPresence _presence = new();
    private Process? _discord;

    public void Dispose()
    {
        _presence.Dispose();
        _discord?.Kill();
    }

    private void Listen()
    {
        _discord = Stubs.Python("discord.py");
        // Waiting for "listening" ensures the pipe exists before the first Set.
        Assert.Equal("listening", _discord.StandardOutput.ReadLine());
    }

    private JsonNode Sent(TrackPresence track)
    {
        _presence.Set(track);
        // If no line arrives within 10 s, Result throws, wrapping the timeout.
        var line = _discord!.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(10)).Result;
        return JsonNode.Parse(line!)!;
    }

    [Fact]
    public void SetShowsTheTrackWithItsCoverAndProgressBar()
    {
        Listen();
        var activity = Sent(new TrackPresence("Blue Morning", "Les Ondes", "Marées", "http://cover/1.png", 1_000, 246_000));
        Assert.Equal("Blue Morning", (string?)activity["details"]);
        Assert.Equal("Les Ondes", (string?)activity["state"]);
        Assert.Equal("Marées", (string?)activity["assets"]!["large_text"]);
        Assert.Equal("http://cover/1.png", (string?)activity["assets"]!["large_image"]);
        Assert.Equal((1_000, 246_000), ((long)activity["timestamps"]!["start"]!, (long)activity["timestamps"]!["end"]!));

        activity = Sent(new TrackPresence("Night Drive", "Kilo/Watt", "Circuits", null, 1_000, 201_000));
        // A track with no cover URL shows "logo".
        Assert.Equal("logo", (string?)activity["assets"]!["large_image"]);
    }

    [Fact]
    public void FieldsAreFittedToDiscord()
    {
        Listen();
        var activity = Sent(new TrackPresence("B", "", "", null, 5_000, 5_000));
        // A one-character title is padded with U+2800. Empty artist and album leave out state and
        // large_text, and start equal to end leaves out timestamps.
        Assert.Equal("B\u2800", (string?)activity["details"]);
        Assert.Null(activity["state"]);
        Assert.Null(activity["assets"]!["large_text"]);
        Assert.Null(activity["timestamps"]);

        var details = (string)Sent(new TrackPresence(new string('x', 200), "Les Ondes", "", null, 0, 0))["details"]!;
        // A 200-character title is cut to 127 characters plus an ellipsis.
        Assert.Equal(new string('x', 127) + "…", details);
    }

    [Fact]
    public void ASetWithoutDiscordIsDroppedAndTheNextGetsThrough()
    {
        _presence.Set(new TrackPresence("Blue Morning", "Les Ondes", "", null, 0, 0));
        // All ten pipes are tried, 300 ms each.
        Thread.Sleep(4_000);
        Listen();
        // The first line that arrives is "Night Drive", so the dropped set is not replayed once
        // Discord is there.
        Assert.Equal("Night Drive", (string?)Sent(new TrackPresence("Night Drive", "Kilo/Watt", "", null, 0, 0))["details"]);
    }
}
