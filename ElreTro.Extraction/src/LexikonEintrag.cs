/*
 * Holds one lexicon entry: a role, a label, group names, synonyms, required and excluded terms, an
 * exact-match flag and an optional template.
 */
namespace ElreTro.Extraction;

public sealed class LexikonEintrag
{
    public LexikonRolle Rolle { get; set; }
    public string Label { get; set; } = string.Empty;
    public List<string> Gruppen { get; set; } = new();
    public List<string> Synonyme { get; set; } = new();
    public List<string> Erfordert { get; set; } = new();
    public List<string> Ausschluss { get; set; } = new();
    public bool NurExakt { get; set; }

    public string? Vorlage { get; set; }
}
