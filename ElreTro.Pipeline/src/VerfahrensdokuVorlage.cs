/*
 * Builds a fill-in Word template documenting how outgoing invoices become e-invoices and are
 * archived, and returns it as bytes. Values the caller supplies in VerfahrensdokuAngaben are
 * written in directly: company, date, program version, machine, printers and their folders,
 * retention years, and whether the original print is kept. Every other gap stays as text in double
 * square brackets. Erzeuge first derives a few shared strings (company, years, archive folders),
 * then writes the numbered sections 1 to 12 onto a single WordDokument and ends by asking that
 * builder for its bytes.
 */
using System.Globalization;
using ElreTro.Pdf;

namespace ElreTro.Pipeline;

/// <summary>
/// Vorlage „Verfahrensdokumentation Ausgangsrechnungen" zur Übergabe an den Steuerberater.
/// Automatisch befüllt werden alle Angaben, die das Programm wirklich kennt (Firma, Ordner,
/// Versionen, Drucker, Fristen); gelb markiert bleiben die rein organisatorischen Entscheidungen,
/// die nur die Anwenderseite treffen kann.
/// ACHTUNG: Die Dokumentation bescheinigt das Verfahren nicht, sie ersetzt keine
/// Rechts- und keine Steuerberatung; ob das Verfahren steuerlich passt, prüft der Steuerberater.
/// </summary>
public static class VerfahrensdokuVorlage
{
    /// <summary>
    /// File name for the generated document. Erzeuge returns only bytes, so whoever saves the
    /// result takes the name from here.
    /// </summary>
    public const string Dateiname = "Verfahrensdokumentation Ausgangsrechnungen.docx";

