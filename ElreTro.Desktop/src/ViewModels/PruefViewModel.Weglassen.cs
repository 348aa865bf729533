using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using ElreTro.Betrieb;
using ElreTro.Pipeline;

namespace ElreTro.Desktop.ViewModels;

/// <summary>Prüfen und korrigieren: ausgelesene Werte, Mängel und Hinweise zum aktuellen Beleg.</summary>
public sealed partial class PruefViewModel : ViewModelBasis
{
  private static string PositionenText(PruefAnsicht x) => string.Join("\n",
      x.Positionen.Select(p => string.Join("|",
        p.Nummer.ToString(System.Globalization.CultureInfo.InvariantCulture),
        p.ArtikelNummer, p.Bezeichnung, p.Beschreibung,
        p.Menge.ToString(System.Globalization.CultureInfo.InvariantCulture),
        p.Gesamt.ToString(System.Globalization.CultureInfo.InvariantCulture),
        p.Einheit,
        p.Steuersatz?.ToString(System.Globalization.CultureInfo.InvariantCulture),
        p.Einzelpreis?.ToString(System.Globalization.CultureInfo.InvariantCulture),
        p.Rabatt?.ToString(System.Globalization.CultureInfo.InvariantCulture),
        p.GedrucktNr, p.Steuerkategorie?.ToString())));

  /// <summary>
  /// Klappt die im Beleg nicht übernommenen Zeilen gemeinsam ein oder aus; die Kopfzeile mit ihrer
  /// Anzahl steht am Ende der Liste.
  /// </summary>
  private void KlappeWeggelasseneEin()
  {
    if (_weggelassene is not null)
      Positionsliste.Remove(_weggelassene);

    var weggelassene = Positionsliste.Where(IstWeggelassen).ToList();
    var vorhanden = weggelassene.Count > 0;
    foreach (var zeile in weggelassene)
      SetzeImListe(zeile, !vorhanden || _weggelasseneOffen);

    if (!vorhanden)
      return;

    _weggelassene ??= new WeggelasseneZeilenAnzeige(this);
    var anzahl = weggelassene.Count == 1
        ? "1 Zeile nicht übernommen"
        : $"{weggelassene.Count} Zeilen nicht übernommen";
    _weggelassene.Text = _weggelasseneOffen ? "▾ " + anzahl + " – ausblenden" : "▸ " + anzahl + " – anzeigen";
    Positionsliste.Add(_weggelassene);
  }

  internal void SchalteWeggelasseneUm()
  {
    _weggelasseneOffen = !_weggelasseneOffen;
    KlappeWeggelasseneEin();
  }

  private void ZeigeWeggelassene(object? zeile)
  {
    if (_weggelasseneOffen || !IstWeggelassen(zeile))
      return;

    _weggelasseneOffen = true;
    KlappeWeggelasseneEin();
  }

  private static bool IstWeggelassen(object? zeile) => zeile switch
  {
    UebergangeneZeileAnzeige => true,
    PositionsZeileAnzeige { IstEntfernt: true, IstEntwurf: false } => true,
    _ => false
  };

  private static void SetzeImListe(object zeile, bool sichtbar)
  {
    if (zeile is PositionsZeileAnzeige p)
      p.ImListe = sichtbar;
    else if (zeile is UebergangeneZeileAnzeige u)
      u.ImListe = sichtbar;
  }

  /// <summary>Die Meldung nach einer Änderung, die für ein Layout gemerkt wurde.</summary>
  internal static string GemerktText(string vorlage) =>
      "Gemerkt für Layout „" + vorlage + "“ – zurücknehmen unter Layouts → Versionen (oder ↶ unter „Änderungen“).";

  /// <summary>Die Werkzeugknöpfe bei den Steuern, der Tabelle und den Summen.</summary>
  public ObservableCollection<WerkzeugKnopf> SteuerWerkzeuge { get; } = [];
  public ObservableCollection<WerkzeugKnopf> TabellenWerkzeuge { get; } = [];
  public ObservableCollection<WerkzeugKnopf> SummenWerkzeuge { get; } = [];
  public bool HatSteuerWerkzeuge => SteuerWerkzeuge.Count > 0;
  public bool HatTabellenWerkzeuge => TabellenWerkzeuge.Count > 0;
  public bool HatSummenWerkzeuge => SummenWerkzeuge.Count > 0;

