using Microsoft.Data.Sqlite;
using ElreTro.Core;

namespace ElreTro.Extraction;

public sealed partial class SqliteTemplateStore
{
    /// <summary>
    /// Gleicht die örtliche Kopie mit der Ablage auf der Freigabe ab: Hat sich die Datei auf der
    /// Freigabe seit dem gemerkten Stand geändert, wird sie geholt und ersetzt die örtliche Kopie.
    /// Ohne Freigabe geschieht nichts.
    /// </summary>
    /// <param name="fangeAb">
    /// Wahr unter der Dateisperre von <c>Schreibe</c>: der Stand der Freigabe muss vor der Änderung
    /// abgefangen werden, ein Fehler beim Holen wird weitergegeben. Sonst arbeitet die Ablage bei
    /// einer nicht lesbaren Freigabe mit der örtlichen Kopie weiter.
    /// </param>
    private void Abgleichen(bool fangeAb)
    {
        if (_freigabe is null)
            return;

        var stand = StandVon(_freigabe);
        // No file on the share yet: there is nothing to fetch, the next write publishes the local
        // copy. An unchanged stand means the local copy already holds what was published.
        if (stand is null || stand == LokalerStand())
            return;

        // The share file is copied to a private file first, so SQLite never opens the file on the
        // share itself and another workstation's publication can't change it under the backup.
        var holPfad = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(_lokal))!,
            "holen-" + Guid.NewGuid().ToString("N") + ".db");
        try
        {
            KopiereGeteilt(_freigabe, holPfad);
            using (var geholt = new SqliteConnection(new SqliteConnectionStringBuilder
            {
                DataSource = holPfad, Pooling = false, Mode = SqliteOpenMode.ReadOnly,
            }.ToString()))
            {
                geholt.Open();
                // The published state may hold no layouts while this copy still has some; the
                // local state is kept in a backup file before it is emptied.
                if (ZahlVorlagen(geholt) == 0 && ZahlVorlagen(_verbindung) > 0)
                    SichereLokaleKopie();
                geholt.BackupDatabase(_verbindung);
            }
            // A copy published by an older program version may lack newer tables or columns.
            Vorbereiten();
            SetzeLokalenStand(stand);
        }
        catch (Exception ex) when (!fangeAb && ex is IOException or UnauthorizedAccessException or SqliteException)
        {
            Protokoll.Warnung($"Vorlagen auf der Freigabe nicht abgeglichen ({_freigabe}): {ex.Message}");
        }
        finally
        {
            LoescheStill(holPfad);
        }
    }

    /// <summary>Zahl der gespeicherten Vorlagen einer Datenbank, 0 ohne Vorlagen-Tabelle.</summary>
    private static long ZahlVorlagen(SqliteConnection verbindung)
    {
        using var cmd = verbindung.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = 'templates'";
        if (Convert.ToInt64(cmd.ExecuteScalar(), System.Globalization.CultureInfo.InvariantCulture) == 0)
            return 0;
        cmd.CommandText = "SELECT COUNT(*) FROM templates";
        return Convert.ToInt64(cmd.ExecuteScalar(), System.Globalization.CultureInfo.InvariantCulture);
    }
}
