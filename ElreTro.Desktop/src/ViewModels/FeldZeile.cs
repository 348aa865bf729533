using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Media;
using ElreTro.Betrieb;

namespace ElreTro.Desktop.ViewModels;

/// <summary>
/// Der Entwurf einer neuen Position: ihre Art, die Nummer, hinter der sie eingefügt wird,
/// und wahlweise die Fundstelle im Beleg mit dem dort gedruckten Text.
/// </summary>
public sealed record PositionsEntwurf(NeuePositionArt Art, int NachNummer, Markierung? Fundstelle = null, string Gedruckt = "");

/// <summary>Eine übergangene Zeile des Belegs, die man nachträglich übernehmen kann.</summary>
public sealed class UebergangeneZeileAnzeige : ViewModelBasis
{
    private bool _istHover;

    public UebergangeneZeileAnzeige(UebergangeneZeile zeile, PruefViewModel pruefung)
    {
        Zeile = zeile;
        UebernehmenBefehl = new Befehl(() => pruefung.UebernimmUebergangene(this));
    }

    public UebergangeneZeile Zeile { get; }

    public string Nummer => Zeile.Nummer + ".";

    public string Text => Zeile.Text;

    public Befehl UebernehmenBefehl { get; }

    public bool IstHover
    {
        get => _istHover;
        internal set => Setze(ref _istHover, value);
    }

    private bool _imListe = true;

    /// <summary>Ob die Zeile noch in der Liste der übergangenen Zeilen steht.</summary>
    public bool ImListe
    {
        get => _imListe;
        internal set => Setze(ref _imListe, value);
    }
}

/// <summary>
/// Der Eintrag „Weggelassene Zeilen“ mit einer Schaltfläche, die die Liste auf- und zuklappt.
/// </summary>
public sealed class WeggelasseneZeilenAnzeige : ViewModelBasis
{
    private string _text = "";

    public WeggelasseneZeilenAnzeige(PruefViewModel pruefung)
    {
        UmschaltenBefehl = new Befehl(pruefung.SchalteWeggelasseneUm);
    }

    public string Text
    {
        get => _text;
        internal set => Setze(ref _text, value);
    }

    public Befehl UmschaltenBefehl { get; }
}

/// <summary>
/// Eine Schaltfläche im Werkzeugstreifen: entweder mit einer Aktion für den einfachen Klick
/// oder mit einer <see cref="Auswahl"/>, aus der man wählt.
/// </summary>
public sealed class WerkzeugKnopf
{
    public WerkzeugKnopf(string text, string tipp, Action aktion)
    {
        Text = text;
        Tipp = tipp;
        Befehl = new Befehl(aktion);
    }

    public WerkzeugKnopf(string text, string tipp, IReadOnlyList<WahlPunkt> auswahl)
    {
        Text = text;
        Tipp = tipp;
        Auswahl = auswahl;
        Befehl = new Befehl(() => { });
    }

    public string Text { get; }
    public string Tipp { get; }

    public Befehl Befehl { get; }

    public IReadOnlyList<WahlPunkt> Auswahl { get; } = Array.Empty<WahlPunkt>();
    public bool HatAuswahl => Auswahl.Count > 0;
    public bool OhneAuswahl => !HatAuswahl;
}

/// <summary>Eine Zeile der Prüfung: Symbol, Wert, Überschrift und der Satz, der dabei gilt.</summary>
public sealed class FeldZeile : ViewModelBasis
{
    private bool _istGewaehlt;
    private bool _istHover;
    private bool _inBearbeitung;

    public FeldZeile(PruefFeld feld)
    {
        Feld = feld;
    }

    /// <summary>Die Prüfung, zu der die Zeile gehört; optional.</summary>
    public PruefViewModel? Pruefung { get; init; }

    public string Gruppe => PruefViewModel.GruppeVon(Feld.Schluessel);

    public bool IstGewaehlt
    {
        get => _istGewaehlt;
        internal set
        {
            if (!Setze(ref _istGewaehlt, value)) return;
            Melde(nameof(StiftSichtbar));
            Melde(nameof(AendernSichtbar));
            Melde(nameof(StimmtSichtbar));
        }
    }

