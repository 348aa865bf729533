using System;
using System.Collections.Generic;
using System.Net;
using System.Text.RegularExpressions;
using ElreTro.Core;
using ElreTro.Extraction;

namespace ElreTro.Pipeline;

/// <summary>Ein fertiger Mail-Entwurf: auslieferbar, aber noch nicht versendet.</summary>
/// <param name="Betreff">Betreffzeile.</param>
/// <param name="Empfaenger">Ziel laut Profil – leer bedeutet: der Nutzer trägt ihn im Client ein.</param>
/// <param name="Anhaenge">Absolute Pfade der angehängten Dateien.</param>
/// <param name="Text">Nachrichtentext.</param>
/// <param name="Html">
/// <c>true</c>, wenn <paramref name="Text"/> HTML ist. Vorlagen dürfen <c>&lt;br/&gt;</c> und kleine
/// Auszeichnungen enthalten.
/// </param>
/// <param name="Absender">Bevorzugtes Postfach (leer = Standard).</param>
/// <param name="OutlookSignatur">
/// <c>true</c>, wenn der Entwurf mit der in Outlook eingestellten Signatur geöffnet werden soll.
/// </param>
public sealed record MailEntwurf(string Betreff, string Empfaenger, IReadOnlyList<string> Anhaenge,
    string Text = "", bool Html = false, string Absender = "", bool OutlookSignatur = true)
{
    /// <summary>Die verwendete Vorlage – leer, wenn keine gesetzt ist.</summary>
    public string Vorlage { get; init; } = string.Empty;

    /// <summary>Werte zu den Mustern, die eingesetzt wurden.</summary>
    public IReadOnlyList<KeyValuePair<string, string>> Werte { get; init; } = Array.Empty<KeyValuePair<string, string>>();

    /// <summary>
    /// Textform für Aufgabe oder Vorschau: bei einem HTML-Text bleiben Absätze und Zeilenumbrüche
    /// erhalten, Tags fallen weg und Entities werden wieder zu Buchstaben.
    /// </summary>
    public string NurText
    {
        get
        {
            // Plain text is returned unchanged. Only HTML bodies are reshaped.
            if (!Html)
            {
                return Text;
            }

            // Line breaks and closing paragraph or div tags become newlines before all other tags
            // are stripped, so block structure survives as line breaks.
            var bloecke = Regex.Replace(Text, "(?i)<br\\s*/?>|</p>|</div>", "\n");
            // Decoding happens after tag removal, so an encoded "&lt;b&gt;" turns into visible
            // text rather than being stripped as a tag. A single pass collapses only the first run
            // of three newlines within longer runs, e.g. five newlines become three.
            return WebUtility.HtmlDecode(Regex.Replace(bloecke, "<[^>]+>", string.Empty))
                .Replace("\n\n\n", "\n\n").Trim();
        }
    }
}
