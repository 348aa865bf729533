using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using ElreTro.Core;

namespace ElreTro.Pipeline;

/// <summary>
/// Ein anonym nachgebauter Beleg als PDF, dazu die Beschreibung des Problems, der Lesebericht, die Version
/// und eine optionale Kontaktadresse.
/// </summary>
public sealed record NachbauPaket(byte[] Pdf, string Beschreibung, string Bericht, string Version, string Kontakt = "");

/// <summary>Die Einsendung kam nicht durch.</summary>
public sealed class NachbauVersandException : Exception
{
    public NachbauVersandException()
    {
    }

    public NachbauVersandException(string message) : base(message)
    {
    }

    public NachbauVersandException(string message, Exception inner) : base(message, inner)
    {
    }
}

/// <summary>
/// Schickt einen anonym nachgebauten Beleg an den Hersteller oder speichert ihn samt Begleittext als Datei.
/// </summary>
public static class NachbauEinsendung
{
    /// <summary>Höchstgröße einer Einsendung (10 MB).</summary>
    public const int HoechstGroesse = 10 * 1024 * 1024;

    /// <summary>Längste Beschreibung; längere werden gekürzt.</summary>
    public const int HoechstBeschreibung = 4000;

    /// <summary>
    /// Longest accepted contact address after trimming; a longer one fails KontaktGueltig rather
    /// than being cut.
    /// </summary>
    public const int HoechstKontakt = 200;

    /// <summary>Wo die Nachricht ankommt: die Einsendeseite, die den Lesebericht entgegennimmt.</summary>
    public static readonly Uri Adresse = new Uri("https://einsendung.example/zugferd/einsenden/");

    /// <summary>
    /// This is only a rough shape check: one @, no whitespace, and at least one dot after the @.
    /// </summary>
    private static readonly Regex MailMuster = new Regex(@"^[^@\s]+@[^@\s]+\.[^@\s]+$", RegexOptions.CultureInvariant);

    /// <summary>Ob die Angabe leer ist oder nach einer Mailadresse aussieht.</summary>
    public static bool KontaktGueltig(string? kontakt)
        => string.IsNullOrWhiteSpace(kontakt)
           || (kontakt.Trim().Length <= HoechstKontakt && MailMuster.IsMatch(kontakt.Trim()));

    /// <summary>
    /// Schickt das Paket und liefert die Vorgangsnummer. Ohne eigenen Versandweg wird
    /// <see cref="HttpNachbauVersand"/> genutzt. Wirft bei einem Fehler <see cref="NachbauVersandException"/>.
    /// </summary>
    public static string Sende(NachbauPaket paket, INachbauVersand? versand = null, CancellationToken abbruch = default)
    {
        ArgumentNullException.ThrowIfNull(paket);

        // The contact is checked before the size, so an invalid address is reported even for an
        // oversized PDF.
        if (!KontaktGueltig(paket.Kontakt))
        {
            throw new NachbauVersandException("Die E-Mail-Adresse für Rückfragen sieht nicht richtig aus. Bitte prüfen oder leer lassen.");
        }

        // Vor dem Senden geprüft statt gekürzt: ein zu großer Nachbau wird gar nicht erst verschickt.
        if (paket.Pdf.Length > HoechstGroesse)
        {
            throw new NachbauVersandException("Der Nachbau ist zu groß zum Senden (über 10 MB). Bitte speichern und auf anderem Weg schicken.");
        }

        // The description is cut to HoechstBeschreibung characters and the contact trimmed on a
        // copy of the record. The caller's package stays unchanged.
        var nachricht = (versand ?? new HttpNachbauVersand()).Sende(
            paket with { Beschreibung = Kuerze(paket.Beschreibung), Kontakt = paket.Kontakt.Trim() }, abbruch);

        Protokoll.Info($"Anonymer Nachbau an den Hersteller gesendet (Vorgang {nachricht}).");
        return nachricht;
    }

    /// <summary>
    /// Schreibt den Nachbau als Datei – das PDF unter dem genannten Namen und daneben einen Begleittext mit demselben
    /// Stamm. Liefert den Pfad des Begleittexts.
    /// </summary>
    public static string Speichere(NachbauPaket paket, string pdfZiel)
    {
        ArgumentNullException.ThrowIfNull(paket);
        DateiSicher.SchreibeBytes(pdfZiel, paket.Pdf);
        var begleitdatei = Path.ChangeExtension(pdfZiel, ".txt");
        DateiSicher.SchreibeText(begleitdatei, Begleittext(paket));
        return begleitdatei;
    }

    /// <summary>Der Begleittext – Beschreibung, Kontakt, Lesebericht und Version – ohne das angehängte PDF.</summary>
    public static string Begleittext(NachbauPaket paket)
    {
        ArgumentNullException.ThrowIfNull(paket);
        var text = new StringBuilder();
        text.AppendLine(System.FormattableString.Invariant($"Anonymer Nachbau eines Belegs – E-Rechnungsfux {paket.Version}"));
        text.AppendLine();
        text.AppendLine("Was klappt nicht?");
        // The saved text cuts the description the same way as sending does, so the file and the
        // upload carry the same text.
        text.AppendLine(string.IsNullOrWhiteSpace(paket.Beschreibung) ? "(keine Beschreibung)" : Kuerze(paket.Beschreibung).Trim());
        text.AppendLine();
        text.AppendLine("Rückfragen an:");
        text.AppendLine(string.IsNullOrWhiteSpace(paket.Kontakt) ? "(keine Angabe – nur die Vorgangsnummer)" : paket.Kontakt.Trim());
        text.AppendLine();
        text.AppendLine("Was die Erkennung im Nachbau findet:");
        text.AppendLine(paket.Bericht.Trim());
        return text.ToString();
    }

