/*
 * Keeps a profile's customer list through VerwaltungsFassade: loading it, checking entries,
 * saving, removing and bulk-importing rows from a delimited text file. Saves and imports run
 * inside KundenStammAendern callbacks, which return true only when the list was changed. Each
 * candidate passes Pruefe before Bereinige, so the checks see the raw input and the stored record
 * is normalized. The import reads the delimiter and column positions from the header row, then
 * matches each row to a customer by number and then by name. It overlays only non-empty fields on
 * a copy and counts rows as new, updated, unchanged or rejected.
 */
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using ElreTro.Core;

namespace ElreTro.Betrieb;

/// <summary>
/// Anlegen, Ändern und Löschen der Kunden im Profil – bei Bedarf auch per CSV-Import,
/// die ein Warenwirtschaftssystem liefert.
/// </summary>
public sealed class KundenDienst
{
  public sealed record ImportErgebnis(
      int Neu, int Aktualisiert, int Unveraendert, IReadOnlyList<string> Probleme)
  {
    /// <summary>
    /// Shows at most the first three problems and adds an ellipsis when there are more; with five
    /// problems the text reads "…, 5 Zeile(n) übersprungen: p1; p2; p3 …".
    /// </summary>
    public string Text => $"{Neu} neu, {Aktualisiert} ergänzt, {Unveraendert} unverändert"
        + (Probleme.Count == 0 ? "." : $", {Probleme.Count} Zeile(n) übersprungen: "
            + string.Join("; ", Probleme.Take(3)) + (Probleme.Count > 3 ? " …" : string.Empty));
  }

  private static readonly string[] KeineKundenMeldung =
      { "Die Datei enthält keine Kunden (erste Zeile: Spaltennamen)." };

  private static readonly string[] KeineSpalteMeldung =
      { "Keine Spalte „Name“ oder „Kundennummer“ gefunden." };

  /// <summary>
  /// OrderByDescending is stable, so a tie in header counts goes to the earlier entry; a header
  /// with no delimiter at all splits on ';'.
  /// </summary>
  private static readonly char[] Trenner = { ';', '\t', ',' };

  /// <summary>Canonical field → aliases a Warenwirtschaft may use.</summary>
  private static readonly (string Feld, string[] Namen)[] Spalten =
  [
      ("Kundennummer", ["kundennummer", "kundennr", "kundennr.", "kd-nr", "kd-nr.", "kdnr", "kunden-nr", "kunden-nr.", "nummer", "debitor", "debitorennummer"]),
      ("Name", ["name", "name1", "firma", "kunde", "kundenname", "firmenname"]),
      ("Strasse", ["strasse", "straße", "str", "str.", "anschrift", "adresse"]),
      ("Plz", ["plz", "postleitzahl"]),
      ("Ort", ["ort", "stadt"]),
      ("Land", ["land", "länderkennzeichen", "laenderkennzeichen"]),
      ("Email", ["email", "e-mail", "mail", "rechnungsmail", "e-mail-adresse"]),
      ("LeitwegId", ["leitweg-id", "leitwegid", "leitweg"]),
      ("UStIdNr", ["ustidnr", "ust-idnr", "ust-id", "ustid", "ust-idnr."]),
      ("Iban", ["iban"]),
      ("MandatsReferenz", ["mandatsreferenz", "mandat"]),
      ("Lieferantennummer", ["lieferantennummer", "lieferantennr", "lieferantennr.", "lieferanten-nr", "lieferanten-nr.", "kreditorennummer"])
  ];

  private readonly VerwaltungsFassade _verwaltung;

  public KundenDienst(VerwaltungsFassade verwaltung) => _verwaltung = verwaltung;

  /// <summary>So die anderen Dienste an dasselbe Profil kommen wie die sichtbare Maske.</summary>
  public Arbeitsumgebung Umgebung => _verwaltung.Umgebung;

  public IReadOnlyList<Kunde> Lade(string profilName) => _verwaltung.KundenStammFuer(profilName).Kunden;

