namespace ElreTro.Betrieb;

using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using ElreTro.Core;
using ElreTro.Extraction;
using ElreTro.Pdf;

/// <summary>
/// Dienst für den Prüftisch: gerenderte Beleg-Seiten (samt Briefpapier) und die Stellen
/// erkannter Werte auf der Seite.
/// </summary>
public sealed partial class PruefAnsichtDienst : IBezahlCodeQuelle, IPruefQuelle, ISperrbereichQuelle, ILayoutwerkzeugQuelle, ISteuerUndSummenQuelle, IGedruckteSpaltenQuelle, ILesartenQuelle, IZuKlaerenQuelle, INachbauQuelle
{
  /// <summary>Rastert die gedruckte Beleg-Seite im Arbeitsumfeld (samt Briefpapier) für den Prüftisch.</summary>
  public string Seitenbild(WartenderBeleg beleg, int seite, int dpi = 200)
  {
    string pdf = beleg.PdfPfad;
    string? vereint = null;
    BriefpapierEinstellungen? bp = FindeBetrieb(beleg)?.Drucker.Briefpapier;
    if (bp is not null && bp.Seiten.Count > 0)
    {
      try
      {
        // The merged letterhead copy goes to a shared temp folder. A new GUID in the name keeps
        // two renders of the same receipt from overwriting each other's file.
        string puffer = Path.Combine(Path.GetTempPath(), "brarito-zugferd-briefpapier");
        Directory.CreateDirectory(puffer);
        vereint = Path.Combine(puffer, Path.GetFileNameWithoutExtension(beleg.PdfPfad) + "-briefpapier-" + Guid.NewGuid().ToString("N") + ".pdf");
        BriefpapierMerger.Verbinde(_umgebung, beleg.PdfPfad, vereint, beleg.ProfilName, beleg.DruckerName, bp);
        // From here on the page is rendered from the merged copy. If the merge throws, pdf still
        // points at the plain receipt.
        pdf = vereint;
      }
      catch (Exception ex) when (ex is IOException or InvalidOperationException)
      {
        // Only IO and invalid-operation failures are tolerated. The preview then shows the page
        // without letterhead instead of failing, and other exceptions still propagate.
        Protokoll.Warnung("Prüffenster: Briefpapier-Vorschau nicht möglich (" + ex.Message + ").");
      }
    }

    try
    {
      return SeitenRenderer.Rendere(pdf, seite, dpi);
    }
    finally
    {
      // The merged copy exists only for this one render. It is removed even when rendering throws.
      if (vereint is not null)
      {
        try
        {
          File.Delete(vereint);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
          // Puffer-Datei: vergeblich geräumt ist geduldet.
        }
      }
    }
  }

  /// <summary>
  /// Das Textfeld des Seitenbilds zum gemeldeten Wert und Anzeigetext (soweit bekannt).
  /// Weicht bei einem Betrag die Anzeige vom Wert ab, wird nicht nach dem Wert gesucht;
  /// ohne Fund fällt nur ein Nicht-Betrag auf die gemeldete Lage zurück.
  /// </summary>
  internal static Markierung? Stelle(IReadOnlyList<TextWort> woerter, ExtrahierterWert wert, string? anzeige = null, bool betrag = false)
  {
    if (!string.IsNullOrWhiteSpace(anzeige))
    {
      Markierung? geprueft = Pruefen(Fundstellen.Finde(woerter, anzeige, wert.Seite, wert.X, wert.Y), wert, betrag);
      if (geprueft is not null)
      {
        return geprueft;
      }
    }

    // The display text counts as supporting the value when it is blank or equal to the value after
    // normalising.
    bool anzeigeTraegt = string.IsNullOrWhiteSpace(anzeige) || Fundstellen.Norm(anzeige) == Fundstellen.Norm(wert.Wert);
    // When an amount's display text differs from its value, searching for the raw value could mark
    // the wrong number, so no mark is returned.
    if (betrag && !anzeigeTraegt)
    {
      return null;
    }

    Markierung? formStelle = Pruefen(Fundstellen.Finde(woerter, wert.Wert, wert.Seite, wert.X, wert.Y), wert, betrag);

    // An amount with no match gets no mark. Any other value falls back to the reported position,
    // with a width taken from its normalised length.
    return formStelle ?? (!betrag ? Fundstellen.AnStelle(woerter, wert.Seite, wert.X, wert.Y, Fundstellen.Norm(wert.Wert).Length) : null);
  }

