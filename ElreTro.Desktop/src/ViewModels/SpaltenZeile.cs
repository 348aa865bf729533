/*
 * A view-model row for one column of a recognised table, showing its colour, status, title, chosen
 * meaning and, for VAT amounts, a tax rate. Changes are not applied here: the show, remove, merge,
 * meaning and tax-rate actions passed to the constructor are called back with this row. A meaning
 * is picked by one index that serves both the static key array and the label list. Both are built
 * in the same order from SpaltenTyp.Alle.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia.Media;
using ElreTro.Extraction;
using ElreTro.Betrieb;

namespace ElreTro.Desktop.ViewModels;

/// <summary>
/// Eine Zeile der Spaltenuebersicht einer erkannten Tabelle: Farbe, Stand,
/// Bedeutung und gegebenenfalls Steuersatz einer Spalte.
/// </summary>
public sealed class SpaltenZeile : ViewModelBasis
{
    private bool _wirdGezeigt;
    private readonly Action<SpaltenZeile, string>? _bedeutung;
    private int _bedeutungIndex;
    private readonly Action<SpaltenZeile, decimal?>? _steuersatz;
    private string _steuersatzText;
    private bool _istHervorgehoben;

    public SpaltenZeile(TabellenSpalte spalte, string farbe, bool festgelegt,
        Action<SpaltenZeile> zeigen, Action<SpaltenZeile> entfernen,
        Action<SpaltenZeile, string>? bedeutung = null,
        Action<SpaltenZeile>? zusammenfuehren = null,
        Action<SpaltenZeile, decimal?>? steuersatz = null)
    {
        Spalte = spalte;
        _steuersatz = steuersatz;
        // Formats the rate with a German comma and at most two decimals, so 7.5 shows as "7,5". A
        // column without a rate gives empty text.
        _steuersatzText = spalte.Steuersatz?.ToString("0.##", CultureInfo.GetCultureInfo("de-DE")) ?? string.Empty;
        _bedeutung = bedeutung;
        // If the column's role is not among the keys, IndexOf returns -1 and Math.Max clamps it to
        // 0, so the first meaning is shown.
        _bedeutungIndex = Math.Max(0, Array.IndexOf(Typen, spalte.Rolle));
        KannZusammenfuehren = zusammenfuehren != null;
        // The command is always created. Without a merge action it does nothing, and
        // KannZusammenfuehren is false.
        ZusammenfuehrenBefehl = new Befehl(() => zusammenfuehren?.Invoke(this));
        Festgelegt = festgelegt;
        Farbe = Avalonia.Media.Brush.Parse(farbe);
        FarbCode = farbe;
        ZeigenBefehl = new Befehl(() => zeigen(this));
        EntfernenBefehl = new Befehl(() => entfernen(this));
    }

    public TabellenSpalte Spalte { get; }
    public bool Festgelegt { get; }

    public bool KannZusammenfuehren { get; }
    public Befehl? ZusammenfuehrenBefehl { get; }

    public string Anzeige => Spalte.Anzeige;
    public IBrush Farbe { get; }
    public string FarbCode { get; }
    /// <summary>
    /// A column that is not fixed reads "fehlt" when required and "keine" when optional.
    /// </summary>
    public string Stand => !Festgelegt ? (Spalte.Pflicht ? "fehlt" : "keine") : "gefunden";
    public bool KannEntfernen => Festgelegt;
    public bool KannZeigen => !Festgelegt;
    public Befehl ZeigenBefehl { get; }
    public Befehl EntfernenBefehl { get; }

    public bool IstGedruckt => Spalte.Titel != null;
    public bool IstAltesModell => !IstGedruckt;

    public string Titel => !string.IsNullOrWhiteSpace(Spalte.Titel) ? Spalte.Titel : "(ohne Titel)";

    public IReadOnlyList<string> BedeutungsListe => Bedeutungen;

    public int BedeutungIndex
    {
        get => _bedeutungIndex;
        set
        {
            // Out-of-range values and re-picking the current index are ignored, so the meaning
            // callback runs only on a real change.
            if (value < 0 || value >= Typen.Length || value == _bedeutungIndex) return;
            _bedeutungIndex = value;
            Melde(nameof(BedeutungIndex));
            _bedeutung?.Invoke(this, Typen[value]);
        }
    }

    public bool IstBetragUst => _steuersatz != null && Typen[_bedeutungIndex] == "BetragUst";

    /// <summary>
    /// Steuersatz in Prozent als Text. Nur Werte ueber 0 und bis 30 gelten;
    /// ein leerer Text setzt den Steuersatz zurueck.
    /// </summary>
    public string SteuersatzText
    {
        get => _steuersatzText;
        set
        {
            if (!Setze(ref _steuersatzText, value)) return;
            // "19 %" becomes "19" and parses to 19, which is kept. "0", "35" or unparsable text
            // give null.
            decimal? tipp = decimal.TryParse(value.Replace("%", string.Empty).Trim(),
                    NumberStyles.Number, CultureInfo.GetCultureInfo("de-DE"), out var x) && x > 0 && x <= 30
                ? x : null;
            // Invalid non-empty text yields null but is not reported; only an empty field resets
            // the rate.
            if (tipp != Spalte.Steuersatz && (tipp != null || value.Trim().Length == 0))
                _steuersatz?.Invoke(this, tipp);
        }
    }

    public bool WirdGezeigt { get => _wirdGezeigt; internal set => Setze(ref _wirdGezeigt, value); }

    public bool IstHervorgehoben { get => _istHervorgehoben; internal set => Setze(ref _istHervorgehoben, value); }

    /// <summary>
    /// Keys come from the first tuple element, labels from the second.
    /// </summary>
    private static readonly string[] Typen = SpaltenTyp.Alle.Select(t => t.Item1).ToArray();
    public static IReadOnlyList<string> Bedeutungen { get; } =
        SpaltenTyp.Alle.Select(t => t.Item2).ToArray();
}