    public bool IstHover
    {
        get => _istHover;
        internal set { if (Setze(ref _istHover, value)) Melde(nameof(StiftSichtbar)); }
    }

    /// <summary>
    /// Ob gerade das Eingabefeld in dieser Zeile steht.
    /// <see cref="StimmtSichtbar"/> schaltet den Bestätigknopf daneben aus,
    /// denn wo bestätigt wird, wird gerade geändert.
    /// </summary>
    public bool InBearbeitung
    {
        get => _inBearbeitung;
        internal set
        {
            if (!Setze(ref _inBearbeitung, value)) return;
            Melde(nameof(StiftSichtbar));
            Melde(nameof(StimmtSichtbar));
        }
    }

    /// <summary>Ob der Bestätigknopf in dieser Zeile erscheint.</summary>
    public bool StimmtSichtbar
        => IstGewaehlt && !InBearbeitung && PruefViewModel.IstBestaetigbar(Feld);

    /// <summary>
    /// Die Farbe des Randes um die Zeile: grau ohne Punkt, grün nur für einen Wert vom Beleg
    /// mit Stelle, sonst die Farbe der Ampel.
    /// </summary>
    internal string RahmenCode => OhnePunkt ? "#9CA3AF" : Feld.Ampel switch
    {
        Ampel.Gruen => Feld.Herkunft != FeldHerkunft.Beleg || Feld.Stelle == null
            ? "#9CA3AF"
            : "#2E9E44",

        _ => PruefViewModel.FarbeFuer(Feld.Ampel),
    };

    /// <summary>Der Rand um die Zeile.</summary>
    public IBrush RahmenFarbe => Brush.Parse(RahmenCode);

    /// <summary>Ob sich der Wert der Zeile ändern läßt.</summary>
    public bool KannBearbeiten => Aenderbar || MitWerkzeug
        || (Feld is { Ampel: Ampel.Gelb, Stelle: not null });

    private bool MitWerkzeug => Feld.Schluessel is "Steuerart" or "Zuschlag" or "Abzug"
        or "Zahlungsart";

    public bool StiftSichtbar => KannBearbeiten && !InBearbeitung && (IstHover || IstGewaehlt);

    /// <summary>Warum sich die Zeile nicht ändern läßt; leer, wenn sie es tut.</summary>
    public string AendernText
    {
        get
        {
            if (KannBearbeiten) return string.Empty;
            return Feld.Herkunft switch
            {
                FeldHerkunft.Firma
                    => "Nur Anzeige – ändern unter " + (string.IsNullOrWhiteSpace(Feld.Quelle)
                        ? "Einstellungen → Firma bzw. Drucker" : Feld.Quelle),
                FeldHerkunft.Kunden
                    => "Nur Anzeige – ändern unter Kunden" + (string.IsNullOrWhiteSpace(Feld.Quelle)
                        ? string.Empty : " (" + Feld.Quelle + ")"),
                FeldHerkunft.Automatisch
                    => "Nur Anzeige – automatisch ergänzt; ändert sich mit den Angaben, aus denen er folgt",
                _ => Feld.Schluessel == "Summen"
                    ? "Nur Anzeige – berechnet; ändern über die Positionen bzw. Beträge"
                    : "Nur Anzeige – aus dem Beleg abgeleitet; ändern über die Angaben, aus denen er folgt",
            };
        }
    }

    public bool AendernSichtbar => IstGewaehlt && !KannBearbeiten && !HatEingabe;

    public EingabeZeile? Eingabe
    {
        get => _eingabe;
        internal set
        {
            if (!Setze(ref _eingabe, value)) return;
            Melde(nameof(HatEingabe));
            Melde(nameof(AendernSichtbar));
        }
    }
    public bool HatEingabe => _eingabe != null;

    private EingabeZeile? _eingabe;

    private AufgabeZeile? _punkt;

    public AufgabeZeile? Punkt
    {
        get => _punkt;
        internal set { _punkt = value; MeldePunkt(); }
    }

