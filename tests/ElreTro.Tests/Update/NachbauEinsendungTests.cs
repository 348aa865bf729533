/*
 * Tests sending the anonymous copy of a receipt to a receiving page. xUnit makes one instance per
 * test, so each test starts its own local HTTPS Gegenstelle, and Dispose stops it. That receiver
 * records the uploaded "nachbau" file and every form field, then answers with _antwort. Versand
 * points an HttpNachbauVersand at its zugferd/einsenden/ path. The cases cover a successful
 * upload, refusals that happen before any request, the answer text, a refused connection, the
 * trimmed description and the messages PruefAnsichtDienst gives in the copy window.
 */
using System.Text;
using ElreTro.Pipeline;
using Microsoft.AspNetCore.Http;
using Xunit;

namespace ElreTro.Tests.Update;

/// <summary>„Senden“: die Einsendung des anonymen Nachbaus an eine lokale Empfangsseite.</summary>
public sealed class NachbauEinsendungTests : IDisposable
{
    /// <summary>
    /// Holds the form fields the receiver got, keyed by field name.
    /// </summary>
    private readonly Dictionary<string, string> _empfangen = new();
    private byte[]? _pdf;
    /// <summary>
    /// Sent back as the response body. "OK N00042" makes Sende return "N00042", and one test
    /// overrides the text before sending.
    /// </summary>
    private string _antwort = "OK N00042";
    private readonly Gegenstelle _empfang;

    public NachbauEinsendungTests()
    {
        _empfang = Gegenstelle.Starte(async kontext =>
        {
            var formular = await kontext.Request.ReadFormAsync();
            using var puffer = new MemoryStream();
            // The upload must carry a file part named "nachbau". Its bytes are kept for
            // comparison.
            await formular.Files["nachbau"]!.CopyToAsync(puffer);
            _pdf = puffer.ToArray();
            foreach (var feld in formular)
            {
                _empfangen[feld.Key] = feld.Value.ToString();
            }
            await kontext.Response.WriteAsync(_antwort);
        });
    }

    public void Dispose() => _empfang.Dispose();

    private HttpNachbauVersand Versand => new(new HttpClient(), new Uri(_empfang.Adresse, "zugferd/einsenden/"));

    /// <summary>
    /// With pdfGroesse above zero the PDF is that many zero bytes, used for the size limit.
    /// Otherwise it is a short ASCII marker.
    /// </summary>
    private static NachbauPaket Paket(string kontakt = "", int pdfGroesse = 0) => new(
        pdfGroesse > 0 ? new byte[pdfGroesse] : Encoding.ASCII.GetBytes("%PDF-1.7 Nachbau"),
        "Die Summe wird nicht gefunden.", "Seiten: 1, ersetzte Bilder: 0", "1.4.2", kontakt);

    [Fact]
    public void Senden_liefert_pdf_beschreibung_und_bericht_an_die_empfangsseite()
    {
        Assert.Equal("N00042", NachbauEinsendung.Sende(Paket(" kunde@beispiel.de "), Versand));

        // Exactly one request reached the receiver, at the submission path.
        Assert.Equal(new[] { "/zugferd/einsenden/" }, _empfang.Anfragen);
        Assert.Equal("%PDF-1.7 Nachbau", Encoding.ASCII.GetString(_pdf!));
        Assert.Equal("Die Summe wird nicht gefunden.", _empfangen["beschreibung"]);
        Assert.Equal("Seiten: 1, ersetzte Bilder: 0", _empfangen["bericht"]);
        Assert.Equal("1.4.2", _empfangen["version"]);
        // The contact goes out trimmed.
        Assert.Equal("kunde@beispiel.de", _empfangen["kontakt"]);
    }

    [Theory]
    [InlineData("kunde@beispiel")]
    [InlineData("kunde beispiel@firma.de")]
    [InlineData("kunde@firma@beispiel.de")]
    public void Ungueltige_kontaktadresse_wird_vor_dem_senden_abgelehnt(string kontakt)
    {
        // Each malformed contact is refused by Sende itself, and the empty request queue shows
        // that nothing was sent.
        var fehler = Assert.Throws<NachbauVersandException>(() => NachbauEinsendung.Sende(Paket(kontakt), Versand));

        Assert.Equal("Die E-Mail-Adresse für Rückfragen sieht nicht richtig aus. Bitte prüfen oder leer lassen.", fehler.Message);
        Assert.Empty(_empfang.Anfragen);
    }

