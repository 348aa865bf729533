using System.Text.Json.Serialization;

namespace ElreTro.Extraction;

/// <summary>
/// Beschreibt, auf welchen Zeilen eines Blocks ein Name steht.
/// </summary>
public sealed class NamensAufbau
{
    /// <summary>Wie viele Zeilen der Block insgesamt hat.</summary>
    public int BlockZeilen { get; set; }

    /// <summary>Die wievielte Zeile – ab null gezählt – der Name beginnt …</summary>
    public int ErsteZeile { get; set; }

    /// <summary>… und über wie viele Zeilen sich der Name zieht.</summary>
    public int Zeilen { get; set; }

    /// <summary>
    /// Written to JSON only when true, so ordinary blocks carry no such field.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool WieAbsender { get; set; }

    /// <summary>
    /// For display only and never serialized. It counts from one: ErsteZeile 1, Zeilen 2,
    /// BlockZeilen 4 gives "die Zeilen 2 bis 3 von 4".
    /// </summary>
    [JsonIgnore]
    public string Text => BlockZeilen == 1
        ? "die einzige Zeile"
        : Zeilen == 1
            ? $"die {ErsteZeile + 1}. von {BlockZeilen} Zeilen"
            : $"die Zeilen {ErsteZeile + 1} bis {ErsteZeile + Zeilen} von {BlockZeilen}";
}
