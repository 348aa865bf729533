/*
 * Applies a correction log to an extraction result by running one PositionsLauf instance. It also
 * converts legacy per-position values and actions into log entries, and derives the next free "n"
 * id and "p" operation number by scanning a log for the highest numeric suffix.
 */
using System.Globalization;
using ElreTro.Core;
using ElreTro.Extraction;

namespace ElreTro.Pipeline;

/// <summary>Wendet einen Korrektur-<see cref="PositionsAenderung">Protokoll</see> auf ein
/// Extraktionsergebnis an.</summary>
public static class PositionsAenderungen
{
    /// <summary>Wendet den Korrektur-Bestand <paramref name="protokoll"/> auf <paramref name="ergebnis"/> an.</summary>
    public static PositionsAnwendung Wende(
        VerarbeitungsErgebnis ergebnis, IReadOnlyList<PositionsAenderung> protokoll)
    {
        var lauf = new PositionsLauf(ergebnis, protokoll);
        // WendeWerte runs before WendeStruktur on the same run object, and only WendeStruktur's
        // result is returned.
        lauf.WendeWerte();
        return lauf.WendeStruktur();
    }

    /// <summary>Wandelt alte Positionskorrekturen und -werte in die
    /// aequivalente Bestandsform.</summary>
    /// <remarks>Aktion <c>KeinePosition</c> löscht, <c>Zuschlag</c> wandelt in einen Zuschlag um,
    /// alle anderen werden zu Langtext der nächstfrüheren, nicht entfernten Position.</remarks>
    public static List<PositionsAenderung> AusAltenKorrekturen(
        VerarbeitungsErgebnis ergebnis,
        IEnumerable<PositionsKorrektur> aktionen, IEnumerable<PositionsWerte> werte)
    {
        var kennungen = PositionsKennungen.Lese(ergebnis);
        var positionen = ergebnis.Rechnung.Positionen;
        var liste = new List<PositionsAenderung>();
        var zaehler = 0;

        // Value entries come before all action entries, ordered by position number. Each non-empty
        // field yields its own SetzeWert entry, so one record produces zero to four entries.
        // Numbers are formatted invariantly, so 2.5 stays "2.5".
        foreach (var wert in werte.OrderBy(w => w.Nummer))
        {
            String(string.IsNullOrEmpty(wert.Bezeichnung) ? null : wert.Bezeichnung, "Bezeichnung");
            String(string.IsNullOrEmpty(wert.Beschreibung) ? null : wert.Beschreibung, "Beschreibung");
            String(wert.Menge?.ToString(CultureInfo.InvariantCulture), "Menge");
            String(wert.Betrag?.ToString(CultureInfo.InvariantCulture), "Betrag");
            continue;

            void String(string? text, string feld)
            {
                if (text is null) return;
                liste.Add(new PositionsAenderung
                {
                    Nr = Nummer(), Operation = PositionsOperation.SetzeWert,
                    Id = Id(wert.Nummer), Feld = feld, Wert = text, Anzeige = Anzeige(wert.Nummer)
                });
            }
        }

        // Bis dahin entfernte Positionen (0-basiert); sie werden bei der Suche nach
        // der früheren Position übersprungen.
        var entfernt = new HashSet<int>();
        foreach (var k in aktionen.OrderBy(k => k.Nummer))
        {
            // Converts the 1-based number to a 0-based index. Number 0 gives -1, which is never
            // recorded as removed.
            var i = k.Nummer - 1;
            PositionsAenderung basis = new()
            {
                Nr = Nummer(), Id = Id(k.Nummer), Anzeige = Anzeige(k.Nummer)
            };
            switch (k.Aktion)
            {
                case PositionsKorrekturAktion.KeinePosition:
                    liste.Add(basis with { Operation = PositionsOperation.Loesche });
                    break;
                case PositionsKorrekturAktion.Zuschlag:
                    liste.Add(basis with { Operation = PositionsOperation.AlsZuschlag });
                    break;
                default:
                    // Die nächstfrühere, nicht entfernte Position. Gibt es keine, bleibt
                    // Zu leer und die Position zählt nicht als entfernt.
                    var fruehere = Enumerable.Range(0, Math.Max(0, i))
                        .Where(j => !entfernt.Contains(j))
                        .DefaultIfEmpty(-1).Max();
                    // Example: with positions 1 and 2 removed (entfernt {0,1}), an action on
                    // number 4 (i=3) searches 0..2 and picks index 2. Zu becomes the id of
                    // position 3. Zu is also null when i lies beyond the position list.
                    liste.Add(basis with
                    {
                        Operation = PositionsOperation.AlsLangtext,
                        Zu = fruehere >= 0 && i < positionen.Count ? kennungen.Ids[fruehere] : null
                    });
                    // Skips the removal bookkeeping below, so a Langtext action with no earlier
                    // target leaves its position available as a target for later actions.
                    if (fruehere < 0) continue;
                    break;
            }
            // The bounds check keeps out-of-range numbers out of the set used by the
            // earlier-position search.
            if (i >= 0 && i < positionen.Count) entfernt.Add(i);
        }

        return liste;

        string Anzeige(int nummer)
            => nummer < 1 || nummer > positionen.Count || string.IsNullOrWhiteSpace(positionen[nummer - 1].Bezeichnung)
                ? $"Position {nummer}"
                : $"Position {nummer} („{positionen[nummer - 1].Bezeichnung}“)";

        // Numbers without a known id get a fallback such as "alt:7".
        string Id(int nummer) => kennungen.VonNummer(nummer) ?? $"alt:{nummer}";

        // A single counter is shared by value and action entries, so Nr runs a1, a2, … in emission
        // order.
        string Nummer() => "a" + (++zaehler).ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>Nächste freie <c>n</c>-Kennung eines Protokolls.</summary>
    public static string NeueId(IEnumerable<PositionsAenderung> protokoll)
    {
        var hoechste = 0;
        foreach (var a in protokoll)
        {
            // Both Id and Id2 count. Ids without an "n" prefix count as 0, so a log holding n3 and
            // alt:5 yields n4, and an empty log yields n1.
            hoechste = Math.Max(hoechste, Zahl(a.Id));
            hoechste = Math.Max(hoechste, Zahl(a.Id2));
        }
        return "n" + (hoechste + 1).ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>Nächste freie <c>pN</c>-Operationskennung eines Protokolls.</summary>
    public static string NeueNr(IEnumerable<PositionsAenderung> protokoll)
    {
        var hoechste = 0;
        foreach (var a in protokoll)
        {
            // NumberStyles.None rejects signs and whitespace, so "p-1" is skipped. "a" numbers
            // never count.
            if (a.Nr.StartsWith('p') && int.TryParse(a.Nr.AsSpan(1), NumberStyles.None, CultureInfo.InvariantCulture, out var n))
                hoechste = Math.Max(hoechste, n);
        }
        return "p" + (hoechste + 1).ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Returns 0 for null, a missing "n" prefix or a non-numeric suffix, which keeps such ids from
    /// raising the maximum.
    /// </summary>
    internal static int Zahl(string? id)
        => id is not null && id.StartsWith('n') && int.TryParse(id.AsSpan(1), NumberStyles.None, CultureInfo.InvariantCulture, out var n) ? n : 0;
}
