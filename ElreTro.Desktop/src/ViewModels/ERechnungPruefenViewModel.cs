using System.Collections.ObjectModel;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media;
using Avalonia.Threading;
using ElreTro.Betrieb;
using ElreTro.Core;
using ElreTro.Extraction;
using ElreTro.Pdf;
using ElreTro.Pipeline;

namespace ElreTro.Desktop.ViewModels;

/// <summary>Eine Zeile der Liste zuletzt geprüfter E-Rechnungen: die Stufe als Farbe, dazu Befehle zum erneuten Prüfen, zum Zeigen im Ordner und zum Entfernen aus der Liste. Prüfen und Ordner zeigen gehen nur, solange die Datei noch da ist.</summary>
public sealed class ZuletztGeprueftZeile
{
    public ZuletztGeprueftZeile(ZuletztGeprueftEintrag eintrag,
        Action<string> pruefen, Action<string> ordnerZeigen, Action<string> entfernen)
    {
        Eintrag = eintrag;
        // Existence is checked once, when the row is built, so a file that disappears or comes
        // back later is not noticed until the list is rebuilt.
        Vorhanden = File.Exists(eintrag.Pfad);
        // Checking again and showing the folder stay disabled while the file is missing, but
        // removing the row from the list always works.
        PruefenBefehl = new Befehl(() => pruefen(eintrag.Pfad), () => Vorhanden);
        OrdnerBefehl = new Befehl(() => ordnerZeigen(eintrag.Pfad), () => Vorhanden);
        EntfernenBefehl = new Befehl(() => entfernen(eintrag.Pfad));
    }

    public ZuletztGeprueftEintrag Eintrag { get; }
    public bool Vorhanden { get; }
    public string Zeit => Eintrag.Zeit.ToString("dd.MM.yy HH:mm", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>Der Absender (Verkäufer), sonst ersatzweise der Dateiname.</summary>
    public string Absender => Eintrag.Absender.Length > 0
        ? Eintrag.Absender
        : Path.GetFileName(Eintrag.Pfad);

    public string Nummer => Eintrag.Nummer;
    public string Betrag => Eintrag.Betrag;

    /// <summary>Das Ergebnis von damals – oder, sobald die Datei weg ist, der Hinweis darauf.</summary>
    public string Ergebnis => Vorhanden ? Eintrag.Ergebnis : "Datei nicht mehr da";

    /// <summary>
    /// A missing file is painted in the colour of the incomplete level, whatever level the earlier
    /// check had.
    /// </summary>
    public IBrush Farbe => Brush.Parse(ERechnungAnsichtViewModel.StufenFarbe(
        Vorhanden ? Eintrag.Stufe : ERechnungStufe.Gelb));

    public string Tipp => Eintrag.Pfad;

    public Befehl PruefenBefehl { get; }
    public Befehl OrdnerBefehl { get; }
    public Befehl EntfernenBefehl { get; }
}

/// <summary>Prüfseite: Datei wählen und die Liste der zuletzt geprüften E-Rechnungen.</summary>
public sealed class ERechnungPruefenViewModel : ViewModelBasis
{
    private readonly Arbeitsumgebung _umgebung;
    private readonly Action<string> _pruefen;
    private readonly Action<string> _ordnerZeigen;
    private string _meldung = string.Empty;

    public ERechnungPruefenViewModel(Arbeitsumgebung umgebung, Action<string> pruefen,
        Befehl dateiWaehlen, Action<string>? ordnerZeigen = null)
    {
        _umgebung = umgebung;
        _pruefen = pruefen;
        _ordnerZeigen = ordnerZeigen ?? BelegeViewModel.ZeigeImOrdner;
        DateiWaehlenBefehl = dateiWaehlen;
        // The Clear command reads Zuletzt.Count, so it can only be used while the list is not
        // empty.
        LeerenBefehl = new Befehl(() => Uebernimm(ZuletztGeprueft.Leere(_umgebung)), () => Zuletzt.Count > 0);
        Aktualisiere();
    }

    public ObservableCollection<ZuletztGeprueftZeile> Zuletzt { get; } = [];

    /// <summary>Der Kasten mit der Überschrift wird nur gezeigt, wenn hier was drinsteht.</summary>
    public bool HatZuletzt => Zuletzt.Count > 0;

    public Befehl DateiWaehlenBefehl { get; }
    public Befehl LeerenBefehl { get; }

    public string Meldung
    {
        get => _meldung;
        set
        {
            if (Setze(ref _meldung, value))
                Melde(nameof(HatMeldung));
        }
    }

    public bool HatMeldung => _meldung.Length > 0;

    public void Aktualisiere() => Uebernimm(ZuletztGeprueft.Lade(_umgebung));

    /// <summary>Nach jeder gelaufenen Prüfung (von welcher Seite auch immer): was geprüft wurde, kommt in die Liste.</summary>
    public void Merke(ERechnungAnsichtViewModel pruefung)
        => Uebernimm(ZuletztGeprueft.Merke(_umgebung, EintragAus(pruefung)));

    public static ZuletztGeprueftEintrag EintragAus(ERechnungAnsichtViewModel pruefung)
    {
        var betrachter = pruefung.Betrachter;
        var beleg = betrachter.Beleg;
        // The amount is always written in German format with two decimals, for example 1234.5
        // becomes "1.234,50 €". Only the code EUR is turned into the sign; other currency codes
        // stay as they are.
        var betrag = beleg.Zahlbetrag is { } b
            ? b.ToString("N2", System.Globalization.CultureInfo.GetCultureInfo("de-DE"))
                + " " + beleg.Waehrung.Replace("EUR", "€", StringComparison.Ordinal)
            : string.Empty;
        // DateTime.Now is local time, and it is what the row later shows.
        return new ZuletztGeprueftEintrag(DateTime.Now, betrachter.Pfad, beleg.Verkaeufer.Name,
            beleg.Nummer, betrag, pruefung.Stufe, pruefung.Kurzergebnis);
    }

    private void Uebernimm(IReadOnlyList<ZuletztGeprueftEintrag> liste)
    {
        // The whole list is rebuilt from the stored state each time, so the rows never drift from
        // what was saved.
        Zuletzt.Clear();
        foreach (var eintrag in liste)
            Zuletzt.Add(new ZuletztGeprueftZeile(eintrag, _pruefen, _ordnerZeigen,
                pfad => Uebernimm(ZuletztGeprueft.Entferne(_umgebung, pfad))));
        Melde(nameof(HatZuletzt));
        // The null check is needed because the constructor calls Aktualisiere before LeerenBefehl
        // is assigned.
        LeerenBefehl?.MeldeAenderung();
    }
}
