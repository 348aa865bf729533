/*
 * Reports that a layout being saved already exists or was changed concurrently, and keeps the
 * layout name in Vorlage.
 */
namespace ElreTro.Extraction;

/// <summary>
/// Ein Layout wurde beim Speichern schon anderswo angelegt oder inzwischen geändert.
/// </summary>
public sealed class VorlageGeaendertException : InvalidOperationException
{
    /// <summary>
    /// With neu true, the message says the name already exists and nothing was overwritten;
    /// otherwise it asks the user to retry.
    /// </summary>
    public VorlageGeaendertException(string vorlage, bool neu)
        : base(neu
            ? $"Ein Layout „{vorlage}“ gibt es inzwischen schon – es wurde nicht überschrieben."
            : $"Layout „{vorlage}“ wurde inzwischen geändert (Dienst, anderes Fenster oder anderer PC) – bitte noch einmal versuchen.")
        => Vorlage = vorlage;

    /// <summary>
    /// These standard constructors leave Vorlage empty.
    /// </summary>
    public VorlageGeaendertException()
        => Vorlage = string.Empty;

    public VorlageGeaendertException(string message)
        : base(message)
        => Vorlage = string.Empty;

    public VorlageGeaendertException(string message, Exception innerException)
        : base(message, innerException)
        => Vorlage = string.Empty;

    public string Vorlage { get; }
}