  /// <summary>
  /// <paramref name="index"/> ist die Zeile, die man bearbeitet – sonst meldet sich der
  /// eigene Name zurück, weil man ihn zum Ändern natürlich behält.
  /// </summary>
  public List<string> Pruefe(string profilName, Kunde kunde, int? index)
      => Pruefe(Lade(profilName), kunde, index);

  /// <summary>
  /// Collects every message instead of stopping at the first one, and an empty list means the
  /// customer is valid. Only the position equal to index is left out of the duplicate checks, so a
  /// null or out-of-range index compares against all customers.
  /// </summary>
  private static List<string> Pruefe(IReadOnlyList<Kunde> alle, Kunde kunde, int? index)
  {
    var meldungen = new List<string>();
    var andere = alle.Where((_, i) => i != index).ToList();

    if (string.IsNullOrWhiteSpace(kunde.Name))
      meldungen.Add("Bitte einen Namen eingeben.");
    else if (andere.Any(k => Gleich(k.Name, kunde.Name)))
      meldungen.Add($"Ein Kunde '{kunde.Name.Trim()}' existiert bereits.");

    if (!string.IsNullOrWhiteSpace(kunde.Kundennummer)
        && andere.Any(k => Gleich(k.Kundennummer, kunde.Kundennummer)))
      meldungen.Add($"Die Kundennummer '{kunde.Kundennummer.Trim()}' ist bereits vergeben.");

    if (!string.IsNullOrWhiteSpace(kunde.Land)
        && !Regex.IsMatch(kunde.Land.Trim(), "^[A-Za-z]{2}$"))
      meldungen.Add("Das Land bitte als zweistelliges Kürzel eingeben (z. B. DE, AT, CH).");

    if (!string.IsNullOrWhiteSpace(kunde.UStIdNr) && !UStIdNrValidator.IstGueltigKunde(kunde.UStIdNr))
      meldungen.Add("Die USt-IdNr. des Kunden ist ungültig (mit Ländercode, z. B. ATU12345678 oder CHE-123.456.789 MWST).");

    if (!string.IsNullOrWhiteSpace(kunde.Iban) && !IbanValidator.IstGueltig(kunde.Iban))
      meldungen.Add("Die IBAN ist ungültig (Prüfsumme stimmt nicht).");

    if (!string.IsNullOrWhiteSpace(kunde.MandatsReferenz))
    {
      var fehler = MandatsReferenzValidator.Pruefe(kunde.MandatsReferenz);
      if (fehler is not null) meldungen.Add(fehler);
      else
      {
        // Uniqueness is only checked once the format passes, so a bad reference produces one
        // message, not two.
        if (andere.Any(k => string.Equals(k.MandatsReferenz?.Trim(),
            kunde.MandatsReferenz.Trim(), StringComparison.OrdinalIgnoreCase)))
          meldungen.Add($"Die Mandatsreferenz '{kunde.MandatsReferenz.Trim()}' ist bereits einem anderen Kunden zugeordnet.");
      }
    }

    // Both fields or neither: an IBAN without a mandate reference, or the reverse, gets this
    // message.
    if (!string.IsNullOrWhiteSpace(kunde.MandatsReferenz) != !string.IsNullOrWhiteSpace(kunde.Iban))
      meldungen.Add("Für den Bankeinzug werden Mandatsreferenz und IBAN zusammen benötigt.");

    return meldungen;
  }

  /// <param name="index">Zeile, die geändert wird; null legt einen neuen Kunden an.</param>
  public bool Speichere(string profilName, Kunde kunde, int? index, List<string> meldungen)
  {
    // The check runs against the list handed to the callback, not an earlier Lade result, so it
    // sees the current stored state. Messages are appended to the caller's list, and any entry
    // already in it also blocks the save.
    _verwaltung.KundenStammAendern(profilName, stamm =>
    {
      meldungen.AddRange(Pruefe(stamm.Kunden, kunde, index));
      if (meldungen.Count > 0) return false;

      Bereinige(kunde);

      // An index outside the list appends the customer as a new one instead of replacing an entry.
      if (index is int i && i >= 0 && i < stamm.Kunden.Count)
        stamm.Kunden[i] = kunde;
      else
        stamm.Kunden.Add(kunde);
      return true;
    });
    return meldungen.Count == 0;
  }

