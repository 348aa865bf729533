using ElreTro.Extraction;

namespace ElreTro.Betrieb;

public sealed class AnlernVorlage
{
    public required RechnungTemplate Template { get; init; }
    /// <summary>Dateiname → je Quelle Problemmeldungen (Schlüssel "PDF"/"XML").</summary>
    public Dictionary<string, List<string>> Selbsttest { get; init; } = [];
    public Dictionary<string, string> Sha256 { get; init; } = [];
    public List<AnlernLuecke> Luecken { get; } = [];
    public List<string> StrukturHinweise { get; } = [];
    public List<string> Dateinamen { get; init; } = [];
    /// <summary>Prüfung der Vorlage am eigenen ZUGFeRD-XML-Anhang; null wenn die Vorlage keine elektronische Rechnung ist.</summary>
    public bool? XmlProbeOkay { get; set; }
    public List<string> XmlProbeMeldungen { get; } = [];
    /// <summary>
    /// True for an empty Selbsttest, because All over no entries is true.
    /// </summary>
    public bool SelbsttestOkay => Selbsttest.Values.All(v => v.Count == 0);
    /// <summary>Anzahl Belege, die den Selbsttest sauber bestanden haben.</summary>
    public int BelegeSauber => Selbsttest.Values.Count(v => v.Count == 0);
    /// <summary>Mehrheit der Belege bestanden den Selbsttest sauber.</summary>
    public bool SelbsttestMehrheitOkay => Selbsttest.Count > 0 && BelegeSauber * 2 > Selbsttest.Count;
    /// <summary>Jeder Beleg besteht den Selbsttest — Problemmeldungen beschränken sich auf den defekten Text-Layer.</summary>
    public bool SelbsttestOkayMitLayerDefekten => Selbsttest.Values.All(v => v.All(m => m.Contains("defekter Text-Layer")));
    /// <summary>Mehrheit der Belege besteht den Selbsttest — Problemmeldungen beschränken sich auf den defekten Text-Layer.</summary>
    public bool SelbsttestMehrheitOkayMitLayerDefekten => Selbsttest.Count > 0
        && Selbsttest.Values.Count(v => v.All(m => m.Contains("defekter Text-Layer"))) * 2 > Selbsttest.Count;
    /// <summary>Negativer Spot-Check je Prüf-Quelle.</summary>
    public Dictionary<string, string> SpotCheck { get; init; } = [];
}
