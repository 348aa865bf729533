using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace ElreTro.Core;

/// <summary>
/// Ein Eintrag der kuratierten Rechtsformen-Liste.
/// Der <see cref="Schluessel"/> ist der stabile interne Wert (wird im Profil gespeichert);
/// <see cref="Anzeige"/> die Bezeichnung im Dropdown.
/// <see cref="Register"/> benennt die Register-Art (null = ohne Register),
/// <see cref="RegisterPflicht"/> gibt an, ob eine Eintragung Pflicht ist, und
/// <see cref="RegisterBeispiel"/> zeigt eine beispielhafte Registernummer.
/// <see cref="Kurzform"/> ist der typische Rechtsformzusatz (GmbH, e. K., eG, …) und speist den
/// Hinweis zum Firmennamen im Absender
/// (<see cref="Rechtsformen.KurznameHinweis"/>); leer bei rechtsformneutralen Einträgen.
/// </summary>
public sealed record RechtsformEintrag(
    string Schluessel,
    string Anzeige,
    string? Register,
    bool RegisterPflicht,
    string RegisterBeispiel,
    string Kurzform = "");

/// <summary>
/// Kuratierte deutsche Rechtsformen für die Stammdaten (Absender).
/// </summary>
public static class Rechtsformen
{
    /// <summary>
    /// Entry 0 is the fallback for unknown keys in Zu, so it must stay first; its empty Kurzform
    /// suppresses the name hint.
    /// </summary>
    public static IReadOnlyList<RechtsformEintrag> Liste { get; } =
    [
        new("", "Bitte wählen", "Registernummer", false, "HRB 12345, Amtsgericht Musterstadt"),
        new("Einzelunternehmen", "Einzelunternehmen / Freiberufler (ohne Register)",
            Register: null, RegisterPflicht: false, RegisterBeispiel: ""),
        new("eK", "Eingetragener Kaufmann (e. K.)", "Handelsregister", true,
            "HRA 12345, Amtsgericht Musterstadt", "e. K."),
        new("GbR", "GbR (nicht eingetragen)", Register: null, RegisterPflicht: false,
            RegisterBeispiel: "", "GbR"),
        new("eGbR", "Eingetragene GbR (eGbR)", "Gesellschaftsregister", true,
            "GsR 123, Amtsgericht Musterstadt", "eGbR"),
        new("OHG_KG", "OHG / KG / GmbH & Co. KG", "Handelsregister", true,
            "HRA 12345, Amtsgericht Musterstadt", "OHG"),
        new("GmbH", "GmbH / UG (haftungsbeschränkt)", "Handelsregister", true,
            "HRB 12345, Amtsgericht Musterstadt", "GmbH"),
        new("AG", "AG / KGaA", "Handelsregister", true,
            "HRB 12345, Amtsgericht Musterstadt", "AG"),
        new("eG", "Genossenschaft (eG)", "Genossenschaftsregister", true,
            "GnR 123, Amtsgericht Musterstadt", "eG"),
        new("eV", "Eingetragener Verein (e. V.)", "Vereinsregister", true,
            "VR 1234, Amtsgericht Musterstadt", "e. V."),
        new("Andere", "Andere", "Registernummer", false,
            "HRB 12345, Amtsgericht Musterstadt"),
    ];

    /// <summary>Der Eintrag zu einem Schlüssel (Groß-/Kleinschrift ignoriert); unbekannt → „Bitte wählen".</summary>
    public static RechtsformEintrag Zu(string? schluessel) =>
        Liste.FirstOrDefault(r => string.Equals(r.Schluessel, schluessel ?? string.Empty,
            StringComparison.OrdinalIgnoreCase)) ?? Liste[0];

    // Rechtsformzusätze im Firmennamen (GmbH, e. K., eG, e. V., AG, KG, …).
    // Wortgrenze beidseitig: „weit“/„Regen“ dürfen den Hinweis nicht auslösen.
    private static readonly Regex Zusatz = new(
        @"(?<![\p{L}\p{N}])(gmbh|mbh|ag|kg|kgaa|ohg|ug|gbr|egbr|eg|se|partg(\s*mbb)?|ltd|inc|llc|e\s*\.\s*[kv]|e[kv]|e\.?\s*kfm|e\.?\s*kfr)(?![\p{L}\p{N}])",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant,
        System.TimeSpan.FromSeconds(1));

    /// <summary>
    /// Hinweis, wenn der Firmenname keinen Rechtsformzusatz enthält, die gewählte Rechtsform aber
    /// eine Kurzform hat. Der Name erscheint in der E-Rechnung als rechtlicher Name des
    /// Verkäufers (BT-27). Leer, wenn kein Hinweis nötig ist.
    /// </summary>
    public static string KurznameHinweis(string? name, string? schluessel)
    {
        var kern = (name ?? string.Empty).Trim();
        var kurzform = Zu(schluessel).Kurzform;
        // No hint for an empty name, a legal form without short form, or a name that already has
        // any recognised suffix, even one that differs from the selected form.
        if (kern.Length == 0 || kurzform.Length == 0 || Zusatz.IsMatch(kern)) return string.Empty;
        return $"Der Firmenname „{kern}“ enthält keine Rechtsform. In der E-Rechnung steht er als Name des Verkäufers – bitte den vollständigen Namen eintragen (z. B. „{kern} {kurzform}“).";
    }
}