    [Theory]
    [InlineData(true, "kunde@beispiel", "Die E-Mail-Adresse für Rückfragen sieht nicht richtig aus. Bitte prüfen oder leer lassen.")]
    [InlineData(false, "", "Im Nachbau steht noch Text Ihres Belegs. Bitte die Stelle schwärzen.")]
    public void Senden_im_nachbaufenster_meldet_den_grund(bool sauber, string kontakt, string meldung)
    {
        var wurzel = Directory.CreateTempSubdirectory("brarito-nachbau-").FullName;
        try
        {
            var pdf = Path.Combine(wurzel, "nachbau.pdf");
            File.WriteAllText(pdf, "%PDF-1.7 Nachbau");
            // Which refusal is reported depends on the sauber argument: with true the bad contact
            // is named, with false the leftover text.
            var vorschau = new ElreTro.Betrieb.NachbauVorschau(pdf, [], [], false, sauber, [], "Seiten: 1", 0);

            // Both refusals come before any connection, so the fixed submission address is never used.
            var sendung = new ElreTro.Betrieb.PruefAnsichtDienst(new ElreTro.Core.Arbeitsumgebung(wurzel))
                .SendeNachbau(vorschau, "Die Summe wird nicht gefunden.", kontakt);

            // NachbauSendung is compared by value, so both the failure flag and the exact message
            // must match.
            Assert.Equal(new ElreTro.Betrieb.NachbauSendung(false, meldung), sendung);
        }
        finally
        {
            Directory.Delete(wurzel, recursive: true);
        }
    }

    [Fact]
    public void Zu_grosser_nachbau_wird_nicht_verschickt()
    {
        // One byte over HoechstGroesse is enough to refuse before any request.
        var fehler = Assert.Throws<NachbauVersandException>(
            () => NachbauEinsendung.Sende(Paket(pdfGroesse: NachbauEinsendung.HoechstGroesse + 1), Versand));

        Assert.StartsWith("Der Nachbau ist zu groß zum Senden (über 10 MB).", fehler.Message);
        Assert.Empty(_empfang.Anfragen);
    }

    [Theory]
    [InlineData("OK", "ohne Nummer")]
    [InlineData("Abgelehnt", null)]
    public void Antwort_der_empfangsseite_wird_ausgewertet(string antwort, string? nummer)
    {
        // "OK" without a number still counts as accepted and yields "ohne Nummer". "Abgelehnt" is
        // refused even though the HTTP status was 200.
        _antwort = antwort;

        if (nummer is not null)
        {
            Assert.Equal(nummer, NachbauEinsendung.Sende(Paket(), Versand));
        }
        else
        {
            var fehler = Assert.Throws<NachbauVersandException>(() => NachbauEinsendung.Sende(Paket(), Versand));
            Assert.Equal("Die Empfangsseite hat den Nachbau nicht angenommen (200). Bitte speichern und auf anderem Weg schicken.", fehler.Message);
        }
    }

    [Fact]
    public void Ohne_verbindung_raet_die_meldung_zum_speichern()
    {
        // A port that was just free and is closed again: the connection is refused.
        var frei = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        // Binding port 0 gets a free port, and stopping right away leaves it closed, so the
        // connection is refused.
        frei.Start();
        var port = ((System.Net.IPEndPoint)frei.LocalEndpoint).Port;
        frei.Stop();
        var versand = new HttpNachbauVersand(new HttpClient(), new Uri($"https://127.0.0.1:{port}/zugferd/einsenden/"));

        var fehler = Assert.Throws<NachbauVersandException>(() => NachbauEinsendung.Sende(Paket(), versand));

        Assert.Equal("Keine Verbindung zur Empfangsseite. Bitte speichern und auf anderem Weg schicken.", fehler.Message);
    }

    [Fact]
    public void Lange_beschreibung_wird_gekuerzt_gesendet()
    {
        // The with-expression replaces only the description with 5000 characters.
        NachbauEinsendung.Sende(Paket() with { Beschreibung = new string('x', 5000) }, Versand);

        // The description arrives cut to exactly HoechstBeschreibung characters.
        Assert.Equal(NachbauEinsendung.HoechstBeschreibung, _empfangen["beschreibung"].Length);
    }
}