  // Startmuster eines Leistungszeitraums: „dd.MM.[Jahr] - dd.MM.", „–" oder „bis".
  private static Regex ZeitraumText(DateTime von, DateTime bis) =>
    new(Regex.Escape(von.ToString("dd.MM.", CultureInfo.InvariantCulture)) + @"(\d{2,4})?\s*(-|–|bis)\s*" + Regex.Escape(bis.ToString("dd.MM.", CultureInfo.InvariantCulture)), RegexOptions.IgnoreCase);

  // Eine Quelle für das Lastschrift-Muster: Extraction.ZahlungsartErkenner.LastschriftMuster.
  private static Regex Lastschrifttext => ZahlungsartErkenner.LastschriftMuster;

  /// <summary>Zeilen einer Seite: die Wörter nach Seite und gerundeter Höhe gebündelt, von oben nach unten, je Zeile von links nach rechts.</summary>
  internal static IEnumerable<List<TextWort>> Zeilen(IReadOnlyList<TextWort> woerter) =>
    woerter.GroupBy(w => (w.Seite, Y: Math.Round(w.Y / 2.5)))
      .OrderBy(g => g.Key.Seite)
      .ThenByDescending(g => g.Key.Y)
      .Select(g => g.OrderBy(w => w.X).ToList());

  /// <summary>Erste Zeile, deren Wortfaden das Muster trägt — der Treffer samt angrenzender Wörter bis zur nächsten Lücke als Markierung umfasst.</summary>
  public static Markierung? ZeileMit(IReadOnlyList<TextWort> woerter, Regex muster)
  {
    foreach (List<TextWort> zeile in Zeilen(woerter))
    {
      List<int> anfaenge = [];
      StringBuilder text = new();
      foreach (TextWort w in zeile)
      {
        if (text.Length > 0)
        {
          text.Append(' ');
        }

        anfaenge.Add(text.Length);
        text.Append(w.Text);
      }

      if (muster.Match(text.ToString()) is { Success: true } treffer)
      {
        int ende = treffer.Index + treffer.Length;
        // A date that starts where the match starts extends the mark, so the year of a period like
        // "01.03.2024" is kept even when the pattern stops earlier.
        if (DatumImText.Match(text.ToString(), treffer.Index) is { Success: true } datum)
        {
          ende = Math.Max(ende, datum.Index + datum.Length);
        }

        // A gap is horizontal space after the previous word wider than 20 or 2.5 times the word
        // height, whichever is larger.
        bool Luecke(int i) => zeile[i].X - (zeile[i - 1].X + zeile[i - 1].Breite) > Math.Max(20, zeile[i].Hoehe * 2.5);
        // von is the word holding the first matched character, and bis the word holding the last
        // one. Both then grow outward until a gap.
        int von = anfaenge.FindLastIndex(a => a <= treffer.Index);
        int bis = anfaenge.FindLastIndex(a => a < ende);
        while (von > 0 && !Luecke(von))
        {
          von--;
        }

        while (bis < zeile.Count - 1 && !Luecke(bis + 1))
        {
          bis++;
        }

        return Umfasse(zeile[0].Seite, zeile.GetRange(von, bis - von + 1));
      }
    }

    return null;
  }

  /// <summary>
  /// Erste Zeile, auf die das Muster passt, samt all ihren Wörtern und bis zu drei eng
  /// anschließenden, bündig beginnenden Folgezeilen — solange die vorige nicht mit einem Punkt endet.
  /// </summary>
  public static Markierung? SatzMit(IReadOnlyList<TextWort> woerter, Regex muster)
  {
    List<List<TextWort>> zeilen = Zeilen(woerter).ToList();
    int i = zeilen.FindIndex(z => muster.IsMatch(string.Join(" ", z.Select(w => w.Text))));
    if (i < 0)
    {
      return null;
    }

    List<TextWort> teil = new(zeilen[i]);
    for (int j = i + 1; j < zeilen.Count && j <= i + 3; j++)
    {
      List<TextWort> vorige = zeilen[j - 1];
      List<TextWort> naechste = zeilen[j];
      double zeilenAbstand = vorige[0].Y - naechste[0].Y;
      // A following line joins only on the same page, below the previous line and no more than 1.8
      // line heights down (height at least 7). Its first word must start within 3 units of the
      // first line, and the previous line must not end with a period.
      if (naechste[0].Seite != vorige[0].Seite || zeilenAbstand <= 0 || zeilenAbstand > Math.Max(vorige[0].Hoehe, 7) * 1.8 || Math.Abs(naechste[0].X - zeilen[i][0].X) > 3 || vorige[^1].Text.EndsWith('.'))
      {
        break;
      }

      teil.AddRange(naechste);
    }

    return Umfasse(zeilen[i][0].Seite, teil);
  }