  private void BaueWerkzeugPlaetze()
  {
    SteuerWerkzeuge.Clear();
    TabellenWerkzeuge.Clear();
    SummenWerkzeuge.Clear();
    var (steuer, tabelle, summe) = Layoutwerkzeuge.Werkzeuge();
    foreach (var werkzeug in steuer)
      SteuerWerkzeuge.Add(werkzeug);
    foreach (var werkzeug in tabelle)
      TabellenWerkzeuge.Add(werkzeug);
    if (Layoutwerkzeuge.MitLayout)
      foreach (var werkzeug in Sperrbereiche.Werkzeuge())
        TabellenWerkzeuge.Add(werkzeug);
    foreach (var werkzeug in summe)
      SummenWerkzeuge.Add(werkzeug);
    Melde(nameof(HatSteuerWerkzeuge));
    Melde(nameof(HatTabellenWerkzeuge));
    Melde(nameof(HatSummenWerkzeuge));
    Layoutwerkzeuge.MeldeAlles();
    Layoutwerkzeuge.LadeFehlendeZeilen();
    LadeLesarten();
  }

  private (string Titel, string Hinweis, System.Action Aktion) SpaltenVorschlag => (
      "Spalten wie gedruckt",
      "Spalten so lesen, wie sie im Kopf der Tabelle gedruckt sind – erst als Vorschau zum Übernehmen oder Abbrechen.",
      () => { Reiter = 0; GedruckteSpaltenSicht.SpaltenWieGedruckt(); });

  private (string Titel, string Hinweis, System.Action Aktion) PositionUmrahmenVorschlag => (
      "Eine Position umrahmen",
      "Liest die Tabelle die Positionen falsch, im Beleg einen Rahmen um genau eine Position ziehen – "
      + "das Layout liest dann alle Positionen nach diesem Muster (erst als Vorschau).",
      () =>
      {
        Reiter = 0;
        OeffneTabelle(() => { if (PositionUmrahmenSichtbar) PositionUmrahmenBefehl.Execute(null); });
      });

  /// <summary>Mindestens so viele übergangene Zeilen wie gewöhnlich gelesene Positionen.</summary>
  private bool WenigePositionen => _ansicht.UebergangeneZeilen.Count >= System.Math.Max(1,
          Positionen.Count(p => p.Korrektur is null && !p.IstErsatz));

  /// <summary>
  /// Von Hand angelegte Zuschläge und Abzüge; ein gleichlautender unbewerteter Wert unter den Feldern
  /// taucht dann nicht noch einmal auf.
  /// </summary>
  public ObservableCollection<PositionsZeileAnzeige> ZuschlagZeilen { get; } = [];
  public bool HatZuschlagZeilen => ZuschlagZeilen.Count > 0;

  /// <summary>Ein Betragstext ohne Vorzeichen, Währungszeichen und Leerraum, so dass gedruckte und gerechnete Beträge vergleichbar sind.</summary>
  private static string Betrag(string text) =>
      text.Replace("€", string.Empty).Replace("-", string.Empty).Replace("−", string.Empty).Trim();

  private System.Collections.Generic.List<FeldZeile> OhneZuschlagZeilen(IEnumerable<FeldZeile> felder)
  {
    var rest = ZuschlagZeilen.Where(z => !z.IstEntwurf)
        .Select(z => (z.Position.Bezeichnung.Trim(), Betrag(System.Math.Abs(z.Position.Gesamt).ToString("N2", DeWerkzeug))))
        .ToList();
    var behalten = new System.Collections.Generic.List<FeldZeile>();
    foreach (var f in felder)
    {
      var index = f.Feld.Schluessel is "Zuschlag" or "Abzug" && f.Feld.Ampel == Ampel.Unbekannt
          ? rest.FindIndex(z => z.Item1 == f.Feld.Bezeichnung && z.Item2 == Betrag(f.Feld.Wert)) : -1;
      if (index >= 0)
        rest.RemoveAt(index);
      else
        behalten.Add(f);
    }
    return behalten;
  }