    private static string Kuerze(string text)
        => text.Length > HoechstBeschreibung ? text[..HoechstBeschreibung] : text;
}

/// <summary>
/// Schickt die Einsendung als Multipart-POST an die Einsendeseite. Eine angenommene Einsendung wird mit
/// <c>OK</c> und der Vorgangsnummer beantwortet.
/// </summary>
public sealed class HttpNachbauVersand : INachbauVersand
{
    /// <summary>
    /// One shared client for the default constructor keeps connections pooled across sends. The
    /// ten-minute connection lifetime forces a fresh connection periodically so DNS changes are
    /// picked up.
    /// </summary>
    private static readonly HttpClient StandardClient = Erzeuge();

    private readonly HttpClient _client;
    private readonly Uri _adresse;

    public HttpNachbauVersand() : this(StandardClient, NachbauEinsendung.Adresse)
    {
    }

    public HttpNachbauVersand(HttpClient client, Uri adresse)
    {
        _client = client ?? throw new ArgumentNullException(nameof(client));
        _adresse = adresse ?? throw new ArgumentNullException(nameof(adresse));
    }

    private static HttpClient Erzeuge()
    {
        var client = new HttpClient(new SocketsHttpHandler
        {
            // Weiterleitungen werden nicht verfolgt.
            AllowAutoRedirect = false,
            PooledConnectionLifetime = TimeSpan.FromMinutes(10),
        })
        {
            // The client timeout surfaces as TaskCanceledException, which the catch below
            // converts, because the caller's token is not cancelled then.
            Timeout = TimeSpan.FromMinutes(2),
        };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("BRARITO-ZUGFeRD-Drucker/" + ArbeitsplatzRegister.SaubereVersion(ProgrammVersion.Aktuell()));
        return client;
    }

    /// <summary>
    /// Schickt das Paket und liefert die Vorgangsnummer. Fehlt eine brauchbare Nummer, wird „ohne Nummer“
    /// geliefert. Jeder Fehlschlag wird zu <see cref="NachbauVersandException"/>.
    /// </summary>
    public string Sende(NachbauPaket paket, CancellationToken abbruch)
    {
        ArgumentNullException.ThrowIfNull(paket);

        // The StringContent parts and the PDF part are owned by the multipart content and disposed
        // with it.
        using (var inhalt = new MultipartFormDataContent())
        {
            var datei = new ByteArrayContent(paket.Pdf);
            datei.Headers.ContentType = new MediaTypeHeaderValue("application/pdf");
            inhalt.Add(datei, "nachbau", "nachbau.pdf");
            inhalt.Add(new StringContent(paket.Beschreibung, Encoding.UTF8), "beschreibung");
            inhalt.Add(new StringContent(paket.Bericht, Encoding.UTF8), "bericht");
            inhalt.Add(new StringContent(paket.Version, Encoding.UTF8), "version");
            inhalt.Add(new StringContent(paket.Kontakt, Encoding.UTF8), "kontakt");

            try
            {
                using var nachricht = new HttpRequestMessage(HttpMethod.Post, _adresse) { Content = inhalt };
                // The synchronous Send blocks the calling thread until the answer is read.
                using var antwort = _client.Send(nachricht, abbruch);
                // The body is read even for error status codes because success needs both a 2xx
                // status and a body starting with "OK".
                using var leser = new System.IO.StreamReader(antwort.Content.ReadAsStream(abbruch), Encoding.UTF8);
                var inhaltText = leser.ReadToEnd().Trim();
                if (!antwort.IsSuccessStatusCode || !inhaltText.StartsWith("OK", StringComparison.Ordinal))
                {
                    throw new NachbauVersandException($"Die Empfangsseite hat den Nachbau nicht angenommen ({(int)antwort.StatusCode}). Bitte speichern und auf anderem Weg schicken.");
                }
                // Everything after the leading "OK" is the case number, e.g. "OK 4711" yields
                // "4711". A bare "OK" yields "ohne Nummer".
                var nummer = inhaltText.Substring(2).Trim();
                // Die Nummer landet in der Erfolgsmeldung – nur in vernünftiger Länge.
                return nummer.Length > 0 && nummer.Length <= 40 ? nummer : "ohne Nummer";
            }
            catch (Exception fehler) when (fehler is HttpRequestException or IOException
                                           || (fehler is TaskCanceledException && !abbruch.IsCancellationRequested))
            {
                throw new NachbauVersandException("Keine Verbindung zur Empfangsseite. Bitte speichern und auf anderem Weg schicken.", fehler);
            }
        }
    }
}