  public void Entferne(string profilName, int index)
      => _verwaltung.KundenStammAendern(profilName, stamm =>
      {
        // An out-of-range index changes nothing, and returning false reports that.
        if (index < 0 || index >= stamm.Kunden.Count) return false;
        stamm.Kunden.RemoveAt(index);
        return true;
      });

  /// <summary>
  /// Trims the identity and contact fields and strips spaces from the IBAN, so "de89 3704" becomes
  /// "DE893704". Aliases are trimmed, blanks are dropped, and case-insensitive duplicates keep
  /// their first spelling.
  /// </summary>
  private static void Bereinige(Kunde kunde)
  {
    kunde.Name = kunde.Name.Trim();
    kunde.Kundennummer = kunde.Kundennummer.Trim();
    kunde.Email = kunde.Email.Trim();
    kunde.Lieferantennummer = kunde.Lieferantennummer.Trim();
    kunde.LeitwegId = kunde.LeitwegId.Trim();
    kunde.MandatsReferenz = kunde.MandatsReferenz.Trim();
    kunde.Iban = kunde.Iban.Replace(" ", string.Empty).ToUpperInvariant();
    kunde.Aliase = kunde.Aliase.Select(a => a.Trim()).Where(a => a.Length > 0)
                       .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
  }

  // --- Import ---

  /// <summary>
  /// Liest eine CSV, die ein Warenwirtschaftssystem ausgibt (erste Zeile: Spaltennamen).
  /// Leere Felder lassen das Vorhandene stehen; gefüllte ersetzen es.
  /// </summary>
  public ImportErgebnis ImportiereCsv(string profilName, string csvDatei)
  {
    var zeilen = LeseText(csvDatei).Split('\n')
                     .Select(z => z.TrimEnd('\r')).Where(z => z.Trim().Length > 0).ToList();
    // An empty file or a header with no data rows imports nothing.
    if (zeilen.Count < 2)
      return new ImportErgebnis(0, 0, 0, KeineKundenMeldung);

    // Example: the header "Kdnr;Name,Ort" has one ';' and one ',', so the tie goes to ';'.
    var trenner = Trenner.OrderByDescending(t => zeilen[0].Count(c => c == t)).First();
    var kopf = Teile(zeilen[0], trenner).Select(k => k.Trim().ToLowerInvariant()).ToList();
    var index = new Dictionary<string, int>();
    foreach (var (feld, namen) in Spalten)
    {
      // Takes the first header column whose lowercased text is any alias; if "Name" and "Firma"
      // both appear, the earlier column wins.
      var i = kopf.FindIndex(k => namen.Contains(k));
      if (i >= 0) index[feld] = i;
    }
    // Without an identity there is nothing to match – skip the whole file loudly.
    if (!index.ContainsKey("Name") && !index.ContainsKey("Kundennummer"))
      return new ImportErgebnis(0, 0, 0, KeineSpalteMeldung);

    var neu = 0; var aktualisiert = 0; var gleich = 0; var probleme = new List<string>();
    _verwaltung.KundenStammAendern(profilName, stamm =>
    {
      for (var z = 1; z < zeilen.Count; z++)
      {
        var werte = Teile(zeilen[z], trenner);
        // A missing column or a short row gives an empty value, and Setze then leaves that field
        // unchanged.
        string Feld(string feld) => index.TryGetValue(feld, out var i) && i < werte.Count
                                    ? werte[i].Trim() : string.Empty;
        var nummer = Feld("Kundennummer");
        var name = Feld("Name");
        // A row with neither number nor name is skipped silently and is not counted anywhere.
        if (nummer.Length == 0 && name.Length == 0) continue;

        // Matches by number first through KundenStamm.GleicheNummer; the name is only tried when
        // no number is given or the number finds no customer.
        var treffer = nummer.Length > 0
                          ? stamm.Kunden.FindIndex(k => KundenStamm.GleicheNummer(k.Kundennummer, nummer)) : -1;
        if (treffer < 0 && name.Length > 0)
          treffer = stamm.Kunden.FindIndex(k => Gleich(k.Name, name));

        // Works on a copy so a row that fails its check leaves the stored customer untouched. The
        // JSON snapshot is used to detect changes.
        var kunde = treffer >= 0 ? Kopie(stamm.Kunden[treffer]) : new Kunde();
        var vorher = JsonSerializer.Serialize(kunde);
        void Setze(string feld, Action<string> setzen)
        {
          var wert = Feld(feld);
          if (wert.Length > 0) setzen(wert);
        }
        Setze("Kundennummer", w => kunde.Kundennummer = w);
        Setze("Name", w => kunde.Name = w);
        Setze("Strasse", w => kunde.Strasse = w);
        Setze("Plz", w => kunde.Plz = w);
        Setze("Ort", w => kunde.Ort = w);
        Setze("Land", w => kunde.Land = w.ToUpperInvariant());
        Setze("Email", w => kunde.Email = w);
        Setze("LeitwegId", w => kunde.LeitwegId = w);
        Setze("UStIdNr", w => kunde.UStIdNr = w);
        Setze("Iban", w => kunde.Iban = w);
        Setze("MandatsReferenz", w => kunde.MandatsReferenz = w);
        Setze("Lieferantennummer", w => kunde.Lieferantennummer = w);
        // A new row that only carries a number uses the number as its name.
        if (string.IsNullOrWhiteSpace(kunde.Name)) kunde.Name = kunde.Kundennummer;

        // The comparison runs before Bereinige, so an IBAN that differs only in spacing still
        // counts as a change.
        if (JsonSerializer.Serialize(kunde) == vorher) { gleich++; continue; }

        // Only the first message is reported for a rejected row.
        var meldungen = Pruefe(stamm.Kunden, kunde, treffer < 0 ? null : treffer);
        if (meldungen.Count > 0)
        {
          probleme.Add($"Zeile {z + 1} ({kunde.Name}): {meldungen[0]}");
          continue;
        }
        Bereinige(kunde);

        if (treffer >= 0) { stamm.Kunden[treffer] = kunde; aktualisiert++; }
        else { stamm.Kunden.Add(kunde); neu++; }
      }
      // The profile only counts as changed when at least one row was stored.
      return neu + aktualisiert > 0;
    });

    Protokoll.Info($"Kundenimport ({Path.GetFileName(csvDatei)}): {neu} neu, {aktualisiert} ergänzt, {probleme.Count} übersprungen.");
    return new ImportErgebnis(neu, aktualisiert, gleich, probleme);
  }

