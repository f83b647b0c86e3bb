/*
 * Tests ArtworkLookup.FindAsync against a local catalogue process. The class fixture starts that
 * process once for all the tests in the class and points both search URL variables at it. Expected
 * results are cover URLs built from the catalogue's base address, or null when nothing should
 * match. Covers are found by name in one test and by a picture that looks like the cover in the
 * other.
 */
using System.Diagnostics;
using System.Net.Sockets;
using SkiaSharp;

namespace AirPlayReceiver.Tests;

/// <summary>The catalogues' stand-in stubs/catalogue.py, set as both search addresses.</summary>
public sealed class Catalogue : IDisposable
{
    private readonly Process _process;

    public string Base { get; }

    public Catalogue()
    {
        // The port goes to the script as its argument. WaitFor then retries a TCP connect for up
        // to about 10 s, so no test runs before the process listens.
        var port = Stubs.FreePort();
        Base = $"http://127.0.0.1:{port}";
        _process = Stubs.Python("catalogue.py", port.ToString());
        Environment.SetEnvironmentVariable("ARTWORK_ITUNES_URL", Base + "/itunes/search");
        Environment.SetEnvironmentVariable("ARTWORK_DEEZER_URL", Base + "/deezer/search");
        Stubs.WaitFor(() =>
        {
            try { using var client = new TcpClient("127.0.0.1", port); return true; }
            catch (SocketException) { return false; }
        });
    }

    /// <summary>
    /// The fixture is disposed after the last test of the class, and this kills the process.
    /// </summary>
    public void Dispose() => _process.Kill();
}

public class ArtworkTests(Catalogue catalogue) : IClassFixture<Catalogue>
{
    private string Cover(string size, string file) => $"{catalogue.Base}/covers/{size}/{file}";

    /// <summary>
    /// JPEG at quality 90 is lossy, so the encoded bytes never equal the catalogue's PNG even when
    /// the picture is the same.
    /// </summary>
    private static byte[] Encode(SKBitmap bitmap) => bitmap.Encode(SKEncodedImageFormat.Jpeg, 90).ToArray();

    [Fact]
    public async Task FindsTheCoverByName()
    {
        // The "(Remastered 2011)" decoration still gives the 1000x1000 cover. Without an album,
        // "Interlude" gives null.
        Assert.Equal(Cover("1000x1000", "marees.png"),
                     await ArtworkLookup.FindAsync("Blue Morning (Remastered 2011)", "Les Ondes", "", null));
        Assert.Equal(Cover("512x512bb", "marees.png"),
                     await ArtworkLookup.FindAsync("Interlude", "Les Ondes", "Marées", null));
        Assert.Null(await ArtworkLookup.FindAsync("Interlude", "Les Ondes", "", null));
    }

    [Fact]
    public async Task FindsTheCoverByLook()
    {
        using var cover = SKBitmap.Decode(Path.Combine(AppContext.BaseDirectory, "stubs", "nocturnes.png"));
        // Upscaling to 300x300 and re-encoding changes every byte but keeps the look. A flat grey
        // 64x64 picture matches no cover, so it gives null.
        using var larger = cover.Resize(new SKImageInfo(300, 300), new SKSamplingOptions(SKCubicResampler.Mitchell));
        using var grey = new SKBitmap(64, 64);
        grey.Erase(SKColors.Gray);

        Assert.Equal(Cover("512x512bb", "nocturnes.png"),
                     await ArtworkLookup.FindAsync("Café", "Élodie Ray", "", Encode(larger)));
        Assert.Null(await ArtworkLookup.FindAsync("Café", "Élodie Ray", "", Encode(grey)));
        // No candidate at all.
        Assert.Null(await ArtworkLookup.FindAsync("Interlude", "Nobody", "", Encode(larger)));
        // Bytes that are no image: by name.
        Assert.Equal(Cover("512x512bb", "nocturnes.png"),
                     await ArtworkLookup.FindAsync("Café Noir", "Élodie Ray", "", [1, 2, 3]));
    }
}
