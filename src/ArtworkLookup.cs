/*
 * Finds a cover URL for a track. FindAsync first checks a cache keyed on artist, title, album and
 * a SHA-1 of any sender artwork, and a cached null counts as a hit. On a miss, GetCandidatesAsync
 * runs several iTunes and Deezer searches in parallel and merges their results. A decodable sender
 * image selects PickByLookAsync, which compares 16×16 colour fingerprints; otherwise PickByName
 * compares cleaned names. Network, timeout and JSON failures become empty results or null rather
 * than exceptions, and the HttpClient and cache are shared by every call.
 */
using System.Globalization;
using System.Net.Http;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;

namespace AirPlayReceiver;

// Find a cover for the track that is playing: candidate covers come from iTunes and
// Deezer search. When the sender sent artwork, fingerprint each candidate and keep
// the closest; otherwise match by name.
public static partial class ArtworkLookup
{
    /// <summary>
    /// The 6-second timeout covers every search and thumbnail download; when it expires the call
    /// throws TaskCanceledException, which the catch clauses below turn into no result.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(6) };
    /// <summary>
    /// Null results are stored too, so a track with no match is not searched again with the same
    /// key.
    /// </summary>
    private static readonly Dictionary<string, string?> Cache = new();
    /// <summary>
    /// Distance returns a mean over 768 values: if every channel differs by 0.04, the score is 0.04
    /// and the cover is accepted.
    /// </summary>
    private const float SameCover = 0.05f; // mean difference per channel, 0–1
    // The catalogues' search addresses, from the settings ARTWORK_ITUNES_URL and ARTWORK_DEEZER_URL.
    private static string ITunesUrl =>
        Environment.GetEnvironmentVariable("ARTWORK_ITUNES_URL") ?? "https://itunes.apple.com/search";
    private static string DeezerUrl =>
        Environment.GetEnvironmentVariable("ARTWORK_DEEZER_URL") ?? "https://api.deezer.com/search";

    // The cover URL, or null when nothing that looks like the track is found.
    public static async Task<string?> FindAsync(string title, string artist,
                                                string album, byte[]? artwork)
    {
        // With no artwork the id is empty, so lookups with and without artwork for the same names
        // use different keys.
        var id = artwork == null ? "" : Convert.ToHexString(SHA1.HashData(artwork));
        var key = $"{artist}\n{title}\n{album}\n{id}";
        // The lock covers only the read and the later write, not the awaited search, so two
        // concurrent calls with one key may both search; the last write wins.
        lock (Cache) if (Cache.TryGetValue(key, out var hit)) return hit;

        var candidates = await GetCandidatesAsync(title, artist, album);
        // If the sender artwork cannot be decoded, the fingerprint is null and name matching is
        // used instead.
        var reference = artwork == null ? null : await FingerprintAsync(artwork);
        var result = reference == null
            ? PickByName(candidates, title, artist, album)
            : await PickByLookAsync(candidates, reference);
        lock (Cache) Cache[key] = result;
        return result;
    }

    private sealed record Candidate(string Url, string ThumbUrl,
                                    string Title, string Artist, string Album);

    private static async Task<List<Candidate>> GetCandidatesAsync(
        string title, string artist, string album)
    {
        // Four searches always run; the second Deezer query drops bracketed, " - " and feat. parts
        // from the title.
        var tasks = new List<Task<IEnumerable<Candidate>>>
        {
            ITunesAsync($"{artist} {title}", "song", "fr"),
            ITunesAsync($"{artist} {title}", "song", "us"),
            DeezerAsync($"artist:\"{artist}\" track:\"{title}\""),
            DeezerAsync($"{artist} {Decorations().Replace(title, "")}"),
        };
        // Album searches are added only when an album name is known.
        if (album.Length > 0)
        {
            tasks.Add(ITunesAsync($"{artist} {album}", "album", "fr"));
            tasks.Add(DeezerAsync($"artist:\"{artist}\" album:\"{album}\""));
        }
        // Task.WhenAll keeps task order and DistinctBy keeps the first duplicate, so earlier
        // searches win ties and PickByName favours them.
        return (await Task.WhenAll(tasks)).SelectMany(r => r).DistinctBy(c => c.Url).ToList();
    }

    private static async Task<IEnumerable<Candidate>> ITunesAsync(
        string term, string entity, string country)
    {
        var json = await GetJsonAsync($"{ITunesUrl}?term="
            + $"{Uri.EscapeDataString(term)}&media=music&entity={entity}&country={country}&limit=8");
        // A missing "results" array yields an empty sequence, and entries without artworkUrl100
        // are dropped; the large URL is the thumbnail with its size token swapped, or the same URL
        // when the token is absent.
        return json?["results"]?.AsArray().Select(r =>
        {
            var u = (string?)r?["artworkUrl100"];
            return u == null ? null : new Candidate(
                u.Replace("100x100bb", "512x512bb"), u,
                (string?)r?["trackName"] ?? "", (string?)r?["artistName"] ?? "",
                (string?)r?["collectionName"] ?? "");
        }).OfType<Candidate>() ?? Array.Empty<Candidate>();
    }

