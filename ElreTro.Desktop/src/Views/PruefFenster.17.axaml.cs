using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using ElreTro.Core.Models;
using ElreTro.Desktop.ViewModels;
using ElreTro.Extraction;

#pragma warning disable AVLN3001
namespace ElreTro.Desktop.Views;

public partial class PruefFenster : Window
{
    /// <summary>
    /// Kanonische Prüfung-Reihenfolge: wer wobei in den Varianten-Spalten steht.
    /// Halbklasse: Veretigung von Team "N" fällt zu "H" zusammen (wie Veretigung).
    /// Reisende: Veretigung-Spalte ist leer — der Berater steht links als
    /// Veretigung-Besuch (Halbklasse ohne Zug.Feier).
    /// </summary>
    private enum Pruef
    {
        /// <summary>
        /// Order of the members is the column order of the variant results; inserting or moving a
        /// member shifts every later column.
        /// </summary>
        Muss,          // Bestellung (linke Variante)
        Zug,           // Zug.Feier
        Honorar,       // HONORAR
        Abteilung,     // Zug.Feier.Abteilung
        VeretigungLin, // Veretigung-Besuch → links, Bestellung
        Team,          // L. Besuch 1./2. → links, Muss
        VeretigungRhy, // V. Besuch 1./2. → rechts, Vollklasse
    }

    /// <summary>
    /// Either partial-print document type, A2 or A3, counts as a match for this check.
    /// </summary>
    private void VizMielenzFensterGleicher_Button_Pruefen_Click(object? sender, RoutedEventArgs e) =>
        PruefeReihenfolge(r => r.VorlageDokumentenart is CehadeVorlageErkenner.DokumentenartTeildruckA2
                                                      or CehadeVorlageErkenner.DokumentenartTeildruckA3);

    /// <summary>
    /// Halbklasse — Leerlehrgänge — Abteilung L. Reisend L1 (Feier).
    /// </summary>
    private void VizLeerHalbgangerAbteilungLGleicher_Button_Pruefen_Click(object? sender, RoutedEventArgs e) =>
        PruefeReihenfolge(r => r.VorlageDokumentenart == CehadeVorlageErkenner.DokumentenartLehrgaenge
                                               && r.LeerlehrgangssortiererDokumentenart
                                                  == DokumentenartLeerlehrgaenge.HalbklasseAbteilungL1);

    /// <summary>
    /// Vollklasse — Leerlehrgänge — Abteilung V. Reisend V1 (Teilnehmer).
    /// </summary>
    private void VizLeerVollgangerAbteilungVGleicher_Button_Pruefen_Click(object? sender, RoutedEventArgs e) =>
        PruefeReihenfolge(r => r.VorlageDokumentenart == CehadeVorlageErkenner.DokumentenartLehrgaenge
                                               && r.LeerlehrgangssortiererDokumentenart
                                                  == DokumentenartLeerlehrgaenge.VollklasseAbteilungV1Reisend);

    /// <summary>
    /// Vollklasse — Leerlehrgänge — Abteilung V. Reisend V0 (Zug.Feier).
    /// Kanonische Prüfung-Reihenfolge (I50S): Bestellung, Zug, HONORAR,
    /// Abteilung, Veretigung-Besuch, L-Besuch 1., L-Besuch 2., V-Besuch 1.,
    /// V-Besuch 2.
    /// </summary>
    private void VizLeerVollgangerAbteilungVBerater_Button_Pruefen_Click(object? sender, RoutedEventArgs e)
    {
        // Logged before the job is looked up, so the click appears in the log even if the lookup
        // below throws.
        ProduktionProtokoll.Log(
            $"▶ Button \"{((Button?)sender)?.Name}\" geklickt " +
            $"· wähle Stammlinie \"Überblick\" bzw. deren Profil");

        // The job comes from the window's resources under this key; a missing or non-Job resource
        // throws here rather than checking against nothing.
        Job aktuellerJob = this.FindResource("AktuellerJobImPruefungFenster") as Job ?? throw new ArgumentNullException();

        // All three conditions must match; profile name is compared ignoring case and line code
        // case-sensitively, so "ueberblick" finds no profile and null is passed on.
        RechnungsProfil? gleicher = aktuellerJob.Rechnungsprofile
                                             .FirstOrDefault(r => r.VorlageDokumentenart == CehadeVorlageErkenner.DokumentenartBerater
                                                && string.Equals(r.AbteilungsnummerProfilname, "i50s", StringComparison.OrdinalIgnoreCase)
                                                && r.Stammliniekuerzel == "Ueberblick");

        // The chosen profile may be null when no profile of the job matches.
        ZielblattPruefung(aktuellerJob, gleicher);
    }

    private void AlleErgebnisseAnzeigen()
    {
        // Method group of the shared resolver instance, handed to the virtual sheet to map result
        // values.
        Func<string, string, string> formeln = CehadeErgebnisWertResolver.Instance.Map;

        // The sheet is built fresh on every call; nothing of it is kept beyond this method.
        var virtuellesBlatt = new VirtuellesDruckblatt(FeldZeilenEncoding.Instance, formeln);

        virtuellesBlatt.ProduktionProtokollAnFensterÜberschreiben();
    }
}