    /// <summary>
    /// Reads VerfahrensdokuAngaben and produces the finished document in one pass with no other
    /// state. The only branches are the empty-value fallbacks, the printer table that appears only
    /// when printers are configured, and the two wordings chosen by MitOriginaldruck.
    /// </summary>
    public static byte[] Erzeuge(VerfahrensdokuAngaben a)
    {
        // German culture is used only to format the Stand date as dd.MM.yyyy, both in the title
        // line and in the change-log table of section 12.
        var de = CultureInfo.GetCultureInfo("de-DE");
        // An empty company name becomes the placeholder "[[Firmenname]]". That placeholder then
        // appears in the title line, in section 1 and in the string passed to Bytes at the end.
        var firma = a.Firma.Length > 0 ? a.Firma : "[[Firmenname]]";
        // Invariant formatting keeps the year count a plain digit string. The integer itself is
        // used separately for the example year in section 6.
        var jahre = a.AufbewahrungJahre.ToString(CultureInfo.InvariantCulture);
        // Collects the archive path of every printer, drops empty ones and removes duplicates
        // without regard to case. For example, "\\nas\Archiv" and "\\NAS\archiv" count as one
        // folder, and the first spelling found is kept.
        var archivOrdner = a.Drucker.Select(d => d.ArchivPfad).Where(p => p.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // With no archive folder at all, the text says there is no document archive and asks for
        // one to be entered. Otherwise the distinct folders are joined with ", ". The same text is
        // reused in section 3 and section 6.
        var archivText = archivOrdner.Count == 0
            ? "[[Archivordner eintragen – derzeit ist am Drucker kein Archivordner eingetragen, also gibt es kein Belegarchiv]]"
            : string.Join(", ", archivOrdner);

        // The document is assembled by calling builder methods one after another. Titel,
        // Untertitel and Text are chained here, so they return the builder.
        var w = new WordDokument();
        w.Titel("Verfahrensdokumentation")
            .Untertitel("Ausgangsrechnungen als E-Rechnung mit dem E-Rechnungsfux")
            .Text($"{firma} · Stand {a.Stand.ToString("dd.MM.yyyy", de)}");
        // These two notices come before section 1. They tell the reader that bracketed spots are
        // for the user to fill in and that the template gives no legal or tax advice.
        w.Hinweis("So füllen Sie die Vorlage aus: Gelb hinterlegte Stellen in eckigen Klammern sind Lücken, "
                   + "die nur Sie ausfüllen können (Personen, Rechte, Datensicherung, Versand). Löschen Sie die "
                   + "gelbe Markierung, wenn Sie eine Stelle ausgefüllt haben. Alles andere hat das Programm aus "
                   + "Ihren Einstellungen und seiner Arbeitsweise eingetragen; prüfen Sie es und passen Sie es an, "
                   + "wenn es bei Ihnen anders ist.");
        w.Hinweis("Wichtig: Diese Vorlage beschreibt den Teil des Verfahrens, der mit dem E-Rechnungsfux zu "
                   + "tun hat. Sie ersetzt keine Rechts- oder Steuerberatung. Ob Ihr Verfahren insgesamt den "
                   + "Grundsätzen der Finanzverwaltung (GoBD) entspricht, hängt von Ihren Rechten, Ihrer "
                   + "Datensicherung und Ihrer Arbeitsweise ab; lassen Sie die fertige Dokumentation von Ihrem "
                   + "Steuerberater lesen. Das Programm unterstützt die ordnungsgemäße Aufbewahrung, es "
                   + "bescheinigt sie nicht.");

        // Section numbers are written into the heading text, not generated. Section 11 refers to
        // "Abschnitt 6" by number, so renumbering the sections means updating that text too.
        w.Ueberschrift(1, "1. Zweck und Geltungsbereich");
        w.Text($"Dieses Dokument beschreibt, wie bei {firma} Ausgangsrechnungen, Gutschriften und "
                + "Rechnungskorrekturen aus der Warenwirtschaft als E-Rechnung (ZUGFeRD bzw. XRechnung) "
                + "erzeugt, geprüft, versendet und aufbewahrt werden. Es gilt für alle Belege, die über den "
                + "virtuellen Drucker des E-Rechnungsfux laufen.");
        // Placeholders are written as separate string literals and concatenated, which keeps each
        // fill-in gap easy to find in the code.
        w.Text("Zeitraum, für den diese Fassung gilt: seit "
                + "[[Datum der Einführung]]" + ". Frühere Abläufe: "
                + "[[z. B. Papierrechnung / PDF per Mail / entfällt]]" + ".");

        w.Ueberschrift(1, "2. Verantwortlichkeiten");
        // Arguments are the header cells, the rows and one width per column. Every row has as many
        // cells as there are headers; the last row uses an empty string so it still has three.
        // Each width list in this method sums to 100.
        w.Tabelle(["Aufgabe", "Name", "Vertretung"], [
                ["Gesamtverantwortung für das Verfahren", "[[Name]]", "[[Name]]"],
                ["Rechnungen erstellen und im Prüffenster prüfen", "[[Namen]]", "[[Namen]]"],
                ["Einrichtung und Pflege des Programms (Administration)", "[[Name oder IT-Dienstleister]]", "[[Name]]"],
                ["Datensicherung und Wiederherstellung", "[[Name]]", "[[Name]]"],
                ["Löschen nach Ablauf der Aufbewahrungsfrist freigeben", "[[Name]]", "[[Name]]"],
                ["Ansprechpartner für die Betriebsprüfung", "[[Name]]", "[[Name]]"],
                ["Steuerberater", "[[Kanzlei, Ansprechpartner]]", string.Empty],
            ], [50, 30, 20]);

        w.Ueberschrift(1, "3. Eingesetzte Systeme");
        // The version and the machine name fall back to their own placeholders when empty, in the
        // same way the company name does. The remaining cells in this table are always
        // placeholders or fixed text.
        w.Tabelle(["Bestandteil", "Beschreibung"], [
                ["Warenwirtschaft / Rechnungsprogramm", "[[Name und Version]]" + ". Erzeugt die Rechnung und druckt sie; ein XML-Export wird nicht genutzt."],
                ["E-Rechnungsfux", $"Version {(a.Programmversion.Length > 0 ? a.Programmversion : "[[Version]]")}; "
                                 + $"Programm und Windows-Dienst auf: {(a.Rechner.Length > 0 ? a.Rechner : "[[PC / Server]]")}; "
                                 + "weitere Arbeitsplätze: [[PCs oder „keine“]]"],
                ["Betriebssystem", "[[z. B. Windows 11 / Windows Server 2022]]"],
                ["Ablage der Dateien", "Belegarchiv im Archivordner: " + archivText],
                ["Versand an Kunden", "[[z. B. Outlook, vom Programm vorbereitete Mail / Portal / Post]]"]
            ], [30, 70]);
        // The printer table is added only when at least one printer is configured. With none,
        // section 3 shows only the archive placeholder from archivText.
        if (a.Drucker.Count > 0)
        {
            w.Text("Eingerichtete Drucker (aus den Einstellungen):");
            // One row per printer, in list order. Empty output or archive paths are shown as "–"
            // so that no cell is left blank. Unlike archivText, duplicate folders are not merged
            // here.
            w.Tabelle(["Drucker", "Format", "Rechnungsordner", "Archivordner"],
                    a.Drucker.Select(d => new[]
                    {
                        d.Name, d.Format,
                        d.AusgabePfad.Length > 0 ? d.AusgabePfad : "–",
                        d.ArchivPfad.Length > 0 ? d.ArchivPfad : "–"
                    }), [25, 20, 30, 25]);
        }

        w.Ueberschrift(1, "4. Ablauf: von der Rechnung zur E-Rechnung");
        // Step numbers are passed explicitly, so inserting a step means renumbering every later
        // Schritt call.
        w.Schritt(1, "Die Warenwirtschaft erzeugt die Rechnung und druckt sie auf den virtuellen Drucker des "
                      + "Programms. Eine Papierrechnung entsteht dabei nicht.");
        w.Schritt(2, "Das Programm liest den Text der gedruckten Rechnung (kein Abschreiben von Hand), "
                      + "ergänzt Angaben aus den Firmendaten und Kundenangaben und erstellt daraus die Angaben "
                      + "der E-Rechnung.");
        w.Schritt(3, "Jeder Beleg erscheint im Prüffenster, in dem Original und E-Rechnung nebeneinander "
                      + "stehen. Unsichere oder fehlende Angaben sind gelb oder rot markiert. Erst nach "
                      + "„E-Rechnung erstellen“ wird die Datei erzeugt; ein Beleg wird nie ohne Mitarbeiter "
                      + "erstellt.");
        w.Schritt(4, "Vor dem Erstellen prüft das Programm die E-Rechnung mit den Regeln der EN 16931 und "
                      + "den KoSIT-Prüfregeln (XRechnung); bei Fehlern wird nicht erstellt.");
        w.Schritt(5, "Das Programm erstellt die E-Rechnung (ZUGFeRD-PDF mit eingebettetem XML bzw. "
                      + "XRechnung-XML), legt sie im Rechnungsordner ab und – wenn eingerichtet – im Belegarchiv.");
        w.Schritt(6, "Wenn eingerichtet, öffnet das Programm ein Mail-Fenster mit der E-Rechnung im Anhang. "
                      + "Ob die Mail verschickt wird, entscheidet die Person am Bildschirm; das Programm selbst "
                      + "verschickt nichts und weiß nicht, ob versendet wurde.");
        // The path of the program's data folder is not part of the supplied data, so it is left as
        // a placeholder with a suggested default.
        w.Text("Das Programm führt ein Belegjournal (wer hat wann welchen Beleg erstellt, verworfen oder "
                + "geändert) und ein Protokoll. Beide liegen im Datenordner des Programms: "
                + "[[Pfad eintragen, Standard: C:\\BRARITO-ZUGFeRD\\ bzw. der Datenordner der Arbeitsgruppe]]" + ".");
        w.Text("Versand an den Kunden: " + "[[Beschreiben Sie, wie die E-Rechnung zum Kunden kommt, "
                + "an welche Adresse, und wie Sie mit Kunden umgehen, die keine E-Rechnung empfangen können.]]");

        w.Ueberschrift(1, "5. Änderungen, Fehler und Korrekturen");
        // Section 5 is fixed text apart from the placeholder for who may allow re-creating a
        // document.
        w.Punkt("Eine Rechnung, die an den Kunden verschickt wurde, wird nicht geändert. Bei Fehlern wird "
                 + "eine Gutschrift bzw. Rechnungskorrektur erstellt und eine neue Rechnung ausgestellt.");
        w.Punkt("Wird dieselbe Rechnungsnummer im Programm erneut gedruckt und erstellt, überschreibt das "
                 + "Programm nichts: Die frühere Fassung bleibt als eigene Version im Belegarchiv erhalten "
                 + "(Version 2, 3 …). Ist die neue Datei inhaltsgleich, entsteht keine neue Version, sondern "
                 + "nur ein Vermerk „erneut gedruckt“.");
        w.Punkt("Das Prüffenster weist vor einem erneuten Erstellen darauf hin, dass der Beleg schon "
                 + "erstellt wurde. Wann ein erneutes Erstellen zulässig ist, regelt bei uns: "
                 + "[[Regel, z. B. nur mit Freigabe der Gesamtverantwortung]]" + ".");

        w.Ueberschrift(1, "6. Ablage und Aufbewahrung");
        w.Text("Archivordner: " + archivText);
        w.Text("Das Belegarchiv des Programms arbeitet so:");
        w.Punkt("Jede erstellte E-Rechnung wird einmal und unter ihrem Fingerabdruck (SHA-256) abgelegt und "
                 + "danach vom Programm nie wieder verändert oder überschrieben.");
        // MitOriginaldruck decides which of two sentences appears. True says the original print
        // from the billing system is archived as well; false says this is switched off in the
        // settings.
        w.Punkt(a.MitOriginaldruck
                ? "Zusätzlich wird der Originaldruck aus der Warenwirtschaft abgelegt, damit nachvollziehbar bleibt, wie die E-Rechnung entstand."
                : "Der Originaldruck aus der Warenwirtschaft wird nicht mit abgelegt (in den Einstellungen abgeschaltet).");
        w.Punkt("Für jeden Eintrag legt das Programm eine kleine Datei in der Prüfkette des jeweiligen PCs an. "
                 + "Jeder Eintrag enthält den Fingerabdruck des vorigen. Wird ein Eintrag oder eine Datei später "
                 + "verändert oder entfernt, fällt das bei der Prüfung auf.");
        w.Punkt("Ist der Archivordner kurz nicht erreichbar, wird die E-Rechnung trotzdem erstellt; der "
                 + "Eintrag wartet auf dem PC und wird nachgereicht, sobald das Archiv wieder da ist. Die "
                 + "Übersicht zeigt wartende Belege an.");
        // The example year is the fixed year 2026 plus the retention years, not derived from
        // Stand. With AufbewahrungJahre = 10 the text reads "Aufbewahrungsfrist: 10 Jahre" and
        // "Aufbewahrung bis 31.12.2036".
        w.Text($"Aufbewahrungsfrist: {jahre} Jahre. Die Frist beginnt mit dem Ende des Kalenderjahres, in dem "
                + $"die Rechnung ausgestellt wurde. Beispiel: Rechnung vom März 2026, Aufbewahrung bis "
                + $"31.12.{2026 + a.AufbewahrungJahre}. "
                + "Ist bei uns eine andere Frist maßgeblich oder ist die Frist gehemmt (laufende "
                + "Betriebsprüfung, Einspruch), gilt: " + "[[Regel eintragen oder „entfällt“]]" + ".");
        // Describes the deletion rule for the archive and leaves who approves deletion as a
        // placeholder.
        w.Text("Das Programm löscht Belege des Archivs nie von selbst. Vor Ablauf der Frist ist das Löschen im "
                + "Programm nicht möglich; danach nur nach ausdrücklicher Bestätigung einer Person. Wer bei uns "
                + "das Löschen freigibt und wie wir vorher klären, ob eine Prüfung oder ein Einspruch läuft: "
                + "[[Verfahren eintragen]]" + ".");

        w.Ueberschrift(1, "7. Zugriffsschutz und Rechte");
        w.Text("Das Programm schützt Archivdateien durch Prüfung (Änderungen werden erkennbar). Verhindern "
                + "kann das Löschen oder Ändern nur, wer die Rechte im Betriebssystem entsprechend vergibt oder "
                + "Speicher mit Löschsperre nutzt. Bei uns gilt:");
        // Only the row for the program's service account is pre-filled. The rights of all other
        // groups are placeholders, as access rights are set in the operating system, not by this
        // code.
        w.Tabelle(["Wer", "Archivordner", "Programm und Einstellungen"], [
                ["Dienstkonto bzw. Computerkonto des Programms", "Lesen und Schreiben (legt Belege ab)", "–"],
                ["Mitarbeiter im Rechnungswesen", "[[nur Lesen / Lesen und Schreiben / kein Zugriff]]", "[[Benutzer / Administrator]]"],
                ["Administratoren", "[[Rechte eintragen]]", "[[Rechte eintragen]]"],
                ["Sonstige Mitarbeiter", "[[kein Zugriff]]", "[[kein Zugriff]]"]
            ], [38, 32, 30]);
        w.Text("Ist der Archivordner auf einem NAS mit Schreibschutz („WORM“, „WriteOnce“) oder mit "
                + "Snapshots: " + "[[ja / nein, Gerät, Einstellung]]" + ".");

        w.Ueberschrift(1, "8. Datensicherung");
        w.Text("Das Programm kann Ihre Datensicherung nicht erkennen oder ersetzen. Fällt der Datenträger mit "
                + "dem Archiv aus oder wird er durch Schadsoftware verschlüsselt, schützt nur eine funktionierende "
                + "Sicherung.");
        // The backup questionnaire is entirely placeholders, because section 8 states the program
        // cannot see the user's backup.
        w.Tabelle(["Frage", "Antwort"], [
                ["Was wird gesichert?", "[[Archivordner mit Unterordner Belegarchiv, Datenordner des Programms]]"],
                ["Wie oft?", "[[täglich / wöchentlich]]"],
                ["Womit und wohin?", "[[Programm, Medium, Ort – möglichst getrennt vom Archiv]]"],
                ["Wie lange werden Sicherungen aufbewahrt?", "[[Dauer]]"],
                ["Wann wurde zuletzt eine Wiederherstellung getestet?", "[[Datum, Ergebnis]]"],
                ["Wer ist verantwortlich?", "[[Name]]"]
            ], [40, 60]);

        w.Ueberschrift(1, "9. Kontrolle der Unveränderbarkeit");
        // Section 9 describes the weekly and on-demand archive check. The response to findings and
        // where the last chain fingerprint is kept are left for the user to fill in.
        w.Punkt("Das Programm prüft das Belegarchiv automatisch einmal pro Woche (Windows-Dienst) und auf "
                 + "Wunsch jederzeit mit „Archiv prüfen“ (Einstellungen → Firma). Es rechnet dabei alle "
                 + "Fingerabdrücke und die Prüfkette nach.");
        w.Punkt("Jede Prüfung erzeugt einen Prüfbericht (PDF) im Unterordner „Prüfberichte“ des Belegarchivs. "
                 + "Meldet ein Bericht Fundstellen, wird bei uns so vorgegangen: "
                 + "[[z. B. Administration informieren, Ursache klären, Wiederherstellung aus der Sicherung, Dokumentation des Vorfalls]]" + ".");
        w.Punkt("Der letzte Fingerabdruck jeder Prüfkette (steht im Prüfbericht) wird zusätzlich außerhalb des "
                 + "Archivs aufbewahrt: " + "[[wo und wie oft, z. B. ausgedruckt zu den Unterlagen / per Mail an den Steuerberater – oder „nicht“]]" + ". "
                 + "Nur so lässt sich später erkennen, dass nicht jemand mit vollen Rechten die ganze Kette neu "
                 + "geschrieben hat.");
        w.Text("Beim Übernehmen früherer E-Rechnungen aus einem bisherigen Archivordner ist die "
                + "Unveränderlichkeit erst ab der Übernahme nachweisbar; der Prüfbericht weist das aus. Zeitpunkt "
                + "der Übernahme bei uns: " + "[[Datum oder „keine Übernahme“]]" + ".");

        w.Ueberschrift(1, "10. Zugriff für die Betriebsprüfung");
        w.Text("Das Programm unterstützt den Datenzugriff der Finanzverwaltung (Lesezugriff, Auswertung, "
                + "Datenträgerüberlassung):");
        w.Punkt("Lesezugriff: Die E-Rechnungen im Belegarchiv sind normale PDF- und XML-Dateien und ohne das "
                 + "Programm lesbar. Die Kettendateien sind einfache Textdateien (JSON).");
        // Lists the contents of the tax-audit export as fixed text. The people and places involved
        // in a handover are placeholders in the paragraph after it.
        w.Punkt("Datenträgerüberlassung: Im Programm erzeugt „Export für die Betriebsprüfung“ für einen "
                 + "Zeitraum einen Ordner mit allen Fassungen der Belege, drei Tabellen (Belege, Dateien, Kette), "
                 + "der Beschreibungsdatei index.xml im Beschreibungsstandard für die Datenträgerüberlassung, "
                 + "einer Prüfsummenliste und einem Prüfbericht. Der Ordner kann auf einen Datenträger kopiert "
                 + "werden.");
        w.Punkt("Der Export funktioniert auch dann, wenn die Programmlizenz abgelaufen ist.");
        w.Text("Bei einer Prüfung erstellt den Export: " + "[[Name]]" + ". Der Datenträger wird "
                + "übergeben an: " + "[[Name/Stelle]]" + "; Übergabe wird protokolliert in: "
                + "[[Ort]]" + ". Welche Art des Zugriffs (Z1, Z2, Z3) verlangt wird, klären wir "
                + "mit " + "[[Steuerberater / Prüfer]]" + ".");

        // Section 11 points back to section 6 for when data is deleted after the retention period
        // ends.
        w.Ueberschrift(1, "11. Datenschutz");
        w.Text("Rechnungen enthalten personenbezogene Daten von Kunden. Sie werden nur für die "
                + "Rechnungsstellung und die gesetzliche Aufbewahrung verwendet. Löschwünsche von Kunden gehen "
                + "bis zum Ende der steuerlichen Aufbewahrungsfrist nicht vor; danach wird gelöscht (siehe "
                + "Abschnitt 6). Weitere Angaben (Verzeichnis der Verarbeitungstätigkeiten, "
                + "Auftragsverarbeitung): " + "[[Verweis auf Ihre Datenschutzdokumentation]]" + ".");

        w.Ueberschrift(1, "12. Änderungen an diesem Dokument");
        // The first change-log row records this generation, dated with Stand. The second row is an
        // empty placeholder for the next change.
        w.Tabelle(["Datum", "Änderung", "Von"], [
                [a.Stand.ToString("dd.MM.yyyy", de), "Erstfassung aus der Vorlage des E-Rechnungsfux", "[[Name]]"],
                ["[[Datum]]", "[[Änderung]]", "[[Name]]"]
            ], [20, 60, 20]);
        // An empty paragraph separates the change log from the place, date and signature line.
        w.Text(string.Empty);
        w.Text("Ort, Datum: " + "[[Ort, Datum]]"
                + "            Unterschrift Gesamtverantwortung: " + "[[Unterschrift]]");

        // Returns the finished document as bytes. The string passed to Bytes contains the company
        // name, or its placeholder if the company name was empty.
        return w.Bytes($"Verfahrensdokumentation {firma}");
    }
}
