/*
 * Holds the data behind a list of offers and answers and a change history. LayoutTeil records a
 * template's version before and after a change, and VerlaufSchritt groups an optional
 * BelegUnterschied with the layout parts learned from it. AngabenZeile pairs an AngabenAngebot
 * with its answers, and each AngabenAntwort turns its selection action into a Befehl.
 */
using System;
using System.Collections.Generic;
using ElreTro.Betrieb;

namespace ElreTro.Desktop.ViewModels;

internal sealed class LayoutTeil
{
    public LayoutTeil(string vorlage, int versionVorher, int? versionNachher, string text)
    {
        Vorlage = vorlage;
        VersionVorher = versionVorher;
        VersionNachher = versionNachher;
        // Erwartet starts as a copy of VersionNachher, but both are settable, so they can diverge
        // afterwards.
        Erwartet = versionNachher;
        Text = text;
    }

    public string Vorlage { get; }
    public int VersionVorher { get; }
    public int? VersionNachher { get; set; }
    public int? Erwartet { get; set; }
    public string Text { get; set; }
}

internal sealed class VerlaufSchritt(BelegUnterschied? beleg)
{
    /// <summary>Was das Layout seinetwegen dazulernt hat.</summary>
    public List<LayoutTeil> Layout { get; } = [];
    public BelegUnterschied? Beleg { get; } = beleg;
    public bool IstLayout => Layout.Count > 0;
    /// <summary>
    /// True only when there is neither a Beleg nor any layout part; a layout-only step is IstLayout
    /// but not IstLeer.
    /// </summary>
    public bool IstLeer => Beleg is null && Layout.Count == 0;

    public string Text { get; set; } = "Änderung am Beleg";
}

/// <summary>Ein Angebot mit seinen Antworten.</summary>
public sealed class AngabenZeile(
    AngabenAngebot angebot, IReadOnlyList<AngabenAntwort> antworten)
{
    public AngabenAngebot Angebot { get; } = angebot;
    /// <summary>
    /// Stelle and Text read through to Angebot on each access rather than being captured at
    /// construction.
    /// </summary>
    public Markierung? Stelle => Angebot.Stelle;
    public string Text => Angebot.Text;
    public IReadOnlyList<AngabenAntwort> Antworten { get; } = antworten;
}

/// <summary>Eine Antwort, die man wählen kann.</summary>
public sealed class AngabenAntwort(string text, string? tipp, Action waehlen)
{
    public string Text { get; } = text;
    public string? Tipp { get; } = tipp;
    public Befehl Befehl { get; } = new(waehlen, null);
}
