using System.Linq;
using ElreTro.Pdf;

namespace ElreTro.Betrieb;

/// <summary>
/// Die EINE Brücke zwischen den Regelkürzeln der Prüfung
/// (<see cref="Pdf.Regeltexte.Bt"/>) und den Markenfeldern des Ampelkärtchens im
/// Beleg-Übersichtsblatt: ein Klärpunkt wird an seine Markenfelder geschrieben.
/// </summary>
public static class PruefregelZuordnung
{
    public const string Praefix = "Pruefregel-";

    /// <summary>
    /// Built once per process, so every lookup reads the same table.
    /// </summary>
    private static readonly Dictionary<string, string[]> Felder = Baue();

    private static Dictionary<string, string[]> Baue()
    {
        // Je Nummer (BT-/BG-) die Markenfelder, an denen ein Klärpunkt erscheint.
        var z = new Dictionary<string, string[]>(StringComparer.Ordinal);

        // Jede Nummer bekommt genau ein Markenfeld, außer wo unten ausdrücklich mehrere stehen.
        void Nr(string schluessel, string[] nummern) { foreach (var n in nummern) z[n] = new[] { schluessel }; }
        Nr("Belegnummer", ["BT-1"]);
        Nr("Belegdatum", ["BT-2"]);
        Nr("Format", ["BT-3", "BT-5", "BT-6", "BT-23", "BT-24"]);
        Nr("LieferDatum", ["BT-7", "BT-8", "BT-72"]);
        Nr("Leistungszeitraum", ["BG-14", "BT-73", "BT-74"]);
        Nr("Faelligkeit", ["BT-9"]);
        Nr("ProjektReferenz", ["BT-11"]);
        Nr("VertragsReferenz", ["BT-12"]);
        Nr("BestellReferenz", ["BT-13"]);
        Nr("Referenz", ["BG-3", "BT-25"]);
        Nr("ReferenzDatum", ["BT-26"]);
        Nr("Zahlungsbedingung", ["BT-20"]);
        Nr("AbsenderName", ["BG-4", "BT-27"]);
        Nr("AbsenderAnschrift", ["BG-5", "BT-35", "BT-36", "BT-37", "BT-38", "BT-39", "BT-40"]);
        Nr("VerkaeuferKennung", ["BT-29"]);
        Nr("AbsenderRegister", ["BT-30"]);
        Nr("AbsenderUStIdNr", ["BT-31", "BG-11", "BT-62", "BT-63"]);
        Nr("AbsenderSteuernummer", ["BT-32"]);
        Nr("Kundenname", ["BG-7", "BT-44"]);
        Nr("KundenNummer", ["BT-46"]);
        Nr("KundenUStIdNr", ["BT-48"]);
        Nr("KundenEmail", ["BT-49"]);
        Nr("Kundenstrasse", ["BG-8", "BT-50", "BT-51"]);
        Nr("KundenPlzOrt", ["BT-52", "BT-53", "BT-54", "BT-55"]);
        Nr("Lieferanschrift", ["BG-13", "BG-15", "BT-75", "BT-76", "BT-77", "BT-78", "BT-79"]);
        // Diese Nummern betreffen jeweils zwei Markenfelder des Kärtchens.
        z["BT-80"] = new[] { "KundenLand", "Lieferanschrift" };
        z["BT-10"] = new[] { "KundenLeitwegId", "LeitwegId" };
        Nr("Zahlungsart", ["BG-16", "BG-17", "BG-18", "BG-19", "BT-81", "BT-83", "BT-87"]);
        Nr("AbsenderIban", ["BT-84"]);
        Nr("AbsenderBic", ["BT-86"]);
        Nr("MandatsReferenz", ["BT-89"]);
        Nr("GlaeubigerId", ["BT-90"]);
        Nr("KundenIban", ["BT-91"]);
        // BT-106 is mapped here and again among the line-item numbers below; both give
        // Positionssumme.
        Nr("Positionssumme", ["BT-106"]);
        Nr("Abzug", ["BG-20", "BT-92", "BT-93", "BT-94", "BT-95", "BT-96", "BT-97", "BT-98"]);
        Nr("Zuschlag", ["BG-21", "BT-99", "BT-100", "BT-101", "BT-102", "BT-103", "BT-104", "BT-105"]);
        Nr("NettoSumme", ["BT-109", "BT-116"]);
        Nr("SteuerSumme", ["BT-110", "BT-111", "BT-117", "BG-23"]);
        Nr("BruttoSumme", ["BT-112"]);
        Nr("Vorauszahlung", ["BT-113"]);
        Nr("Restbetrag", ["BT-115"]);
        // The rounding amount marks both rounding and remaining amount, since it changes the
        // amount due.
        z["BT-114"] = new[] { "Rundung", "Restbetrag" };   // Rundungsbetrag

        // Summentabelle (BG-23) - je Steuersatz.
        z["BT-118"] = z["BT-151"] = z["BT-120"] = z["BT-121"] = new[] { "Steuerkategorie", "SteuerSumme" };
        // This order differs from BT-118, so FelderFuer puts SteuerSumme first for these rules.
        z["BT-119"] = z["BT-152"] = new[] { "SteuerSumme", "Steuersatz" };

        // Positionen: je Zeile der Menge - Nettobetrag BT-131, Preis-Hülle BG-29, Einheit.
        Nr("Positionssumme", ["BG-25", "BG-26", "BG-27", "BG-28", "BG-32", "BT-126", "BT-129", "BT-130", "BT-131", "BT-134", "BT-135", "BT-136", "BT-137", "BT-138", "BT-139", "BT-140", "BT-141", "BT-142", "BT-143", "BT-144", "BT-145", "BT-146", "BT-147", "BT-148", "BT-149", "BT-150", "BT-153", "BT-157", "BT-158", "BT-160", "BT-161"]);

        return z;
    }

