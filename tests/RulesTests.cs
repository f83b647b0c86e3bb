/*
 * Checks two matching rules directly, with no process running. ArtworkLookup.SameName must treat
 * names as equal despite case, accents, punctuation, bracketed notes and "feat."/"ft" credits.
 * TrackPresence.SameAs must treat a track as unchanged while only its timing drifts slightly.
 */
namespace AirPlayReceiver.Tests;

public class RulesTests
{
    [Fact]
    public void SameNameIgnoresCaseAccentsPunctuationAndDecorations()
    {
        Assert.True(ArtworkLookup.SameName("CAFÉ NOIR", "cafe noir"));
        Assert.True(ArtworkLookup.SameName("AC/DC", "acdc"));
        Assert.True(ArtworkLookup.SameName("Blue Morning (Live) [Mono]", "Blue Morning"));
        Assert.True(ArtworkLookup.SameName("Blue Morning - Remastered 2011", "Blue Morning"));
        Assert.True(ArtworkLookup.SameName("Blue Morning feat. Ray", "Blue Morning"));
        Assert.True(ArtworkLookup.SameName("Blue Morning ft Ray", "Blue Morning"));
        Assert.False(ArtworkLookup.SameName("Blue Morning", "Night Drive"));
    }

    [Fact]
    public void SameAsKeepsOneTrackUntilSomethingChanges()
    {
        var track = new TrackPresence("Blue Morning", "Les Ondes", "Marées", "http://cover", 10_000, 255_000);
        // Start and end both move 1 s and the length stays the same, so this still counts as the
        // same track.
        Assert.True(track.SameAs(track with { StartMs = 11_000, EndMs = 256_000 }));
        // Moving only the end changes the length, so it counts as a new track.
        Assert.False(track.SameAs(track with { EndMs = 300_000 }));
        Assert.False(track.SameAs(track with { Title = "Night Drive" }));
        Assert.False(track.SameAs(track with { ArtworkUrl = null }));
        // A 2 s shift is already too much, while 1 s was not.
        Assert.False(track.SameAs(track with { StartMs = 12_000, EndMs = 257_000 }));
        // Null is never the same, which is why the first track is always sent.
        Assert.False(track.SameAs(null));
    }
}
