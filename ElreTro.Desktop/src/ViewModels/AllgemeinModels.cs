/*
 * Holds data for views. Seite bundles a page's title, its icon (parsed from SVG-style path data)
 * and its content view model, and raises change notifications for a badge count and an unsaved
 * flag through ViewModelBasis. KundenEintrag pairs a customer with its list index and builds a
 * one-line summary of which optional customer fields are filled.
 */
using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using ElreTro.Core;

namespace ElreTro.Desktop.ViewModels;

public sealed class Seite : ViewModelBasis
{
    public Seite(string titel, string symbolPfad, ViewModelBasis inhalt)
    {
        Titel = titel;
        // Geometry.Parse throws on malformed path data, so a bad symbolPfad fails here at
        // construction.
        Symbol = Avalonia.Media.Geometry.Parse(symbolPfad);
        Inhalt = inhalt;
    }

    public string Titel { get; }
    public Avalonia.Media.Geometry Symbol { get; }
    public ViewModelBasis Inhalt { get; }

    public int Zahl
    {
        get => _zahl;
        // When Setze reports a change, HatZahl is notified too, since it is computed from _zahl.
        set { if (Setze(ref _zahl, value)) Melde(nameof(HatZahl)); }
    }

    /// <summary>
    /// Zero or negative counts both mean no badge.
    /// </summary>
    public bool HatZahl => _zahl > 0;

    public bool Ungespeichert
    {
        get => _ungespeichert;
        set => Setze(ref _ungespeichert, value);
    }

    private int _zahl;
    private bool _ungespeichert;

    public const string SymbolBelege = "M6 3 H14 L19 8 V21 H6 Z M14 3 V8 H19 M9 13 H16 M9 17 H16";
    public const string SymbolKunden = "M12 12 A4 4 0 1 0 12 4 A4 4 0 0 0 12 12 Z M4 21 C4 16 8 14 12 14 C16 14 20 16 20 21";
    public const string SymbolArchiv = "M4 5 H20 V9 H4 Z M5 9 V19 H19 V9 M10 13 H14";
    public const string SymbolERechnungPruefen = "M6 3 H14 L19 8 V21 H6 Z M14 3 V8 H19 M9 14 L11.5 16.5 L16 11.5";
    public const string SymbolEinstellungen = "M4 7 H20 M4 17 H20 M9 4 V10 M15 14 V20";
}

public sealed record KundenEintrag(int Index, Kunde Kunde)
{
    public int Index { get; init; } = Index;
    public Kunde Kunde { get; init; } = Kunde;

    public string Name => Kunde.Name;

    /// <summary>
    /// Blank fields become null and are filtered out, so a customer with only number 42 yields "Nr.
    /// 42" with no separator, and one with none yields an empty string.
    /// </summary>
    public string Details => string.Join("  ·  ", new[]
    {
        string.IsNullOrWhiteSpace(Kunde.Kundennummer) ? null : "Nr. " + Kunde.Kundennummer,
        string.IsNullOrWhiteSpace(Kunde.MandatsReferenz) ? null : "Bankeinzug",
        string.IsNullOrWhiteSpace(Kunde.LeitwegId) ? null : "Leitweg-ID",
    }.Where(t => t != null));

    public void Deconstruct(out int Index, out Kunde Kunde)
    { Index = this.Index; Kunde = this.Kunde; }
};
