using System.IO;
using System.Net;
using System.Net.Sockets;

namespace ElreTro.Pipeline;

/// <summary>
/// Nimmt Druckjobs eines virtuellen ZUGFeRD-Druckers entgegen (RAW-/TCP-Festlegung am
/// Drucker) und legt sie als PDF im Hotfolder ab: der Drucker ist ein lokaler Port,
/// die Nachverarbeitung (Profil) zieht die Datei auf.
///
/// Nur PDF-Jobs werden angenommen - Jobs ohne PDF-Inhalt werden abgewiesen.
/// Der Listener bindet ausschließlich auf Loopback (127.0.0.1).
/// </summary>
public sealed class DruckPortListener : IDisposable
{
    /// <summary>Standard-Empfangslimit für einen Druckjob (200 MB).</summary>
    public const long StandardMaxBytes = 200L * 1024 * 1024;

    /// <summary>Empfangsfrist für einen Druckjob (5 Minuten).</summary>
    public static readonly TimeSpan StandardFrist = TimeSpan.FromMinutes(5);

    /// <summary>Standard-Obergrenze für gleichzeitige Verbindungen.</summary>
    public const int StandardMaxVerbindungen = 4;

    private readonly TimeSpan _frist;
    private readonly long _maxBytes;
    private readonly int _port;
    private readonly string _hotfolder;
    private readonly string? _profilName;
    private readonly string? _basis;
    private readonly SemaphoreSlim _gleichzeitig;

    public DruckPortListener(int port, string hotfolder, string? profilName = null, TimeSpan? empfangsFrist = null, long? maxBytes = null, string? basis = null, int? maxVerbindungen = null)
    {
        if (port is < 1 or > 65535) throw new ArgumentOutOfRangeException(nameof(port), "Port muss zwischen 1 und 65535 liegen.");
        _port = port;
        _hotfolder = hotfolder;
        _profilName = profilName;
        _frist = empfangsFrist ?? StandardFrist;
        _maxBytes = maxBytes ?? StandardMaxBytes;
        _basis = basis;
        // Values below one are raised to one, so at least one connection is always served.
        _gleichzeitig = new SemaphoreSlim(Math.Max(1, maxVerbindungen ?? StandardMaxVerbindungen));
    }

    private TcpListener? _listener;
    private CancellationTokenSource? _stopp;

    private Task? _annahmeSchleife;

    /// <summary>Wird für jeden verarbeiteten (oder abgelehnten) Druckjob aufgerufen.</summary>
    public event Action<DruckJobBericht>? JobVerarbeitet;

    /// <summary>Tatsächlich gebundener Loopback-Endpunkt (unterstützt Port 0 bei Start mit 0).</summary>
    internal IPEndPoint? LokalerEndpunkt => _listener?.LocalEndpoint as IPEndPoint;

    public void Starte()
    {
        // A second start throws; after Stoppe the listener field is null again, so a restart is
        // allowed.
        if (_listener != null) throw new InvalidOperationException("Listener laeuft bereits.");
        Directory.CreateDirectory(_hotfolder);
        _stopp = new CancellationTokenSource();

        // Binds to loopback only; with port 0 the system picks a port, which LokalerEndpunkt then
        // reports.
        _listener = new TcpListener(IPAddress.Loopback, _port);
        _listener.Start();
        _annahmeSchleife = Task.Run(() => AnnahmeSchleife(_stopp.Token));

        using (Core.Protokoll.FuerProfil(_profilName))
            Core.Protokoll.Info($"Druck-Listener aktiv auf 127.0.0.1:{_port} → Hotfolder '{_hotfolder}'.");
    }

    public void Stoppe()
    {
        // Cancel before stopping, so a pending slot wait or accept ends and the loop returns
        // instead of waiting on.
        _stopp?.Cancel();
        try { _listener?.Stop(); } catch (SocketException) { }
        _listener = null;
    }

