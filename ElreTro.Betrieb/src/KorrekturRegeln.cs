using ElreTro.Core;
using ElreTro.Extraction;

namespace ElreTro.Betrieb;

/// <summary>
/// Reine Logik der Korrektur-Rückmeldungen (bestätigen/ablehnen):
/// welche Aktionen je Feld angeboten werden, welche Reichweiten gerade geben,
/// wie oft aufgefangene Klicks vor Kurzform-Hinweis und Schalt-Hinweis stehen,
/// und die Worttexte der Hinweise. Der Abgleich „merken reicht nicht" ist
/// <see cref="VorlagenPruefDienst.Gegentest"/> – hier ist nur die Orchestrierung daneben.
/// Kein COM, kein WPF – vollständig headless testbar.
/// </summary>
public static class KorrekturRegeln
{
    /// <summary>Nach wie vielen aufgefangenen Klicks der gleichen Art der deutliche Hinweis folgt.</summary>
    public const int WiederholungsSchwelle = 2;

    /// <summary>
    /// Pflichtfelder (Feldkatalog), Steuerart und Zahlungsart sind nicht "nicht vorhanden"
    /// anzuklicken. <c>lastschrift</c> bezieht den dortigen Fallback-Zusatz ein.
    /// </summary>
    public static bool IstPflicht(string feld, bool lastschrift = false)
    {
        // Fields unknown to FeldKatalog are treated as optional here; an unknown name only becomes
        // mandatory through the Steuerart, Zahlungsart or Mandat checks below.
        bool pflicht = FeldKatalog.Feld(feld)?.Pflicht ?? false;
        // Steuerart and Zahlungsart count as mandatory whatever the catalogue says, so "does not
        // exist for the whole template" is never offered for them.
        if (!pflicht && (feld == "Steuerart" || feld == "Zahlungsart")) pflicht = true;
        // Mandat is mandatory only on direct-debit invoices; otherwise it follows the catalogue.
        return pflicht || (lastschrift && feld == "Mandat");
    }

    /// <summary>
    /// Felder, für die „für diese Vorlage nicht prüfen lassen" angeboten wird –
    /// genau die abschaltbaren Merkmale, nach denen die Layout-Werkstatt prüft.
    /// </summary>
    public static bool IstAbschaltbar(string feld)
        => VorlagenMerkmale.Abschaltbar.Contains(feld);

    /// <summary>
    /// Wählbare Aktionen zu einem Ziel: abschaltbare Merkmale nur Stimmt /
    /// Für diese Vorlage nicht prüfen lassen; alle übrigen Felder alle vier
    /// (Stimmt mit Anwenden-Art je Reichweite).
    /// </summary>
    public static IReadOnlyList<KorrekturAktion> Aktionen(string feld)
        => IstAbschaltbar(feld)
            ? new[] { KorrekturAktion.Stimmt, KorrekturAktion.FuerVorlageAbschalten }
            : new[] { KorrekturAktion.Stimmt, KorrekturAktion.WertAendern, KorrekturAktion.AndereStelleZeigen, KorrekturAktion.GibtEsNicht };

    /// <summary>
    /// "Gibt es nicht" für die ganze Vorlage ist nur für optionale Felder
    /// anzubieten (Pflichtfelder, Steuer-/Zahlungsart; bei Lastschrift auch
    /// das Mandat). "Nur diesen Beleg" gilt immer.
    /// </summary>
    public static bool GibtEsNichtFuerVorlageErlaubt(string feld, bool lastschrift = false)
        => !IstPflicht(feld, lastschrift);

    /// <summary>Reichweiten, die für Aktion und Feld gerade auswählbar sind.</summary>
    public static IReadOnlyList<KorrekturReichweite> Reichweiten(
        string feld, KorrekturAktion aktion, bool lastschrift = false) => aktion switch
    {
        KorrekturAktion.Stimmt => new[] { KorrekturReichweite.NurDieserBeleg },
        KorrekturAktion.FuerVorlageAbschalten => new[] { KorrekturReichweite.DieseVorlage },
        KorrekturAktion.GibtEsNicht when !GibtEsNichtFuerVorlageErlaubt(feld, lastschrift)
            => new[] { KorrekturReichweite.NurDieserBeleg },
        KorrekturAktion.WertAendern => new[] { KorrekturReichweite.NurDieserBeleg },
        _ => new[] { KorrekturReichweite.NurDieserBeleg, KorrekturReichweite.DieseVorlage }
    };

