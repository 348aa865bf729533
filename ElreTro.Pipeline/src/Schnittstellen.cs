namespace ElreTro.Pipeline;

/// <summary>Öffnet einen Mail-Entwurf im Mailprogramm des Benutzers.</summary>
public interface IMailVersender
{
    /// <summary>Zeigt den Entwurf mit Empfänger, Betreff, Text und Anhängen zum Absenden an.</summary>
    void OeffneMail(MailEntwurf entwurf);
}

/// <summary>Führt eine Einrichtungsarbeit unter einem anderen Windows-Konto aus.</summary>
public interface IKontoZugriff
{
    /// <summary>Meldet das Konto an und führt <paramref name="arbeit"/> in seinem Namen aus.</summary>
    SetupErgebnis Ausfuehren(string konto, string kennwort, Func<SetupErgebnis> arbeit);
}

/// <summary>Holt die Versionsdatei und das Setup vom Update-Server.</summary>
public interface IUpdateAbruf
{
    /// <summary>Der Inhalt einer kleinen Textdatei, etwa der Versionsdatei.</summary>
    string HoleText(Uri adresse, CancellationToken abbruch);

    /// <summary>Lädt eine Datei nach <paramref name="ziel"/>, höchstens <paramref name="hoechstens"/> Bytes.</summary>
    void HoleDatei(Uri adresse, string ziel, long hoechstens, Action<long>? geladen, CancellationToken abbruch);
}

/// <summary>Reicht einen Nachbau zur Auswertung ein.</summary>
public interface INachbauVersand
{
    /// <summary>Sendet das Paket und liefert die Vorgangsnummer.</summary>
    string Sende(NachbauPaket paket, CancellationToken abbruch);
}

/// <summary>Die Mailvorlage eines Druckers in Outlook: öffnen und den bearbeiteten Stand zurückholen.</summary>
public interface IOutlookVorlagen
{
    /// <summary>Öffnet die Vorlage unter <paramref name="pfad"/> zur Bearbeitung; ohne Datei mit <paramref name="start"/> vorbelegt.</summary>
    Task OeffneAsync(string pfad, MailEntwurf start);

    /// <summary>Speichert die geöffnete Vorlage und liefert ihren Pfad; null, wenn keine offen ist.</summary>
    Task<string?> UebernehmeAsync();
}