    private static async Task<IEnumerable<Candidate>> DeezerAsync(string query)
    {
        var json = await GetJsonAsync($"{DeezerUrl}?q="
            + $"{Uri.EscapeDataString(query)}&limit=8");
        // A Deezer entry is kept only when both the large and the medium cover URLs are present.
        return json?["data"]?.AsArray().Select(r =>
        {
            var al = r?["album"];
            var big = (string?)al?["cover_xl"];
            var thumb = (string?)al?["cover_medium"];
            return big == null || thumb == null ? null : new Candidate(
                big, thumb,
                (string?)r?["title"] ?? "", (string?)r?["artist"]?["name"] ?? "",
                (string?)al?["title"] ?? "");
        }).OfType<Candidate>() ?? Array.Empty<Candidate>();
    }

    private static async Task<JsonNode?> GetJsonAsync(string url)
    {
        // Failed requests, timeouts and malformed JSON all return null, which the callers treat as
        // no results.
        try { return JsonNode.Parse(await Http.GetStringAsync(url)); }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException
                                        or System.Text.Json.JsonException) { return null; }
    }

    private static async Task<string?> PickByLookAsync(List<Candidate> candidates,
                                                       float[] reference)
    {
        // With no candidate there is nothing to compare, and MinBy would throw.
        if (candidates.Count == 0)
            return null;
        // Thumbnails are downloaded in parallel, and a failed download or decode scores
        // float.MaxValue so it cannot be chosen.
        var scored = await Task.WhenAll(candidates.Select(async c =>
        {
            try
            {
                var f = await FingerprintAsync(await Http.GetByteArrayAsync(c.ThumbUrl));
                return (c.Url, Score: f == null ? float.MaxValue : Distance(f, reference));
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
            {
                return (c.Url, Score: float.MaxValue);
            }
        }));
        var best = scored.MinBy(s => s.Score);
        // When every candidate failed, the best score is float.MaxValue, which is not below the
        // threshold, so null is returned.
        return best.Score < SameCover ? best.Url : null;
    }

    private static string? PickByName(List<Candidate> candidates, string title,
                                       string artist, string album)
    {
        // An album and artist match is tried first, and only when an album is known; then title
        // and artist.
        var hit = candidates.FirstOrDefault(c => album.Length > 0
                                              && SameName(c.Album, album)
                                              && SameName(c.Artist, artist))
               ?? candidates.FirstOrDefault(c => SameName(c.Title, title)
                                              && SameName(c.Artist, artist));
        return hit?.Url;
    }

    /// <summary>
    /// "Café (Live)" and "cafe" both clean to "cafe", so they count as the same name.
    /// </summary>
    internal static bool SameName(string a, string b) => Clean(a) == Clean(b);

    // Parentheticals, feat. and remaster info, casing, accents.
    private static string Clean(string s)
    {
        // Decorations are stripped before normalization, so the regex sees the original spaces and
        // brackets.
        s = Decorations().Replace(s, "");
        var decomposed = s.Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder();
        foreach (var c in decomposed)
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark
                && char.IsLetterOrDigit(c))
                sb.Append(char.ToLowerInvariant(c));
        return sb.ToString();
    }

    /// <summary>
    /// The alternatives remove a bracketed group, everything from " - " to the end, and everything
    /// from "feat"/"ft" to the end, so "Song - Remastered" becomes "Song".
    /// </summary>
    [GeneratedRegex(@"\s*[\(\[][^\)\]]*[\)\]]|\s+-\s+.*$|\s+(feat|ft)\.?\s.*$",
                    RegexOptions.IgnoreCase)]
    private static partial Regex Decorations();

    // 16×16 grid of RGB values, 0–1.
    private static async Task<float[]?> FingerprintAsync(byte[] image)
    {
        try
        {
            using var stream = new InMemoryRandomAccessStream();
            await stream.WriteAsync(image.AsBuffer());
            stream.Seek(0);
            var decoder = await BitmapDecoder.CreateAsync(stream);
            // Scaling to 16×16 Rgba8 gives 1024 bytes; the loop below skips every fourth (alpha)
            // byte to fill 768 floats.
            var pixels = await decoder.GetPixelDataAsync(
                BitmapPixelFormat.Rgba8, BitmapAlphaMode.Ignore,
                new BitmapTransform { ScaledWidth = 16, ScaledHeight = 16,
                    InterpolationMode = BitmapInterpolationMode.Fant },
                ExifOrientationMode.IgnoreExifOrientation,
                ColorManagementMode.DoNotColorManage);
            var data = pixels.DetachPixelData();
            var result = new float[16 * 16 * 3];
            for (int i = 0, j = 0; i < data.Length; i += 4)
            {
                result[j++] = data[i]     / 255f;
                result[j++] = data[i + 1] / 255f;
                result[j++] = data[i + 2] / 255f;
            }
            // Any failure to decode the image makes the catch below return null.
            return result;
        }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// Both arrays come from FingerprintAsync, so each holds 768 values and the lengths match.
    /// </summary>
    private static float Distance(float[] a, float[] b)
    {
        float d = 0;
        for (int i = 0; i < a.Length; i++) d += Math.Abs(a[i] - b[i]);
        return d / a.Length;
    }
}
