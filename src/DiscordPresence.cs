using System.Buffers.Binary;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace AirPlayReceiver;

/// <summary>
/// « En cours d'écoute » sur Discord — via un named pipe vers l'application Discord installée.
/// </summary>
public sealed class DiscordPresence : IDisposable
{
    /// <summary>
    /// IsConfigured only tests that this is non-empty. This value passes that test, so Set always
    /// proceeds and the handshake sends this string as is.
    /// </summary>
    public const string ClientId = "YOUR_DISCORD_CLIENT_ID";

    private const int OpHandshake = 0;
    private const int OpFrame = 1;

    // Seul le dernier morceau vu a le moindre intérêt : empiler les connexions ne ferait que
    // saturer l'application locale de l'utilisateur pour un résultat final inchangé.
    private TrackPresence? _pending;
    /// <summary>
    /// Written under the lock but never read. The real coalescing comes from the semaphore holding
    /// at most one permit.
    /// </summary>
    private bool _dirty;
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// The maximum count is 1, so a burst of Set calls leaves a single pending wake-up. The loop
    /// then sends only the latest _pending.
    /// </summary>
    private readonly SemaphoreSlim _signal = new(0, 1);
    private readonly object _lock = new();
    private NamedPipeClientStream? _pipe;

    public DiscordPresence() => _ = Task.Run(LoopAsync);

    /// <summary>False tant qu'aucun ClientId n'a été renseigné — rien ne s'affiche dans Discord tant que c'est vrai.</summary>
    public static bool IsConfigured => ClientId.Length > 0;

    public void Set(TrackPresence track)
    {
        if (!IsConfigured)
            return;

        lock (_lock)
        {
            _pending = track;
            _dirty = true;
        }
        Wake();
    }

    private void Wake()
    {
        // A full semaphore already means a send is queued that will pick up the newest track, so
        // the extra release is dropped.
        try { _signal.Release(); } catch (SemaphoreFullException) { }
    }

    private async Task LoopAsync()
    {
        while (!_cts.IsCancellationRequested)
        {
            try
            {
                await _signal.WaitAsync(_cts.Token);
            }
            catch (OperationCanceledException)
            {
                break;
            }

            lock (_lock)
            {
                _dirty = false;
            }

            try
            {
                // The connection is made lazily on each update and reused while the pipe stays
                // connected. After any failure it is rebuilt on the next Set.
                await ConnectAsync(_cts.Token);
                TrackPresence? track;
                lock (_lock)
                {
                    // This is read after connecting, so a Set that arrives during a slow connect
                    // is still sent in this pass.
                    track = _pending;
                }
                await SendActivityAsync(track, _cts.Token);
            }
            catch (OperationCanceledException)
            {
                // Rethrowing makes the background task end as cancelled when Dispose fires,
                // instead of looping.
                throw;
            }
            catch (Exception)
            {
                // Discord absent ou mauvais état : on déconnecte — on réessaiera à la prochaine mise à jour.
                Disconnect();
            }
        }
    }

    private async Task ConnectAsync(CancellationToken token)
    {
        if (_pipe is { IsConnected: true })
            return;

        Disconnect();
        // The pipes discord-ipc-0 through discord-ipc-9 are probed in order, each with a 300 ms
        // connect timeout. The first one that answers READY wins.
        for (int attempt = 0; attempt < 10; attempt++)
        {
            var pipe = new NamedPipeClientStream(".", $"discord-ipc-{attempt}", PipeDirection.InOut, PipeOptions.Asynchronous);
            try
            {
                await pipe.ConnectAsync(300, token);
                await WriteFrameAsync(pipe, OpHandshake, new JsonObject
                {
                    ["v"] = 1,
                    ["client_id"] = ClientId,
                }, token);

                // La réponse au handshake doit arriver AVANT tout SET_ACTIVITY.
                var (op, ready) = await ReadFrameAsync(pipe, token);
                if (op != OpFrame || !string.Equals((string?)ready?["evt"], "READY", StringComparison.Ordinal))
                    throw new IOException("Discord a refusé la connexion : " + ready.ToJsonString());

                _pipe = pipe;
                return;
            }
            catch (Exception ex) when (ex is TimeoutException or IOException)
            {
                // A pipe that connected but then failed the handshake means Discord answered and
                // refused. That stops the scan instead of trying the next pipe.
                bool refused = ex is IOException && pipe.IsConnected;
                await pipe.DisposeAsync();
                if (refused)
                    throw;
            }
        }
        throw new IOException("Discord n'est pas lancé");
    }

    private void Disconnect()
    {
        _pipe?.Dispose();
        _pipe = null;
    }

