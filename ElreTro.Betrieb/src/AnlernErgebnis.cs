/*
 * Holds the outcome of a learning run, which callers fill in: the log, learned templates, meaning
 * suggestions, failed PDFs, duplicates, counts and coverage.
 */
using ElreTro.Extraction;

namespace ElreTro.Betrieb;

public sealed class AnlernErgebnis
{
    public List<string> Protokoll { get; } = [];
    public List<AnlernVorlage> Vorlagen { get; } = [];
    public List<BedeutungsVorschlag> BedeutungsVorschlaege { get; } = [];
    public List<string> FehlerhaftePdf { get; } = [];
    /// <summary>Demo-/Übungsdateien, deren Dateiname in einem Anlernordner schon bekannt ist.</summary>
    public List<string> Duplikate { get; } = [];
    /// <summary>
    /// One learned template is enough for success, even when FehlerhaftePdf is not empty.
    /// </summary>
    public bool Erfolg => Vorlagen.Count > 0;
    public int BereitsBekannt { get; set; }
    public int PdfsGesamt { get; set; }
    public List<AbdeckungsPunkt> Abdeckung { get; } = [];
}