  /// <summary>Alle Positionszeilen der Liste samt den von Hand angelegten Zuschlägen und Abzügen.</summary>
  private IEnumerable<PositionsZeileAnzeige> ListenZeilen =>
      Positionsliste.OfType<PositionsZeileAnzeige>().Concat(ZuschlagZeilen);

  public Befehl ZuschlagNeuBefehl => _zuschlagNeuBefehl ??= new Befehl(
      () => BeginneEntwurf(NeuePositionArt.Zuschlag), () => !Laeuft);

  /// <summary>Wendet das Ergebnis einer gespeicherten Layout-Regel an und lädt den Beleg neu.</summary>
  private void WendeLayoutRegelAn(ElreTro.Betrieb.VorlagenAenderung ergebnis)
  {
    if (ergebnis.Fehler is not null)
    {
      Meldung = ergebnis.Fehler;
      MeldungIstFehler = true;
      return;
    }
    if (ergebnis.Vorlage.Length == 0)
    {
      LadeNeuOhneFeld(ergebnis.Meldung);
      return;
    }
    MerkeLayoutAenderung(ergebnis);
    LadeNeuOhneFeld(GemerktText(ergebnis.Vorlage));
  }

  /// <summary>Der häufigste Steuersatz über null unter den unkorrigierten Positionen.</summary>
  private decimal? HaeufigsterSatz => Positionen
      .Where(p => p.Korrektur is null && p.Position.Steuersatz is > 0)
      .GroupBy(p => p.Position.Steuersatz!.Value)
      .OrderByDescending(g => g.Count())
      .Select(g => (decimal?)g.Key)
      .FirstOrDefault();

  private static bool KannWeglassen(FeldZeile feld) =>
      feld.Feld.Schluessel == "Vorauszahlung" ||
      KorrekturRegeln.Aktionen(feld.Feld.Schluessel).Contains(KorrekturAktion.GibtEsNicht) &&
      KorrekturRegeln.GibtEsNichtFuerVorlageErlaubt(feld.Feld.Schluessel, false);

  private bool WaehleWert(FeldZeile feld)
  {
    if (!ReferenceEquals(Auswahl, feld))
      Auswahl = feld;
    return ReferenceEquals(Auswahl, feld);
  }

  /// <summary>
  /// Lässt einen Wert weg – bei der Vorauszahlung ohne Abschlag, sonst über „Gibt es nicht“.
  /// </summary>
  internal void LasseWertWeg(FeldZeile feld)
  {
    if (!WaehleWert(feld))
      return;
    if (feld.Feld.Schluessel == "Vorauszahlung")
      Layoutwerkzeuge.KeinAbschlagBefehl.Execute(null);
    else if (KannGibtEsNicht)
      GibtEsNichtBefehl.Execute(null);
  }

  /// <summary>Das Aktionsmenü eines Wertes; es geht von seiner Auswahl aus.</summary>
  public IReadOnlyList<TabellenMenuePunkt> WertMenue(FeldZeile feld)
  {
    var wirkt = new Dictionary<KatalogAktion, System.Action>();
    if (IstBestaetigbar(feld.Feld))
      wirkt[KatalogAktion.Stimmt] = () => { if (WaehleWert(feld)) BestaetigeFeld(feld); };
    if (feld.KannBearbeiten)
      wirkt[KatalogAktion.Bearbeiten] = () => Bearbeite(feld);
    if (feld.KannBearbeiten && KlickKorrektur.IstZeigbar(feld.Feld.Schluessel))
      wirkt[KatalogAktion.ImBelegZeigen] =
          () =>
          {
            Bearbeite(feld);
            if (ReferenceEquals(Auswahl, feld))
              ImBelegZeigenBefehl.Execute(null);
          };
    if (KannWeglassen(feld))
      wirkt[KatalogAktion.Weglassen] = () => LasseWertWeg(feld);
    if (Wortmarken.IstEigeneKorrektur(feld.Feld.Hinweis))
      wirkt[KatalogAktion.WieGelesen] = () => { if (WaehleWert(feld)) ZuruecknehmenBefehl.Execute(null); };
    return AktionsKatalog.Menue(ObjektArt.Wert, wirkt);
  }