    private async Task AnnahmeSchleife(CancellationToken token)
    {
        while (!token.IsCancellationRequested && _listener != null)
        {
            TcpClient klient;
            bool platzBelegt = false;
            try
            {
                // A slot is taken before accepting and given back only when that connection's task
                // ends, so at most the configured number of jobs run at once.
                await _gleichzeitig.WaitAsync(token);
                platzBelegt = true;
                klient = await _listener.AcceptTcpClientAsync(token);
            }
            catch (Exception) { if (platzBelegt) _gleichzeitig.Release(); return; } // Listener gestoppt oder Token gecancelt

            _ = Task.Run(async () =>
            {
                try { await VerarbeiteVerbindung(klient, token); }
                finally { _gleichzeitig.Release(); }
            });
        }
    }

    private async Task VerarbeiteVerbindung(TcpClient klient, CancellationToken token)
    {
        using var _ = Core.Protokoll.FuerProfil(_profilName);
        var bericht = new DruckJobBericht { Port = _port, Hotfolder = _hotfolder };
        string? empfangen = null;

        // Ein bewusst abgelehnter Inhalt (zu groß / kein PDF) ist kein Übertragungsfehler:
        // der Stream wird sauber fertig gelesen - so kommt die freundliche Meldung am
        // Client an. Bei echtem Übertragungsfehler (Fristüberschreitung, Verbindungsabbruch)
        // wird hart abgebrochen, damit der Windows-Spooler den Auftrag in seiner Warteschlange
        // behält - ein graceful Close würde einen halben Job als Erfolg melden.
        bool inhaltAbgelehnt = false;
        using (klient) // wird erst nach Abschluss der Verarbeitung freigegeben
        {
            try
            {
                // Gesamtfrist für die Übertragung - ein nie sendender Client soll nicht festhängen.
                using (var frist = CancellationTokenSource.CreateLinkedTokenSource(token))
                {
                    frist.CancelAfter(_frist);
                    // Also applied as a socket timeout; clamped because a very long deadline in
                    // milliseconds would overflow the int cast (the default 5 minutes is 300000).
                    klient.ReceiveTimeout = (int)Math.Min(int.MaxValue, _frist.TotalMilliseconds);

                    // Received into a temp file outside the hotfolder, so the watched folder never
                    // sees a partial or rejected job; it is moved there only after all checks
                    // pass.
                    empfangen = Path.Combine(Path.GetTempPath(), "brarito-druck-" + Guid.NewGuid().ToString("N") + ".tmp");
                    await using (var datei = File.Create(empfangen))
                    {
                        var stream = klient.GetStream();
                        var puffer = new byte[81920];
                        long gesamt = 0;
                        int n;
                        try
                        {
                            while ((n = await stream.ReadAsync(puffer, frist.Token)) > 0)
                            {
                                gesamt += n;
                                // Checked before writing, so the chunk that crosses the limit
                                // (209715200 bytes by default) is never written.
                                if (gesamt > _maxBytes)
                                { inhaltAbgelehnt = true; throw new InvalidDataException($"Der Druckjob ist größer als {_maxBytes / (1024 * 1024)} MB - abgebrochen."); }
                                await datei.WriteAsync(puffer.AsMemory(0, n), frist.Token);
                            }
                        }
                        catch (OperationCanceledException) when (!token.IsCancellationRequested)
                        {
                            // die Empfangsfrist ist erreicht (Client liefert den Job nicht fertig aus) - abbrechen
                            throw new TimeoutException($"Der Druckjob wurde nicht vollstaendig geliefert (Frist {_frist.TotalMinutes:0.#} Minuten) " +
                                                       "- Verbindung abgebrochen. Bitte erneut drucken.");
                        }
                    }
                }

                bericht.Bytes = new FileInfo(empfangen).Length;
                // Zero bytes counts as rejected content, so the connection closes normally instead
                // of being reset.
                if (bericht.Bytes == 0) { inhaltAbgelehnt = true; throw new InvalidOperationException("Der Druckjob enthielt keine Daten (0 Bytes)."); }

                // Nur ein PDF-Job wird angenommen.
                if (!IstPdf(empfangen))
                {
                    inhaltAbgelehnt = true;
                    throw new InvalidOperationException("Der Druckjob ist kein PDF - der Windows-Drucker muss einen PDF-Treiber verwenden (z. B. „Microsoft Print To PDF“, PDF24).");
                }

                var ziel = LegeAb(empfangen);
                bericht.Erfolgreich = true;
                bericht.ZielPdf = ziel;
                Core.Protokoll.Info($"Druckjob empfangen (Port {_port}): {bericht.Bytes} Bytes → {ziel}");
            }
            catch (Exception ex)
            {
                bericht.Erfolgreich = false;
                // Covers transfer errors and rejections alike; a stop of the whole listener also
                // lands here and resets the connection.
                bericht.Fehler = ex.GetType().Name + ": " + ex.Message;
                Core.Protokoll.Fehler($"Druckjob fehlgeschlagen (Port {_port}): {bericht.Fehler}" +
                    (inhaltAbgelehnt ? "" : " – Verbindung abgebrochen, der Auftrag bleibt in der Windows-Druckwarteschlange."));
                // Übertragungsfehler (Fristüberschreitung / Verbindungsabbruch): hartes Close ohne TIME_WAIT,
                // damit der Spooler den Auftrag in seiner Warteschlange behält - ein graceful FIN würde
                // einen halben Job als Erfolg melden.
                if (!inhaltAbgelehnt) BrichAb(klient);
            }
            finally
            {
                // After a successful move the temp path no longer exists; deleting a missing file
                // does not throw.
                if (empfangen != null) { try { File.Delete(empfangen); } catch (IOException) { } }
            }
        }

        // Raised once per connection, after the client is disposed, for success and failure alike.
        JobVerarbeitet?.Invoke(bericht);
    }