    /// <summary>Meldet die vom Punkt abhängigen Werte neu: Farbe, Tipp und Text.</summary>
    internal void MeldePunkt()
    {
        Melde(nameof(Punkt));
        Melde(nameof(HatPunkt));
        Melde(nameof(PunktFarbe));
        Melde(nameof(PunktTipp));
        Melde(nameof(HinweisSichtbar));
        Melde(nameof(AmpelPraefix));
        Melde(nameof(ZeigtFarbpunkt));
        Melde(nameof(RahmenFarbe));
    }

    public bool HatPunkt => _punkt != null;

    /// <summary>
    /// Ob die Zeile ohne Punkt unter „Zu klären“ steht; dann trägt der Tipp den Hinweis.
    /// </summary>
    public bool OhnePunkt
    {
        get => _ohnePunkt;
        internal set { _ohnePunkt = value; MeldePunkt(); }
    }

    /// <summary>Ob an der Zeile ein Farbpunkt steht.</summary>
    public bool ZeigtFarbpunkt => HatPunkt || OhnePunkt;

    private bool _ohnePunkt;

    /// <summary>Ob der Grund des Felds schon im Text des Punkts steht.</summary>
    private bool SatzStehtImPunkt
        => _punkt != null && HatHinweis
           && (_punkt.Text + " " + _punkt.Satz)
               .Contains(PruefBewertung.GrundOhneFrage(Feld), StringComparison.Ordinal);

    /// <summary>Die Farbe des Punkts, oder grau ohne Punkt.</summary>
    public IBrush PunktFarbe => Brush.Parse(_punkt?.FarbCode ?? "#9CA3AF");

    public string PunktTipp
    {
        get
        {
            if (_punkt != null)
            {
                var bezug = _punkt.HatNummer
                    ? "Punkt " + _punkt.NummerText + " unter „Zu klären“: "
                    : "Unter „Zu klären“ (freiwillig): ";
                return bezug + _punkt.Zeile + " – Klick klappt den Punkt auf";
            }

            return OhnePunkt
                ? Feld.Hinweis + " – kein Punkt unter „Zu klären“: Die Summen gehen rechnerisch auf. Bitte trotzdem ansehen."
                : string.Empty;
        }
    }

    /// <summary>Führt die Aktion des Punkts aus, falls es einen gibt.</summary>
    public Befehl PunktBefehl => _punktBefehl ??= new Befehl(() => _punkt?.Aktivieren?.Invoke(_punkt));

    private Befehl? _punktBefehl;

    /// <summary>Das Prüffeld hinter der Zeile.</summary>
    public PruefFeld Feld { get; }

    /// <summary>Die Bezeichnung des Felds, bei einer Gutschrift in deren Wortlaut.</summary>
    public string Bezeichnung => PruefBewertung.Bezeichnung(Feld, Pruefung?.BelegTitel == "GUTSCHRIFT");

    /// <summary>Der Wert der Zeile; ein leeres Feld zeigt einen Strich, außer bei den Summen.</summary>
    public string Wert => string.IsNullOrEmpty(Feld.Wert) && Feld.Schluessel != "Summen"
        ? "–"
        : Feld.Wert;

    public string Hinweis => Feld.Hinweis;

    public bool HatHinweis => !string.IsNullOrWhiteSpace(Feld.Hinweis);

    /// <summary>Das Zeichen der Ampelstufe: ✓ für grün, ? für gelb, ✗ sonst.</summary>
    public string Symbol => Feld.Ampel switch
    {
        Ampel.Gruen => "✓",
        Ampel.Gelb => "?",
        _ => "✗",
    };

    public FeldHerkunft Herkunft => Feld.Herkunft;

    /// <summary>Woher der Wert bei der nächsten Rechnung kommt, in einem Satz für die Liste.</summary>
    public string HerkunftErklaerung => Feld.Herkunft switch
    {
        FeldHerkunft.Kunden => "aus „Kunden“; gilt für alle Rechnungen an diesen Kunden",
        FeldHerkunft.Firma => "aus Ihren Firmenangaben bzw. der Einstellung des Druckers",
        FeldHerkunft.Automatisch => "automatisch ergänzt, steht nicht auf dem Beleg",
        _ => "Steht auf dem Beleg",
    } + (string.IsNullOrWhiteSpace(Feld.Quelle) || Feld.Herkunft == FeldHerkunft.Beleg
        ? string.Empty : ": " + Feld.Quelle);