  /// <summary>Fundstelle eines Textes ohne Lagehinweis.</summary>
  internal static Markierung? Woerter(IReadOnlyList<TextWort> woerter, string wert) =>
    Fundstellen.Finde(woerter, wert, 0, 0, 0);

  /// <summary>
  /// Datum und Stelle des ausgewiesenen Lieferscheins: je Zeile das erste Datum hinter
  /// „Lieferschein…“. Nennen zwei Zeilen verschiedene Daten, gibt es keinen Vorschlag.
  /// </summary>
  internal static (DateTime Datum, Markierung Stelle)? LieferscheinDatumVorschlag(IReadOnlyList<TextWort> woerter)
  {
    (DateTime Datum, Markierung Stelle)? gefunden = null;
    foreach (List<TextWort> zeile in Zeilen(woerter))
    {
      int nr = zeile.FindIndex(w => w.Text.StartsWith("lieferschein", StringComparison.OrdinalIgnoreCase));
      if (nr < 0)
      {
        continue;
      }

      // The whole word has to be the date. Only a trailing ".", "," or ")" may follow it, so
      // something like "12.03.2024x" is skipped.
      TextWort? wort = zeile.Skip(nr + 1).FirstOrDefault(w => DatumImText.Match(w.Text) is { Success: true } k && k.Length == w.Text.TrimEnd('.', ',', ')').Length);
      if (wort is null)
      {
        continue;
      }

      // The trailing period is kept here because a date may end in one.
      DateTime? d = RechnungsExtraktor.ParseDatum(wort.Text.TrimEnd(',', ')'));
      if (d == null)
      {
        continue;
      }

      DateTime datum = d.Value;
      // Two different dates make the suggestion ambiguous, so none is given. A repeated identical
      // date keeps the first position.
      if (gefunden is { } davor && davor.Datum != datum)
      {
        return null;
      }

      gefunden ??= (datum, Umfasse(wort.Seite, [wort]));
    }

    return gefunden;
  }

  /// <summary>Die USt-IdNr an ihrer Fundstelle — zusammengesetzt aus den Wörtern der Zeile.</summary>
  private static Markierung? UStIdStelle(IReadOnlyList<TextWort> woerter, string nummer)
  {
    foreach (List<TextWort> zeile in Zeilen(woerter))
    {
      for (int anfang = 0; anfang < zeile.Count; anfang++)
      {
        string text = string.Empty;
        // A VAT ID may be split across up to five neighbouring words. They are concatenated
        // without spaces before normalising.
        for (int ende = anfang; ende < Math.Min(zeile.Count, anfang + 5); ende++)
        {
          text += zeile[ende].Text;
          if (UStIdNrValidator.Normalisiere(text) == nummer)
          {
            return Umfasse(zeile[anfang].Seite, zeile.GetRange(anfang, ende - anfang + 1));
          }
        }
      }
    }

    return null;
  }

  /// <summary>
  /// The box is padded by 1 to the left and 2 below, and each word counts as at least 7 high, so
  /// short glyphs stay visible.
  /// </summary>
  private static Markierung Umfasse(int seite, IReadOnlyCollection<TextWort> teil) =>
    new(seite, teil.Min(w => w.X) - 1, teil.Min(w => w.Y) - 2, teil.Max(w => w.X + w.Breite) - teil.Min(w => w.X) + 2, teil.Max(w => w.Y + Math.Max(w.Hoehe, 7)) - teil.Min(w => w.Y) + 3);

