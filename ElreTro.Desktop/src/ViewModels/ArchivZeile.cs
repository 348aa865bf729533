/*
 * Turns archived documents and their versions into display rows, formatting dates and amounts in
 * German. ArchivZeile shows a document's status, retention end and note, and says whether it may
 * be deleted. ArchivVersionZeile shows one version, looks up its e-invoice and original print
 * files, and wires four commands to callbacks from the caller. Those commands get the row itself
 * and are disabled once the document has been deleted.
 */
using System.Globalization;
using ElreTro.Pipeline;

namespace ElreTro.Desktop.ViewModels;

/// <summary>Ein Beleg im Archiv, aufbereitet für die Anzeige.</summary>
public sealed class ArchivZeile
{
    private static readonly System.Globalization.CultureInfo De =
        System.Globalization.CultureInfo.GetCultureInfo("de-DE");

    public ArchivZeile(ArchivBeleg beleg)
    {
        Beleg = beleg;
    }

    public ArchivBeleg Beleg { get; }
    public string Name => Beleg.Beleg;
    public string Kunde => Beleg.Kunde;
    /// <summary>
    /// Shows an empty cell when the document has no document date.
    /// </summary>
    public string Datum => Beleg.Belegdatum?.ToString("dd.MM.yyyy", De) ?? string.Empty;
    public string Betrag => Beleg.Brutto.ToString("N2", De) + " €";
    public string Fassungen => Beleg.Version.ToString(CultureInfo.InvariantCulture);
    /// <summary>
    /// A deleted document shows the word instead of a retention date.
    /// </summary>
    public string Frist => Beleg.Status == ArchivBelegStatus.Geloescht
        ? "gelöscht" : Beleg.FristEnde.ToString("dd.MM.yyyy", De);

    /// <summary>In Worten: sehr deutlich unterscheidbar, nicht nur in Farbe.</summary>
    public string StatusText => Beleg.Status switch
    {
        ArchivBelegStatus.InFrist => "✓ in der Frist",
        ArchivBelegStatus.FristAbgelaufen => "⚠ Frist abgelaufen",
        ArchivBelegStatus.Ablaufhemmung => "‖ Ablaufhemmung",
        _ => "– gelöscht",
    };

    /// <summary>
    /// Deletion is offered only after the retention period has run out, never while it is running
    /// or suspended.
    /// </summary>
    public bool KannLoeschen => Beleg.Status == ArchivBelegStatus.FristAbgelaufen;
    public bool IstGeloescht => Beleg.Status == ArchivBelegStatus.Geloescht;
    public bool IstGesperrt => Beleg.Status == ArchivBelegStatus.Ablaufhemmung;
    /// <summary>
    /// A deleted document's note is followed by the deletion date in local time, for example "...
    /// (am 03.02.2025)", if that date is recorded.
    /// </summary>
    public string Hinweis => Beleg.Status switch
    {
        ArchivBelegStatus.Ablaufhemmung => "Aufbewahrung ausgesetzt: " + Beleg.Vermerk,
        ArchivBelegStatus.Geloescht => Beleg.Vermerk
            + (Beleg.GeloeschtAm is { } am
                ? " (am " + am.ToLocalTime().ToString("dd.MM.yyyy", De) + ")" : string.Empty),
        _ => string.Empty,
    };
}

/// <summary>Eine Fassung eines Belegs im Fassungsverlauf.</summary>
public sealed class ArchivVersionZeile
{
    private static readonly System.Globalization.CultureInfo De =
        System.Globalization.CultureInfo.GetCultureInfo("de-DE");

    /// <summary>
    /// vorherige is the preceding version used for comparison; it is null for the first version.
    /// </summary>
    public ArchivVersionZeile(ArchivEintrag eintrag, ArchivEintrag? vorherige,
        bool geloescht,
        Action<ArchivVersionZeile, string> oeffnen,
        Action<ArchivVersionZeile> speichern,
        Action<ArchivVersionZeile> vergleichen)
    {
        Eintrag = eintrag;
        Vorherige = vorherige;
        // If several files share a role, the first one is used; if none has the role, the result
        // is null and the matching command stays disabled.
        ERechnung = eintrag.Dateien.FirstOrDefault(d => d.Rolle == "E-Rechnung");
        Original = eintrag.Dateien.FirstOrDefault(d => d.Rolle == "Originaldruck");
        // Die Dateien eines gelöschten Belegs sind fort.
        Dateien = !geloescht;

        // Opening passes the role name, so one callback serves both the e-invoice and the original
        // print.
        OeffnenBefehl = new Befehl(() => oeffnen(this, "E-Rechnung"), () => Dateien && ERechnung != null);
        OriginalBefehl = new Befehl(() => oeffnen(this, "Originaldruck"), () => Dateien && Original != null);
        SpeichernBefehl = new Befehl(() => speichern(this), () => Dateien && ERechnung != null);
        VergleichenBefehl = new Befehl(() => vergleichen(this), () => Dateien && Vorherige != null);
    }

    public ArchivEintrag Eintrag { get; }
    public ArchivEintrag? Vorherige { get; }
    public ArchivDatei? ERechnung { get; }
    public ArchivDatei? Original { get; }
    public bool Dateien { get; }

    /// <summary>
    /// Sichtbar machen, wie eine Fassung entstanden ist.
    /// </summary>
    public string Titel
    {
        get
        {
            // For example, "Fassung 3 · erneut gedruckt, inhaltlich gleich"; other kinds of
            // version get no suffix.
            return $"Fassung {Eintrag.Version}"
                + (Eintrag.Art switch
                {
                    ArchivArt.ErneutErstellt => " · erneut gedruckt, inhaltlich gleich",
                    ArchivArt.Uebernommen => " · aus dem bisherigen Archivordner übernommen",
                    _ => string.Empty,
                });
        }
    }
    public string Zeit => Eintrag.Zeit.ToLocalTime().ToString("dd.MM.yyyy HH:mm", De);
    public string Betrag => Eintrag.Brutto.ToString("N2", De) + " €";
    public string Herkunft
    {
        get
        {
            var teile = new List<string>();
            // Empty parts are left out, so a version with only a computer name reads "PC name",
            // without stray separators.
            if (Eintrag.Benutzer.Length > 0) teile.Add(Eintrag.Benutzer);
            if (Eintrag.Rechner.Length > 0) teile.Add("PC " + Eintrag.Rechner);
            if (Eintrag.Zielformat.Length > 0) teile.Add(Eintrag.Zielformat);
            if (Eintrag.MailVorbereitet == true) teile.Add("Mail vorbereitet");
            return string.Join(" · ", teile);
        }
    }

    public Befehl OeffnenBefehl { get; }
    public Befehl OriginalBefehl { get; }
    public Befehl SpeichernBefehl { get; }
    public Befehl VergleichenBefehl { get; }

    /// <summary>
    /// These two repeat the enabled conditions of OriginalBefehl and VergleichenBefehl so the view
    /// can bind to them directly.
    /// </summary>
    public bool HatOriginal => Dateien && Original != null;
    public bool KannVergleichen => Dateien && Vorherige != null;
}