    /// <summary>Die Markenfelder zu einer Regel, in der Reihenfolge der Nummern aus
    /// <see cref="Pdf.Regeltexte.Bt"/>, ohne Doppelte.</summary>
    public static IReadOnlyList<string> FelderFuer(string regel) =>
        Pdf.Regeltexte.Bt(regel).SelectMany(bt => Felder.TryGetValue(bt, out var f) ? f : Array.Empty<string>()).Distinct(StringComparer.Ordinal).ToList();

    /// <summary>Die Gruppe des ersten Markenfelds eines Regelkürzels –
    /// fehlt das Markenfeld, steht der Klärpunkt ohne Markenzuordnung unter „Format".</summary>
    public static string GruppeFuer(string regel)
    {
        // An unknown rule or number gives an empty list, so the point falls under Format.
        var f = FelderFuer(regel);
        return f is { Count: >= 1 } ? AmpelDarstellung.GruppeVon(f[0]) : "Format";
    }

    /// <summary>Der Klärpunkt erscheint hinter SEINEM ersten Markenfeld in der Liste,
    /// da, wo der Mensch die Rechnung überfliegt. Der Klärpunkt bleibt in einer Zeile;
    /// die betroffenen Felder werden ans Ende gehängt.</summary>
    internal static void Einordnen(List<PruefFeld> felder)
    {
        // Iterates a snapshot with ToList because the loop removes and inserts entries in felder.
        foreach (var kp in felder.Where(f => f.Schluessel.StartsWith(Praefix, StringComparison.Ordinal)).ToList())
        {
            // The rule code is the key after the prefix, e.g. "Pruefregel-X" yields "X".
            var markenfelder = FelderFuer(kp.Schluessel[Praefix.Length..])
                .Select(s => felder.FirstOrDefault(f => f.Schluessel == s))
                .OfType<PruefFeld>().ToList();
            // Points without a card field keep their original place in the list.
            if (markenfelder.Count == 0) continue;
            // Removed before the index is taken, so a point standing before its field does not
            // shift the insert position by one.
            felder.Remove(kp);
            // Inserts just after the first card field; in the BT-119 order, after SteuerSumme.
            var pos = felder.IndexOf(markenfelder[0]) + 1;
            while (pos < felder.Count && felder[pos].Schluessel.StartsWith(Praefix, StringComparison.Ordinal)) pos++;   // hinter die schon eingeordneten Klärpunkte
            // Labels are deduplicated because several keys can carry the same description.
            felder.Insert(pos, kp with { Hinweis = kp.Hinweis.TrimEnd() + " (betrifft: " + string.Join(", ", markenfelder.Select(f => f.Bezeichnung).Distinct(StringComparer.Ordinal)) + ")" });
        }
    }
}
