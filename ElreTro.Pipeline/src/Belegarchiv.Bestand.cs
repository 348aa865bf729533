using System.Globalization;
using System.Text.Json;
using System.Xml.Linq;
using ElreTro.Core;
using ElreTro.Pdf;

namespace ElreTro.Pipeline;

/// <summary>
/// Der Bestand des Belegarchivs: Belege mit ihren Fassungen und Fristen, Sperren, Löschen nach
/// Fristablauf, Ansehen und Vergleichen, Übernahme der früheren Dateien des Archivordners.
/// </summary>
public sealed partial class Belegarchiv
{
    /// <summary>Die Belege des Archivs, neueste zuerst; <paramref name="heute"/> ist der Stichtag der Fristen.</summary>
    public IEnumerable<ArchivBeleg> Belege(ArchivSuche? suche, DateTime? heute)
    {
        var stichtag = (heute ?? DateTime.Today).Date;
        var alle = AlleEintraege();
        var archivSperre = LetzterVermerk(alle, string.Empty, string.Empty);
        var belege = new List<ArchivBeleg>();
        foreach (var gruppe in alle.Where(IstFassung).GroupBy(e => Schluessel(e.Belegart, e.Beleg)))
        {
            var versionen = gruppe.OrderBy(e => e.Version).ThenBy(e => e.Zeit).ToList();
            var letzte = versionen[^1];
            var jahr = (letzte.Belegdatum ?? letzte.Zeit.LocalDateTime).Year;
            var fristEnde = new DateTime(jahr + AufbewahrungJahre, 12, 31);
            var loeschung = alle.LastOrDefault(e => e.Art == ArchivArt.Loeschung && Schluessel(e.Belegart, e.Beleg) == gruppe.Key);
            var sperre = LetzterVermerk(alle, letzte.Belegart, letzte.Beleg);
            ArchivBelegStatus status;
            var vermerk = string.Empty;
            if (loeschung is not null)
                (status, vermerk) = (ArchivBelegStatus.Geloescht, loeschung.Vermerk);
            else if (sperre is not null)
                (status, vermerk) = (ArchivBelegStatus.Ablaufhemmung, sperre.Vermerk);
            else if (stichtag <= fristEnde)
                status = ArchivBelegStatus.InFrist;
            // A hold on the whole archive keeps every expired receipt from being offered for deletion.
            else if (archivSperre is not null)
                (status, vermerk) = (ArchivBelegStatus.Ablaufhemmung, archivSperre.Vermerk);
            else
                status = ArchivBelegStatus.FristAbgelaufen;
            belege.Add(new ArchivBeleg(letzte.Belegart, letzte.Beleg, letzte.Nummer, letzte.Kunde, letzte.Belegdatum, letzte.Brutto,
                letzte.Version, versionen, fristEnde, status, vermerk, loeschung?.Zeit));
        }
        return belege.Where(b => Passt(b, suche)).OrderByDescending(b => b.Versionen[^1].Zeit).ToList();
    }

    private static bool Passt(ArchivBeleg b, ArchivSuche? suche)
    {
        if (suche is null)
            return true;
        var text = suche.Text.Trim();
        return (text.Length == 0 || b.Beleg.Contains(text, StringComparison.OrdinalIgnoreCase)
                   || b.Nummer.Contains(text, StringComparison.OrdinalIgnoreCase) || b.Kunde.Contains(text, StringComparison.OrdinalIgnoreCase))
               && (suche.Von is not { } von || (b.Belegdatum ?? DateTime.MinValue).Date >= von.Date)
               && (suche.Bis is not { } bis || (b.Belegdatum ?? DateTime.MaxValue).Date <= bis.Date)
               && (suche.BetragVon is not { } min || b.Brutto >= min)
               && (suche.BetragBis is not { } max || b.Brutto <= max)
               && (suche.Belegart.Length == 0 || string.Equals(b.Belegart, suche.Belegart, StringComparison.OrdinalIgnoreCase))
               && (suche.Status is not { } status || b.Status == status);
    }

    /// <summary>Die geltende Sperre eines Belegs (leere Angaben: des ganzen Archivs); null, wenn keine gilt.</summary>
    private static ArchivEintrag? LetzterVermerk(IReadOnlyList<ArchivEintrag> alle, string belegart, string beleg)
    {
        var letzter = alle
            .Where(e => e.Art is ArchivArt.Sperre or ArchivArt.Freigabe
                        && string.Equals(e.Belegart, belegart, StringComparison.Ordinal)
                        && string.Equals(e.Beleg, beleg, StringComparison.OrdinalIgnoreCase))
            .MaxBy(e => e.Zeit);
        return letzter?.Art == ArchivArt.Sperre ? letzter : null;
    }