    /// <summary>
    /// Hartes Close (RST statt FIN) - genutzt bei Übertragungsfehlern, damit der Windows-Spooler den
    /// Auftrag als nicht übertragen erkennt und ihn in seiner Warteschlange behält (sonst meldet der
    /// Client einen halben Job als Erfolg).
    /// </summary>
    private static void BrichAb(TcpClient klient)
    {
        try
        {
            // Linger on with zero timeout makes the close send RST instead of FIN.
            klient.Client.LingerState = new LingerOption(true, 0);
            klient.Client.Close(0);
        }
        catch (Exception ex) when (ex is SocketException or ObjectDisposedException) { }
    }

    /// <summary>
    /// An IOException thrown here is not marked as rejected content, so the connection is reset and
    /// the job stays queued.
    /// </summary>
    private string LegeAb(string empfangen)
    {
        // Drucker-Ausgabeziel darf nicht in eine Ordnerumleitung fallen
        if (Core.OrdnerUmleitung.Finde(_basis ?? _hotfolder, _hotfolder) is { } s)
            throw new IOException(Core.OrdnerUmleitung.Meldung(s, "Ablegen des Druckauftrags"));
        // Local time at second resolution with invariant digits; jobs in the same second are told
        // apart by the GUID suffix below.
        var basis = "Druck " + DateTime.Now.ToString("yyyyMMdd-HHmmss", System.Globalization.CultureInfo.InvariantCulture);
        string ziel;
        do { ziel = Path.Combine(_hotfolder, basis + "-" + Guid.NewGuid().ToString("N")[..6] + ".pdf"); }
        while (File.Exists(ziel));
        File.Move(empfangen, ziel);
        return ziel;
    }

    private static bool IstPdf(string datei)
    {
        using var f = new FileStream(datei, FileMode.Open, FileAccess.Read, FileShare.Read);
        Span<byte> kopf = stackalloc byte[4];
        // Fewer than four bytes read means the file is too short and is not accepted as PDF.
        return f.Read(kopf) >= 4 && kopf[0] == 0x25 && kopf[1] == 0x50 && kopf[2] == 0x44 && kopf[3] == 0x46; // %PDF
    }

    public void Dispose() => Stoppe();
}
