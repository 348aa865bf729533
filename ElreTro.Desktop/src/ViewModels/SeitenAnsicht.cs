using System.Collections.Generic;
using System.Collections.ObjectModel;
using Avalonia.Media.Imaging;

namespace ElreTro.Desktop.ViewModels;

// ---------------------------------------------------------------------------
//  Dieses Modul: eine einzelne Seite der Vorschau. Das Bild dafuer wird erst
//  nachtraeglich gesetzt.
// ---------------------------------------------------------------------------

/// <summary>
/// Eine Seite des Vorschau-Betrachters.
/// </summary>
public sealed class SeitenAnsicht : ViewModelBasis
{
    /// <summary>
    /// Stays null after loading when no image was delivered; KeinBild tells that apart from still
    /// loading.
    /// </summary>
    private Avalonia.Media.Imaging.Bitmap? _bild;
    private bool _geladen;
    public ObservableCollection<MarkierungsRahmen> Markierungen { get; } = new();
    public ObservableCollection<TabellenForm> Formen { get; } = new();

    public SeitenAnsicht(int nummer, double breite, double hoehe)
    {
        Nummer = nummer;
        Breite = breite;
        Hoehe = hoehe;
    }

    public int Nummer { get; }
    public double Breite { get; }
    public double Hoehe { get; }

    public Bitmap? Bild => _bild;
    public bool Geladen => _geladen;
    internal object? Stand { get; set; }

    /// <summary>
    /// True until SetzeBild has run once, even if it is later given null.
    /// </summary>
    public bool BildLaedt => !_geladen;
    /// <summary>
    /// Fertig geladen, aber es wurde KEIN Bild geliefert.
    /// </summary>
    public bool KeinBild => _geladen && _bild == null;

    /// <summary>
    /// Sets both fields before notifying, so every handler already sees the final pairing of Bild
    /// and Geladen. A null image still ends loading and makes KeinBild true.
    /// </summary>
    internal void SetzeBild(Bitmap? bild)
    {
        _bild = bild;
        _geladen = true;
        Melde(nameof(Bild));
        Melde(nameof(Geladen));
        Melde(nameof(BildLaedt));
        Melde(nameof(KeinBild));
    }

    /// <summary>
    /// Rahmen und Geometrien ersetzen.
    /// </summary>
    internal void Uebernimm(IEnumerable<MarkierungsRahmen> markierungen, IEnumerable<TabellenForm> formen)
    {
        // Replaces the contents rather than the collections, so views bound to Markierungen and
        // Formen stay attached. Listeners see a reset followed by single adds.
        Markierungen.Clear();
        foreach (var m in markierungen) Markierungen.Add(m);
        Formen.Clear();
        foreach (var f in formen) Formen.Add(f);
    }
}
