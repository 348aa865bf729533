using System.Globalization;
using ElreTro.Core;

namespace ElreTro.Pipeline;

/// <summary>
/// Öffnet die Vorlage zur Ansicht und liest danach, was darin steht.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class OutlookVorlagen : IOutlookVorlagen
{
    /// <summary>
    /// The user property under this name carries the save path; UebernehmeAsync finds the opened
    /// mail only by it, so both methods must use the same name.
    /// </summary>
    private const string Markierung = "BRARITOZugferdVorlage";
    /// <summary>
    /// Passed to SaveAs so the mail is written as a template file again, not as a message.
    /// </summary>
    private const int OlTemplate = 2;      // olTemplate
    private const int OlText = 1;          // olText
    /// <summary>
    /// Closing with this value discards the open item instead of saving it to a mail folder.
    /// </summary>
    private const int OlDiscard = 1;       // olDiscard

    /// <summary>
    /// Öffnet die Mail aus der Vorlage zur Ansicht (<c>Display</c>, <c>Modal=False</c>).
    /// Die Mail wird NICHT gespeichert, NICHT verschickt, und der Aufrufer darf
    /// nicht darauf warten, dass sie geschlossen wird.
    /// </summary>
    public Task OeffneAsync(string pfad, MailEntwurf start)
    {
        return OutlookCom.AufSta(() =>
        {
            object outlook = OutlookCom.Starte();

            object mail = File.Exists(pfad)
                // Die Vorlage bringt Inhalt, Empfänger und Anhänge selbst mit.
                ? StandardMailVersender.BaueOutlookMail(
                      outlook, start with { Vorlage = pfad })
                // Ohne vorhandene Datei entsteht die Mail ohne Vorlage.
                : StandardMailVersender.BaueOutlookMail(
                      outlook, start with { Vorlage = string.Empty });

            // Die Markierung trägt den Pfad, unter dem die Vorlage später gespeichert wird.
            object props = OutlookCom.Hole(mail, "UserProperties");
            object prop = OutlookCom.Rufe(props, "Add", Markierung, OlText);
            OutlookCom.Setze(prop, "Value", pfad);
            // False shows the window non-modally, so the task completes while the mail stays open
            // for review.
            OutlookCom.Rufe(mail, "Display", false);
            return true;
        });
    }

    /// <summary>
    /// Sucht das geöffnete Fenster mit der markierten Vorlage, speichert sie unter
    /// ihrem Pfad als Vorlage und schließt sie mit <c>Discard</c>, nicht
    /// <c>SaveChanges</c>, denn eine Vorlage gehört nie in den Posteingang.
    /// </summary>
    public Task<string?> UebernehmeAsync()
    {
        return OutlookCom.AufSta(() =>
        {
            object explorer = OutlookCom.Hole(OutlookCom.Starte(), "Inspectors");
            int n = (int)OutlookCom.Hole(explorer, "Count");

            // COM collections count from 1, so the loop runs from 1 to Count inclusive.
            for (int i = 1; i <= n; i++)
            {
                object mail = OutlookCom.Hole(OutlookCom.Rufe(explorer, "Item", i), "CurrentItem");
                object props = OutlookCom.Hole(mail, "UserProperties");
                object? p = props.GetType().InvokeMember(
                    "Find", System.Reflection.BindingFlags.InvokeMethod, null, props,
                    new object[] { Markierung }, CultureInfo.InvariantCulture);
                // Windows without the marker belong to other mails and are skipped; only the first
                // marked one is taken.
                if (p is null) continue;

                string quelle = OutlookCom.Hole(p, "Value") as string ?? string.Empty;

                // Markierung entfernen und das Verzeichnis anlegen, bevor gespeichert wird.
                OutlookCom.Rufe(p, "Delete");
                Directory.CreateDirectory(Path.GetDirectoryName(quelle)!);
                OutlookCom.Rufe(mail, "SaveAs", quelle, OlTemplate);
                OutlookCom.Rufe(mail, "Close", OlDiscard);
                return (string?)quelle;
            }
            return null;
        });
    }
}
