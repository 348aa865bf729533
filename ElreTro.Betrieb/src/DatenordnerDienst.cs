using ElreTro.Core;
using ElreTro.Pipeline;

namespace ElreTro.Betrieb;

/// <summary>
/// Zugriff auf Datenordnerwechsel, Datensicherung sowie Export und Import von Firmen.
/// </summary>
public static class DatenordnerDienst
{
    /// <summary>Dateiendung einer exportierten Firma.</summary>
    public const string FirmaEndung = ".nitfirma.zip";

    /// <summary><see cref="DatenordnerWechsel.Wechsle"/></summary>
    public static DatenordnerErgebnis Wechsle(Arbeitsumgebung umgebung, string neu, bool firmenUebernehmen)
        => DatenordnerWechsel.Wechsle(umgebung, neu, firmenUebernehmen);

    /// <summary>
    /// Vorschlag für den Dateinamen einer neuen Datensicherung.
    /// </summary>
    public static string SicherungDateiname()
        => Datensicherung.Dateiname();

    /// <summary>Zeitpunkt der letzten Datensicherung, falls vorhanden.</summary>
    public static DateTime? LetzteSicherung(Arbeitsumgebung umgebung)
        => Datensicherung.LetzteSicherung(umgebung);

    /// <summary>
    /// <see cref="Datensicherung.Sichere"/>
    /// </summary>
    public static int Sichere(Arbeitsumgebung umgebung, string zielZip)
        => Datensicherung.Sichere(umgebung, zielZip);

    /// <summary><see cref="Datensicherung.HoleZurueck"/></summary>
    public static SicherungsErgebnis HoleZurueck(Arbeitsumgebung umgebung, string zip)
        => Datensicherung.HoleZurueck(umgebung, zip);

    /// <summary><see cref="FirmenTransfer.Exportiere"/>, ohne Historie.</summary>
    public static void FirmaExportieren(Arbeitsumgebung umgebung, string firma, string zielZip, bool mitBelegjournal)
        => FirmenTransfer.Exportiere(
            umgebung,
            firma,
            zielZip,
            new FirmenExportOptionen(MitBelegjournal: mitBelegjournal, MitAusgabe: false));

    /// <summary>
    /// Importiert eine Firma (<see cref="FirmenTransfer.Importiere"/>).
    /// <br/>
    /// <paramref name="neuerName"/> ersetzt den Namen aus dem Archiv. Gibt es für den Zielnamen einen
    /// <see cref="VerwaltungsFassade.OrdnerKonflikt"/>, wird eine <see cref="InvalidOperationException"/> ausgelöst.
    /// </summary>
    public static FirmenImportErgebnis FirmaImportieren(
        Arbeitsumgebung umgebung,
        string zip,
        string? neuerName = null)
    {
        // A blank or whitespace name falls back to the name stored in the archive, so the conflict
        // check uses the name the import will actually create.
        string zielname = string.IsNullOrWhiteSpace(neuerName)
            ? FirmenTransfer.LeseFirmenname(zip)
            : neuerName;

        // The check runs before importing, so a conflict stops the import before anything is
        // written.
        string? konflikt = VerwaltungsFassade.OrdnerKonflikt(umgebung, zielname);
        if (konflikt is not null)
        {
            throw new InvalidOperationException(konflikt);
        }

        // neuerName is passed on as given, not zielname, which leaves the empty case to
        // Importiere.
        return FirmenTransfer.Importiere(umgebung, zip, neuerName);
    }

    /// <summary><see cref="FirmenTransfer.LeseFirmenname"/></summary>
    public static string LeseFirmenname(string zip) => FirmenTransfer.LeseFirmenname(zip);
}
