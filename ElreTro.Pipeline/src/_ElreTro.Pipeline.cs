/*
 * Declares the data carriers around one document run: VerarbeitungsOptionen holds the settings
 * passed in, with BelegAusnahmen for per-document exceptions and corrections, and
 * VerarbeitungsBericht holds the outcome. Apart from a few small derivations, the types only store
 * values; properties marked init are fixed once built, while those with setters, such as the
 * archive status, halt reason and mail results, can still be filled in after the report exists.
 */
using ElreTro.Pipeline;

namespace ElreTro.Pipeline;

public sealed class VerarbeitungsBericht
{ public bool Erfolgreich { get; init; }
  public string VerwendetesTemplate { get; init; }
  public double MatchAehnlichkeit { get; init; }
  /// <summary>
  /// Returns the halt reason's text when a halt is set and that text is not null, otherwise the
  /// stored error text; assigning Fehler does not clear Halt, so a set halt keeps hiding it.
  /// </summary>
  public string Fehler { get => Halt?.Text ?? _fehler; set => _fehler = value; }
  public HaltGrund Halt { get; set; }
  public ElreTro.Extraction.RechnungTemplate AnlernVorschlag { get; init; }
  public bool WartetAufPruefung { get; init; }
  public ElreTro.Core.Zahlungsart Zahlungsart { get; init; }
  public decimal Brutto { get; init; }

    /// <summary>Fälliger Gesamtbetrag = BruttoGesamt minus verrechnete Vorauszahlungen
    /// (wird der Beleg bezahlt, führen PDF und pain.001 denselben Betrag).</summary>
    public decimal? ZuZahlen { get; init; }
  /// <summary>
  /// Returns the due amount only when it differs from the gross total, else null; for example gross
  /// 119.00 with due 100.00 gives 100.00, while both at 119.00 gives null.
  /// </summary>
  public static decimal? ZuZahlenVon(ElreTro.Core.Invoice rechnung)
    => rechnung.FaelligerBetrag != rechnung.BruttoGesamt ? rechnung.FaelligerBetrag : null;
  public int ArchivVersion { get; init; }
  public ArchivStatus? Belegarchiv { get; set; }
  public int BelegarchivVersion { get; set; }
  public string Belegname { get; init; } = string.Empty;
  public string ZielPdf { get; init; } = string.Empty;
  public string ArchivDatei { get; init; } = string.Empty;
  /// <summary>
  /// Starts as empty text, so Fehler without a halt yields empty text rather than null unless null
  /// is assigned.
  /// </summary>
  private string _fehler = string.Empty;
  public IReadOnlyList<ElreTro.Extraction.KonfidenzNachfrage> Nachfragen { get; init; } = System.Array.Empty<ElreTro.Extraction.KonfidenzNachfrage>();
  public IReadOnlyList<string> ErzeugteDateien { get; init; } = System.Array.Empty<string>();
  public string MailBetreff { get; set; } = string.Empty;
  public string MailFehler { get; set; } = string.Empty;
  public string KundeName { get; init; } = string.Empty;
  public IReadOnlyList<string> Warnungen { get; init; } = System.Array.Empty<string>();
  public string Pruefung { get; init; } = string.Empty;
}

public sealed class BelegAusnahmen
{ public bool OhneMandatsdaten { get; init; }
  public bool OhneBelegtitelPruefung { get; init; }
  public bool OhneAbsenderMerkmale { get; init; }
  public bool AbsenderFuerLayoutMerken { get; init; }

    /// <summary>Der Beleg kommt aus dem Prüffenster (bereits geprüft); "Freigeben" gilt für diesen Lauf.</summary>
    public bool ImPrueffensterFreigegeben { get; init; }

    /// <summary>Verarbeitung ohne PC-spezifische Arbeitsordner (Dienst-Arbeitsordner, Server-Pfade).</summary>
    public bool ImDienst { get; init; }
    public bool Vorschau { get; init; }
    public IReadOnlyList<FeldKorrektur> Korrekturen { get; init; } = System.Array.Empty<FeldKorrektur>();
    public IReadOnlyList<PositionsKorrektur> PositionsKorrekturen { get; init; } = System.Array.Empty<PositionsKorrektur>();
    public IReadOnlyList<PositionsWerte> PositionsWerte { get; init; } = System.Array.Empty<PositionsWerte>();
    public IReadOnlyList<PositionsAenderung> PositionsAenderungen { get; init; } = System.Array.Empty<PositionsAenderung>();
}

public sealed class VerarbeitungsOptionen
{ public string ArchivZiel { get; init; }
  public ElreTro.Core.ZugferdFormat Zielformat { get; init; }
  public string ProfilName { get; init; }
  public string DruckerName { get; init; }
  public bool PositionLangtext { get; init; }
  public ElreTro.Core.AusgabeForm Ausgabeform { get; init; }
  public ElreTro.Core.BriefpapierEinstellungen Briefpapier { get; init; }
    public bool? BezahlCode { get; init; }
  public ElreTro.Core.BezahlCodeDesign BezahlCodeDesign { get; init; }
    public string BezahlCodeText { get; init; }
    /// <summary>
    /// Passes the three payment-code settings unchanged, a null BezahlCode included, together with
    /// the given master data to BezahlCodeGestaltung.Fuer.
    /// </summary>
    public ElreTro.Core.BezahlCodeGestaltung BezahlCodeGestaltung(ElreTro.Core.Stammdaten stammdaten)
        => ElreTro.Core.BezahlCodeGestaltung.Fuer(BezahlCode, BezahlCodeDesign, BezahlCodeText, stammdaten);
  public ElreTro.Core.AusgabeOptionen Ausgabe { get; init; } = new ElreTro.Core.AusgabeOptionen();
  public System.Collections.Generic.IReadOnlyList<ElreTro.Core.FixDefinition> Fixwerte { get; init; }
      = System.Array.Empty<ElreTro.Core.FixDefinition>();
    public bool UnterordnerJeJahr { get; init; } = true;
    /// <summary>
    /// Defaults to a fresh instance with every flag false and every correction list empty, so a run
    /// without exceptions needs no setup.
    /// </summary>
    public BelegAusnahmen Ausnahmen { get; init; } = new BelegAusnahmen();
}