    /// <summary>Der Grund der Sperre des ganzen Archivs; leer, wenn keine gilt.</summary>
    public string ArchivSperre() => LetzterVermerk(AlleEintraege(), string.Empty, string.Empty)?.Vermerk ?? string.Empty;

    /// <summary>
    /// Setzt oder hebt die Aussetzung der Aufbewahrung eines Belegs auf; leere Belegart und
    /// leerer Beleg meinen das ganze Archiv. Der Vermerk bleibt in der Prüfkette.
    /// </summary>
    public void SetzeSperre(string belegart, string beleg, bool an, string grund)
    {
        if (an && string.IsNullOrWhiteSpace(grund))
            throw new ArgumentException("Bitte einen Grund für die Ablaufhemmung angeben.", nameof(grund));
        Vermerke(new ArchivEintrag
        {
            Art = an ? ArchivArt.Sperre : ArchivArt.Freigabe,
            Belegart = belegart, Beleg = beleg, Vermerk = grund.Trim(),
        });
    }

    /// <summary>
    /// Löscht Belege, deren Aufbewahrungsfrist abgelaufen ist, mit allen Fassungen. Nur nach
    /// ausdrücklicher Bestätigung; im Archiv bleibt je Beleg ein Vermerk mit Datum und Benutzer.
    /// </summary>
    public ArchivLoeschErgebnis LoescheNachFrist(IReadOnlyList<(string Belegart, string Beleg)> belege, bool bestaetigt, DateTime? heute)
    {
        if (!bestaetigt)
            return new ArchivLoeschErgebnis(0, 0, belege.Select(b => b.Beleg).ToList());
        var bestand = Belege(null, heute).ToDictionary(b => b.Schluessel);
        var uebersprungen = new List<string>();
        int geloescht = 0, dateien = 0;
        foreach (var (belegart, beleg) in belege)
        {
            // Only an expired receipt without a hold is ever deleted, whatever the caller passed.
            if (!bestand.TryGetValue(Schluessel(belegart, beleg), out var ziel) || ziel.Status != ArchivBelegStatus.FristAbgelaufen)
            {
                uebersprungen.Add(beleg);
                continue;
            }
            // A file that another receipt still keeps stays.
            var andere = bestand.Values
                .Where(b => b.Schluessel != ziel.Schluessel && b.Status != ArchivBelegStatus.Geloescht)
                .SelectMany(b => b.Versionen).SelectMany(v => v.Dateien).Select(d => d.Pruefsumme)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var datei in ziel.Versionen.SelectMany(v => v.Dateien).DistinctBy(d => d.Pruefsumme).Where(d => !andere.Contains(d.Pruefsumme)))
            {
                var pfad = DateiPfad(datei);
                if (!File.Exists(pfad))
                    continue;
                File.SetAttributes(pfad, FileAttributes.Normal);
                File.Delete(pfad);
                dateien++;
            }
            Vermerke(new ArchivEintrag
            {
                Art = ArchivArt.Loeschung, Belegart = ziel.Belegart, Beleg = ziel.Beleg, Nummer = ziel.Nummer,
                Belegdatum = ziel.Belegdatum, Kunde = ziel.Kunde, Brutto = ziel.Brutto, Version = ziel.Version,
                Vermerk = $"Gelöscht nach Ablauf der Aufbewahrungsfrist ({ziel.FristEnde.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture)}) von {Arbeitsplatz.Benutzer()}",
            });
            geloescht++;
        }
        return new ArchivLoeschErgebnis(geloescht, dateien, uebersprungen);
    }

    /// <summary>Kopiert eine Archivdatei zum Ansehen nach außen (schreibgeschützt); die Datei im Archiv bleibt unberührt.</summary>
    public string KopiereZumAnsehen(ArchivDatei datei)
    {
        var quelle = DateiPfad(datei);
        if (!File.Exists(quelle))
            throw new FileNotFoundException("Die Datei „" + datei.Name + "“ fehlt im Archiv.", quelle);
        var ziel = Path.Combine(Path.GetTempPath(), "brarito-zugferd-archiv", Guid.NewGuid().ToString("N")[..8], Path.GetFileName(datei.Name));
        Directory.CreateDirectory(Path.GetDirectoryName(ziel)!);
        File.Copy(quelle, ziel);
        File.SetAttributes(ziel, FileAttributes.ReadOnly);
        return ziel;
    }

    /// <summary>Speichert eine Archivdatei an einem gewählten Ort.</summary>
    public void SpeichereUnter(ArchivDatei datei, string ziel)
    {
        var quelle = DateiPfad(datei);
        if (!File.Exists(quelle))
            throw new FileNotFoundException("Die Datei „" + datei.Name + "“ fehlt im Archiv.", quelle);
        DateiSicher.Kopiere(quelle, ziel);
    }

    /// <summary>Vergleicht zwei Fassungen: die Eckdaten und die Zeilen des XML (höchstens <paramref name="maxZeilen"/>).</summary>
    public ArchivVergleich Vergleiche(ArchivEintrag? vorher, ArchivEintrag eintrag, int maxZeilen)
    {
        var de = CultureInfo.GetCultureInfo("de-DE");
        var eckdaten = new List<(string Feld, string Historisch, string Neu)>();
        void Feld(string name, Func<ArchivEintrag, string> wert)
        {
            var alt = vorher is null ? string.Empty : wert(vorher);
            var neu = wert(eintrag);
            if (alt != neu)
                eckdaten.Add((name, alt, neu));
        }
        Feld("Nummer", e => e.Nummer);
        Feld("Belegdatum", e => e.Belegdatum?.ToString("dd.MM.yyyy", de) ?? string.Empty);
        Feld("Kunde", e => e.Kunde);
        Feld("Brutto", e => e.Brutto.ToString("N2", de));
        Feld("Format", e => e.Zielformat);
        Feld("Prüfung", e => e.Pruefung);

        var alt = vorher is null ? [] : XmlZeilen(vorher);
        var neu = XmlZeilen(eintrag);
        if (alt is null || neu is null)
            return new ArchivVergleich(eckdaten, [], false);
        return new ArchivVergleich(eckdaten, Unterschiede(alt, neu, maxZeilen), alt.SequenceEqual(neu));
    }

    /// <summary>Die Zeilen des eingerückten XML einer Fassung; null, wenn es nicht zu lesen ist.</summary>
    private string[]? XmlZeilen(ArchivEintrag eintrag)
    {
        var datei = eintrag.Dateien.FirstOrDefault(d => d.Rolle == "E-Rechnung");
        if (datei is null || !File.Exists(DateiPfad(datei)))
            return null;
        try
        {
            var xml = XmlVon(DateiPfad(datei));
            if (xml is null)
                return null;
            using var strom = new MemoryStream(xml);
            return XDocument.Load(strom).ToString().Split('\n').Select(z => z.TrimEnd('\r')).ToArray();
        }
        catch (System.Xml.XmlException)
        {
            return null;
        }
    }

    /// <summary>Zeilen-Unterschiede über die längste gemeinsame Folge: „− “ entfallen, „+ “ hinzugekommen.</summary>
    private static List<string> Unterschiede(string[] a, string[] b, int maxZeilen)
    {
        var l = new int[a.Length + 1, b.Length + 1];
        for (var i = a.Length - 1; i >= 0; i--)
            for (var j = b.Length - 1; j >= 0; j--)
                l[i, j] = a[i] == b[j] ? l[i + 1, j + 1] + 1 : Math.Max(l[i + 1, j], l[i, j + 1]);
        var zeilen = new List<string>();
        int x = 0, y = 0;
        while (x < a.Length || y < b.Length)
        {
            if (x < a.Length && y < b.Length && a[x] == b[y]) { x++; y++; }
            else if (y < b.Length && (x == a.Length || l[x, y + 1] >= l[x + 1, y])) zeilen.Add("+ " + b[y++].Trim());
            else zeilen.Add("− " + a[x++].Trim());
        }
        if (zeilen.Count > maxZeilen)
            zeilen = [.. zeilen.Take(maxZeilen), $"… und {zeilen.Count - maxZeilen} weitere Zeilen"];
        return zeilen;
    }

    /// <summary>Ob schon einmal übernommen wurde – oder das Archiv in einem leeren Ordner begann.</summary>
    public bool UebernahmeErledigt => File.Exists(UebernahmeDatei);

    /// <summary>Liegen im Archivordner außerhalb des Belegarchivs E-Rechnungen (PDF/XML) von früher?</summary>
    public bool HatAltbestand() => HatAltbestand([]);

    private bool HatAltbestand(IEnumerable<string> ausser)
    {
        try
        {
            var bekannt = ausser.ToHashSet(StringComparer.OrdinalIgnoreCase);
            return Altbestand().Any(d => !bekannt.Contains(Path.GetFileName(d)));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>Die PDF- und XML-Dateien des Archivordners außerhalb des Belegarchivs.</summary>
    private IEnumerable<string> Altbestand()
    {
        if (!Directory.Exists(Archivordner))
            yield break;
        var offen = new Stack<string>([Archivordner]);
        while (offen.Count > 0)
        {
            var ordner = offen.Pop();
            foreach (var datei in Directory.EnumerateFiles(ordner).Order(StringComparer.OrdinalIgnoreCase))
                if (Path.GetExtension(datei).ToLowerInvariant() is ".pdf" or ".xml")
                    yield return datei;
            foreach (var unter in Directory.EnumerateDirectories(ordner))
                if (!string.Equals(Path.GetFullPath(unter), Path.GetFullPath(Wurzel), StringComparison.OrdinalIgnoreCase))
                    offen.Push(unter);
        }
    }

    /// <summary>Der Stand der letzten Übernahme, wie er im Belegarchiv vermerkt ist.</summary>
    private sealed record UebernahmeStand(DateTimeOffset? Am, int Anzahl);

    private void SchreibeUebernahme(DateTimeOffset? am, int anzahl)
        => DateiSicher.SchreibeBytes(UebernahmeDatei, JsonSerializer.SerializeToUtf8Bytes(new UebernahmeStand(am, anzahl), JsonOptionen));

    private UebernahmeStand? LeseUebernahme()
    {
        try
        {
            return File.Exists(UebernahmeDatei) ? JsonSerializer.Deserialize<UebernahmeStand>(File.ReadAllBytes(UebernahmeDatei), JsonOptionen) : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Übernimmt die E-Rechnungen, die schon im Archivordner liegen, ins Belegarchiv. Die Dateien
    /// bleiben, wie sie sind; was schon im Archiv ist, wird übergangen, so dass ein neuer Versuch
    /// dort weitermacht, wo der vorige aufhörte.
    /// </summary>
    public ArchivUebernahme Uebernimm()
    {
        if (!Directory.Exists(Archivordner))
            throw new DirectoryNotFoundException("Der Archivordner " + Archivordner + " ist nicht erreichbar.");
        int uebernommen = 0, schonDa = 0, keine = 0;
        var fehler = new List<string>();
        foreach (var datei in Altbestand().ToList())
        {
            ERechnungBeleg beleg;
            byte[]? xml;
            try
            {
                xml = XmlVon(datei);
                if (xml is null)
                {
                    keine++;
                    continue;
                }
                beleg = ERechnungBelegLeser.Lese(xml);
            }
            catch (Exception ex) when (ex is ERechnungLeseException or System.Xml.XmlException)
            {
                // An XML file that is no invoice is passed over like a PDF without one.
                keine++;
                continue;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                fehler.Add(Path.GetFileName(datei) + ": " + ex.Message);
                continue;
            }
            var belegart = ERechnungLeser.BelegartVon(xml)?.ToString() ?? beleg.Belegart;
            var praefix = belegart switch { "Gutschrift" => "GS", "Rechnungskorrektur" => "RK", _ => "RE" };
            var name = beleg.Nummer.StartsWith(praefix + "-", StringComparison.OrdinalIgnoreCase) ? beleg.Nummer : praefix + "-" + beleg.Nummer;
            Directory.CreateDirectory(Lokal);
            using (var index = ArchivIndex.Oeffne(IndexDatei))
            {
                index.Abgleiche(KettenOrdner);
                if (index.Kennt(belegart, name, Pruefsumme(xml)))
                {
                    schonDa++;
                    continue;
                }
            }
            var ergebnis = Archiviere(new ArchivAuftrag(new ArchivEintrag
            {
                Art = ArchivArt.Uebernommen, Zeit = new DateTimeOffset(File.GetLastWriteTime(datei)), Belegart = belegart, Beleg = name,
                Nummer = beleg.Nummer, Belegdatum = beleg.Datum, Kunde = beleg.Kaeufer.Name, Brutto = beleg.Brutto ?? 0m,
                Zielformat = beleg.IstXRechnung ? "XRechnung" : "ZUGFeRD", Benutzer = Arbeitsplatz.Benutzer(),
                Herkunft = Path.GetRelativePath(Archivordner, datei),
            }, [new ArchivQuelle("E-Rechnung", datei, null)]));
            if (ergebnis.Status == ArchivStatus.Archiviert)
                uebernommen++;
            else
                fehler.Add(Path.GetFileName(datei) + ": " + ergebnis.Meldung);
        }
        SchreibeUebernahme(DateTimeOffset.Now, uebernommen + (LeseUebernahme()?.Anzahl ?? 0));
        return new ArchivUebernahme(uebernommen, schonDa, keine, fehler);
    }
}
