namespace ElreTro.Pipeline;

/// <summary>Ergebnis zu einem angehängten Protokolleintrag.</summary>
/// <param name="Status">Protokollierter Status.</param>
/// <param name="Eintrag">Der angehängte Eintrag.</param>
/// <param name="Meldung">Zusatzinfo oder leer.</param>
public sealed record ArchivErgebnis(ArchivStatus Status, ArchivEintrag Eintrag, string Meldung);

/// <summary>Ergebnis eines Archiv-Exports für einen Zeitraum.</summary>
public sealed record ArchivExportErgebnis(
    string Ordner,
    DateOnly Von,
    DateOnly Bis,
    int Eintraege,
    int Belege,
    int Dateien,
    int FehlendeDateien,
    bool PruefungInOrdnung,
    string PruefZusammenfassung,
    string Hashliste,
    string HashlisteFingerabdruck,
    string Bericht)
{
    /// <summary>Kurzer Text zum Export für die Anzeige.</summary>
    public string Zusammenfassung
    {
        get
        {
            // Singular wording applies only to exactly one; zero uses the plural form.
            string belegText = Belege == 1 ? "1 Beleg" : $"{Belege} Belege";
            string fassungText = Eintraege == 1 ? "1 Fassung" : $"{Eintraege} Fassungen";
            // With no entries the empty-archive sentence replaces the count sentence, yet the
            // audit result is still appended after it.
            string text = Eintraege == 0
                ? "In diesem Zeitraum gibt es keine Belege im Archiv; der Export enthält nur die Beschreibung und den Prüfbericht."
                : $"{belegText} ({fassungText}, {Dateien} Dateien) exportiert.";
            text += PruefungInOrdnung
                ? " Prüfung des Archivs: in Ordnung."
                : " Prüfung des Archivs: Es gibt Fundstellen, Einzelheiten im Prüfbericht.";
            // The missing-file sentence is added only for a positive count, so a complete export
            // keeps the text short.
            if (FehlendeDateien > 0)
            {
                text += $" {FehlendeDateien} Dateien fehlen im Archiv und konnten nicht mitgegeben werden.";
            }
            return text;
        }
    }
}

/// <summary>Ein Befund der Archivprüfung.</summary>
public sealed record ArchivBefund(string Rechner, int Nr, string Beleg, string Text)
{
    /// <summary>Fundstelle: Rechner, ggf. mit Eintragsnummer und Beleg.</summary>
    public string Stelle
    {
        get
        {
            // A number of zero or below marks a finding for the whole computer, so only the
            // computer name is returned.
            if (Nr <= 0)
            {
                return Rechner;
            }
            // Eintragsnummer is zero-padded to six digits with invariant culture, so number 42 on
            // computer "PC1" with receipt "R-7" gives "PC1/000042 (R-7)"; without a receipt the
            // parenthesised part is left out.
            return Rechner + "/" + Nr.ToString("D6", System.Globalization.CultureInfo.InvariantCulture)
                + (Beleg.Length > 0 ? " (" + Beleg + ")" : string.Empty);
        }
    }
}

/// <summary>Stand der Protokollkette eines Rechners.</summary>
public sealed record ArchivKettenStand(string Rechner, int Eintraege, string LetzterFingerabdruck);
