/*
 * Models why a document's processing stopped as a kind (HaltArt) plus optional raw parameters, and
 * turns that pair into German display text. Reasons can be chained through Ausserdem, and the
 * text, the checks and the lookups all walk that chain recursively. The static factories build
 * reasons from typed data, and Text renders them. Two read-back paths exist: Kopfzeilen writes a
 * code line plus a JSON parameter line that AusKopfzeilen parses back, and AusText recognises a
 * rendered German text by its wording. AusText therefore depends on the exact phrases in Haupttext
 * and must change together with them.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using ElreTro.Extraction;

namespace ElreTro.Pipeline;

/// <summary>
/// Warum die Verarbeitung nicht durchgelaufen ist, anzeigefertig auf Deutsch.
/// </summary>
/// <remarks>
/// <para>
/// Jeder Grund ist ein eingebauter Geschäftsfall mit seinen Rohdaten, also
/// eine <see cref="HaltArt"/> und ein <see cref="HaltParameter"/>; den
/// deutschen Text liefert <see cref="Text"/>. Aus
/// geprüftem Bestand gebaute Gründe kommen über <see cref="AusVorlage"/>,
/// <see cref="Unsicher"/> und <see cref="PruefRegeln"/>; Texte ohne Schema
/// lesen <see cref="AusText"/> und <see cref="AusKopfzeilen"/>.
/// </para>
/// </remarks>
public sealed record HaltGrund([property: JsonConverter(typeof(HaltArtJson))] HaltArt Art, HaltParameter? Parameter = null)
{
    /// <summary>
    /// Null properties are left out when writing, so only set parameters reach the header line.
    /// Relaxed escaping keeps umlauts and typographic quotes readable in the JSON. The same options
    /// are used for writing and reading.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptionen = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>Der leere Grund.</summary>
    public static readonly HaltGrund Keiner = new(HaltArt.Unbekannt);

    /// <summary>Ersatz, wenn kein Parameter gesetzt ist.</summary>
    private static readonly HaltParameter Leer = new();

    /// <summary>
    /// A reason without parameters reads as the shared empty default, so the accessors below never
    /// see null.
    /// </summary>
    private HaltParameter P => Parameter ?? Leer;

    // Lesezugriffe auf die Parameter; fehlende Werte werden leer.
    [JsonIgnore] public string Layout => P.Layout ?? string.Empty;
    /// <summary>
    /// Every accessor maps a missing parameter to an empty string, an empty list, 0 or false, so
    /// the text templates can use them without null checks.
    /// </summary>
    [JsonIgnore] public string Firma => P.Firma ?? string.Empty;
    [JsonIgnore] public string Kunde => P.Kunde ?? string.Empty;
    [JsonIgnore] public string Meldung => P.Meldung ?? string.Empty;
    [JsonIgnore] public string Zusatz => P.Zusatz ?? string.Empty;
    [JsonIgnore] public IReadOnlyList<string> Angaben => P.Angaben ?? [];
    [JsonIgnore] public IReadOnlyList<string> Felder => P.Felder ?? [];
    [JsonIgnore] public IReadOnlyList<HaltRegel> Regeln => P.Regeln ?? [];
    [JsonIgnore] public int Zahl => P.Zahl ?? 0;
    [JsonIgnore] public bool Einstellungen => P.Einstellungen ?? false;

    /// <summary>Zusätzlicher Grund, der mit diesem zusammen gilt.</summary>
    [JsonIgnore]
    public HaltGrund? Ausserdem => P.Ausserdem;

    /// <summary>Der Grund der gegebenen Art, oder null, wenn diese nicht enthalten ist.</summary>
    public HaltGrund? Teil(HaltArt art) =>
        Art == art ? this : Ausserdem?.Teil(art);

    /// <summary>
    /// Searches this reason and every chained Ausserdem reason, not only the top one.
    /// </summary>
    public bool Enthaelt(HaltArt art) => Teil(art) is not null;

    /// <summary>
    /// Keiner counts as empty, and so does an Unbekannt reason whose message is only whitespace; an
    /// Unbekannt reason with text does not.
    /// </summary>
    [JsonIgnore]
    public bool IstLeer => Art == HaltArt.Unbekannt && Meldung.Trim().Length == 0;

    /// <summary>Fremde Kennungen auf dem Beleg gesehen.</summary>
    [JsonIgnore]
    public bool MitFremdenKennungen => Art == HaltArt.FremdeKennung || (Art == HaltArt.Lieferant && Angaben.Count > 0);

    /// <summary>Keine Kennung der eigenen Firma auf dem Beleg.</summary>
    [JsonIgnore]
    public bool OhneEigeneKennung => Art == HaltArt.FremdesLayout || (Art == HaltArt.Lieferant && Angaben.Count == 0);

    /// <summary>Der Name des neu erkannten Layouts, sonst null.</summary>
    [JsonIgnore]
    public string? NeuesLayoutName => Art == HaltArt.NeuesLayout && Layout.Length > 0 ? Layout : null;

    /// <summary>Bei einem neuen Layout der zusätzliche Grund, falls vorhanden, sonst dieser.</summary>
    [JsonIgnore]
    public HaltGrund Kern => Art == HaltArt.NeuesLayout ? Ausserdem ?? this : this;

    /// <summary>
    /// Angaben, die nur die Firma selbst beheben kann (Einstellungen → Firma).
    /// </summary>
    [JsonIgnore]
    public bool NurInEinstellungen =>
        Art is HaltArt.Firmenangaben or HaltArt.VerkaeuferKennung || Einstellungen || (Ausserdem?.NurInEinstellungen ?? false);

    /// <summary>Ein Grund, der den Beleg einem anderen Absender zuschreibt.</summary>
    [JsonIgnore]
    public bool IstAbsenderAbweisung => Art is HaltArt.FalscheFirma or HaltArt.AbgewiesenesLayout or HaltArt.FremdeKennung
        or HaltArt.Lieferant or HaltArt.FremdesLayout;

    /// <summary>
    /// Replaces any Ausserdem already set, rather than appending to the chain. The with expression
    /// yields a new parameter value, so the shared Leer default is never changed when Parameter was
    /// null.
    /// </summary>
    public HaltGrund MitAusserdem(HaltGrund zweiter) => this with { Parameter = P with { Ausserdem = zweiter } };

    /// <summary>Deutscher Text, so wie er in Listen und zum Weitermelden stehen kann.</summary>
    [JsonIgnore]
    public string Text => Haupttext() + AusserdemText();

    /// <summary>
    /// Builds the suffix for a chained reason; with no chained reason it adds nothing.
    /// </summary>
    private string AusserdemText()
    {
        if (Ausserdem is not { } andere) return string.Empty;
        // A missing routing ID together with a missing mandate gets its own wording instead of the
        // generic marker. AusText later recognises it by the words Mandatsdaten and Gläubiger-ID,
        // not by the marker.
        if (Art == HaltArt.LeitwegId && andere.Art == HaltArt.Mandat)
            return $" Außerdem fehlen Mandatsdaten der Lastschrift" +
                   (andere.Einstellungen ? " (Gläubiger-ID unter Einstellungen → Firma)." : " (Mandatsreferenz/IBAN im Prüffenster eintragen).");
        // Recursion: the chained reason brings its own Ausserdem suffix, so a chain A→B→C renders
        // as "A Außerdem: B Außerdem: C".
        return AusserdemMarke + andere.Text;
    }

    /// <summary>
    /// Also the split point in AusText. A message containing this exact phrase would be split there
    /// when read back.
    /// </summary>
    private const string AusserdemMarke = " Außerdem: ";

    /// <summary>Der Geschäftsfall ohne seinen Zusatzgrund.</summary>
    private string Haupttext()
    {
        // Entries are joined with "; ". When PruefungRot, Summe, Luecken or Firmenangaben are read
        // back, the joined string returns as one single entry.
        string Liste() => string.Join("; ", Angaben);

        // Every phrase here is matched by AusText, either by prefix, by substring or by exact
        // equality. Changing wording here without updating AusText makes the text come back as
        // Unbekannt or as a different kind. Kinds without their own arm (for example Kopie,
        // KeinRechnungsbeleg, Lizenz, SteuerAngabe and Unbekannt) show their Meldung as it is.
        return Art switch
        {
            HaltArt.Bereit => "Bereit – bitte prüfen und erstellen.",
            HaltArt.NeuesLayout => $"Neues Layout „{Layout}“ erkannt" +
                (Zusatz.Length > 0 ? $" ({Zusatz})" : string.Empty) +
                " – bitte die Werte prüfen. Das Layout wird erst beim Erstellen angelegt.",
            HaltArt.Lernphase => $"Layout in der Lernphase: „{Layout}“ – bitte kontrollieren " +
                $"(noch {Zahl} {(Zahl == 1 ? "Beleg" : "Belege")} zur genauen Kontrolle; erstellt wird jeder Beleg erst im Prüffenster).",
            HaltArt.Unsicher => $"{(Angaben.Count == 1 ? "1 Wert" : Angaben.Count + " Werte")} unsicher erkannt – bitte prüfen: {Liste()}",
            HaltArt.PruefungRot => "Angaben unvollständig oder fehlerhaft – nicht erstellt: " +
                (Regeln.Count > 0
                    ? "Die E-Rechnung verletzt Prüfregeln: " + string.Join("; ", Regeln.Select(r => $"[{r.Regel}] {r.Text}")) + " – bitte im Fenster korrigieren."
                    : Einstellungen
                        ? VerarbeitungsDienst.OhneBtNummern(Liste()) + " (Angaben der Firma: Einstellungen → Firma)"
                        : VerarbeitungsDienst.MitAnweisung(Liste(), "bitte im Fenster korrigieren.")),
            HaltArt.Summe => "Positionen und Summe passen nicht zusammen: " +
                VerarbeitungsDienst.MitAnweisung(Liste(), "bitte unter „Layout bearbeiten“ prüfen."),
            HaltArt.Luecken => "Beleg nicht ganz erkannt: " +
                VerarbeitungsDienst.MitAnweisung(Liste(), "bitte im Beleg zeigen oder eintragen."),
            HaltArt.Faelligkeit => "Bitte das Fälligkeitsdatum eintragen – es steht nicht auf dem Beleg.",
            HaltArt.Leistungsdatum => "Bitte das Liefer-/Leistungsdatum eintragen – es steht nicht auf dem Beleg.",
            HaltArt.Firmenangaben => "Angaben der Firma für XRechnung unvollständig (Einstellungen → Firma): " + Liste(),
            HaltArt.LeitwegId => $"XRechnung ohne Leitweg-ID für Kunde '{Kunde}' - sie steht nicht im Beleg, bitte im Prüffenster eintragen.",
            HaltArt.Mandat => Einstellungen
                ? "Lastschrift ohne Mandatsdaten: Gläubiger-ID fehlt – bitte unter Einstellungen → Firma ergänzen."
                : $"Lastschrift ohne Mandatsdaten (Mandatsreferenz/IBAN) für Kunde '{Kunde}' - bitte im Prüffenster eintragen.",
            HaltArt.KundenUStId => "Bitte die USt-IdNr. des Kunden eintragen – bei Reverse Charge und innergemeinschaftlicher Lieferung Pflicht.",
            HaltArt.Anschrift => "Bitte die Anschrift des Kunden (PLZ/Ort) eintragen – für XRechnung Pflicht, auf dem Beleg nicht lesbar.",
            HaltArt.EuLieferdatum => "Bitte das Lieferdatum bzw. den Leistungszeitraum eintragen – bei innergemeinschaftlicher Lieferung Pflicht.",
            HaltArt.Lieferland => "Bitte das Lieferland eintragen (Land des Kunden) – bei innergemeinschaftlicher Lieferung Pflicht.",
            HaltArt.AusfuhrLand => "Bitte das Land des Kunden eintragen – bei einer Ausfuhr ein Land außerhalb der EU (z. B. CH).",
            HaltArt.VerkaeuferKennung => "Kennung der eigenen Firma fehlt (BR-CO-26): Ohne USt-IdNr. in der E-Rechnung (bei „nicht steuerbar“ entfällt sie) braucht sie die Registernummer (Einstellungen → Firma, Rechtsform mit Register) oder unsere Lieferantennummer beim Kunden (Kunden → „Unsere Lieferantennr.“) – die Steuernummer allein genügt nicht.",
            HaltArt.Email => "Bitte die E-Mail des Kunden eintragen – bei „Kunden automatisch anlegen“ ist sie Pflicht.",
            HaltArt.KeinText => "Kein lesbarer Text im PDF – vermutlich als Bild gedruckt. " +
                "Bitte am PDF-Drucker einstellen, dass Text als Text ausgegeben wird." +
                (Zusatz.Length > 0 ? $" Erzeugt von: {Zusatz}." : string.Empty),
            HaltArt.FalscheFirma => $"Beleg der Firma „{Firma}“ (deren Kennung steht im Briefkopf oder in der Fußzeile) – vermutlich am Drucker der falschen " +
                "Firma gedruckt. Bitte an diese Firma übergeben, als Beleg dieser Firma bestätigen oder verwerfen.",
            HaltArt.AbgewiesenesLayout => $"Layout wie „{Layout}“, aber keine Kennung Ihrer Firma " +
                "(USt-IdNr., IBAN, Steuernummer) auf dem Beleg – vermutlich kein eigener Beleg. Es wurde keine E-Rechnung erstellt.",
            HaltArt.FremdeKennung => "Dieser Beleg scheint nicht von Ihrer Firma zu stammen (" +
                $"{string.Join(", ", Angaben.Take(2))} auf dem Beleg, keine Ihrer eigenen Angaben). " +
                "Bitte verwerfen – oder „Ist doch unser Beleg“ wählen, wenn er doch von Ihnen ist.",
            HaltArt.Lieferant => (Angaben.Count > 0
                    ? $"Dieser Beleg scheint nicht von Ihrer Firma zu stammen ({string.Join(", ", Angaben.Take(2))} auf dem Beleg, keine Ihrer eigenen). "
                    : "Layout unbekannt und keine Kennung Ihrer Firma " +
                      "(USt-IdNr., IBAN, Steuernummer) gefunden. ") +
                $"Aufbau wie Layout „{Layout}“, das aber zu einem anderen Lieferanten gehört (andere USt-IdNr./IBAN). " +
                $"Derselbe Lieferant (z. B. neue Bankverbindung): „Ist doch unser Beleg ▾ – zu „{Layout}“ zuordnen“; " +
                "sonst als neues Layout anlernen oder verwerfen.",
            HaltArt.FremdesLayout => "Layout unbekannt und keine Kennung Ihrer Firma (USt-IdNr., IBAN, Steuernummer) " +
                $"im Text gefunden – vielleicht eine Lieferantenrechnung, vielleicht steht Ihre Kennung nur als Bild im Briefkopf. " +
                $"Im Prüffenster entscheiden: fremder Beleg = verwerfen, Ihre Rechnung = als Ihre bestätigen.",
            HaltArt.NichtLesbar => "Layout unbekannt und nicht automatisch lesbar (keine Positionstabelle gefunden). " +
                "Mit Positionstabelle: unter Layouts → „Neues Layout anlernen“ aus mehreren Musterbelegen lernen. " +
                "Ganz ohne Tabelle (z. B. manche Versorgerrechnung) kann das Programm den Beleg noch nicht lesen – verwerfen.",
            HaltArt.Programmfehler => $"Programmfehler: {Zusatz}: {Meldung}",
            HaltArt.LayoutBearbeiten => $"Layout bearbeiten: „{Layout}“ am Beispielbeleg. Es entsteht keine E-Rechnung. " +
                "Was Sie mit „Fürs Layout merken“, in der Tabelle oder an den Spalten ändern, gilt für das Layout (zurücknehmbar unter " +
                "„Änderungen“ und unter Layouts → Versionen)." +
                (Meldung.Length > 0 ? $" Warum es Hilfe braucht – {Meldung}." : string.Empty),
            _ => Meldung,
        };
    }

    /// <summary>
    /// Creates a reason without parameters, for kinds whose text needs no data.
    /// </summary>
    public static HaltGrund Einfach(HaltArt art) => new(art);

    /// <summary>
    /// Shared constructor for all factories, so every reason is built through one path.
    /// </summary>
    private static HaltGrund Mit(HaltArt art, HaltParameter? parameter) => new(art, parameter);

    /// <summary>
    /// Materialises the sequence once, so the stored list does not re-run a lazy query each time it
    /// is read.
    /// </summary>
    private static List<string> Liste(IEnumerable<string> werte) => werte.ToList();

    /// <summary>
    /// Creates the reason from a layout template. A confirmed template gives Lernphase with the
    /// number of documents still to check. An unconfirmed one gives NeuesLayout, with its origin as
    /// Zusatz.
    /// </summary>
    public static HaltGrund AusVorlage(RechnungTemplate vorlage)
    {
        // An empty origin stays null, so it is omitted from the JSON and from the text.
        if (!vorlage.Unbestaetigt)
            return Mit(HaltArt.Lernphase, new HaltParameter
            {
                Layout = vorlage.Name,
                Zahl = vorlage.KontrolleNoch,
            });
        return Mit(HaltArt.NeuesLayout, new HaltParameter
        {
            Layout = vorlage.Name,
            Zusatz = vorlage.Herkunft.Length > 0 ? vorlage.Herkunft : null,
        });
    }

    /// <summary>
    /// Felder are stored but not rendered; only the causes in Angaben appear in the text.
    /// </summary>
    public static HaltGrund Unsicher(IEnumerable<string> felder, IEnumerable<string> ursachen) =>
        Mit(HaltArt.Unsicher, new HaltParameter { Felder = Liste(felder), Angaben = Liste(ursachen) });

    /// <summary>
    /// false is stored as null, not false. With WhenWritingNull, PruefungRot(x) then serialises
    /// without the flag, and a reason with all parameters null writes no parameter line.
    /// </summary>
    public static HaltGrund PruefungRot(IEnumerable<string> meldungen, bool ausFirma = false) =>
        Mit(HaltArt.PruefungRot, new HaltParameter { Angaben = Liste(meldungen), Einstellungen = ausFirma ? true : null });

    /// <summary>Verletzte Prüfregeln, jede mit ihrem Regelnamen.</summary>
    public static HaltGrund PruefRegeln(IReadOnlyList<HaltRegel> regeln) => Mit(HaltArt.PruefungRot, new HaltParameter { Regeln = regeln });

    /// <summary>
    /// Summe, Luecken and Firmenangaben keep their messages as plain entries; their texts differ
    /// only in prefix and closing instruction.
    /// </summary>
    public static HaltGrund Summe(IEnumerable<string> meldungen) => Mit(HaltArt.Summe, new HaltParameter { Angaben = Liste(meldungen) });

    public static HaltGrund Luecken(IEnumerable<string> luecken) => Mit(HaltArt.Luecken, new HaltParameter { Angaben = Liste(luecken) });

    public static HaltGrund Firmenangaben(IEnumerable<string> fehler) => Mit(HaltArt.Firmenangaben, new HaltParameter { Angaben = Liste(fehler) });

    /// <summary>
    /// The mandate reason passed here becomes the chained reason. This enables the combined wording
    /// in AusserdemText.
    /// </summary>
    public static HaltGrund LeitwegId(string kunde, HaltGrund? mandat) => Mit(HaltArt.LeitwegId, new HaltParameter { Kunde = kunde, Ausserdem = mandat });

    /// <summary>
    /// Einstellungen=true means the creditor ID is missing in the company settings; otherwise
    /// mandate reference and IBAN are asked for in the review window.
    /// </summary>
    public static HaltGrund Mandat(string kunde, bool glaeubigerFehlt) =>
        Mit(HaltArt.Mandat, new HaltParameter { Kunde = kunde, Einstellungen = glaeubigerFehlt ? true : null });

    public static HaltGrund Lizenz(string meldung) => Mit(HaltArt.Lizenz, new HaltParameter { Meldung = meldung });

    public static HaltGrund SteuerAngabe(string meldung) => Mit(HaltArt.SteuerAngabe, new HaltParameter { Meldung = meldung });

    /// <summary>
    /// An empty origin becomes null, so the "Erzeugt von" sentence is dropped.
    /// </summary>
    public static HaltGrund KeinText(string herkunft) =>
        Mit(HaltArt.KeinText, new HaltParameter { Zusatz = herkunft.Length > 0 ? herkunft : null });

    /// <summary>Ein nach seinem Titel ausgeschlossener Beleg: Kopie oder kein Rechnungsbeleg.</summary>
    public static HaltGrund Belegtitel(BelegAusschluss ausschluss) =>
        Mit(ausschluss.Grund.StartsWith("Kopie", StringComparison.OrdinalIgnoreCase) ? HaltArt.Kopie : HaltArt.KeinRechnungsbeleg,
            new HaltParameter { Zusatz = ausschluss.Merkmal, Meldung = ausschluss.Grund });

    /// <summary>
    /// The name appears between typographic quotes, and AusText takes it back from the first quoted
    /// span.
    /// </summary>
    public static HaltGrund FalscheFirma(string firma) => Mit(HaltArt.FalscheFirma, new HaltParameter { Firma = firma });

    /// <summary>
    /// An empty layout stays null. Its text then contains empty quotes, which AbgewiesenMuster
    /// cannot match, so AusText falls back to the phrase "kein eigener Beleg".
    /// </summary>
    public static HaltGrund AbgewiesenesLayout(string layout) =>
        Mit(HaltArt.AbgewiesenesLayout, new HaltParameter { Layout = layout.Length > 0 ? layout : null });

    /// <summary>
    /// Keeps at most two IDs, the same number the text shows.
    /// </summary>
    public static HaltGrund FremdeKennung(IEnumerable<string> kennungen) =>
        Mit(HaltArt.FremdeKennung, new HaltParameter { Angaben = Liste(kennungen.Take(2)) });

    /// <summary>
    /// The layout name appears twice in the text; LieferantMuster reads it back from the "Aufbau
    /// wie Layout" sentence.
    /// </summary>
    public static HaltGrund Lieferant(IEnumerable<string> kennungen, string layout) =>
        Mit(HaltArt.Lieferant, new HaltParameter { Angaben = Liste(kennungen.Take(2)), Layout = layout });

    /// <summary>Ein Programmfehler als Grund.</summary>
    public static HaltGrund Programmfehler(Exception ex) =>
        Mit(HaltArt.Programmfehler, new HaltParameter { Zusatz = ex.GetType().Name, Meldung = ex.Message });

    /// <summary>
    /// An empty reason is stored as null, so the "Warum es Hilfe braucht" sentence is omitted.
    /// </summary>
    public static HaltGrund LayoutBearbeiten(string layout, string warum) =>
        Mit(HaltArt.LayoutBearbeiten, new HaltParameter { Layout = layout, Meldung = warum.Length > 0 ? warum : null });

    /// <summary>Der Grund als Kopfzeilen: Code und, falls vorhanden, die Parameter als JSON.</summary>
    public string Kopfzeilen()
    {
        // Unbekannt writes nothing, matching AusKopfzeilen, which never returns an Unbekannt
        // reason.
        if (Art == HaltArt.Unbekannt) return string.Empty;
        // When no parameter object exists, the "{}" sentinel is used so that both cases share the
        // check below.
        var json = Parameter is null ? "{}" : JsonSerializer.Serialize(Parameter, JsonOptionen);
        // The enum name follows the code prefix, for example "Grund-Code: Lernphase" followed by a
        // newline. The parameter line is added only when the JSON is not an empty object.
        return CodeZeile + Art + Environment.NewLine + (json == "{}" ? string.Empty : ParameterZeile + json + Environment.NewLine);
    }

    /// <summary>Liest den Grund aus Kopfzeilen zurück; null, wenn kein gültiger Code darin steht.</summary>
    public static HaltGrund? AusKopfzeilen(IEnumerable<string> zeilen)
    {
        // Later lines overwrite earlier ones, so with repeated code or parameter lines the last
        // one wins.
        HaltArt? art = null;
        HaltParameter? parameter = null;
        foreach (var zeile in zeilen)
        {
            // Prefixes are compared ordinally; lines with other prefixes are ignored.
            if (zeile.StartsWith(CodeZeile, StringComparison.Ordinal))
            {
                // Numeric text passes TryParse, but IsDefined rejects values without a member.
                // Unparsable or undefined codes become Unbekannt and so yield null below.
                art = Enum.TryParse<HaltArt>(zeile[CodeZeile.Length..].Trim(), out var gelesen) && Enum.IsDefined(gelesen)
                    ? gelesen
                    : HaltArt.Unbekannt;
            }
            else if (zeile.StartsWith(ParameterZeile, StringComparison.Ordinal))
            {
                try
                {
                    // A parameter line alone, without a code line, still yields null at the end.
                    parameter = JsonSerializer.Deserialize<HaltParameter>(zeile[ParameterZeile.Length..], JsonOptionen);
                }
                catch (JsonException)
                {
                    // Malformed JSON discards the whole read, even when a valid code line was
                    // seen.
                    return null;
                }
            }
        }
        // Returns null when no code line was found or the code was invalid.
        return art is { } gefunden && gefunden != HaltArt.Unbekannt ? new HaltGrund(gefunden, parameter) : null;
    }

    /// <summary>
    /// Captures the first text between German opening and closing quotes; used for layout and
    /// company names.
    /// </summary>
    private static readonly Regex Anfuehrung = new("„([^“]+)“", RegexOptions.CultureInvariant);
    /// <summary>
    /// Accepts the name after "als Vorlage", after "als", or right after the "Neues Layout" prefix.
    /// </summary>
    private static readonly Regex NeueVorlageMuster = new("(?:als (?:Vorlage )?|^Neues Layout )„([^“]+)“", RegexOptions.CultureInvariant);
    private static readonly Regex HerkunftMuster = new(@"^Neues Layout „[^“]+“ erkannt \((.*)\) – bitte die Werte prüfen", RegexOptions.CultureInvariant);
    private static readonly Regex NochMuster = new(@"noch (\d+) Beleg", RegexOptions.CultureInvariant);
    private static readonly Regex KundeMuster = new("für Kunde '([^']*)'", RegexOptions.CultureInvariant);
    /// <summary>
    /// Lazily captures everything from the first "(" up to "auf dem Beleg", for example "(DE1, DE2
    /// auf dem Beleg" gives "DE1, DE2".
    /// </summary>
    private static readonly Regex KennungenMuster = new(@"\((.*?) auf dem Beleg", RegexOptions.CultureInvariant);
    private static readonly Regex LieferantMuster = new("Aufbau wie Layout „([^“]+)“, das aber zu einem anderen Lieferanten gehört", RegexOptions.CultureInvariant);
    private static readonly Regex LayoutModusMuster = new("^Layout bearbeiten: „([^“]+)“", RegexOptions.CultureInvariant);
    private static readonly Regex AbgewiesenMuster = new("^Layout wie „([^“]+)“", RegexOptions.CultureInvariant);
    /// <summary>
    /// Each match is one rule: a name without spaces or "]" in brackets, then text up to the next
    /// "; [" or the end. "[R1] A; [R2] B" gives (R1,A) and (R2,B).
    /// </summary>
    private static readonly Regex RegelMuster = new(@"\[(?<regel>[^\]\s]+)\] (?<text>.*?)(?=; \[|$)", RegexOptions.CultureInvariant);
    /// <summary>
    /// Takes the origin from the end of the KeinText message, without the final period.
    /// </summary>
    private static readonly Regex HerkunftKeinText = new(@" Erzeugt von: (.*)\.$", RegexOptions.CultureInvariant);

    /// <summary>Liest einen deutschen Anzeigetext zurück in Geschäftsfall und Zusatzgrund.</summary>
    public static HaltGrund AusText(string text)
    {
        // Null and whitespace-only text both give Keiner.
        var g = (text ?? string.Empty).Trim();
        if (g.Length == 0) return Keiner;

        // M tests the start of the text ordinally, E searches the text case-insensitively, and
        // Grenzen returns the first capture group or null.
        bool M(string anfang) => g.StartsWith(anfang, StringComparison.Ordinal);
        bool E(string teil) => g.Contains(teil, StringComparison.OrdinalIgnoreCase);
        string? Grenzen(Regex muster)
        {
            var treffer = muster.Match(g);
            return treffer.Success ? treffer.Groups[1].Value : null;
        }

        // Checked first, because the free reason text inside this message could otherwise trigger
        // one of the later substring rules.
        if (Grenzen(LayoutModusMuster) is { } bearbeitungsLayout)
        {
            // "… Warum es Hilfe braucht – Spalten verschoben." gives "Spalten verschoben" once the
            // trailing period is trimmed; without the sentence the reason is empty.
            var warumSchluss = g.IndexOf(" Warum es Hilfe braucht – ", StringComparison.Ordinal);
            return LayoutBearbeiten(bearbeitungsLayout,
                warumSchluss < 0 ? string.Empty : g[(warumSchluss + " Warum es Hilfe braucht – ".Length)..].TrimEnd('.'));
        }
        // Only this branch splits off a chained reason. Texts of other kinds that contain the
        // Außerdem marker are not split.
        if (M("Neues Layout"))
        {
            // Splits at the first marker, so the layout and origin patterns only see the main
            // part.
            var marke = g.IndexOf(AusserdemMarke, StringComparison.Ordinal);
            var hauptteil = marke < 0 ? g : g[..marke];
            var grund = Mit(HaltArt.NeuesLayout, new HaltParameter
            {
                Layout = NeueVorlageMuster.Match(hauptteil) is { Success: true } treffer ? treffer.Groups[1].Value : null,
                Zusatz = HerkunftMuster.Match(hauptteil) is { Success: true } herkunftTreffer ? herkunftTreffer.Groups[1].Value : null,
            });
            // The remainder is read by a recursive call, so a chain of any length is rebuilt.
            return marke >= 0 ? grund.MitAusserdem(AusText(g[(marke + AusserdemMarke.Length)..])) : grund;
        }
        // "noch 3 Belege" gives Zahl 3, and "noch 1 Beleg" gives 1. Without a match Zahl stays
        // null and reads as 0.
        if (M("Layout in der Lernphase") || M(LernphaseAlt))
            return Mit(HaltArt.Lernphase, new HaltParameter
            {
                Layout = Grenzen(Anfuehrung),
                Zahl = NochMuster.Match(g) is { Success: true } zahlen ? int.Parse(zahlen.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture) : null,
            });
        // Bereit needs the exact sentence, while the alternative wording only needs to match as a
        // prefix, ignoring case.
        if (g == "Bereit – bitte prüfen und erstellen." || g.StartsWith(KontrolleAlt, StringComparison.OrdinalIgnoreCase))
            return Einfach(HaltArt.Bereit);
        // "Programmfehler: IOException: Datei fehlt" gives Zusatz IOException and Meldung "Datei
        // fehlt". Splitting happens at the first ": ", so further colons stay in the message.
        if (M("Programmfehler"))
        {
            var rest = g["Programmfehler".Length..].TrimStart(':', ' ');
            var trenn = rest.IndexOf(": ", StringComparison.Ordinal);
            // Without a second separator, the whole rest is the message and no type name is set.
            return Mit(HaltArt.Programmfehler, trenn < 0 ? new HaltParameter { Meldung = rest } : new HaltParameter { Zusatz = rest[..trenn], Meldung = rest[(trenn + 2)..] });
        }
        // The alternative prefixes here and below are accepted as well.
        if (M("Angaben unvollständig oder fehlerhaft") || M(PruefungRotAlt)) return PruefungRotAusText(g);
        // Rest drops everything up to the first ": ", and the remainder becomes one entry.
        if (M("Positionen und Summe passen nicht zusammen") || M(SummeAlt)) return Summe([ Rest(g) ]);
        if (M("Beleg nicht ganz erkannt") || M(LueckenAlt)) return Luecken([ Rest(g) ]);
        if (M("Kein lesbarer Text im PDF")) return KeinText(Grenzen(HerkunftKeinText) ?? string.Empty);
        // Must come before the next branch; both texts begin with "Layout unbekannt und".
        if (M("Layout unbekannt und nicht automatisch lesbar")) return Einfach(HaltArt.NichtLesbar);
        if (M("Beleg der Firma")) return FalscheFirma(Grenzen(Anfuehrung) ?? string.Empty);
        // Three kinds share these openings; the branch tells them apart by prefix and by the
        // "Aufbau wie Layout" sentence.
        if (M("Dieser Beleg scheint nicht von Ihrer Firma zu stammen") || M("Layout unbekannt und keine"))
        {
            // IDs are read only from texts that start with "Dieser Beleg…"; the "Layout unbekannt"
            // variant stands for a supplier reason without IDs.
            var kennungen = Grenzen(KennungenMuster) is { } treffer && M("Dieser Beleg scheint nicht von Ihrer Firma zu stammen")
                ? treffer.Split(", ")
                : Array.Empty<string>();
            // The "Aufbau wie Layout" sentence marks a supplier reason, with or without IDs.
            if (Grenzen(LieferantMuster) is { } lieferant) return Lieferant(kennungen, lieferant);
            return M("Dieser Beleg scheint nicht von Ihrer Firma zu stammen") ? FremdeKennung(kennungen) : Einfach(HaltArt.FremdesLayout);
        }
        // Must come after the earlier Layout prefixes; this opening is the rejected-layout text
        // with a non-empty name.
        if (Grenzen(AbgewiesenMuster) is { } layout) return AbgewiesenesLayout(layout);
        // Covers the rejected-layout text with an empty name, whose empty quotes the pattern above
        // cannot match.
        if (E("kein eigener Beleg")) return AbgewiesenesLayout(string.Empty);
        // Matches the rule in Belegtitel: a text starting with "Kopie" in any case is a copy, and
        // the whole text is kept as Meldung.
        if (g.StartsWith("Kopie", StringComparison.OrdinalIgnoreCase))
            return Mit(HaltArt.Kopie, new HaltParameter { Zusatz = Grenzen(Anfuehrung), Meldung = g });
        if (g.StartsWith("Kein Rechnungsbeleg", StringComparison.OrdinalIgnoreCase))
            return Mit(HaltArt.KeinRechnungsbeleg, new HaltParameter { Meldung = g });
        if (M("Angaben der Firma für XRechnung unvollständig")) return Firmenangaben([ Rest(g) ]);
        // "2 Werte unsicher erkannt – bitte prüfen: Datum: unlesbar; Betrag: doppelt" gives the
        // causes "Datum: unlesbar" and "Betrag: doppelt".
        if (E("unsicher erkannt"))
        {
            var trenn = g.IndexOf("bitte prüfen:", StringComparison.Ordinal);
            var ursachen = trenn < 0
                ? new List<string>()
                : g[(trenn + "bitte prüfen:".Length)..].Split(';').Select(t => t.Trim()).Where(t => t.Length > 0).ToList();
            // Field names are rebuilt from each cause's part before the first colon, here Datum
            // and Betrag.
            return Unsicher(ursachen.Select(u => u.Split(':')[0].Trim()).Where(f => f.Length > 0), ursachen);
        }
        // Rebuilds the combined reason from AusserdemText. The chained mandate has an empty
        // customer, and its flag depends on whether Gläubiger-ID appears.
        if (E("Leitweg-ID")) return LeitwegId(Grenzen(KundeMuster) ?? string.Empty, E("Mandatsdaten") ? Mandat(string.Empty, E("Gläubiger-ID")) : null);
        // Comes after the routing-ID rule, so the combined text is not read as a mandate alone.
        if (E("Mandatsdaten") || E("Gläubiger-ID") || E("Mandatsreferenz/IBAN")) return Mandat(Grenzen(KundeMuster) ?? string.Empty, E("Gläubiger-ID"));
        // Needs the complete sentence; it comes before the "USt-IdNr. des Kunden" rule because
        // both mention a VAT ID.
        if (g.Contains("Kennung der eigenen Firma fehlt (BR-CO-26): Ohne USt-IdNr. in der E-Rechnung (bei „nicht steuerbar“ entfällt sie) braucht sie die Registernummer (Einstellungen → Firma, Rechtsform mit Register) oder unsere Lieferantennummer beim Kunden (Kunden → „Unsere Lieferantennr.“) – die Steuernummer allein genügt nicht.", StringComparison.Ordinal))
            return Einfach(HaltArt.VerkaeuferKennung);
        if (E("E-Mail des Kunden")) return Einfach(HaltArt.Email);
        if (E("USt-IdNr. des Kunden")) return Einfach(HaltArt.KundenUStId);
        if (E("Anschrift des Kunden")) return Einfach(HaltArt.Anschrift);
        // Exact text or any mention of Lieferland, ignoring case; the export and EU-date sentences
        // below do not contain that word.
        if (g == "Bitte das Lieferland eintragen (Land des Kunden) – bei innergemeinschaftlicher Lieferung Pflicht." || E("Lieferland")) return Einfach(HaltArt.Lieferland);
        if (g == "Bitte das Land des Kunden eintragen – bei einer Ausfuhr ein Land außerhalb der EU (z. B. CH).") return Einfach(HaltArt.AusfuhrLand);
        if (g == "Bitte das Lieferdatum bzw. den Leistungszeitraum eintragen – bei innergemeinschaftlicher Lieferung Pflicht.") return Einfach(HaltArt.EuLieferdatum);
        if (E("Liefer-/Leistungsdatum")) return Einfach(HaltArt.Leistungsdatum);
        if (E("Fälligkeitsdatum")) return Einfach(HaltArt.Faelligkeit);
        // Anything unrecognised is kept as its whole text under Unbekannt; nothing here produces
        // Lizenz or SteuerAngabe.
        return Mit(HaltArt.Unbekannt, new HaltParameter { Meldung = g });
    }

    /// <summary>Der Teil bis zum ersten „: “ fällt weg.</summary>
    private static string Rest(string g)
    {
        // Without ": " the text is returned as it is.
        var trenn = g.IndexOf(": ", StringComparison.Ordinal);
        return trenn < 0 ? g : g[(trenn + 2)..];
    }

    /// <summary>
    /// Reads both PruefungRot variants: rule violations or a plain message.
    /// </summary>
    private static HaltGrund PruefungRotAusText(string g)
    {
        // The rule list is recognised by its fixed lead-in, wherever that appears in the text.
        if (g.IndexOf("Die E-Rechnung verletzt Prüfregeln: ", StringComparison.Ordinal) is var anfang and >= 0)
        {
            var teil = g[(anfang + "Die E-Rechnung verletzt Prüfregeln: ".Length)..];
            const string fussnote = " – bitte im Fenster korrigieren.";
            // Removes the closing instruction, so it does not stick to the last rule's text.
            if (teil.EndsWith(fussnote, StringComparison.Ordinal)) teil = teil[..^fussnote.Length];
            // Each regex match becomes one HaltRegel, with its text trimmed.
            return PruefRegeln([ .. RegelMuster.Matches(teil).Select(m => new HaltRegel(m.Groups["regel"].Value, m.Groups["text"].Value.Trim())) ]);
        }
        // The rest after "nicht erstellt: " becomes one entry. The settings flag is set whenever
        // "Einstellungen → Firma" appears in the text.
        var nachAnweisung = g.IndexOf("nicht erstellt: ", StringComparison.Ordinal);
        return PruefungRot([ nachAnweisung < 0 ? Rest(g) : g[(nachAnweisung + "nicht erstellt: ".Length)..] ],
            g.Contains("Einstellungen → Firma", StringComparison.Ordinal));
    }

    /// <summary>
    /// Matches the start of the LayoutBearbeiten text.
    /// </summary>
    public const string LayoutModusPraefix = "Layout bearbeiten";
    /// <summary>
    /// The two header prefixes written by Kopfzeilen and expected by AusKopfzeilen.
    /// </summary>
    public const string CodeZeile = "Grund-Code: ";
    public const string ParameterZeile = "Grund-Parameter: ";

    /// <summary>
    /// Alternative openings accepted by AusText, next to the current ones, for Lernphase,
    /// PruefungRot, Summe, Luecken and Bereit.
    /// </summary>
    private const string LernphaseAlt = "Neue Vorlage";

    private const string PruefungRotAlt = "Prüfung rot";
    private const string SummeAlt = "Summe geht nicht auf";
    private const string LueckenAlt = "Nicht vollständig gelesen";
    private const string KontrolleAlt = "Zur Kontrolle vor dem Erstellen";
}
