/*
 * Wraps one journal entry for display in the journal list and the queue, turning its status,
 * amounts, origin and stored check result into text, colours and tooltips. The constructor asks
 * BelegJournal once whether the entry still has an open document; that answer decides the traffic
 * light, whether checking is offered, and how a waiting entry is labelled. The stored check result
 * is read from the entry's check text once and can later be replaced through SetzePruefung. All
 * commands get their actions from delegates passed in by the caller, so the row holds no behaviour
 * of its own beyond choosing which one applies.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Avalonia.Media;
using ElreTro.Betrieb;
using ElreTro.Core;
using ElreTro.Pipeline;

namespace ElreTro.Desktop.ViewModels
{
    /// <summary>Eine Zeile des Journals – und in der Warteschlange die E-Rechnung, die gerade druckt.</summary>
    /// <remarks>
    /// „Zu prüfen“ ist ein <b>Zustand</b>, keine Herkunft: Die Zeile gilt als offen,
    /// solange <see cref="BelegJournal.OffenerBeleg"/> für den Eintrag noch einen Beleg findet.
    /// </remarks>
    public sealed class BelegZeile : ViewModelBasis
    {
        /// <summary>
        /// The three check fields start from the journal text and are overwritten only by
        /// SetzePruefung; an empty _pruefText means the check column stays hidden.
        /// </summary>
        private string _pruefText;
        private string _pruefFarbe;
        private string _pruefTipp;
        /// <summary>
        /// Fixed at construction, so a row does not notice if its document is resolved or removed
        /// later; a new row must be built to reflect that.
        /// </summary>
        private readonly bool _nochOffen;

        public BelegZeile(
            Arbeitsumgebung umgebung,
            BelegJournalEintrag eintrag,
            System.Action<string> oeffnen,
            int drucke = 1,
            System.Action<BelegJournalEintrag>? pruefen = null,
            System.Action<BelegJournalEintrag>? erneutPruefen = null,
            bool kannErneutPruefen = false,
            System.Action<BelegZeile>? eRechnungPruefen = null,
            System.Action<string>? ordnerZeigen = null)
        {
            Eintrag = eintrag;
            Drucke = drucke;
            // A non-null package means the entry is still open; only then is a traffic light
            // computed, so HatAmpel is false for every closed entry.
            var paket = BelegJournal.OffenerBeleg(umgebung, eintrag);
            _nochOffen = paket != null;
            Ampel = paket == null ? null : ListenAmpel.Von(
                umgebung, eintrag.Profil, paket, eintrag.Halt);
            // Checking needs both an open document and a pruefen callback; erneut prüfen instead
            // depends only on the caller's flag and its callback.
            KannPruefen = _nochOffen && pruefen != null;
            KannErneutPruefen = kannErneutPruefen && erneutPruefen != null;
            PruefenBefehl = new Befehl(() => pruefen?.Invoke(eintrag), () => KannPruefen);
            ErneutPruefenBefehl = new Befehl(() => erneutPruefen?.Invoke(eintrag), () => KannErneutPruefen);
            OeffnenBefehl = new Befehl(() => oeffnen(eintrag.Datei), () => DateiVorhanden);
            // Double-click picks the first available action in a fixed order: check, then
            // re-check, then open the file. An open entry therefore never opens its file on
            // double-click, even when the file exists.
            DoppelklickBefehl = new Befehl(
                () =>
                {
                    if (KannPruefen)
                        PruefenBefehl.Execute(null);
                    else if (KannErneutPruefen)
                        ErneutPruefenBefehl.Execute(null);
                    else if (DateiVorhanden)
                        OeffnenBefehl.Execute(null);
                },
                () => KannPruefen || KannErneutPruefen || DateiVorhanden);
            // Without an ordnerZeigen callback the folder is shown by passing the file's directory
            // to the open callback; the command only runs when the file exists, so the directory
            // is taken from a real path.
            OrdnerBefehl = new Befehl(
                () => (ordnerZeigen ?? (d => oeffnen(Path.GetDirectoryName(d)!)))(eintrag.Datei),
                () => DateiVorhanden);
            // Evaluated once, including the file-existence check, so a file deleted afterwards
            // still leaves this true until the row is rebuilt.
            KannERechnungPruefen = eintrag.Status == BelegStatus.Erstellt
                && eRechnungPruefen != null
                && DateiVorhanden
                && ERechnungBetrachter.IstUnterstuetzt(eintrag.Datei);
            ERechnungPruefenBefehl = new Befehl(
                () => eRechnungPruefen?.Invoke(this), () => KannERechnungPruefen);
            var (pruefText, pruefFarbe, pruefTipp) = AusJournal(eintrag);
            _pruefText = pruefText;
            _pruefFarbe = pruefFarbe;
            _pruefTipp = pruefTipp;
        }

        /// <summary>
        /// Maps the check text recorded at creation to column text, colour and tooltip; only
        /// created entries get a value, all others return three empty strings and hide the column.
        /// </summary>
        private static (string Text, string Farbe, string Tipp) AusJournal(BelegJournalEintrag e)
        {
            if (e.Status != BelegStatus.Erstellt)
                return (string.Empty, string.Empty, string.Empty);
            var p = e.Pruefung ?? string.Empty;
            // Ordinal prefix test, so an empty or missing record and any text not starting exactly
            // with "gültig" fall into the "not recorded" case.
            if (!p.StartsWith("gültig", System.StringComparison.Ordinal))
            {
                return ("–", "#8A9099",
                    "Beim Erstellen nicht festgehalten. „E-Rechnung prüfen“ prüft sie jetzt.");
            }
            // A valid result that does not name rule set CEN 1.3.16 is shown as checked under
            // older rules, with the full recorded text in the tooltip.
            if (!p.Contains("CEN 1.3.16", System.StringComparison.Ordinal))
            {
                return ("ältere Regeln", "#8A9099",
                    "Beim Erstellen gültig nach älteren Regeln (" + p + "). "
                    + "„E-Rechnung prüfen“ prüft mit den aktuellen.");
            }
            // The pattern also matches "Hinweise", so "gültig (CEN 1.3.16, 3 Hinweise)" captures
            // "3"; without a count the entry is plainly valid.
            var m = System.Text.RegularExpressions.Regex.Match(p, @"(\d+) Hinweis");
            if (!m.Success)
            {
                return ("gültig", "#2E9E44",
                    "Beim Erstellen geprüft: " + p);
            }
            // The captured digits are compared as text: "1" gives "1 Hinweis", "3" gives "3
            // Hinweise".
            var anzahl = m.Groups[1].Value;
            return (anzahl == "1" ? "1 Hinweis" : anzahl + " Hinweise", "#D99A00",
                "Beim Erstellen geprüft: " + p);
        }

        public bool HatPruefung => _pruefText.Length > 0;
        public string PruefText => _pruefText;
        /// <summary>
        /// An empty colour, as returned for non-created entries, falls back to a fixed grey-tone
        /// code instead of failing to parse.
        /// </summary>
        public IBrush PruefFarbe => Brush.Parse(_pruefFarbe.Length > 0 ? _pruefFarbe : "#8A9099");
        public string PruefTipp => _pruefTipp;

        /// <summary>Der Prüfstand wird in der Warteschlange eingefroren – hier lässt er sich neu setzen.</summary>
        public void SetzePruefung(ERechnungStufe stufe, string kurz)
        {
            // While the check runs the short text is ignored; the tooltip then depends only on the
            // stage, with every stage except running and red reusing the short text.
            _pruefText = stufe == ERechnungStufe.Laeuft ? "wird geprüft …" : kurz;
            _pruefFarbe = ERechnungAnsichtViewModel.StufenFarbe(stufe);
            _pruefTipp = stufe switch
            {
                ERechnungStufe.Laeuft => "Wird mit den aktuellen Prüfregeln geprüft …",
                ERechnungStufe.Rot => "Jetzt geprüft: nach den aktuellen Regeln nicht gültig. "
                    + "„E-Rechnung prüfen“ zeigt, was fehlt.",
                _ => "Jetzt mit den aktuellen Prüfregeln geprüft: " + kurz,
            };
            // All four display properties are reported, HatPruefung included, because it is
            // derived from _pruefText and may switch from hidden to shown.
            Melde(nameof(PruefText));
            Melde(nameof(PruefFarbe));
            Melde(nameof(PruefTipp));
            Melde(nameof(HatPruefung));
        }

        /// <summary>„E-Rechnung prüfen" – das Prüffenster ohne Ablehnung und Freigabe.</summary>
        public bool KannERechnungPruefen { get; }

        public Befehl ERechnungPruefenBefehl { get; }

        /// <summary>PDF oder XML – je nachdem, was im Archiv liegt.</summary>
        public string DateiText => Eintrag.Datei.EndsWith(".xml", System.StringComparison.OrdinalIgnoreCase)
            ? "XML anzeigen" : "PDF anzeigen";

        /// <summary>Herkunft und Doppelklick-Hinweis als Tipp.</summary>
        public string ZeilenTipp => string.Join(
            "\n", new[] { Herkunft, DoppelklickText }.Where(t => t.Length > 0));

        /// <summary>
        /// Joins only the non-blank origin fields in fixed order, so an entry without any yields an
        /// empty string and ZeilenTipp then drops it.
        /// </summary>
        public string Herkunft
        {
            get
            {
                var teile = new List<string>();
                if (!string.IsNullOrWhiteSpace(Eintrag.Drucker))
                    teile.Add("Drucker " + Eintrag.Drucker);
                if (!string.IsNullOrWhiteSpace(Eintrag.Rechner))
                    teile.Add("PC " + Eintrag.Rechner);
                if (!string.IsNullOrWhiteSpace(Eintrag.Benutzer))
                    teile.Add("Benutzer " + Eintrag.Benutzer);
                if (!string.IsNullOrWhiteSpace(Eintrag.Vorlage))
                    teile.Add("Layout " + Eintrag.Vorlage);
                if (!string.IsNullOrWhiteSpace(Eintrag.Archiv))
                    teile.Add("Archiv " + Eintrag.Archiv);
                return string.Join(" · ", teile);
            }
        }

        public BelegJournalEintrag Eintrag { get; }

        /// <summary>
        /// Invariant culture with an explicit pattern, so the time reads the same on any system
        /// locale.
        /// </summary>
        public string Zeit => Eintrag.Zeit.ToString("dd.MM.yy HH:mm", CultureInfo.InvariantCulture);

        /// <summary>
        /// Falls back to the input name when no document name was recorded.
        /// </summary>
        public string Beleg => string.IsNullOrWhiteSpace(Eintrag.Belegname)
            ? Eingang : Eintrag.Belegname;

        public string Kunde => Eintrag.Kunde;
        public string Firma => Eintrag.Profil;

        /// <summary>
        /// Der Rechnungsbetrag: der Zahlbetrag, wenn er größer als null ist, sonst der Gesamtbetrag.
        /// </summary>
        public string Betrag
        {
            get
            {
                // A payable amount counts only when it is above zero; zero or null falls back to
                // the gross total, and a gross of zero shows nothing.
                var reiner = Eintrag.ZuZahlen;
                if (reiner is > 0m)
                    return Geld(reiner.Value);
                return Eintrag.Brutto == 0m ? string.Empty : Geld(Eintrag.Brutto);
            }
        }

        /// <summary>
        /// Zu zahlen laut Beleg und der Gesamtbetrag dahinter – nur wenn der Beleg einen Zahlbetrag nennt.
        /// </summary>
        public string? BetragTipp
        {
            get
            {
                // With ZuZahlen 40 and Brutto 100 the tip reads "Zu zahlen 40,00 € – Gesamtbetrag
                // 100,00 €, davon bereits gezahlt 60,00 €"; ZuZahlen 0 means fully paid, and null
                // gives no tip at all.
                if (Eintrag.ZuZahlen is decimal reiner)
                {
                    return reiner > 0m
                        ? $"Zu zahlen {Geld(reiner)} – Gesamtbetrag {Geld(Eintrag.Brutto)}, davon bereits gezahlt {Geld(Eintrag.Brutto - reiner)}"
                        : $"Gesamtbetrag {Geld(Eintrag.Brutto)} – bereits bezahlt";
                }
                return null;
            }
        }

        /// <summary>
        /// German number format with two decimals and a euro sign, for example 1234.5 becomes
        /// "1.234,50 €".
        /// </summary>
        private static string Geld(decimal betrag) => betrag.ToString("N2", CultureInfo.GetCultureInfo("de-DE")) + " €";

        public string StatusText
        {
            get
            {
                // A waiting entry that is no longer open is shown the same as a discarded one; any
                // status not listed counts as an error.
                return Eintrag.Status switch
                {
                    BelegStatus.Erstellt => "✓ fertig",
                    BelegStatus.Wartet => _nochOffen ? "zu prüfen" : "– Ohne E-Rechnung",
                    BelegStatus.Verworfen => "– Ohne E-Rechnung",
                    BelegStatus.Testdruck => "✓ Testdruck",
                    _ => "✗ Fehler",
                };
            }
        }

        /// <summary>
        /// Der Stand der Zeile: ein unsicherer Eintrag, der nicht mehr offen ist, zählt als Beleg ohne E-Datei.
        /// </summary>
        public BelegStatus Stand => Eintrag.Status == BelegStatus.Wartet && !_nochOffen
            ? BelegStatus.Verworfen
            : Eintrag.Status;

        public Ampel? Ampel { get; }

        public bool HatAmpel => Ampel != null;

        /// <summary>
        /// When there is no traffic light the yellow colour is used as a fallback; HatAmpel is
        /// false in that case.
        /// </summary>
        public IBrush AmpelFarbe => Brush.Parse(AmpelDarstellung.FarbeFuer(Ampel ?? Betrieb.Ampel.Gelb));

        public string AmpelTipp => Ampel switch
        {
            Betrieb.Ampel.Gruen => "Grün: alles erkannt – im Prüffenster ansehen und erstellen.",
            Betrieb.Ampel.Gelb => "Gelb: etwas bitte ansehen und bestätigen – danach erstellen.",
            Betrieb.Ampel.Rot => "Rot: es fehlt etwas oder etwas geht nicht auf – im Prüffenster klären.",
            _ => string.Empty,
        };

        public int Drucke { get; }

        public string Eingang => Eintrag.Eingang;

        public string Hinweis
        {
            get
            {
                // Repeated prints take precedence over every other note and append the entry's own
                // note after a dash.
                if (Drucke > 1)
                    return $"{Drucke}× gedruckt, zuletzt {Eintrag.Zeit:dd.MM. HH:mm}"
                        + " (die Datei wurde jeweils neu geschrieben)"
                        + (string.IsNullOrWhiteSpace(Eintrag.Hinweis) ? string.Empty : " – " + Eintrag.Hinweis);
                // A waiting entry whose document is gone is explained as removed from the check
                // list, with the stored note given as the reason when present.
                return Eintrag.Status == BelegStatus.Wartet && !_nochOffen
                    ? "Aus „Zu prüfen“ entfernt – Ohne E-Rechnung"
                      + (string.IsNullOrWhiteSpace(Eintrag.Hinweis) ? "." : " – Grund war: " + Eintrag.Hinweis)
                    : Eintrag.Hinweis;
            }
        }

        /// <summary>
        /// Checks the file system on every read, so commands using it as their condition follow the
        /// file appearing or disappearing.
        /// </summary>
        public bool DateiVorhanden => !string.IsNullOrWhiteSpace(Eintrag.Datei) && File.Exists(Eintrag.Datei);

        public Befehl OeffnenBefehl { get; }

        /// <summary>Doppelklick auf die Zeile: prüfen, erneut prüfen oder die Datei öffnen.</summary>
        public Befehl DoppelklickBefehl { get; }

        public string DoppelklickText
        {
            get
            {
                // Uses the same order as the double-click command so the hint always names the
                // action that will run.
                if (KannPruefen)
                    return "Doppelklick: im Prüffenster öffnen";
                if (KannErneutPruefen)
                    return "Doppelklick: erneut prüfen (zurück nach „Zu prüfen“)";
                return DateiVorhanden ? "Doppelklick: E-Rechnung öffnen" : string.Empty;
            }
        }

        public bool KannPruefen { get; }

        public Befehl PruefenBefehl { get; }
        public bool KannErneutPruefen { get; }
        public Befehl ErneutPruefenBefehl { get; }
        public Befehl OrdnerBefehl { get; }
    }
}
