using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using ElreTro.Core;

namespace ElreTro.Desktop.Dienste;

/// <summary>
/// Sorgt dafür, dass je Benutzer und Sitzung nur eine Oberfläche läuft: ein zweiter Start reicht seine Nachricht
/// (Fenster zeigen oder eine Datei prüfen) per Named Pipe an die laufende Oberfläche weiter.
/// </summary>
internal sealed class EinzigeInstanz : IDisposable
{
    /// <summary>
    /// Der Start mit diesem Argument prüft eine einzelne Datei; läuft schon eine Oberfläche, geht der Pfad an sie.
    /// </summary>
    public const string PruefenArgument = "--pruefen";

    private const string Zeigen = "zeigen";
    private const string Pruefen = "pruefen"; // neben dem Kommando: der Pfad, den die Sitzung prüfen soll

    private readonly Mutex _sperre;
    private readonly string _pipe;
    private volatile bool _beendet;
    private bool _liest;

    /// <summary>
    /// Erlaubt dem Empfänger der Nachricht, sein Fenster in den Vordergrund zu holen.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern bool AllowSetForegroundWindow(int prozess);

    private EinzigeInstanz(Mutex sperre, string pipe) { _sperre = sperre; _pipe = pipe; }

    public static EinzigeInstanz? Versuche(string name)
    {
        Mutex sperre;
        // "Local\" limits the mutex to the current session. The name also contains the user and
        // session.
        try { sperre = new Mutex(initiallyOwned: false, $"Local\\{name}"); }
        catch (UnauthorizedAccessException)
        {
            // Der Mutex gehört einer anderen Anmeldung.
            return null;
        }
        // Ein verlassener Mutex gilt als erhalten.
        bool erhalten;
        // WaitOne(0) does not block. A held mutex means another UI is already running.
        try { erhalten = sperre.WaitOne(0); }
        catch (AbandonedMutexException) { erhalten = true; }
        if (!erhalten) { sperre.Dispose(); return null; }
        return new EinzigeInstanz(sperre, name);
    }

    /// <summary>
    /// Versucht den Mutex bis zu <paramref name="wartezeit"/> zu erhalten. Läuft schon eine Oberfläche, geht
    /// <paramref name="nachricht"/> an sie; kommt sie an, gibt es keine eigene Instanz.
    /// </summary>
    public static EinzigeInstanz? HoleOderGibWeiter(string name, string? nachricht, TimeSpan wartezeit)
    {
        var frist = DateTime.UtcNow + wartezeit;
        while (true)
        {
            var instanz = Versuche(name);
            if (instanz != null) return instanz;
            // Without a message, the start gives up at once. If delivery fails, it tries again
            // until the deadline, because the other instance may just be shutting down.
            if (nachricht == null || SendeAnLaufende(name, nachricht, 1500)) return null;
            if (DateTime.UtcNow >= frist) return null;
            Thread.Sleep(250);
        }
    }

    /// <summary>Ob eine Oberfläche mit diesem Namen schon läuft.</summary>
    public static bool LaeuftSchon(string name)
    {
        try
        {
            if (!Mutex.TryOpenExisting($"Local\\{name}", out var m)) return false;
            m.Dispose();
            return true;
        }
        catch (UnauthorizedAccessException) { return true; } // eine fremde Anmeldung hält ihn
    }

