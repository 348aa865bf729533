using System.Collections.Generic;
using System.Linq;
using ElreTro.Extraction;

namespace ElreTro.Betrieb;

/// <summary>Ein Kopftitel mit seiner Spanne (Von/Bis) und seinem Text.</summary>
public sealed record KopfTitel(double Von, double Bis, string Titel)
{
  /// <summary>Der Kopftext über dem Bereich von <paramref name="von"/> bis <paramref name="bis"/>:
  /// die Titel, deren Mitte darin liegt, in Leserichtung; leer ohne Titel.</summary>
  public static string Aufspalten(double von, double bis, IReadOnlyList<KopfTitel>? kopf) =>
    kopf is null
      ? string.Empty
      : string.Join(" ", kopf.Where(k => (k.Von + k.Bis) / 2 >= von && (k.Von + k.Bis) / 2 < bis)
          .OrderBy(k => k.Von).Select(k => k.Titel.Trim()).Where(t => t.Length > 0));
}

/// <summary>Eine Spaltengrenze: Name, linke und rechte Kante (Von/Bis), dazu optional
/// Typ, Titel und Steuersatz der Spalte.</summary>
public sealed record SpaltenGrenze(
  string Name, double Von, double Bis,
  string? Typ = null, string? Titel = null, decimal? Steuersatz = null)
{
  /// <summary>Die Rolle der Spalte, abgeleitet aus dem Typ oder ersatzweise aus dem
  /// Namen.</summary>
  public string Rolle => SpaltenTyp.Basis(Typ ?? Name);
}

/// <summary>Ein Einlese-Entwurf einer Tabelle: Kopf- und Endseite mit oberer und unterer
/// Kante, die Spaltengrenzen und optional Klick, Bereichsregel, Musterrahmen, Seitenkanten,
/// Fusszeile, Ränder, Zahlformat und die Angabe, ob die Preise brutto oder netto sind.</summary>
public sealed record TabellenEntwurf(
  int KopfSeite, double Oben, int EndeSeite, double Unten,
  IReadOnlyList<SpaltenGrenze> Spalten,
  (string Seite, int Spalten, double Hoehe, double Breite)? Klick = null,
  TabellenBereichsRegel? Regel = null, MusterRahmen? Muster = null,
  IReadOnlyList<SeitenKante>? Kanten = null, bool? Fusszeile = null,
  TabellenRaender? Raender = null, string? Zahlformat = null, string? Preise = null)
{
  /// <summary>Die Werte für <see cref="Preise"/>: Brutto- oder Nettopreise.</summary>
  public const string Brutto = "brutto";
  /// <summary>
  /// Preise holds one of these two strings or an empty string.
  /// </summary>
  public const string Netto = "netto";

  /// <summary>Der Entwurf aus einem Tabellenstand, oder nichts wenn keine Tabelle
  /// vorliegt. Oben stammt aus der ersten, Unten aus der letzten Markierung des Bereichs;
  /// übernommen werden nur festgelegte Spalten, dazu Regel, Ränder, Zahlformat und die
  /// Netto/Brutto-Entscheidung.</summary>
  public static TabellenEntwurf? Aus(TabellenStand? stand)
  {
    // Returning early here is what allows indexing the first and last marking of Bereich below.
    if (stand is null || !stand.HatTabelle) return null;
    var oben = stand.Bereich[0];
    var unten = stand.Bereich[^1];
    // Only fixed columns are taken, and each uses its first position alone: X 40 with width 60
    // gives the span 40 to 100.
    var spalten = stand.Spalten
      .Where(s => s.Festgelegt)
      .Select(s => new SpaltenGrenze(
        s.Name, s.Stellen[0].X, s.Stellen[0].X + s.Stellen[0].Breite,
        s.Typ, s.Titel, s.Steuersatz))
      .ToList();
    // The top edge is the first marking's Y plus its height and the bottom edge is the last
    // marking's Y, so a first marking at Y 700 with height 12 gives Oben 712.
    return new TabellenEntwurf(oben.Seite, oben.Y + oben.Hoehe, unten.Seite, unten.Y,
      spalten, Regel: stand.Regel, Raender: stand.Raender,
      Zahlformat: stand.Zahlformat ?? "",
      Preise: stand.PreiseBrutto is null ? "" : stand.PreiseBrutto == true ? Brutto : Netto);
  }
}

/// <summary>Der im Vorlagenmuster gezogene Abschnitt: Seite sowie obere, untere, linke
/// und rechte Kante des Rechtecks.</summary>
public sealed record MusterRahmen(int Seite, double Oben, double Unten, double Links, double Rechts);
