/*
 * Runs a console front end for the core. It starts the core under a receiver name (the machine
 * name by default) and a port (7000 by default), and prints every event the core raises. For each
 * event that carries a title, it looks up a cover URL and builds a TrackPresence, which it sends
 * to Discord unless it matches the last one sent. It then reads lines, turns each into a core
 * command, and prints the usage text for any line it does not recognise. The core and the presence
 * are disposed when input ends or "quit" is typed.
 */
using System.Globalization;

namespace AirPlayReceiver;

/// <summary>
/// Start: dotnet run --project src -- [name] [port]. Shows the core's events and reads typed
/// commands until "quit" or the end of input.
/// </summary>
public static class Program
{
    private const string Usage = "commands: name NEW NAME | remote ACTION | eq G1 G2 ... | concert on|off AMOUNT | quit";

    public static void Main(string[] args)
    {
        var name = args.Length > 0 ? args[0] : Environment.MachineName;
        // A port argument that is not a whole number makes int.Parse throw before the core starts.
        var port = args.Length > 1 ? int.Parse(args[1]) : 7000;
        using var core = new Core();
        using var presence = new DiscordPresence();
        TrackPresence? last = null;

        // Runs on the core's reader thread, so the lookups keep the order of the events.
        core.EventReceived += evt =>
        {
            Console.WriteLine(Describe(evt));
            if (evt.Title == null)
                return;
            // GetResult blocks the core's thread until the lookup finishes, so a slow lookup also
            // holds back every later event.
            var url = ArtworkLookup.FindAsync(evt.Title, evt.Artist ?? "", evt.Album ?? "", evt.Artwork)
                                   .GetAwaiter().GetResult();
            Console.WriteLine(url == null ? "cover: none" : $"cover: {url}");
            // Start is counted back from now by the position already played. For example, at now =
            // 100000 ms with position 12.5 s and duration 245 s, start is 87500 and end is 332500.
            var start = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - (long)(evt.Position * 1000);
            var track = new TrackPresence(evt.Title, evt.Artist ?? "", evt.Album ?? "", url,
                                          start, start + (long)(evt.Duration * 1000));
            // SameAs(null) is false, so the first titled event is always sent. After that, last
            // changes only when a different track is actually sent.
            if (track.SameAs(last))
                return;
            last = track;
            presence.Set(track);
        };
        core.Start(name, port);

        string? line;
        // ReadLine gives null at the end of input, which ends the loop. "quit" is compared only
        // after trimming.
        while ((line = Console.ReadLine()?.Trim()) != null && line != "quit")
            if (!Command(core, line))
                Console.WriteLine(Usage);
    }

    // The event's type, then the fields it carries; the artwork as its size.
    private static string Describe(CoreEvent e)
    {
        var fields = new (string Name, object? Value)[]
        {
            ("name", e.Name), ("client", e.Client), ("title", e.Title), ("artist", e.Artist),
            ("album", e.Album), ("artwork", e.Artwork == null ? null : $"{e.Artwork.Length} bytes"),
            ("position", e.Position), ("duration", e.Duration), ("volume", e.Volume),
            ("playing", e.Playing), ("error", e.Error),
        };
        // Drops null, a double 0.0 and false, so a position or volume of 0 and playing=false are
        // not printed. Invariant formatting prints 12.5 rather than a culture's 12,5, and the type
        // is put first.
        return string.Join(" ", fields.Where(f => f.Value is not (null or 0.0 or false))
                                      .Select(f => FormattableString.Invariant($"{f.Name}={f.Value}"))
                                      .Prepend(e.Type));
    }

    // False when the line is no command.
    private static bool Command(Core core, string line)
    {
        var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // The line is already trimmed, so the first word starts at index 0. Rest is everything
        // after it, with inner spacing kept: "name Salon  Bleu" gives "Salon  Bleu".
        var rest = words.Length > 1 ? line[words[0].Length..].Trim() : "";
        // Words that are not numbers become NaN, so the guards below can reject them. For "concert
        // on 0.4" this gives [NaN, 0.4].
        var numbers = words.Skip(1).Select(w => double.TryParse(w, NumberStyles.Float,
            CultureInfo.InvariantCulture, out var n) ? n : double.NaN).ToArray();
        switch (words.FirstOrDefault())
        {
            case "name" when rest.Length > 0:
                core.SetName(rest);
                return true;
            // Takes exactly one action word. Nothing here checks that the word is a known action.
            case "remote" when words.Length == 2:
                core.Remote(rest);
                return true;
            // Needs at least one gain, and every word after "eq" must parse as a number.
            case "eq" when numbers.Length > 0 && !numbers.Any(double.IsNaN):
                core.SetEq(numbers);
                return true;
            // With exactly three words, numbers holds two entries. Numbers[1] is the amount, and
            // the NaN from parsing "on" or "off" is ignored.
            case "concert" when words.Length == 3 && words[1] is "on" or "off" && !double.IsNaN(numbers[1]):
                core.SetConcert(words[1] == "on", numbers[1]);
                return true;
            default:
                return false;
        }
    }
}