  private static Kunde Kopie(Kunde k)
      => JsonSerializer.Deserialize<Kunde>(JsonSerializer.Serialize(k))!;

  private static string LeseText(string datei)
  {
    var roh = File.ReadAllBytes(datei);
    // Strict UTF-8 throws on invalid byte sequences and the text is then read as Latin-1; the byte
    // order mark is only stripped on the UTF-8 path.
    try { return new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true)
            .GetString(roh).TrimStart('\uFEFF'); }
    catch (DecoderFallbackException) { return Encoding.Latin1.GetString(roh); }
  }

  /// <summary>
  /// Splits outside quotes only, and a doubled quote inside quotes yields one quote: with ';' the
  /// line a;"b;""c""" gives "a" and b;"c". Rows were split on newlines before this, so a quoted
  /// field cannot span lines.
  /// </summary>
  private static List<string> Teile(string zeile, char trenner)
  {
    var teile = new List<string>();
    var aktuell = new StringBuilder();
    bool inQuote = false;
    for (int i = 0; i < zeile.Length; i++)
    {
      char c = zeile[i];
      if (c == '"')
      {
        if (inQuote && i + 1 < zeile.Length && zeile[i + 1] == '"') { aktuell.Append('"'); i++; }
        else inQuote = !inQuote;
      }
      else if (c == trenner && !inQuote) { teile.Add(aktuell.ToString()); aktuell.Clear(); }
      else aktuell.Append(c);
    }
    // The last field is always added, so a trailing delimiter yields an empty final field.
    teile.Add(aktuell.ToString());
    return teile;
  }

  /// <summary>
  /// Trims both sides and compares ordinal, ignoring case.
  /// </summary>
  private static bool Gleich(string a, string b) => string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);
}
