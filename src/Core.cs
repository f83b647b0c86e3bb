using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;

namespace AirPlayReceiver;

/// <summary>
/// Proxy typé vers airplay-core.exe : commandes JSON sur stdin, événements JSON sur stdout.
/// </summary>
public sealed class Core : IDisposable
{
    /// <summary>
    /// Replaced by Start and cleared by Stop. The reader task compares against it to tell a crash
    /// from an intentional stop, so Stop must null it before killing the process.
    /// </summary>
    private Process? _process;
    private readonly object _sendLock = new();

    /// <summary>Événement remonté par le core, sur le thread qui lit stdout.</summary>
    public event Action<CoreEvent>? EventReceived;

    public void Start(string name, int port)
    {
        // Starting again ends the previous core first, so only one core runs and its stdin is the
        // one Send writes to.
        Stop();

        var startInfo = new ProcessStartInfo
        {
            FileName = Path.Combine(AppContext.BaseDirectory, "airplay-core.exe"),
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            // stderr peut rester silencieux, mais il DOIT être drainé : sinon, dès qu'il se remplit,
            // WriteAsync sur la console bloque et on coupe le JSON d'état.
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardInputEncoding = new UTF8Encoding(false),
        };
        // Each argument is quoted separately by ArgumentList, so a name with spaces or quotes
        // reaches the core as one value.
        startInfo.ArgumentList.Add("-ipc");
        startInfo.ArgumentList.Add("-name");
        startInfo.ArgumentList.Add(name);
        startInfo.ArgumentList.Add("-port");
        startInfo.ArgumentList.Add(port.ToString());

        // Process.Start returns null only when no new process was created. That is treated as a
        // failure here rather than leaving _process unset.
        var process = Process.Start(startInfo) ?? throw new InvalidOperationException("airplay-core.exe n'a pas démarré");
        _process = process;

        // The handler is empty on purpose. BeginErrorReadLine is what keeps the stderr pipe
        // drained.
        process.ErrorDataReceived += (_, _) => { };
        process.BeginErrorReadLine();

        // Lecture en tâche de fond : chaque ligne JSON = un événement. Ne jamais lire
        // stdout de façon synchrone ici, sinon l'interface gèle entre deux événements.
        _ = Task.Run(async () =>
        {
            string? line;
            // The captured local is used rather than _process, so a Stop or restart nulling the
            // field cannot switch this loop to another process. ReadLineAsync returns null once
            // the core exits or its stdout closes.
            while ((line = await process.StandardOutput.ReadLineAsync()) != null)
            {
                CoreEvent? evt;
                try
                {
                    evt = JsonSerializer.Deserialize<CoreEvent>(line);
                }
                catch (JsonException)
                {
                    // Une ligne corrompue ne doit pas tuer la boucle de lecture.
                    continue;
                }

                // Subscribers run on this background thread, one event at a time. A throw from a
                // handler ends the loop and skips the stopped notification.
                if (evt != null)
                    EventReceived?.Invoke(evt);
            }

            // Seulement si c'est bien ce processus qui a fini (pas un arrêt volontaire de Stop()).
            if (ReferenceEquals(_process, process))
                EventReceived?.Invoke(new CoreEvent { Type = "stopped" });
        });
    }

    /// <summary>Change le nom annoncé par le core.</summary>
    public void SetName(string name) => Send(new { type = "setName", name });

    /// <summary>Commande de télécommande transmise au core.</summary>
    public void Remote(string action) => Send(new { type = "remote", action });

    /// <summary>Égaliseur : un gain par bande.</summary>
    public void SetEq(double[] gains) => Send(new { type = "setEq", gains });

    /// <summary>Concert Hall : réverbération.</summary>
    public void SetConcert(bool enabled, double amount) => Send(new { type = "setConcert", enabled, amount });

    /// <summary>
    /// Écrit une commande JSON, sur une seule ligne, sur le stdin du core.
    /// </summary>
    private void Send(object command)
    {
        // Un verrou garantit qu'une ligne complète part sur stdin avant qu'une suivante ne la mêle.
        lock (_sendLock)
        {
            try
            {
                // The field is read once per call. If Stop clears it between the two calls, Flush
                // is skipped rather than throwing.
                _process?.StandardInput.WriteLine(JsonSerializer.Serialize(command));
                _process?.StandardInput.Flush();
            }
            catch (Exception ex) when (ex is IOException or InvalidOperationException)
            {
                // core déjà arrêté ou stdin fermé : on ignore plutôt que de remonter une erreur
            }
        }
    }

    public void Stop()
    {
        var process = _process;
        if (process == null)
            return;
        // The field is cleared before Kill, so the reader task sees a different reference and does
        // not report "stopped".
        _process = null;

        try
        {
            if (!process.HasExited)
                process.Kill();
        }
        catch (InvalidOperationException)
        {
            // déjà terminé entre le test HasExited et Kill()
        }
        // Dispose is called after Kill without waiting for exit. The reader task keeps its own
        // reference to the Process.
        process.Dispose();
    }

    public void Dispose() => Stop();
}