  /// <summary>
  /// Das Aktionsmenü des angeklickten Belegstücks – Wert, übergangene Zeile oder Position.
  /// </summary>
  public IReadOnlyList<TabellenMenuePunkt> ObjektMenueBei(double x, double y)
  {
    if (Laeuft || ZeigeModus || RahmenModus)
      return System.Array.Empty<TabellenMenuePunkt>();

    if (Felder.FirstOrDefault(f => f.Feld.Stelle is { } stelle && TrifftStelle(stelle, Seite, x, y)) is { } feld)
      return WaehleWert(feld) ? WertMenue(feld) : System.Array.Empty<TabellenMenuePunkt>();

    if (Positionsliste.OfType<UebergangeneZeileAnzeige>()
        .FirstOrDefault(u => TrifftStelle(u.Zeile.Rahmen, Seite, x, y)) is { } uebergangene)
      return ZeilenMenue(uebergangene);

    if (Positionen.FirstOrDefault(p => !p.IstEntwurf && p.Position.Stellen.Any(
            st => TrifftStelle(st, Seite, x, y))) is { } position)
    {
      if (!ReferenceEquals(PositionsAuswahl, position))
        PositionsAuswahl = position;
      return ReferenceEquals(PositionsAuswahl, position)
          ? PositionsMenue(position) : System.Array.Empty<TabellenMenuePunkt>();
    }

    return System.Array.Empty<TabellenMenuePunkt>();
  }

  /// <summary>Das Aktionsmenü einer übergangenen Zeile.</summary>
  public IReadOnlyList<TabellenMenuePunkt> ZeilenMenue(UebergangeneZeileAnzeige zeile)
  {
    var wirkt = new Dictionary<KatalogAktion, System.Action>
    {
      [KatalogAktion.AlsPositionUebernehmen] = () => UebernimmUebergangene(zeile)
    };
    if (PruefAnsichtDienst.ZielDerUebergangenen(_ansicht, zeile.Zeile, false) is not null)
      wirkt[KatalogAktion.ZurPositionDarueber] = () => NimmUebergangeneZurPosition(zeile, darunter:false);
    if (PruefAnsichtDienst.ZielDerUebergangenen(_ansicht, zeile.Zeile, true) is not null)
      wirkt[KatalogAktion.ZurPositionDarunter] = () => NimmUebergangeneZurPosition(zeile, darunter:true);
    return AktionsKatalog.Menue(ObjektArt.ZeileOhnePosition, wirkt);
  }

  private void NimmUebergangeneZurPosition(UebergangeneZeileAnzeige zeile, bool darunter)
  {
    var seite = zeile.Zeile.Rahmen.Seite;
    var y = zeile.Zeile.Rahmen.Y;
    SpeicherePositionsAenderung(
        beleg => _dienst.NimmUebergangeneZurPosition(beleg, seite, y, darunter),
        (darunter ? "Zur Position darunter" : "Zur Position darüber") + " gespeichert – gilt nur für diesen Beleg.");
  }

  /// <summary>Der Text der Aktion, die eine übergangene Zeile als Position übernimmt.</summary>
  public static string AlsPositionUebernehmenText =>
      AktionsKatalog.Text(ObjektArt.ZeileOhnePosition, KatalogAktion.AlsPositionUebernehmen);

  /// <summary>Lässt den gewählten Wert weg, wenn das geht; gibt zurück, ob es geschah.</summary>
  public bool LasseGewaehltenWertWeg()
  {
    if (Laeuft || Auswahl is not { } feld || !KannWeglassen(feld))
      return false;

    LasseWertWeg(feld);
    return true;
  }

  /// <summary>Der Text der Weglassen-Aktion eines Wertes.</summary>
  public static string WertWeglassenText =>
      AktionsKatalog.Text(ObjektArt.Wert, KatalogAktion.Weglassen);

  /// <summary>Ausgelesenen und übertragenen Wert im Beleg sichtbar machen.</summary>
  public static string WertImBelegZeigenText =>
      AktionsKatalog.Text(ObjektArt.Wert, KatalogAktion.ImBelegZeigen);

  /// <summary>Der von Hand gesetzte Wert nimmt den Wert wieder an, den die Vorlage findet.</summary>
  public static string WertWieGelesenText => "↶ " + AktionsKatalog.Text(ObjektArt.Wert, KatalogAktion.WieGelesen);

