/*
 * Builds context menus from one fixed table in which every entry ties an object kind and an action
 * to its text, symbol, key hint, tip and group number. The lookup methods filter that shared table
 * by object kind, or by kind and action. Menue walks the entries for one kind in table order and
 * keeps only the actions the caller offers. It turns each kept entry into a menu item whose click
 * runs the offered delegate. A separator goes in wherever the group number changes between two
 * kept entries, so the table order decides where separators fall.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ElreTro.Desktop.ViewModels;

/// <summary>
/// Eine Aktion an einem Objekt, wie sie im Menü erscheint: Text, Symbol, Taste, Hinweis und die
/// Gruppe, zwischen deren Wechseln ein Trenner steht.
/// </summary>
public sealed record KatalogEintrag(
    ObjektArt Objekt,
    KatalogAktion Aktion,
    string Text,
    string Symbol,
    string Taste,
    string Hinweis,
    int Gruppe)
{
    /// <summary>
    /// Entries with an empty symbol (every Summenzeile, Spalte and Tabelle entry) show the bare
    /// text. The others show symbol, two spaces, then text, e.g. "✓  Stimmt". Menue builds the same
    /// format itself because it may swap in another word.
    /// </summary>
    public string MenueText => Symbol.Length == 0 ? Text : $"{Symbol}  {Text}";
}

/// <summary>
/// Welche Aktionen es an welchem Objekt gibt – mit Text, Symbol, Taste und Hinweis an einem Ort –
/// und die Menüs, die daraus gebaut werden.
/// </summary>
public static class AktionsKatalog
{
    /// <summary>
    /// The leading space lets it follow a hint's final period, e.g. "Der gelesene Wert ist richtig.
    /// Gilt für diesen Beleg."
    /// </summary>
    private const string GiltBeleg = " Gilt für diesen Beleg.";

    /// <summary>
    /// The array order is the menu order, since Von keeps it. Group numbers within a kind need not
    /// rise: Spalte runs 0, 1, 1, 0, so NieLesen gets its own separator after the group-1 pair.
    /// Each kind/action pair occurs once here, and the Tabelle entries other than Übernehmen and
    /// Verwerfen have empty hints.
    /// </summary>
    private static readonly KatalogEintrag[] Alle =
    {
        new(ObjektArt.Wert, KatalogAktion.Stimmt, "Stimmt", "✓", "Leertaste",
            "Der gelesene Wert ist richtig." + GiltBeleg, 0),
        new(ObjektArt.Wert, KatalogAktion.Bearbeiten, "Bearbeiten", "✎", "Enter",
            "Wert eintippen oder im Beleg zeigen." + GiltBeleg, 0),
        new(ObjektArt.Wert, KatalogAktion.ImBelegZeigen, "Im Beleg zeigen", "⌖", "",
            "Im Beleg links auf den richtigen Wert klicken oder einen Rahmen darum ziehen." + GiltBeleg, 0),
        new(ObjektArt.Wert, KatalogAktion.Weglassen, "Weglassen", "✕", "Entf",
            "Bleibt bei diesem Beleg leer statt geraten – nur für Angaben, die fehlen dürfen.", 1),
        new(ObjektArt.Wert, KatalogAktion.WieGelesen, "Wie gelesen", "↶", "",
            "Korrektur zurücknehmen – wieder wie gelesen.", 2),

        new(ObjektArt.Position, KatalogAktion.Bearbeiten, "Bearbeiten", "✎", "Enter",
            "Werte der Position ändern – mit Nummer, Langtext, Artikelnummer, Rabatt und Steuerart." + GiltBeleg, 0),
        new(ObjektArt.Position, KatalogAktion.ZurPositionDarueber, "Zur Position darüber", "⤴", "",
            "Die Zeile wird Langtext der Position darüber." + GiltBeleg, 1),
        new(ObjektArt.Position, KatalogAktion.ZurPositionDarunter, "Zur Position darunter", "⤵", "",
            "Die Zeile wird Langtext der Position darunter (vorn)." + GiltBeleg, 1),
        new(ObjektArt.Position, KatalogAktion.Teilen, "Teilen …", "✂", "",
            "In zwei Positionen teilen – nach Menge, nach Betrag oder ab einer Langtextzeile." + GiltBeleg, 1),
        new(ObjektArt.Position, KatalogAktion.Zusammenfuehren, "Mit der nächsten zusammenführen", "⊕", "",
            "Die nächste Position kommt mit Bezeichnung und Langtext dazu, ihr Betrag zählt mit." + GiltBeleg, 1),
        new(ObjektArt.Position, KatalogAktion.AlsZuAbschlag, "Als Zu-/Abschlag", "%", "",
            "Kein Artikel, sondern Rabatt oder Zuschlag auf den ganzen Beleg." + GiltBeleg, 1),
        new(ObjektArt.Position, KatalogAktion.NachOben, "Nach oben", "↑", "Alt+↑",
            "Eine Stelle nach oben (auch Griff ⠿ ziehen)." + GiltBeleg, 2),
        new(ObjektArt.Position, KatalogAktion.NachUnten, "Nach unten", "↓", "Alt+↓",
            "Eine Stelle nach unten (auch Griff ⠿ ziehen)." + GiltBeleg, 2),
        new(ObjektArt.Position, KatalogAktion.Markieren, "Markieren", "☑", "Strg+Klick",
            "Mehrere Positionen auf einmal ändern: Steuersatz, Einheit, Rabatt, zur Position darüber, weglassen.", 2),
        new(ObjektArt.Position, KatalogAktion.Weglassen, "Weglassen", "✕", "Entf",
            "Kommt bei diesem Beleg nicht in die E-Rechnung.", 3),
        new(ObjektArt.Position, KatalogAktion.WieGelesen, "Wie gelesen", "↶", "",
            "Korrektur zurücknehmen – wieder wie gelesen.", 4),

        new(ObjektArt.ZeileOhnePosition, KatalogAktion.AlsPositionUebernehmen, "Als Position übernehmen",
            "＋", "",
            "Die Zeile wird eine eigene Position (ohne Betrag mit 0,00 €)." + GiltBeleg, 0),
        new(ObjektArt.ZeileOhnePosition, KatalogAktion.ZurPositionDarueber, "Zur Position darüber", "⤴", "",
            "Die Zeile wird Langtext der Position darüber." + GiltBeleg, 0),
        new(ObjektArt.ZeileOhnePosition, KatalogAktion.ZurPositionDarunter, "Zur Position darunter", "⤵", "",
            "Die Zeile gehört zur Position darunter." + GiltBeleg, 0),
        new(ObjektArt.ZeileOhnePosition, KatalogAktion.Weglassen, "Weglassen", "✕", "",
            "Die Zeile kommt bei diesem Beleg nicht in die E-Rechnung.", 1),

        new(ObjektArt.Summenzeile, KatalogAktion.AlsZuschlag, "Als Zuschlag", "", "",
            "Die Zeile ist ein Zuschlag auf den Beleg (z. B. Versand).", 0),
        new(ObjektArt.Summenzeile, KatalogAktion.AlsAbzug, "Als Abzug", "", "",
            "Die Zeile ist ein Abzug vom Beleg (z. B. Rabatt).", 0),
        new(ObjektArt.Summenzeile, KatalogAktion.ZumNetto, "Gehört zum Netto", "", "",
            "Netto = Summe mehrerer Zeilen.", 0),
        new(ObjektArt.Summenzeile, KatalogAktion.ZurSteuer, "Gehört zur Steuer", "", "",
            "Umsatzsteuer = Summe mehrerer Zeilen.", 0),
        new(ObjektArt.Summenzeile, KatalogAktion.Weglassen, "Weglassen", "", "",
            "Kein Zuschlag, Abzug oder Vorauszahlung – zählt bei diesem Beleg nicht. Mit Haken unter " +
            "\u201eFürs Layout merken\u201c liest das Layout sie nie.", 1),

        new(ObjektArt.Spalte, KatalogAktion.Bedeutung, "Bedeutung der Spalte", "", "",
            "Was in der Spalte steht.", 0),
        new(ObjektArt.Spalte, KatalogAktion.HierTeilen, "Hier teilen", "", "Alt+Klick",
            "Die Spalte an dieser Stelle in zwei teilen.", 1),
        new(ObjektArt.Spalte, KatalogAktion.MitRechterZusammenfuehren, "Mit rechter zusammenführen", "", "",
            "Die Spalte und die rechts daneben werden eine.", 1),
        new(ObjektArt.Spalte, KatalogAktion.NieLesen, "Nie lesen", "", "",
            "Die Spalte wird nicht gelesen.", 0),

        new(ObjektArt.Tabelle, KatalogAktion.Ende, "Wo endet die Tabelle?", "", "",
            "", 0),
        new(ObjektArt.Tabelle, KatalogAktion.WeitereSeiten, "Wie geht die Tabelle auf weiteren Seiten weiter?", "", "",
            "", 1),
        new(ObjektArt.Tabelle, KatalogAktion.SpaltenWieGedruckt, "Alle Spalten wie gedruckt lesen", "", "",
            "", 2),
        new(ObjektArt.Tabelle, KatalogAktion.RahmenNeuZiehen, "Rahmen um die Tabelle neu ziehen", "", "",
            "", 2),
        new(ObjektArt.Tabelle, KatalogAktion.Preise, "Preise", "", "", "", 3),
        new(ObjektArt.Tabelle, KatalogAktion.Zahlen, "Zahlen", "", "", "", 4),
        new(ObjektArt.Tabelle, KatalogAktion.Uebernehmen, "Übernehmen", "", "",
            "Die gezeigte Tabelle für diesen Beleg übernehmen und in der Linse bleiben.", 5),
        new(ObjektArt.Tabelle, KatalogAktion.Verwerfen, "Verwerfen", "", "",
            "Die Änderung an der Tabelle verwerfen.", 5),
    };

    /// <summary>Was an einem Objekt getan werden kann, in Reihenfolge.</summary>
    public static IReadOnlyList<KatalogEintrag> Von(ObjektArt objekt) => Alle.Where(e => e.Objekt == objekt).ToList();

    /// <summary>
    /// First throws InvalidOperationException when the pair is not in the table, e.g. Spalte with
    /// Stimmt. Text and Hinweis pass that exception on.
    /// </summary>
    public static KatalogEintrag Eintrag(ObjektArt objekt, KatalogAktion aktion) =>
        Alle.First(e => e.Objekt == objekt && e.Aktion == aktion);

    /// <summary>Die eine Schreibweise, mit der dieselbe Aktion überall heißt.</summary>
    public static string Text(ObjektArt objekt, KatalogAktion aktion) => Eintrag(objekt, aktion).Text;

    /// <summary>
    /// This can be an empty string for the Tabelle entries, so callers showing it as a tooltip may
    /// get nothing to display.
    /// </summary>
    public static string Hinweis(ObjektArt objekt, KatalogAktion aktion) => Eintrag(objekt, aktion).Hinweis;

    /// <summary>
    /// Die Punkte für das Menü einer Zeile: <paramref name="angebot"/> ordnet jeder Aktion ihre Tat
    /// zu, was nicht angeboten wird, hat keinen Punkt. <paramref name="anderesWort"/> gibt der Aktion
    /// einen anderen Titel, wo sie an ihrem Platz etwas anderes heißt. Zwischen den Gruppen steht ein Trenner.
    /// </summary>
    public static List<TabellenMenuePunkt> Menue(
        ObjektArt objekt, IReadOnlyDictionary<KatalogAktion, Action> angebot,
        IReadOnlyDictionary<KatalogAktion, string> anderesWort = null)
    {
        // The result is an empty list when none of the kind's actions are offered.
        var menue = new List<TabellenMenuePunkt>();
        // Null means no item has been added yet, so no separator can come before the first item.
        int? gruppe = null;
        // Filtering before grouping means a group with no offered actions leaves no trace, so no
        // two separators meet. Keys in angebot that the table lacks for this kind are ignored, and
        // angebot itself must not be null.
        foreach (var e in Von(objekt).Where(e => angebot.ContainsKey(e.Aktion)))
        {
            // Example: for Wert with Stimmt, Weglassen and WieGelesen offered, the groups run 0,
            // 1, 2. The menu becomes "✓  Stimmt", "-", "✕  Weglassen", "-", "↶  Wie gelesen", and
            // never starts or ends with a separator.
            if (gruppe is int g && g != e.Gruppe)
                menue.Add(new TabellenMenuePunkt("-", null));
            // The group is updated after the comparison, so each item is compared with the one
            // added just before it.
            gruppe = e.Gruppe;
            // A replacement word changes only the title. Symbol, key hint and tip still come from
            // the catalogue entry, and an absent dictionary falls back to the entry's own text.
            string wort = anderesWort != null && anderesWort.TryGetValue(e.Aktion, out var a) ? a : e.Text;
            // Same rule as MenueText, applied to the possibly replaced word.
            var text = e.Symbol.Length == 0 ? wort : $"{e.Symbol}  {wort}";
            // The delegate is taken from angebot by the same action key, so clicking the item runs
            // exactly what the caller offered. Taste and Tipp may be empty strings.
            menue.Add(new TabellenMenuePunkt(text, angebot[e.Aktion])
            {
                Taste = e.Taste, Tipp = e.Hinweis,
            });
        }
        // Items follow table order, not the order of the keys in angebot.
        return menue;
    }
}
