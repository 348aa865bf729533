/*
 * Builds the right-click menus for a printed sum line and for a printed tax note on the document
 * page, and runs the chosen entry against the waiting document only. Every action follows one
 * pattern: if FragtWegenTabellenAenderung returns true it stops; otherwise it captures the
 * coordinator's current Beleg, hands the work on _quelle to Starte, and passes the result to
 * WendeLayoutRegelAn. The sum menu is reached through SummenzeileGeklickt, which first ends the
 * coordinator's sum-showing mode. The tax menu needs SteuerMerkenBefehl to switch _steuerZeigen
 * on, and SteuerMenueBei switches it off again before building the entries.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ElreTro.Betrieb;
using ElreTro.Core;
using ElreTro.Extraction;

namespace ElreTro.Desktop.ViewModels;

/// <summary>Steuer- und Summen-Menüs im Beleg: eine gedruckte Summenzeile als Zuschlag/Abzug
/// übernehmen, dem Netto oder der Steuer zuordnen oder weglassen; oder einen gedruckten
/// Steuerhinweis einer Steuerkategorie zuordnen. Alles gilt zuerst nur für den wartenden Beleg.</summary>
public sealed class SteuerUndSummenViewModel : ViewModelBasis
{
    private readonly ISteuerUndSummenQuelle _quelle;
    private readonly IPruefKoordinator _koordinator;
    /// <summary>
    /// Shared culture for every amount and rate shown in the menus, so labels match the formatting
    /// of the review view.
    /// </summary>
    private static readonly CultureInfo De = PruefViewModel.DeWerkzeug;

    /// <summary>Abschlusszeile unter den Menüs.</summary>
    internal const string GiltFuerDiesenBelegHinweis =
        "Gilt für diesen Beleg; fürs Layout unter „Fürs Layout merken“.";

    /// <summary>
    /// True from SteuerMerkenBefehl until BeendeSteuerZeigen, and read only through
    /// SteuerZeigenAktiv.
    /// </summary>
    private bool _steuerZeigen;
    /// <summary>
    /// Created on first access and then reused, so bindings always see the same command instance.
    /// </summary>
    private Befehl? _steuerMerkenBefehl;
    /// <summary>
    /// Optional reason typed by the user; it is attached only for categories where
    /// SteuerkategorieText.MitBefreiungsgrund is true.
    /// </summary>
    private string _steuerMerkenGrund = string.Empty;

    internal SteuerUndSummenViewModel(ISteuerUndSummenQuelle quelle, IPruefKoordinator koordinator)
    {
        _quelle = quelle;
        _koordinator = koordinator;
    }

    /// <summary>
    /// KannSteuerMerken reads the coordinator's selection key, so the owner must call this after
    /// each selection change or the binding keeps its old value.
    /// </summary>
    internal void AuswahlGeaendert() => Melde(nameof(KannSteuerMerken));

    // ---- Summenzeilen-Menü ----

    /// <summary>Was eine gedruckte Summenzeile im Beleg werden soll: Zuschlag/Abzug, Netto,
    /// Steuer oder weglassen. Leer, wenn dort keine Zeile liegt oder die Zeile schon eine Summe
    /// oder Position ist.</summary>
    public IReadOnlyList<TabellenMenuePunkt> SummenMenueBei(double x, double y)
    {
        // The page is read once and captured by every menu action, so an entry acts on the page
        // where the menu was opened even if the page changes before the click.
        int seite = _koordinator.Seite;
        var zeile = _quelle.SummenzeileAn(_koordinator.Beleg, seite, y);
        // The overlap test uses the found line's own Y, not the click position, so a line that is
        // already a sum field or position is refused however it was hit.
        if (zeile is null || IstSummeOderPosition(seite, zeile.Value.Y))
            return [];
        // Capitalises the first letter, so "versand" becomes "Versand"; a null or empty name falls
        // back to "Zeile".
        string name = zeile.Value.Name is { Length: > 0 } n
            ? char.ToUpper(n[0], De) + n[1..]
            : "Zeile";
        string betrag = zeile.Value.Betrag.ToString("N2", De) + " €";
        var menue = new List<TabellenMenuePunkt>
        {
            new($"„{name}“ {betrag}"),
        };
        // The catalog decides which of these actions appear and in what order; each lambda
        // captures page, click y and the printed amount.
        menue.AddRange(AktionsKatalog.Menue(ObjektArt.Summenzeile, new Dictionary<KatalogAktion, Action>
        {
            [KatalogAktion.AlsZuschlag] = () =>
                Summenzeile(seite, y, name, zeile.Value.Betrag, abzug: false),
            [KatalogAktion.AlsAbzug] = () =>
                Summenzeile(seite, y, name, zeile.Value.Betrag, abzug: true),
            [KatalogAktion.ZumNetto] = () =>
                OrdneSummenzeileZu(seite, y, SummenzeilenArt.TeilNetto),
            [KatalogAktion.ZurSteuer] = () =>
                OrdneSummenzeileZu(seite, y, SummenzeilenArt.TeilSteuer),
            [KatalogAktion.Weglassen] = () =>
                OrdneSummenzeileZu(seite, y, SummenzeilenArt.Ignorieren),
        }));
        menue.Add(new(GiltFuerDiesenBelegHinweis, IstHinweis: true));
        return menue;
    }

    /// <summary>Beendet das Zeigen der Summenzeile und liefert das Menü an der angeklickten Stelle;
    /// liegt dort keine passende Zeile, erscheint eine Fehlermeldung.</summary>
    public IReadOnlyList<TabellenMenuePunkt> SummenzeileGeklickt(double x, double y)
    {
        // Ends the sum-showing mode before the lookup, so it also ends when no suitable line is
        // found.
        _koordinator.BeendeSummenZeigen();
        var menue = SummenMenueBei(x, y);
        // An empty list is the only signal that nothing fit; it is still returned after the
        // message is shown.
        if (menue.Count == 0)
            _koordinator.ZeigeMeldung(
                "Dort steht keine Zeile mit Beschriftung und Betrag, die nicht schon eine Summe oder Position ist.",
                fehler: true);
        return menue;
    }

    private void OrdneSummenzeileZu(int seite, double y, SummenzeilenArt art)
    {
        if (_koordinator.FragtWegenTabellenAenderung()) return;
        // Read now and captured, so the work runs on this document even if another one is loaded
        // meanwhile.
        var beleg = _koordinator.Beleg;
        _koordinator.Starte(() => _quelle.SummenzeileZuordnenAmBeleg(beleg, seite, y, art), _koordinator.WendeLayoutRegelAn);
    }

    private bool IstSummeOderPosition(int seite, double y)
    {
        // Two units of tolerance on both sides: a marker at Y 100 with height 10 covers y from 98
        // to 112.
        bool StelleAn(Markierung st)
            => st.Seite == seite && y >= st.Y - 2 && y <= st.Y + st.Hoehe + 2;

        return _koordinator.FeldStellen.Any(f => f.Schluessel
                   is "Restbetrag" or "Vorauszahlung" or "Zuschlag"
                   && StelleAn(f.Stelle))
               || _koordinator.PositionsStellen.Any(StelleAn);
    }

    /// <summary>
    /// First tries to store the line as a layout rule; only if that reports Fehler does it add a
    /// Zuschlag position to this document alone.
    /// </summary>
    private void Summenzeile(int seite, double y, string name, decimal betrag, bool abzug)
    {
        if (_koordinator.FragtWegenTabellenAenderung()) return;
        var beleg = _koordinator.Beleg;
        var felder = new Dictionary<string, string>
        {
            ["Bezeichnung"] = name,
            ["Betrag"] = (abzug ? -betrag : betrag).ToString("N2", De),
        };
        _koordinator.Starte(() =>
        {
            var aend = _quelle.SummenzeileAmBeleg(beleg, seite, y, abzug);
            if (aend.Fehler is not null)
                return (Aend: aend,
                    Fehler: _quelle.LegePositionMitWerten(beleg, 0, NeuePositionArt.Zuschlag,
                        felder, null, null));
            // The cast gives both branches the same tuple type, so the lambda has a single result
            // type.
            return (Aend: aend, Fehler: (string?)null);
        }, t =>
        {
            // Three outcomes: the layout rule worked and is applied; the fallback position failed
            // and its error is shown; or the fallback worked and the document is reloaded with a
            // note giving the layout error.
            var (aend, fehler) = t;
            if (aend.Fehler is null)
            {
                _koordinator.WendeLayoutRegelAn(aend);
                return;
            }
            if (fehler is not null)
            {
                _koordinator.ZeigeMeldung(fehler, fehler: true);
                return;
            }
            _koordinator.LadeNeu(
                $"„{name}“ als {(abzug ? "Abzug" : "Zuschlag")} übernommen – gilt nur für diesen "
                + $"Beleg (↶ unter „Änderungen“). Fürs Layout nicht möglich: {aend.Fehler}");
        });
    }

    /// <summary>Übernimmt einen Lückenvorschlag im wartenden Beleg.</summary>
    internal void UebernimmLuecke(LueckenVorschlag vorschlag)
    {
        if (_koordinator.FragtWegenTabellenAenderung()) return;
        var beleg = _koordinator.Beleg;
        _koordinator.Starte(
            () => _quelle.UebernimmLuecke(beleg, vorschlag),
            _koordinator.WendeLayoutRegelAn);
    }

    // ---- Steuer-Menü ----

    /// <summary>Ob die Steuer fürs Layout gemerkt werden kann: ein Feld ist offen, eine Vorlage
    /// ist gewählt und das ausgewählte Feld ist ein Steuerfeld.</summary>
    public bool KannSteuerMerken
        => _koordinator.FeldOffen && _koordinator.Ansicht.Vorlage.Length > 0
           && _koordinator.AuswahlSchluessel is "SteuerSumme" or "Steuersatz" or "Steuerkategorie" or "Steuerart";

    /// <summary>Ob gerade auf einen gedruckten Steuerhinweis im Beleg geklickt werden soll.</summary>
    public bool SteuerZeigenAktiv => _steuerZeigen;

    /// <summary>Startet das Zeigen des Steuerhinweises im Beleg.</summary>
    public Befehl SteuerMerkenBefehl
        => _steuerMerkenBefehl ??= new Befehl(() =>
        {
            // Set before notifying, so the bound view already reads true.
            _steuerZeigen = true;
            Melde(nameof(SteuerZeigenAktiv));
            // Lets the coordinator refresh properties that depend on whether the tax mode is
            // active.
            _koordinator.MeldeAbhaengige();
            _koordinator.ZeigeMeldung(
                "Steuer laut Hinweis – im Beleg auf den gedruckten Steuerhinweis klicken "
                + "(z. B. „MwSt 19 %“ oder „Ohne MwSt.“).");
        });

    /// <summary>Beendet das Zeigen und liefert das Menü am angeklickten Hinweis: den häufigsten
    /// Umsatzsteuersatz, falls bekannt, und die übrigen Steuerkategorien.</summary>
    public IReadOnlyList<TabellenMenuePunkt> SteuerMenueBei(double y)
    {
        BeendeSteuerZeigen();
        int seite = _koordinator.Seite;
        var menue = new List<TabellenMenuePunkt>
        {
            new("Bei diesem Hinweis gilt:"),
        };
        // The standard rate entry appears only when the coordinator knows a most frequent rate;
        // "0.##" drops trailing zeros, so 19 shows as "19 %".
        if (_koordinator.HaeufigsterSatz is { } satz)
            menue.Add(new("Umsatzsteuer " + satz.ToString("0.##", De) + " %",
                () => MerkeSteuer(seite, y, Steuerkategorie.Standard, satz)));

        // These categories carry no rate and are stored with 0.
        foreach (var kategorie in new[]
        {
            Steuerkategorie.Kleinunternehmer, Steuerkategorie.NichtSteuerbar,
            Steuerkategorie.Ausfuhr, Steuerkategorie.Steuerfrei,
            Steuerkategorie.Nullsatz, Steuerkategorie.ReverseCharge,
            Steuerkategorie.InnergemeinschaftlicheLieferung,
        })
        {
            // The label reflects the reason entered when the menu is built; MerkeSteuer reads the
            // reason again when the entry is clicked.
            string zusatz = !string.IsNullOrWhiteSpace(SteuerMerkenGrund)
                && SteuerkategorieText.MitBefreiungsgrund(kategorie)
                    ? " – mit eigenem Grund"
                    : string.Empty;
            menue.Add(new(SteuerkategorieText.Anzeige(kategorie) + zusatz,
                () => MerkeSteuer(seite, y, kategorie, 0m)));
        }
        menue.Add(new(GiltFuerDiesenBelegHinweis, IstHinweis: true));
        return menue;
    }

    /// <summary>Bricht den Steuerhinweis-Modus ohne Änderung ab.</summary>
    internal bool SteuerZeigenAbbrechen()
    {
        // Returns whether a mode was actually ended, so the caller can tell whether the cancel did
        // anything.
        if (!_steuerZeigen) return false;
        BeendeSteuerZeigen();
        return true;
    }

    private void BeendeSteuerZeigen()
    {
        _steuerZeigen = false;
        Melde(nameof(SteuerZeigenAktiv));
        _koordinator.MeldeAbhaengige();
    }

    public string SteuerMerkenGrund
    {
        get => _steuerMerkenGrund;
        // Setze notifies only when the text really changes.
        set => Setze(ref _steuerMerkenGrund, value);
    }

    private void MerkeSteuer(int seite, double y, Steuerkategorie kategorie, decimal satz)
    {
        if (_koordinator.FragtWegenTabellenAenderung()) return;

        var beleg = _koordinator.Beleg;
        // Blank reasons become null and the trimmed reason is passed only to categories that
        // accept one.
        string? grund = SteuerkategorieText.MitBefreiungsgrund(kategorie) && !string.IsNullOrWhiteSpace(SteuerMerkenGrund)
            ? SteuerMerkenGrund.Trim()
            : null;
        _koordinator.Starte(() => _quelle.SteuerAmBeleg(beleg, seite, y, kategorie, satz, grund),
            _koordinator.WendeLayoutRegelAn);
    }
}