    /// <summary>
    /// Der Name für Mutex und Pipe: aus Benutzer, Sitzung und Basis gebildet, damit jede Anmeldung ihre eigene
    /// Oberfläche hat.
    /// </summary>
    public static string NameFuer(string basis)
    {
        using var process = Process.GetCurrentProcess();
        var identitaet = Environment.UserDomainName + "\\" + Environment.UserName + "|" + process.SessionId + "|" + basis.ToUpperInvariant();
        var hex = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(identitaet)));
        // The 16 hex characters are the first 8 bytes of the hash. The same user, session and base
        // always give the same name.
        return "BRARITO-ZUGFeRD-" + hex[..16];
    }

    /// <summary>Der Pfad hinter <see cref="PruefenArgument"/>; leer, wenn keiner folgt, null ohne das Argument.</summary>
    public static string? PruefWunsch(string[]? args)
    {
        if (args == null) return null;
        var i = Array.FindIndex(args, a => string.Equals(a, PruefenArgument, StringComparison.OrdinalIgnoreCase));
        if (i < 0) return null;
        // Ein folgendes Argument, das mit "--" beginnt, ist kein Pfad.
        var p = i + 1 < args.Length && !args[i + 1].StartsWith("--", StringComparison.Ordinal) ? args[i + 1] : string.Empty;
        // The path is resolved against the current working directory of the sending process, so
        // the running instance gets an absolute path.
        return p.Length == 0 ? p : Path.GetFullPath(p);
    }

    /// <summary>
    /// Die Nachricht für die laufende Oberfläche: "zeigen" oder "pruefen" mit dem Pfad.
    /// </summary>
    public static string NachrichtAus(string[]? args)
    {
        var p = PruefWunsch(args);
        return p is null ? Zeigen : Pruefen + "\t" + p;
    }

    public static bool SendeAnLaufende(string name, string nachricht, int wartezeitMs = 3000)
    {
        // Der laufenden Oberfläche erlauben, ihr Fenster in den Vordergrund zu holen.
        if (OperatingSystem.IsWindows()) AllowSetForegroundWindow(-1);
        try
        {
            using var client = new NamedPipeClientStream(".", name, PipeDirection.Out);
            client.Connect(wartezeitMs);
            // The encoding is UTF-8 without a BOM, so the receiver's first line starts directly
            // with the command.
            using var writer = new StreamWriter(client, new System.Text.UTF8Encoding(false));
            writer.WriteLine(nachricht);
            writer.Flush();
            return true;
        }
        catch (Exception ex) when (ex is IOException or TimeoutException or UnauthorizedAccessException)
        {
            Protokoll.Warnung("Laufende Oberfläche antwortet nicht: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Nimmt Nachrichten weiterer Starts auf einem Hintergrund-Thread entgegen.
    /// </summary>
    public void Empfange(Action zeigen, Action<string> pruefen)
    {
        var naechste = NeuePipe();
        // The first pipe is created before the thread starts, so a client cannot find it missing
        // in the gap before the thread runs.
        new Thread(() => Lies(naechste, zeigen, pruefen)) { IsBackground = true, Name = "EinzigeInstanz" }.Start();
        _liest = true;
    }

    private void Lies(NamedPipeServerStream? naechste, Action zeigen, Action<string> pruefen)
    {
        while (!_beendet)
        {
            try
            {
                // Only one pipe instance is allowed, so a new one is created after each
                // connection. Starts that arrive in between wait in Connect.
                using var server = naechste ?? NeuePipe();
                naechste = null;
                server.WaitForConnection();
                // After _beendet is set, the connection from WeckeLeser is dropped without being
                // read.
                if (_beendet) break; // nur geweckt, um zu enden
                using var reader = new StreamReader(server, System.Text.Encoding.UTF8);
                Verarbeite(reader.ReadLine(), zeigen, pruefen);
            }
            catch (ObjectDisposedException) { break; }
            catch (IOException ex) { Protokoll.Warnung("Nachricht eines weiteren Starts nicht lesbar: " + ex.Message); }
        }
    }

    /// <summary>
    /// Verbindet sich kurz mit der eigenen Pipe, damit der wartende Leser beim Beenden aufwacht.
    /// </summary>
    private void WeckeLeser()
    {
        try
        {
            using var client = new NamedPipeClientStream(".", _pipe, PipeDirection.Out);
            client.Connect(200);
        }
        catch (Exception ex) when (ex is IOException or TimeoutException or UnauthorizedAccessException) { }
    }

    /// <summary>Eine neue Pipe, nur für den eigenen Benutzer erreichbar.</summary>
    private NamedPipeServerStream NeuePipe() => new(_pipe, PipeDirection.In, 1,
        PipeTransmissionMode.Byte, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous, 4096, 0);

    internal static void Verarbeite(string? zeile, Action zeigen, Action<string> pruefen)
    {
        if (zeile == null) return;
        var tab = zeile.IndexOf('\t');
        // The tab must come after a command. A line that starts with a tab or has an unknown
        // command shows the window.
        if (tab > 0 && zeile[..tab] == Pruefen) pruefen(zeile[(tab + 1)..]);
        else zeigen();
    }

    /// <summary>Beendet den Leser und gibt den Mutex frei.</summary>
    public void Dispose()
    {
        _beendet = true;
        // The reader is woken before the mutex is released. The wait in WaitForConnection is
        // synchronous and would otherwise never end.
        if (_liest) WeckeLeser();
        // ReleaseMutex throws if this thread does not own the mutex, for example when Dispose runs
        // on a different thread. That exception is ignored.
        try { _sperre.ReleaseMutex(); } catch (ApplicationException) { }
        _sperre.Dispose();
    }
}
