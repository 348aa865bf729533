/*
 * Declares the interfaces through which the application serves the tool window: payment-code
 * placement, columns as printed, and layout changes made on a waiting document. Nearly every
 * member has a default body that returns a failure text, an empty list or null. An implementation
 * therefore overrides only what it supports, and callers must handle these fallbacks.
 */
using System.Collections.Generic;
using ElreTro.Core;
using ElreTro.Extraction;

namespace ElreTro.Betrieb;

/// <summary>
/// Unless implemented, both members fail with "Nicht verfügbar.". The first reports this as a
/// VorlagenAenderung, the second as a plain string.
/// </summary>
public interface IBezahlCodeQuelle
{
    VorlagenAenderung MerkeBezahlCodePlatz(WartenderBeleg beleg, BezahlCodePlatz platz)
        => VorlagenAenderung.Fehlschlag("Nicht verfügbar.");

    string MerkeBezahlCodeBeleg(WartenderBeleg beleg, BezahlCodeBeleg wunsch)
        => "Nicht verfügbar.";
}

public interface IGedruckteSpaltenQuelle
{
    /// <summary>
    /// The default result carries only the text "Nicht möglich."; its other parts are null or
    /// empty.
    /// </summary>
    GedruckteSpalten SpaltenWieGedruckt(WartenderBeleg beleg, TabellenEntwurf? bereich = null)
        => new("Nicht möglich.", null, [], null, [], null);
}

/// <summary>
/// Die Schnittstelle für das Werkzeugfenster; die Anwendung baut sie.
/// </summary>
public interface ILayoutwerkzeugQuelle
{
    /// <summary>
    /// This is the only member without a default body, so every implementation must provide it.
    /// </summary>
    void NimmZurueck(WartenderBeleg beleg, string feld);

    ZeilenRegelAngebot? ZeilenRegelFuer(WartenderBeleg beleg, int seite, double y)
        => null;

    IReadOnlyList<FehlendeZeile> FehlendeBetragszeilen(WartenderBeleg beleg)
        => [];

    VorlagenAenderung MerkeZeilenRegel(WartenderBeleg beleg, int seite, double y)
        => VorlagenAenderung.Fehlschlag("Nicht möglich.");

    string WaehleVorauszahlungAb(WartenderBeleg beleg, int nummer)
        => "Nicht möglich.";

    string SetzeSteuerFuerBeleg(WartenderBeleg beleg, Steuerkategorie kategorie, decimal satz,
        string? befreiungsgrund = null)
        => "Nicht möglich.";

    string SetzeZuAbschlagSatz(WartenderBeleg beleg, bool abzug, int nummer, decimal? satz)
        => "Nicht möglich.";

    string WaehleSteuerart(WartenderBeleg beleg, Steuerkategorie kategorie)
        => "Nicht möglich.";

    string WaehleZahlungsart(WartenderBeleg beleg, Zahlungsart zahlungsart)
        => "Nicht möglich.";

    VorlagenAenderung SetzePreiseBrutto(WartenderBeleg beleg, bool? brutto)
        => VorlagenAenderung.Fehlschlag("Nicht möglich.");

    VorlagenAenderung SetzeSteuerkennzeichen(WartenderBeleg beleg,
        IReadOnlyDictionary<string, decimal> zuordnung)
        => VorlagenAenderung.Fehlschlag("Nicht möglich.");

    /// <summary>Die Blocksteuerzeile mit der Zuordnung, die auf diesem Beleg wirkt.</summary>
    IReadOnlyList<(string Kennzeichen, decimal? Gelernt, decimal? NettoBeleg)> SteuerkennzeichenAufBeleg(
        WartenderBeleg beleg)
        => [];

    /// <summary>Die gemerkten Angaben dieses Belegs.</summary>
    IReadOnlyList<GemerkteRegel> GemerkteRegeln(WartenderBeleg beleg)
        => [];

    /// <summary>
    /// By default this returns GemerkteRegeln, so an implementer that overrides only that method
    /// gets the same list here.
    /// </summary>
    IReadOnlyList<GemerkteRegel> GemerkteRegelnWieGelesen(WartenderBeleg beleg)
        => GemerkteRegeln(beleg);

    VorlagenAenderung SetzeZahlformat(WartenderBeleg beleg, string format)
        => VorlagenAenderung.Fehlschlag("Nicht möglich.");

    /// <summary>
    /// Each …AmBeleg member takes the same arguments as its counterpart above and has the same
    /// failure default, so each pair must be implemented separately.
    /// </summary>
    VorlagenAenderung ZeilenRegelAmBeleg(WartenderBeleg beleg, int seite, double y)
        => VorlagenAenderung.Fehlschlag("Nicht möglich.");

    VorlagenAenderung PreiseBruttoAmBeleg(WartenderBeleg beleg, bool? brutto)
        => VorlagenAenderung.Fehlschlag("Nicht möglich.");

    VorlagenAenderung ZahlformatAmBeleg(WartenderBeleg beleg, string format)
        => VorlagenAenderung.Fehlschlag("Nicht möglich.");

    VorlagenAenderung SteuerkennzeichenAmBeleg(WartenderBeleg beleg,
        IReadOnlyDictionary<string, decimal> zuordnung)
        => VorlagenAenderung.Fehlschlag("Nicht möglich.");
}
