using ElreTro.Core;
using ElreTro.Extraction;
using ElreTro.Pipeline;

namespace ElreTro.Betrieb;

/// <summary>
/// Die Einstellungen je Layout, die unter „Layouts“ geändert werden: der
/// Absender-Haken und die Lieferanten-Bindung. Änderungen werden protokolliert.
/// </summary>
public static class LayoutEinstellungen
{
    /// <summary>
    /// Lädt die Einstellungen des Layouts. Gibt null zurück, wenn es das Layout
    /// nicht gibt.
    /// </summary>
    public static LayoutEinstellung Lade(Arbeitsumgebung umgebung, string dbPfad, string name)
    {
        using SqliteTemplateStore store = new(dbPfad, umgebung: umgebung);
        RechnungTemplate? vorlage = store.Lade(name);
        // A missing layout yields null; the third value is null when no supplier IDs are bound,
        // otherwise the stored hint or an empty string when the hint is missing.
        return vorlage is null ? null : new LayoutEinstellung(
            VerarbeitungsDienst.PrueftAbsender(vorlage),
            vorlage.NurLesbar,
            vorlage.LieferantenKennungen is { Count: > 0 }
                ? vorlage.LieferantenHinweis ?? string.Empty
                : null);
    }

    /// <summary>
    /// Löst die Lieferanten-Bindung des Layouts. Gibt null zurück, wenn das
    /// gelungen ist oder keine Bindung bestand, sonst den Grund.
    /// </summary>
    public static string LoeseLieferantenBindung(Arbeitsumgebung umgebung, string dbPfad, string name)
    {
        using SqliteTemplateStore store = new(dbPfad, umgebung: umgebung);
        RechnungTemplate? vorlage = store.Lade(name);
        if (vorlage is null)
            return $"Layout „{name}“ gibt es nicht mehr.";
        // Read-only layouts are refused before anything is written.
        if (vorlage.NurLesbar)
            return "Layout stammt aus neuerer Version: Auf einem anderen PC läuft bereits eine neuere Version. Bitte diesen PC aktualisieren – sonst lassen sich neuere Layouts hier nur lesen.";
        // Without bound supplier IDs there is nothing to release, which counts as success.
        if (vorlage.LieferantenKennungen is not { Count: > 0 })
            return null;
        // Before the first change the unchanged state is saved as a version with an empty note, so
        // the state before the binding was released stays in the version history.
        if (store.LadeVersionen(name).Count == 0)
            _ = store.Speichere(vorlage, string.Empty, nurUnveraendert: false); // erste Version: der bisherige Zustand
        // Both the IDs and the hint are cleared together, so Lade reports no binding afterwards.
        vorlage.LieferantenKennungen = null;
        vorlage.LieferantenHinweis = null;
        // A false return from Speichere is reported with the same reason as a read-only layout,
        // and nothing is logged.
        if (!store.Speichere(vorlage, "Lieferanten-Bindung gelöst (Einstellung unter Layouts)", nurUnveraendert: false))
            return "Layout stammt aus neuerer Version: Auf einem anderen PC läuft bereits eine neuere Version. Bitte diesen PC aktualisieren – sonst lassen sich neuere Layouts hier nur lesen.";
        Protokoll.Info($"Layout '{name}': Lieferanten-Bindung gelöst (Einstellung unter Layouts).");
        return null;
    }

    /// <summary>
    /// Setzt, ob der Absender des Layouts geprüft wird. Protokolliert nur, wenn
    /// das Setzen gelungen ist. Gibt null oder den Grund des Scheiterns zurück.
    /// </summary>
    public static string SetzeAbsenderPruefen(Arbeitsumgebung umgebung, string dbPfad, string name, bool pruefen)
    {
        using var store = new SqliteTemplateStore(dbPfad, umgebung: umgebung);
        string grund = VerarbeitungsDienst.SetzeAbsenderPruefung(
            store, name, pruefen, pruefen
                ? "Absender prüfen: an (Einstellung unter Layouts)"
                : "Absender prüfen: aus – wie „Ist unser Beleg“ für das ganze Layout (Einstellung unter Layouts)");
        // The log entry is written only when the call returned no reason, so a failed change
        // leaves no log line.
        if (grund == null)
            Protokoll.Info($"Layout '{name}': Absender {(pruefen ? "wird wieder geprüft" : "wird nicht mehr geprüft")} (Einstellung unter Layouts).");
        return grund;
    }
}