    internal static string HerkunftTextFuer(FeldHerkunft h) => h switch
    {
        FeldHerkunft.Kunden => "aus Kunden",
        FeldHerkunft.Firma => "aus Ihren Firmenangaben",
        FeldHerkunft.Automatisch => "automatisch ergänzt",
        _ => "vom Beleg",
    };

    public bool ZeigeAmpel => Feld.Ampel != Ampel.Gruen;

    /// <summary>
    /// Der Text vor dem Wert: eine Kennung für USt-IdNr., E-Mail und Leitweg-ID,
    /// sonst die Bezeichnung, wenn der Wert fehlt.
    /// </summary>
    public string AdressPraefix => Feld.Schluessel switch
    {
        "KundenUStIdNr" => "USt-IdNr. ",
        "KundenEmail" => "E-Mail ",
        "KundenLeitwegId" or "LeitwegId" => "Leitweg-ID ",
        _ => string.IsNullOrEmpty(Feld.Wert) ? Bezeichnung + " " : "",
    };

    /// <summary>
    /// Das Zeichen der Ampelstufe vor dem Wert, außer wo schon ein Farbpunkt
    /// (<see cref="ZeigtFarbpunkt"/>) den Stand trägt.
    /// </summary>
    public string AmpelPraefix => !ZeigeAmpel || ZeigtFarbpunkt ? string.Empty : Symbol + " ";

    /// <summary>Ob der Hinweis unter dem Wert erscheint.</summary>
    public bool HinweisSichtbar
        => HatHinweis
           && !SatzStehtImPunkt
           && !OhnePunkt
           && (Feld.Ampel != Ampel.Gruen || Feld.Herkunft == FeldHerkunft.Automatisch
               || Feld.Hinweis.Contains("Nur dieser Beleg", StringComparison.OrdinalIgnoreCase)
               || Wortmarken.IstEigeneKorrektur(Feld.Hinweis));

    /// <summary>Der Tipp der Zeile: Bezeichnung, Hinweis, Herkunft, BT-Nummer und was ein Klick tut.</summary>
    public string Tipp => string.Join(" · ", new[] { Bezeichnung, Feld.Hinweis,
            Feld.Herkunft == FeldHerkunft.Beleg ? string.Empty : HerkunftErklaerung, Feld.Bt, KlickText }
        .Where(t => !string.IsNullOrWhiteSpace(t)));

    /// <summary>Ob sich die Zeile im Beleg zeigen und dort ändern läßt.</summary>
    public bool Aenderbar => KlickKorrektur.IstZeigbar(Feld.Schluessel)
        || PruefAnsichtDienst.KundenEingabe(Feld.Schluessel) != null
        || Feld.Schluessel == "Lieferanschrift";

    /// <summary>Ändert der Klick etwas; sonst sagt der Hinweis warum nicht.</summary>
    private string KlickText => KannBearbeiten
        ? "Klick: auswählen und im Beleg zeigen · ✎, Doppelklick oder Enter: ändern"
        : AendernText;

    /// <summary>Ein Minus vor einer Vorauszahlung.</summary>
    public string Vorzeichen => Feld.Schluessel == "Vorauszahlung" && !string.IsNullOrEmpty(Feld.Wert)
        ? "− " : string.Empty;

    public bool TrennlinieOben => Feld.Schluessel == "Restbetrag";

    /// <summary>Die Farbe der Ampel.</summary>
    public IBrush Farbe => Brush.Parse(PruefViewModel.FarbeFuer(Feld.Ampel));

    /// <summary>Wie <see cref="Farbe"/>, nur als Text.</summary>
    internal string FarbCode => PruefViewModel.FarbeFuer(Feld.Ampel);

    public Avalonia.Media.FontWeight Gewicht
        => Feld.Schluessel is "BruttoSumme" or "Restbetrag" or "Belegnummer"
            ? Avalonia.Media.FontWeight.Bold
            : Avalonia.Media.FontWeight.Normal;
}
