using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using ElreTro.Core;

namespace ElreTro.Pipeline;

/// <summary>
/// Standard-Mail-Versender: öffnet je nach Schalter einen Mail-Entwurf mit PDF
/// (+ ZUGFeRD-XML) im Anhang.
///
/// <para>
/// Unter Windows wird bevorzugt der Standard-Mail-Client des Systems über MAPI
/// (Funktion <c>MAPISendMail</c> von <c>MAPI32.dll</c>) angesprochen und mit
/// <c>MAPI_DIALOG</c> ein Entwurfsfenster geöffnet.
/// Das funktioniert mit jedem MAPI-fähigen Mail-Client – ausdrücklich auch mit
/// <b>Thunderbird</b>, der als Standard-Mail-Client eingerichtet ist, und ohne
/// dass Outlook installiert sein muss. Moderne „Neues Outlook“-Versionen
/// unterstützen MAPI allerdings nicht mehr.
/// </para>
///
/// <para>
/// Schlägt MAPI fehl (kein MAPI-Client eingerichtet, <c>MAPI_E_FAILURE</c>) oder ist
/// der Schalter für Outlook gesetzt, wird Outlook verwendet; ist Outlook nicht
/// erreichbar, wird eine MIME-Mail-Datei (<c>.eml</c>) geschrieben, die in jedem
/// Mail-Client (auch in Thunderbird) als Entwurf zu öffnen ist. Unter
/// nicht-Windows-Systemen wird die Übergabe abgelehnt.
/// </para>
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class StandardMailVersender : IMailVersender
{
    /// <summary>Wenn gesetzt, wird MAPI übersprungen und direkt Outlook verwendet.</summary>
    private readonly bool _ueberOutlook;

    public StandardMailVersender(bool ueberOutlook = false)
    {
        _ueberOutlook = ueberOutlook;
    }

    /// <inheritdoc />
    public void OeffneMail(MailEntwurf entwurf)
    {
        var betreff = entwurf.Betreff;
        var empfaenger = entwurf.Empfaenger;
        // Copies the attachment list once, so the existence check, MAPI, Outlook and the .eml file
        // all work on the same list, and the copy is passed on via "with".
        var anhaenge = new List<string>(entwurf.Anhaenge);

        if (anhaenge.Count == 0)//Ohne Anhang keine Mail, auch wenn eine Vorlage gewählt ist.
        {
            return;
        }

        // Every attachment must exist before any mail path is tried; one missing file aborts the
        // whole handover with FileNotFoundException instead of opening an incomplete draft.
        foreach (var anhang in anhaenge)
        {
            if (!File.Exists(anhang))
            {
                throw new FileNotFoundException("Mail-Anhang nicht gefunden.", anhang);
            }
        }

        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            throw new InvalidOperationException(
                "Mail-Übergabe wird nur unter Windows unterstützt (MAPI oder Outlook).");
        }

        // MAPI comes first unless the Outlook switch is set. Any exception from MAPI, including a
        // failed logon, falls through to Outlook and is only logged as a warning.
        if (!_ueberOutlook)
        {
            try
            {
                // A user abort in the logon or send dialog returns normally, so cancelling never
                // triggers the Outlook or .eml fallback.
                MapiSendMail(betreff, empfaenger, anhaenge, entwurf.NurText);//Thunderbird u. a. MAPI-Clients.
                return;
            }
            catch (Exception fehler)
            {
                Protokoll.Warnung(
                    $"MAPI nicht verfügbar ({fehler.GetType().Name}: {fehler.Message}) – versuche Outlook als Fallback.");
            }
        }

        // If Outlook cannot be started or the item cannot be built, the draft is written as an
        // .eml file; exceptions from writing or opening that file are not caught here.
        try
        {//Outlook als Fallback inkl. ausgewähltem Absender.
            OeffneOutlook(entwurf with { Anhaenge = anhaenge });
        }
        catch (Exception fehler)
        {//Kein MAPI-Client und kein Outlook: Entwurfsdatei (.eml), im Mail-Programm öffenbar.
            Protokoll.Warnung(
                $"Outlook nicht erreichbar ({fehler.GetType().Name}: {fehler.Message}) – öffne Mail-Datei als Entwurf.");
            OeffneMailDatei(entwurf with { Anhaenge = anhaenge });
        }
    }

    /// <summary>
    /// Prüft, ob die aktuelle Windows-Sitzung als Administrator läuft.
    /// </summary>
    public static bool LaeuftAlsAdministrator()
    {
        if (!OperatingSystem.IsWindows())//Unter nicht-Windows-Systemen nie als Administrator.
        {
            return false;
        }

        using var identity = System.Security.Principal.WindowsIdentity.GetCurrent();
        var rolle = new System.Security.Principal.WindowsPrincipal(identity);
        return rolle.IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
    }

    #region MIME-Entwurfsdatei (nachrangiger Weg)

    /// <summary>
    /// Schreibt den Mail-Entwurf als MIME-Mail-Datei (<c>.eml</c>) in
    /// <paramref name="ordner"/>. Die Datei ist als Entwurf-Mail (Unsent) markiert
    /// und trägt Betreff, Empfänger, Text und alle Anhänge (medientypspezifisch
    /// base64-kodiert), sodass jedes Mail-Programm sie öffnen kann.
    /// </summary>
    public static string SchreibeMailDatei(string betreff, string empfaenger,
        IReadOnlyList<string> anhaenge, string ordner)
    {//Bequeme Kurzfassung mit leerem Text (für Tests und einfache Aufrufer).
        return SchreibeMailDatei(new MailEntwurf(betreff, empfaenger, anhaenge, "", false, "", true), ordner);
    }

    /// <summary>Entfernt Steuerzeichen (z. B. den Tab der Vorlagen-Trennung ins CC) aus einem Kopffeld.</summary>
    internal static string OhneSteuerzeichen(string text)
    {
        // Drops every character for which char.IsControl is true, including CR and LF, so a value
        // cannot break a header line apart.
        return new string(text.Where(z => !char.IsControl(z)).ToArray());
    }

    public static string SchreibeMailDatei(MailEntwurf entwurf, string ordner)
    {
        var betreff = entwurf.Betreff;
        var empfaenger = entwurf.Empfaenger;
        var anhaenge = entwurf.Anhaenge;
        Directory.CreateDirectory(ordner);

        // The boundary gets a fresh GUID in "N" format (32 hex digits), so it does not collide
        // with the base64 body or attachment data.
        var grenze = "----=_BRARITO_" + Guid.NewGuid().ToString("N");
        var inhalt = new StringBuilder();
        // X-Unsent: 1 makes mail programs open the file as an editable draft rather than as
        // received mail.
        inhalt.Append("X-Unsent: 1\r\n");//Kennzeichnung als Entwurf-Mail
        if (!string.IsNullOrWhiteSpace(empfaenger))
        {//Steuerzeichen (z. B. der Tab der Vorlagen-Trennung, ins CC) ergaeben eine ungueltige .eml
            inhalt.Append($"To: {OhneSteuerzeichen(empfaenger).Trim()}\r\n");
        }
        // The subject is sent as an RFC 2047 encoded word (UTF-8, base64), so umlauts survive in
        // the header.
        inhalt.Append($"Subject: =?utf-8?B?{Convert.ToBase64String(Encoding.UTF8.GetBytes(betreff))}?=\r\n");
        inhalt.Append("MIME-Version: 1.0\r\n");
        inhalt.Append($"Content-Type: multipart/mixed; boundary=\"{grenze}\"\r\n\r\n");
        var typ = entwurf.Html ? "text/html" : "text/plain";
        // In HTML mode the text is only wrapped in html/body tags, not escaped; callers must pass
        // finished HTML.
        var text = entwurf.Html ? "<html><body>" + entwurf.Text + "</body></html>" : entwurf.Text;
        inhalt.Append($"--{grenze}\r\nContent-Type: {typ}; charset=utf-8\r\nContent-Transfer-Encoding: base64\r\n\r\n");
        // InsertLineBreaks wraps the base64 output every 76 characters, which keeps MIME lines
        // within the allowed length.
        inhalt.Append(Convert.ToBase64String(Encoding.UTF8.GetBytes(text), Base64FormattingOptions.InsertLineBreaks));
        inhalt.Append("\r\n");

        foreach (var anhang in anhaenge)
        {
            var name = Path.GetFileName(anhang);
            // Only a ".pdf" ending (any case) yields application/pdf; every other attachment is
            // declared application/xml.
            var anhangTyp = anhang.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)
                ? "application/pdf" : "application/xml";
            inhalt.Append($"--{grenze}\r\nContent-Type: {anhangTyp}; name=\"{name}\"\r\n");
            inhalt.Append("Content-Transfer-Encoding: base64\r\n");
            inhalt.Append($"Content-Disposition: attachment; filename=\"{name}\"\r\n\r\n");
            inhalt.Append(Convert.ToBase64String(File.ReadAllBytes(anhang), Base64FormattingOptions.InsertLineBreaks));
            inhalt.Append("\r\n");
        }

        inhalt.Append($"--{grenze}--\r\n");

        var ungueltig = Path.GetInvalidFileNameChars();
        // Characters invalid in file names are removed from the subject, e.g. "RE 12/3" becomes
        // "RE 123.eml". A second draft with the same subject overwrites the first.
        var dateiname = string.Concat(betreff.Split(ungueltig)).Trim() + ".eml";
        var pfad = Path.Combine(ordner, dateiname);
        // UTF8Encoding(false) writes no byte order mark, which would otherwise sit in front of the
        // first header.
        File.WriteAllText(pfad, inhalt.ToString(), new UTF8Encoding(false));
        return pfad;
    }

    /// <summary>Öffnet die geschriebene Mail-Datei mit der System-Dateiverknüpfung (z. B. Mail-Client).</summary>
    private static void OeffneMailDatei(MailEntwurf entwurf)
    {
        var pfad = SchreibeMailDatei(entwurf, Path.Combine(Path.GetTempPath(), "brarito-zugferd-mail"));
        // The .eml file is opened via its shell association; the returned Process handle is only
        // released, not waited on.
        Process.Start(new ProcessStartInfo { FileName = pfad, UseShellExecute = true })?.Dispose();
    }

    #endregion

    #region Windows: MAPI32.dll

    // Siehe https://learn.microsoft.com/en-us/windows/win32/api/mapix/nf-mapix-mapisendmail
    // und https://www.pinvoke.net/default.aspx/mapi32.mapisendmail

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    private struct MapiMessage
    {
        /// <summary>
        /// Field order and types must match the native MAPI structure exactly, because it is
        /// marshalled sequentially.
        /// </summary>
        public int ulReserved;
        public IntPtr lpszSubject;
        public IntPtr lpszNoteText;
        public IntPtr lpszMessageType;
        public IntPtr lpszDateReceived;
        public IntPtr lpszConversationID;
        public int flFlags;
        public IntPtr lpOriginator;
        public int nRecipCount;
        public IntPtr lpRecips;
        public int nFileCount;
        public IntPtr lpFiles;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    private struct MapiRecipDesc
    {
        public int ulReserved;
        public int ulRecipClass;
        public IntPtr lpszName;
        public IntPtr lpszAddress;
        public int ulEIDSize;
        public IntPtr lpEntryID;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    private struct MapiFileDesc
    {
        public int ulReserved;
        public int flFlags;
        public int nPosition;
        public IntPtr lpszPathName;
        public IntPtr lpszFileName;
        public IntPtr lpFileType;
    }

    private const int MAPI_E_SUCCESS = 0;
    private const int MAPI_USER_ABORT = 1;
    private const int MAPI_LOGON_UI = 0x00000001;
    private const int MAPI_DIALOG = 0x00000008;
    private const int MAPI_TO = 1;

    [DllImport("mapi32.dll", EntryPoint = "MAPILogon", CharSet = CharSet.Ansi, SetLastError = false)]
    private static extern int MAPILogon(IntPtr uiParam, IntPtr user, IntPtr password, int flags,
        int reserved, out IntPtr session);

    [DllImport("mapi32.dll", EntryPoint = "MAPILogoff", CharSet = CharSet.Ansi, SetLastError = false)]
    private static extern int MAPILogoff(IntPtr session, IntPtr uiParam, int flags, int reserved);

    [DllImport("mapi32.dll", EntryPoint = "MAPISendMail", CharSet = CharSet.Ansi, SetLastError = false)]
    private static extern int MAPISendMail(IntPtr session, IntPtr uiParam,
        ref MapiMessage message, int flags, int reserved);

    /// <summary>
    /// Erzeugt über <c>MAPILogon</c> + <c>MAPISendMail</c> einen Entwurf im
    /// Mail-Dialog des Clients (gesendet wird erst durch den Benutzer). Der
    /// Standard-Mail-Client MUSS MAPI unterstützen – alle klassischen MAPI-Clients
    /// tun das, <c>new Outlook</c> jedoch nicht mehr.
    /// </summary>
    private static void MapiSendMail(string betreff, string empfaenger, List<string> anhaenge, string text = "")
    {
        IntPtr session = IntPtr.Zero;
        try
        {
            var loginErgebnis = MAPILogon(IntPtr.Zero, IntPtr.Zero, IntPtr.Zero,
                MAPI_LOGON_UI, 0, out session);
            if (loginErgebnis == MAPI_USER_ABORT)
            {
                // Benutzer hat den Dialog abgebrochen – nichts tun.
                return;
            }

            if (loginErgebnis != MAPI_E_SUCCESS)
            {
                throw new InvalidOperationException($"MAPILogon fehlgeschlagen (Fehlercode {loginErgebnis}).");
            }

            var empfaengerListe = new List<MapiRecipDesc>();
            var stringPuffer = new List<IntPtr>();

            if (!string.IsNullOrWhiteSpace(empfaenger))
            {
                // The same ANSI string serves as both display name and address of the single To
                // recipient.
                IntPtr name = Marshal.StringToHGlobalAnsi(empfaenger);
                stringPuffer.Add(name);
                empfaengerListe.Add(new MapiRecipDesc
                {
                    ulReserved = 0,
                    ulRecipClass = MAPI_TO,
                    lpszName = name,
                    lpszAddress = name,
                });
            }

            var dateiListe = new List<MapiFileDesc>();
            foreach (var anhang in anhaenge)
            {
                IntPtr pfad = Marshal.StringToHGlobalAnsi(anhang);
                IntPtr name = Marshal.StringToHGlobalAnsi(Path.GetFileName(anhang));
                stringPuffer.Add(pfad);
                stringPuffer.Add(name);
                dateiListe.Add(new MapiFileDesc
                {//Die Strings bleiben bis nach MAPISendMail gültig.
                    ulReserved = 0,
                    flFlags = 0,
                    nPosition = -1,
                    lpszPathName = pfad,
                    lpszFileName = name,
                    lpFileType = IntPtr.Zero,
                });
            }

            IntPtr subject = Marshal.StringToHGlobalAnsi(betreff);
            IntPtr noteText = Marshal.StringToHGlobalAnsi(text ?? string.Empty);

            IntPtr recipsPtr = IntPtr.Zero;
            IntPtr filesPtr = IntPtr.Zero;
            try
            {
                if (empfaengerListe.Count > 0)
                {
                    // Recipient and file descriptors are copied into one contiguous unmanaged
                    // block each, as MAPI expects arrays; with zero entries the pointer stays
                    // zero.
                    recipsPtr = Marshal.AllocHGlobal(Marshal.SizeOf<MapiRecipDesc>() * empfaengerListe.Count);
                    for (var i = 0; i < empfaengerListe.Count; i++)
                    {
                        Marshal.StructureToPtr(empfaengerListe[i],
                            recipsPtr + i * Marshal.SizeOf<MapiRecipDesc>(), false);
                    }
                }

                if (dateiListe.Count > 0)
                {
                    filesPtr = Marshal.AllocHGlobal(Marshal.SizeOf<MapiFileDesc>() * dateiListe.Count);
                    for (var i = 0; i < dateiListe.Count; i++)
                    {
                        Marshal.StructureToPtr(dateiListe[i],
                            filesPtr + i * Marshal.SizeOf<MapiFileDesc>(), false);
                    }
                }

                var message = new MapiMessage
                {
                    lpszSubject = subject,
                    lpszNoteText = noteText,
                    lpRecips = recipsPtr, nRecipCount = empfaengerListe.Count,
                    lpFiles = filesPtr, nFileCount = dateiListe.Count,
                };

                // MAPI_DIALOG opens the draft window; nothing is sent without the user.
                var sendeErgebnis = MAPISendMail(session, IntPtr.Zero, ref message, MAPI_DIALOG, 0);
                if (sendeErgebnis != MAPI_E_SUCCESS && sendeErgebnis != MAPI_USER_ABORT)
                {
                    throw new InvalidOperationException(
                        $"MAPISendMail fehlgeschlagen (Fehlercode {sendeErgebnis}). Ein MAPI-fähiger Mail-Client " +
                        $"(z. B. Outlook oder Thunderbird) muss als Standard-Mail-Client eingerichtet sein.");
                }
            }
            finally
            {
                // All unmanaged buffers are freed only after MAPISendMail has returned, because
                // the descriptors point into them.
                if (recipsPtr != IntPtr.Zero) Marshal.FreeHGlobal(recipsPtr);
                if (filesPtr != IntPtr.Zero) Marshal.FreeHGlobal(filesPtr);
                Marshal.FreeHGlobal(subject);
                Marshal.FreeHGlobal(noteText);
                foreach (var pointer in stringPuffer)
                {
                    Marshal.FreeHGlobal(pointer);
                }
            }
        }
        finally
        {
            // Logoff only runs for a session that was actually opened, including when the send
            // fails.
            if (session != IntPtr.Zero)
            {
                MAPILogoff(session, IntPtr.Zero, 0, 0);
            }
        }
    }

    #endregion

    #region Outlook (Fallback)

    /// <summary>
    /// Öffnet eine Outlook-Mail über Outlook.Application mit Empfänger, Betreff
    /// und Anhängen.
    /// </summary>
    private static void OeffneOutlook(MailEntwurf entwurf)
    {//Über den OutlookCom-Adapter.
        var outlook = OutlookCom.Starte();
        var mail = BaueOutlookMail(outlook, entwurf);//Vorlage + Werte + Konto; Display liegt im Aufrufer.
        OutlookCom.Rufe(mail, "Display", false);
    }

    /// <summary>Baut eine Outlook-Mail (Vorlage oder neu, Anhänge, Kto., Werte) – separat testbar.</summary>
    internal static object BaueOutlookMail(object outlook, MailEntwurf entwurf)
    {
        bool mitVorlage = !string.IsNullOrWhiteSpace(entwurf.Vorlage);
        // A template path that is set but missing degrades to a plain new mail with a warning
        // instead of failing.
        if (mitVorlage && !File.Exists(entwurf.Vorlage))
        {
            Protokoll.Warnung("Outlook-Vorlage '" + entwurf.Vorlage
                + "' nicht gefunden – Mail ohne Vorlage.");
            mitVorlage = false;
        }

        var mail = mitVorlage
            ? OutlookCom.Rufe(outlook, "CreateItemFromTemplate", entwurf.Vorlage)
            : OutlookCom.Rufe(outlook, "CreateItem", 0);//0 = olMailItem
        // The sender account is chosen before the fields are filled.
        OutlookCom.WaehleKonto(outlook, mail, entwurf.Absender);

        if (!string.IsNullOrWhiteSpace(entwurf.Empfaenger))
        {
            OutlookCom.Setze(mail, "To", entwurf.Empfaenger);
        }
        OutlookCom.Setze(mail, "Subject", entwurf.Betreff);

        var anhaenge = OutlookCom.Hole(mail, "Attachments");
        foreach (var anhang in entwurf.Anhaenge)
        {
            OutlookCom.Rufe(anhaenge, "Add", anhang);
        }

        if (mitVorlage)
        {//Vorlage: Platzhalter füllen
            // With a template the own text is ignored; only the placeholders in the template's
            // HTMLBody are filled from Werte.
            if (entwurf.Werte.Count > 0)
            {
                var koerper = OutlookCom.Hole(mail, "HTMLBody") as string ?? string.Empty;
                OutlookCom.Setze(mail, "HTMLBody",
                    MailTexte.FuelleHtml(koerper, entwurf.Werte));
            }
            return mail;
        }

        if (entwurf.OutlookSignatur)//eigener Text: Inspector mit Signatur öffnen
        {//Inspector erzwingt Outlooks eigene Signatur.
            // Reading GetInspector and displaying the mail make Outlook insert its signature
            // before the body is read back.
            OutlookCom.Hole(mail, "GetInspector");
            OutlookCom.Rufe(mail, "Display", false);
        }
        if (!string.IsNullOrWhiteSpace(entwurf.Text))
        {
            var html = entwurf.Html ? entwurf.Text : MailTexte.TextAlsHtml(entwurf.Text); string attachment = string.Empty;
            if (entwurf.OutlookSignatur)
            {
                // The body read back then already contains the signature, and the own text is
                // inserted in front of it.
                attachment = OutlookCom.Hole(mail, "HTMLBody") as string ?? string.Empty;
            }
            OutlookCom.Setze(mail, "HTMLBody",
                FuegeInHtmlEin(attachment, html));
        }

        return mail;
    }

    /// <summary>Setzt den eigenen Text direkt hinter den Kopf (Outlook-Signatur folgt, falls vorhanden).</summary>
    public static string FuegeInHtmlEin(string vorhandenesHtml, string text)
    {
        var block = "<div class=MsoNormal>" + text + "</div>"
            + "<div class=MsoNormal>&nbsp;</div>";
        if (string.IsNullOrWhiteSpace(vorhandenesHtml))
        {
            return "<html><body>" + block + "</body></html>";
        }
        // Insertion point: right after the opening WordSection1 div, otherwise after the body tag;
        // if neither exists, the block goes in front of the whole HTML.
        var marker = System.Text.RegularExpressions.Regex.Match(
            vorhandenesHtml,
            "<div[^>]*class=[\"']?WordSection1[^>]*>",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        if (!marker.Success)
        {
            marker = System.Text.RegularExpressions.Regex.Match(
                vorhandenesHtml,
                "<body[^>]*>",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        }
        if (!marker.Success)
        {
            return block + vorhandenesHtml;
        }
        return vorhandenesHtml.Insert(marker.Index + marker.Length, block);
    }

    #endregion
}
