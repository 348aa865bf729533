namespace ElreTro.Core;

/// <summary>
/// Erklärt die Ordner von außen: in der Ablage stehen die E-Rechnungen und das Archiv, unter den
/// Programmdaten liegt das Programm selbst, und bei einer Arbeitsgruppe die gemeinsamen Daten.
/// </summary>
/// <remarks>
/// Nur Text; das Programm liest diese Dateien nicht.
/// </remarks>
public static class OrdnerHinweise
{
    public static void Anlegen( Arbeitsumgebung umgebung )
    {
        // null means no work group: everything is written locally.
        var datenordner = umgebung.GewaehlterDatenordner();
        var erechnungen = Path.Combine( umgebung.AblageBasis(), "E-Rechnungen" );
        if ( datenordner is null )
        {
            // For the local storage, the folder gets created if needed.
            Schreibe( umgebung.Ablage, AblageText( gemeinsam: false ), anlegen: true );
            LegeAn( erechnungen );
            Schreibe( umgebung.Basis, ProgrammdatenText( erechnungen ), anlegen: true );
        }
        else
        {
            // Lokal der Hinweis auf die Programmdaten und den gemeinsamen Datenordner.
            Schreibe( umgebung.Basis, ProgrammdatenText( erechnungen ) + Environment.NewLine +
                "Dieser PC gehört zu einer Arbeitsgruppe. Die gemeinsamen Daten liegen in " + datenordner + ".",
                anlegen: true );
            // Ist der gemeinsame Ordner nicht erreichbar, bleibt es beim lokalen Hinweis.
            if ( !Erreichbar( datenordner ) )
                return;
            // The shared folder is not created, only written to, so that a missing share is not
            // recreated locally.
            Schreibe( datenordner, AblageText( gemeinsam: true ), anlegen: false );
            LegeAn( erechnungen );
            // Program data inside the shared folder gets its own note and is hidden.
            var programmdaten = OrdnerKonventionen.ProgrammdatenIn( datenordner );
            Schreibe( programmdaten, ProgrammdatenText( erechnungen ), anlegen: true );
            Verstecke( programmdaten );
        }
    }

    private static string AblageText( bool gemeinsam )
    {
        var t = new System.Text.StringBuilder();
        t.AppendLine( "E-Rechnungsfux – Ihre E-Rechnungen" );
        t.AppendLine();
        t.AppendLine( "E-Rechnungen" );
        t.AppendLine( "    Die fertigen E-Rechnungen, je Firma und Jahr ein Ordner. Diese Dateien senden Sie Ihren Kunden." );
        t.AppendLine();
        t.AppendLine( "Archiv" );
        t.AppendLine( "    Die aufbewahrten Rechnungen, wenn das Archiv eingeschaltet ist. Bitte darin nichts ändern," );
        t.AppendLine( "    verschieben oder löschen. Den Unterordner „Belegarchiv“ prüft das Programm selbst." );
        if ( gemeinsam )
        {
            t.AppendLine();
            t.AppendLine( "Setup für weitere PCs" );
            t.AppendLine( "    Starten Sie das Setup aus diesem Ordner, um einen weiteren PC an die Arbeitsgruppe anzuschließen." );
            t.AppendLine();
            t.AppendLine( "Programmdaten (versteckt)" );
            t.AppendLine( "    Einstellungen, Kunden, Layouts und Protokolle aller PCs. Bitte nichts darin ändern." );
        }
        t.AppendLine();
        t.AppendLine( "Ist für einen Drucker ein anderer Ordner eingetragen, liegen dessen E-Rechnungen dort." );
        t.AppendLine( "Alles Weitere erledigen Sie im Programm „E-Rechnungsfux“; dort öffnet „?“ → „Ordner öffnen“" );
        t.AppendLine( "die Ordner direkt." );
        return t.ToString();
    }

    private static string ProgrammdatenText( string erechnungen ) =>
        "E-Rechnungsfux – Programmdaten" + Environment.NewLine + Environment.NewLine +
        "Dieser Ordner gehört dem Programm: Einstellungen, Kunden, Layouts, Protokolle und die Belege, die noch" + Environment.NewLine +
        "geprüft werden. Bitte nichts darin ändern, verschieben oder löschen." + Environment.NewLine + Environment.NewLine +
        "Ihre fertigen E-Rechnungen finden Sie hier:" + Environment.NewLine +
        "    " + erechnungen + Environment.NewLine;

    private static void Schreibe( string ordner, string text, bool anlegen )
    {
        try
        {
            if ( !Directory.Exists( ordner ) )
            {
                if ( !anlegen )
                    return;
                Directory.CreateDirectory( ordner );
            }
            var datei = Path.Combine( ordner, "LIES MICH.txt" );
            // Nur schreiben, wenn die Datei fehlt oder nicht mehr stimmt; mit Windows-Zeilenenden.
            var inhalt = text.ReplaceLineEndings( "\r\n" );
            // Comparison without BOM: ReadAllText discards the BOM it detects, so an unchanged
            // text is not rewritten.
            if ( File.Exists( datei ) && File.ReadAllText( datei ) == inhalt )
                return;
            // Mit Bytereihenfolgenmarke, damit der Editor die Umlaute richtig liest.
            File.WriteAllText( datei, inhalt, new System.Text.UTF8Encoding( true ) );
        }
        catch ( Exception ex ) when ( ex is IOException or UnauthorizedAccessException
                                          or ArgumentException or NotSupportedException )
        {
            // Ein Hinweis ist entbehrlich – lieber fehlen als abbrechen.
        }
    }

    private static void LegeAn( string ordner )
    {
        try
        {
            Directory.CreateDirectory( ordner );
        }
        catch ( Exception ex ) when ( ex is IOException or UnauthorizedAccessException
                                          or ArgumentException or NotSupportedException )
        {
            // Lieber fehlen als abbrechen.
        }
    }

    /// <summary>
    /// Hidden only on Windows and only if not already set, so that unchanged attributes are not
    /// written again.
    /// </summary>
    private static void Verstecke( string ordner )
    {
        try
        {
            var info = new DirectoryInfo( ordner );
            if ( OperatingSystem.IsWindows() && info.Exists && !info.Attributes.HasFlag( FileAttributes.Hidden ) )
                info.Attributes |= FileAttributes.Hidden;
        }
        catch ( Exception ex ) when ( ex is IOException or UnauthorizedAccessException )
        {
            // Dann bleibt der Ordner sichtbar.
        }
    }

    /// <summary>Ob der Ordner erreichbar ist; ein Fehler beim Zugriff gilt als nicht erreichbar.</summary>
    private static bool Erreichbar( string ordner )
    {
        try
        {
            return Directory.Exists( ordner );
        }
        catch ( Exception ex ) when ( ex is IOException or UnauthorizedAccessException or ArgumentException )
        {
            return false;
        }
    }
}