    /// <summary>
    /// Stufe des Hinweises nach Abgleich. Die Stufen stehen fest:
    /// nur hier zählt der Zeitraum, für den die neue Regel gelten soll
    /// (Kurzform "Nur diesen Beleg" / "Für diese Vorlage"), und die
    /// Platzhalter-Absturzrisiken Pos/Gesamt-Default und Nachrechnung.
    /// </summary>
    public static HinweisStufe Stufe(string feld, KorrekturAktion aktion,
        KorrekturReichweite reichweite, bool nurAusweichRegel = false)
    {
        // A single-document scope always gets the short confirmation, even for switching off a
        // check or for KeinePosition, because nothing carries over to later documents.
        if (reichweite == KorrekturReichweite.NurDieserBeleg) return HinweisStufe.KurzeBestaetigung;
        // Switching off a check and declaring there are no line items apply to the whole template
        // and always need the explicit warning.
        if (aktion == KorrekturAktion.FuerVorlageAbschalten || feld == "KeinePosition")
            return HinweisStufe.AusdruecklicherHinweis;
        // Fields with a default value or a recalculated value only get the short confirmation at
        // template scope. Example: Lieferdatum with DieseVorlage gives KurzeBestaetigung, while a
        // field outside both sets gives AusdruecklicherHinweis.
        if (nurAusweichRegel || MitDefault.Contains(feld) || Nachgerechnet.Contains(feld))
            return HinweisStufe.KurzeBestaetigung;
        return HinweisStufe.AusdruecklicherHinweis;
    }

    /// <summary>
    /// Worttext des deutlichen Hinweises (zwei Fragen + Zurücknehmen) aus
    /// Regelziel, Gegentest-Zusammenfassung und Vorlagenname. Die Sätze sind
    /// fest; nur die Rückholorte müssen zu den echt vorhandenen Menüpunkten
    /// passen.
    /// </summary>
    public static string HinweisText(string vorlage, string wasAendertSich,
        GegentestErgebnis? gegentest)
    {
        // The template name appears in typographic German quotes; the fixed wording must stay as
        // it is.
        string zeitraum = $"Was ändert sich: {wasAendertSich}\n" +
            $"Gilt für: alle künftigen Belege des Layouts „{vorlage}“.\n";
        // With no comparison result, the text promises that the next documents will be shown again
        // rather than claiming a result.
        string vergleich = gegentest is null
            ? "Vergleich mit früheren Belegen: noch keine da – die nächsten Belege werden noch einmal gezeigt.\n"
            : $"Vergleich mit früheren Belegen: {gegentest.Zusammenfassung}\n";
        // These undo locations must match the menu entries that really exist.
        const string rueckholung = "Zurücknehmen: unter „Änderungen“ (Strg+Z) oder in Layouts → Versionen.";
        return zeitraum + vergleich + rueckholung;
    }

    /// <summary>
    /// Zählt die Korrektur im Store und meldet, ob die
    /// <see cref="WiederholungsSchwelle"/> erreicht ist und damit der
    /// deutliche Hinweis gezeigt werden soll.
    /// </summary>
    public static bool ZaehleUndFrage(SqliteTemplateStore store, string vorlage,
        string feld, string signatur)
        => store.ZaehleKorrektur(vorlage, feld, signatur) >= WiederholungsSchwelle;

    /// <summary>
    /// Schaltet eine abschaltbare Merkmal-Prüfung der Vorlage um. Gespeichert
    /// wird ohne Stil-Marke.
    /// </summary>
    public static void SetzeMerkmal(SqliteTemplateStore store, string vorlage, string merkmal, bool abgeschaltet)
    {
        // Only the switchable features may reach the stored list. Any other name is rejected
        // before the store is touched.
        if (!IstAbschaltbar(merkmal)) throw new InvalidOperationException($"'{merkmal}' lässt sich nicht abschalten.");
        RechnungTemplate vorlageInDb = store.Lade(vorlage)
            ?? throw new InvalidOperationException($"Vorlage '{vorlage}' gibt es nicht.");
        // A template written by a newer program version is read-only here, so saving it would be
        // refused.
        if (vorlageInDb.NurLesbar)
            throw new InvalidOperationException(
                "Layout stammt aus neuerer Version: Auf einem anderen PC läuft bereits eine neuere Version. " +
                "Bitte diesen PC aktualisieren – sonst lassen sich neuere Layouts hier nur lesen.");
        // Nothing happens if the state is already as requested, so no new version is saved for a
        // repeated click.
        if (vorlageInDb.AbgeschalteteMerkmale.Contains(merkmal) == abgeschaltet) return;
        if (abgeschaltet) vorlageInDb.AbgeschalteteMerkmale.Add(merkmal);
        else vorlageInDb.AbgeschalteteMerkmale.Remove(merkmal);
        // The change label names the feature and its new state, for example "Lieferdatum-Prüfung
        // abgeschaltet".
        store.Speichere(vorlageInDb, $"{merkmal}-Prüfung {(abgeschaltet ? "abgeschaltet" : "wieder eingeschaltet")}", nurUnveraendert: false);
    }

    /// <summary>
    /// Field names are compared without regard to case; the same holds for the set below.
    /// </summary>
    private static readonly HashSet<string> MitDefault = new(StringComparer.OrdinalIgnoreCase)
    { "Lieferdatum", "Einheit", "Faelligkeit", "Langtext" };

    private static readonly HashSet<string> Nachgerechnet = new(StringComparer.OrdinalIgnoreCase)
    { "NettoSumme", "BruttoSumme", "Positionen" };
}
