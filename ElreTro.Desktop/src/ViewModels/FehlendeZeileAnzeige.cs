/*
 * Wraps a missing line for display, showing its text and German-formatted amount, a hint when no
 * offer exists, and a command that records a line rule for it.
 */
using System.Globalization;
using ElreTro.Betrieb;

namespace ElreTro.Desktop.ViewModels;

public sealed class FehlendeZeileAnzeige
{
    internal FehlendeZeileAnzeige(FehlendeZeile zeile,
        LayoutwerkzeugeViewModel werkzeuge, bool mitLesarten = false)
    {
        Zeile = zeile;
        // The rule sits at the vertical middle of the line's frame, e.g. Y 100 and Hoehe 20 give
        // 110.
        ImmerBefehl = new Befehl(() => werkzeuge.MerkeZeilenRegel(
            zeile.Rahmen.Seite, zeile.Rahmen.Y + zeile.Rahmen.Hoehe / 2.0));
        MitLesarten = mitLesarten;
    }

    public bool HatAngebot => Zeile.Angebot is not null;

    /// Die Lesarten-Karten sind in der Vorlagenbearbeitung nicht zu sehen –
    /// der Hinweis dort verweist aufs Raster statt ins Leere.
    public bool MitLesarten { get; }

    public bool ZeigtVerweis => !HatAngebot;

    public string Verweis => MitLesarten
        ? "Spalten passen nicht – siehe „So könnte die Tabelle gelesen werden“"
        : "Spalten passen nicht – in der Linse „Tabelle“ die Spalten prüfen oder „＋ Position“";

    public FehlendeZeile Zeile { get; }
    public string Text => Zeile.Text;
    /// <summary>
    /// Uses thousands separators and two decimals, e.g. 1234.5 becomes "1.234,50 €".
    /// </summary>
    public string Betrag => Zeile.Betrag.ToString("N2",
        CultureInfo.GetCultureInfo("de-DE")) + " €";

    public Befehl ImmerBefehl { get; }
}