    private async Task SendActivityAsync(TrackPresence? track, CancellationToken token)
    {
        var request = new JsonObject
        {
            ["pid"] = Environment.ProcessId,
            // activity null = présence effacée
            ["activity"] = track == null ? null : Activity(track),
        };
        var payload = new JsonObject
        {
            ["cmd"] = "SET_ACTIVITY",
            ["args"] = request,
            ["nonce"] = Guid.NewGuid().ToString(),
        };

        await WriteFrameAsync(_pipe!, OpFrame, payload, token);
        // lecture de la réponse
        var (_, response) = await ReadFrameAsync(_pipe!, token);
        // The result is discarded, so an ERROR reply is not acted on. Only I/O and parse failures
        // lead to a disconnect.
        _ = string.Equals((string?)response?["evt"], "ERROR", StringComparison.Ordinal);
    }

    /// <summary>
    /// Activité Discord : le titre en details, l'artiste en state, l'album en texte de la pochette.
    /// </summary>
    private static JsonObject Activity(TrackPresence t)
    {
        var assets = new JsonObject
        {
            ["large_image"] = t.ArtworkUrl ?? "logo",
        };
        // Empty album or artist fields are left out rather than padded, so Field never sees empty
        // strings from these two paths.
        if (t.Album.Length > 0)
            assets["large_text"] = Field(t.Album);

        var activity = new JsonObject
        {
            ["type"] = 2,
            ["status_display_type"] = 2,
            ["details"] = Field(t.Title),
            ["assets"] = assets,
        };
        if (t.Artist.Length > 0)
            activity["state"] = Field(t.Artist);
        // Barre de progression seulement si la durée est connue.
        if (t.EndMs > t.StartMs)
        {
            activity["timestamps"] = new JsonObject
            {
                ["start"] = t.StartMs,
                ["end"] = t.EndMs,
            };
        }
        return activity;
    }

    /// <summary>
    /// Discord attend entre 2 et 128 caractères : les chaînes trop courtes sont complétées par un
    /// caractère Unicode invisible, les trop longues sont tronquées avec une ellipse.
    /// </summary>
    private static string Field(string s)
    {
        if (s.Length < 2)
            return s + '\u2800';
        // Truncating to 127 characters and adding the ellipsis keeps the length at exactly 128.
        // For example, a 200-character title becomes 127 characters plus "…".
        return s.Length > 128 ? s.Substring(0, 127) + '\u2026' : s;
    }

    private static async Task WriteFrameAsync(Stream pipe, int op, JsonObject payload, CancellationToken token)
    {
        byte[] body = Encoding.UTF8.GetBytes(payload.ToJsonString());
        // Frame layout is an 8-byte header followed by the UTF-8 body. The header holds the
        // opcode, then the body length in bytes, both as little-endian Int32. For example, a
        // 50-byte body makes a 58-byte frame.
        byte[] frame = new byte[8 + body.Length];
        BinaryPrimitives.WriteInt32LittleEndian(frame, op);
        BinaryPrimitives.WriteInt32LittleEndian(frame.AsSpan(4), body.Length);
        body.CopyTo(frame, 8);
        await pipe.WriteAsync(frame, token);
        await pipe.FlushAsync(token);
    }

    private static async Task<(int op, JsonNode payload)> ReadFrameAsync(Stream pipe, CancellationToken token)
    {
        byte[] header = new byte[8];
        await pipe.ReadExactlyAsync(header, token);
        int op = BinaryPrimitives.ReadInt32LittleEndian(header);
        int length = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(4));
        // The length comes straight from the peer and is not bounded. A negative value throws when
        // the array is allocated, which the caller handles by disconnecting.
        byte[] body = new byte[length];
        await pipe.ReadExactlyAsync(body, token);
        return (op, JsonNode.Parse(body) ?? throw new JsonException("réponse vide"));
    }

    public void Dispose()
    {
        // Cancelling wakes the loop's pending WaitAsync, so the background task ends.
        _cts.Cancel();
        Disconnect();
    }
}

/// <summary>
/// Morceau en cours — StartMs et EndMs bornent la barre de progression ; elle n'est affichée
/// que si EndMs est supérieur à StartMs.
/// </summary>
public sealed record TrackPresence(
    string Title,
    string Artist,
    string Album,
    string? ArtworkUrl,
    long StartMs,
    long EndMs)
{
    // Écart de début toléré pour considérer qu'il s'agit toujours du même morceau.
    private const long StartToleranceMs = 2000;

    /// <summary>Même morceau, à quelques secondes près — pour ne pas réémettre une presence à chaque tick de l'estimateur de position.</summary>
    public bool SameAs(TrackPresence? other) =>
        other != null
        && string.Equals(Title, other.Title, StringComparison.Ordinal)
        && string.Equals(Artist, other.Artist, StringComparison.Ordinal)
        && string.Equals(Album, other.Album, StringComparison.Ordinal)
        && string.Equals(ArtworkUrl, other.ArtworkUrl, StringComparison.Ordinal)
        // simple changement de position : même morceau à quelques secondes près
        && EndMs - StartMs == other.EndMs - other.StartMs
        && Math.Abs(StartMs - other.StartMs) < StartToleranceMs;
}