  /// <summary>
  /// Trägt die offenen Zeilen probeweise als Zuschlag oder Abzug in die Rechnung ein und
  /// prüft, ob der Entwurf danach aufgeht; die Eintragung wird danach wieder entfernt.
  /// </summary>
  private static bool GehtAuf(VerarbeitungsErgebnis ergebnis, decimal satz, bool abzug, out bool nettoOffen, params LueckenZeile[] zeilen)
  {
    nettoOffen = false;
    Invoice rechnung = ergebnis.Rechnung;
    // Both lists are built, but only the one matching abzug is added. The finally block removes
    // the entries of both.
    List<Zuschlag> eingetragen = zeilen.Select(z => new Zuschlag { Bezeichnung = z.Beschriftung, Betrag = z.Betrag, Steuersatz = satz }).ToList();
    List<Abzug> eingetragenAbzug = zeilen.Select(z => new Abzug { Bezeichnung = z.Beschriftung, Betrag = z.Betrag, Steuersatz = satz }).ToList();
    // The net total is captured before the trial entries change it. The printed net is checked
    // against this value.
    decimal vorZeile = rechnung.NettoGesamt;
    try
    {
      if (abzug)
      {
        rechnung.Abzuege.AddRange(eingetragenAbzug);
      }
      else
      {
        rechnung.Zuschlaege.AddRange(eingetragen);
      }

      // If the invoice balances with the trial lines, no further checks are needed.
      if (ergebnis.Abweichungen().Count == 0)
      {
        return true;
      }

      Dictionary<RegionRolle, ExtrahierterWert> wert = ergebnis.ExtrahierteWerte;
      // Otherwise the lines are accepted only when an invoice number was read and the printed net
      // matches the net before the entries within 0.01. All other printed totals must also match
      // the invoice.
      return wert.TryGetValue(RegionRolle.Belegnummer, out _) &&
        wert.TryGetValue(RegionRolle.NettoSumme, out ExtrahierterWert? netto) &&
        RechnungsExtraktor.TryParseDezimal(netto.Wert, out decimal gedruckt) &&
        Math.Abs(Math.Abs(gedruckt) - Math.Abs(vorZeile)) <= 0.01m &&
        ExtraktionsErgebnisBuilder.VergleicheSummen(wert.Where(w => w.Key != RegionRolle.NettoSumme).ToDictionary(w => w.Key, w => w.Value), rechnung).Count == 0 &&
        (nettoOffen = SteuerAufschluesselung.Vergleiche(ergebnis.GedruckteSteuer, rechnung).Count == 0);
    }
    finally
    {
      // The invoice is returned unchanged even if a check throws.
      foreach (Zuschlag z in eingetragen)
      {
        rechnung.Zuschlaege.Remove(z);
      }
      foreach (Abzug a in eingetragenAbzug)
      {
        rechnung.Abzuege.Remove(a);
      }
    }
  }

  // Ein Betrag, den die Rechnung bereits führt, ist keine offene Zeile: Zuschlag, Abzug,
  // Vorauszahlung, Summen, Rundung — und ein Skonto auf Brutto oder Netto.
  private static bool BereitsGefuehrt(Invoice r, decimal betrag) =>
    r.Zuschlaege.Any(z => Math.Abs(z.Betrag) == betrag) || r.Abzuege.Any(a => Math.Abs(a.Betrag) == betrag) || r.Vorauszahlungen.Any(v => Math.Abs(v.Betrag) == betrag) || Math.Abs(r.NettoGesamt) == betrag || Math.Abs(r.SteuerGesamt) == betrag || Math.Abs(r.BruttoGesamt) == betrag || Math.Abs(r.Rundungsbetrag) == betrag || r.Skonti.Any(k => Math.Round(Math.Abs(r.BruttoGesamt) * k.Prozent / 100m, 2) == betrag || Math.Round(Math.Abs(r.NettoGesamt) * k.Prozent / 100m, 2) == betrag);

  // Vorzeichen eines Betrags: „-" vorn, hinten oder als eigenes Wort direkt davor.
  private static bool IstNegativ(List<TextWort> zeile, TextWort betrag)
  {
    List<TextWort> wortfaden = zeile.Where(w => !string.IsNullOrWhiteSpace(w.Text)).OrderBy(w => w.X).ToList();
    string raw = betrag.Text.Trim();

    // A lone "-" counts only when it is the word directly before the amount, left to right,
    // ignoring blank words.
    return raw.StartsWith('-') || raw.EndsWith('-') || (wortfaden.IndexOf(betrag) is > 0 and var i && wortfaden[i - 1].Text.Trim() == "-");
  }
}
