/*
 * Builds the final bands of a printed column layout: Geteilt splits named bands at given
 * positions, then gives each band a type and a name that is unique within the result.
 */
namespace ElreTro.Extraction;

public sealed record SpaltenTeilung(
    string Spalte,
    double Bei,
    string TypLinks,
    string TypRechts,
    string TitelLinks,
    string TitelRechts,
    string Hinweis);

public sealed record GedruckterSpaltenEntwurf(
    int KopfZeile,
    IReadOnlyList<SpaltenBand> Baender,
    IReadOnlyList<SpaltenTeilung> Teilungen,
    IReadOnlyList<string> Hinweise)
{
    public IReadOnlyList<SpaltenBand> Geteilt()
    {
        var baender = Baender.Select(b => b.Kopie()).ToList();
        foreach (var t in Teilungen)
        {
            // A split whose column matches no band is skipped. Because the left half loses its
            // name, a later split on the same column finds the right half.
            var i = baender.FindIndex(b => b.Name == t.Spalte);
            if (i < 0) { continue; }

            var vorher = baender[i];
            var neu = new SpaltenBand { Name = vorher.Name, Von = Math.Round(t.Bei, 1), Bis = vorher.Bis, Titel = t.TitelRechts ?? vorher.Titel };
            vorher.Bis = Math.Round(t.Bei, 1);
            vorher.Titel = t.TitelLinks ?? vorher.Titel;
            baender.Insert(i + 1, neu);
            vorher.Name = string.Empty;
            vorher.Typ = t.TypLinks;
            neu.Typ = t.TypRechts;
        }

        var ergebnis = new List<SpaltenBand>();
        foreach (var band in baender)
        {
            var typ = band.Typ ?? band.Rolle;
            // A type that an earlier result band already holds as its Rolle becomes Ignorieren
            // here, while Ignorieren and BetragUst may repeat.
            if (typ is not ("Ignorieren" or "BetragUst") && ergebnis.Any(v => v.Rolle == typ)) { typ = "Ignorieren"; }

            band.Typ = null;
            band.Name = TabellenAnpassung.NeuerName(ergebnis, typ);
            ergebnis.Add(band);
        }

        return ergebnis;
    }
}