  /// <summary>Der gelesene Wert ist richtig – als Bestätigung bewerten, ohne ihn anzutasten.</summary>
  public static string WertStimmtText => "✓ " + AktionsKatalog.Text(ObjektArt.Wert, KatalogAktion.Stimmt);

  public static string WertWeglassenTipp => AktionsKatalog.Hinweis(ObjektArt.Wert, KatalogAktion.Weglassen);
  public static string WertImBelegZeigenTipp => AktionsKatalog.Hinweis(ObjektArt.Wert, KatalogAktion.ImBelegZeigen);
  public static string WertStimmtTipp => AktionsKatalog.Hinweis(ObjektArt.Wert, KatalogAktion.Stimmt) + " (Leertaste)";

  /// <summary>Die Zelle der offenen Zeile, deren Wert gerade in ihr steht.</summary>
  public string? ZelleAktiv => _positionBearbeiten is null ? null : _zelle;

  /// <summary>Fordert eine Zelle der offenen Zeile an – der Reiter setzt den Cursor dort hinein.</summary>
  public event System.Action<string>? ZelleGewuenscht;

  /// <summary>Merkt sich die Zelle der offenen Zeile, in der der Cursor steht.</summary>
  public void ZelleFokussiert(string name)
  {
    if (_positionBearbeiten is null || !PositionsZellen.Contains(name, System.StringComparer.Ordinal))
      return;
    _zelle = name;
  }

  /// <summary>Setzt die Zelle der offenen Zeile und fordert sie an.</summary>
  public void FordereZelle(string name)
  {
    if (_positionBearbeiten is null || !PositionsZellen.Contains(name, System.StringComparer.Ordinal))
      return;
    _zelle = name;
    ZelleGewuenscht?.Invoke(name);
  }

  public bool PositionKastenSichtbar =>
      _positionBearbeiten is not null && (_mehrOffen || PositionRechenHinweis.Length > 0 || HatSteuerHinweis);

  private void InitialisiereZellen()
  {
    PropertyChanged += (_, e) =>
    {
      if (e.PropertyName is nameof(PositionMehrOffen) or nameof(PositionRechenHinweis)
          or nameof(PositionSteuerHinweis) or nameof(PositionBearbeitenSichtbar))
        Melde(nameof(PositionKastenSichtbar));
    };
  }

  private void SetzeZellenWert(string zelle, string wert)
  {
    switch (zelle)
    {
      case "PositionBezeichnung":
        PositionWerteBezeichnung = wert;
        break;
      case "PositionMenge":
        PositionWerteMenge = wert;
        break;
      case "PositionEinheit":
        PositionWerteEinheit = wert;
        break;
      case "PositionEinzelpreis":
        PositionWerteEinzelpreis = wert;
        break;
      case "PositionBetrag":
        PositionWerteBetrag = wert;
        break;
      case "PositionSteuersatz":
        PositionWerteSteuersatz = wert;
        break;
    }
  }

  /// <summary>Liest den Text an einer Stelle oder in einem Rahmen des Belegs und setzt ihn in die Zelle.</summary>
  private void UebernehmeInZelle(string zelle, int seite, double x1, double y1, double x2, double y2, bool rahmen)
  {
    var leseart = KlickKorrektur.LeseartFuerZelle(zelle);
    var beleg = Beleg;
    var position = _positionBearbeiten;
    this.Starte<KlickAuswahl>(
        () => rahmen ? _dienst.TextIn(beleg, leseart, seite, x1, y1, x2, y2) : _dienst.TextAn(beleg, leseart, seite, x1, y1),
        auswahl =>
        {
          var wert = KlickKorrektur.ZellenWert(zelle, auswahl);
          if (wert is null || !ReferenceEquals(_positionBearbeiten, position))
          {
            Meldung = auswahl is null
                ? "Dort steht kein Text – bitte direkt auf den Wert klicken."
                : "Dort steht kein passender Wert (z. B. keine Zahl) – bitte direkt darauf klicken.";
            MeldungIstFehler = true;
            return;
          }
          SetzeZellenWert(zelle, wert);
          Meldung = "Übernommen: " + wert + " – Enter speichert die Zeile (gilt nur für diesen Beleg).";
          MeldungIstFehler = false;
          ZelleGewuenscht?.Invoke(zelle);
        });
  }
}
