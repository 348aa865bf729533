/*
 * Holds the setup check's outcome as a stage, a message and a permissions-question flag, built
 * through the Ok and Fehler factories.
 */
namespace ElreTro.Pipeline;

/// <summary>Ergebnis der Einrichtungspruefung.</summary>
public sealed record SetupErgebnis(SetupStufe Stufe, string Meldung, bool Rechtefrage = false)
{
    /// <summary>
    /// True only for the Ok stage; every other stage counts as not ok.
    /// </summary>
    public bool IstOk => Stufe == SetupStufe.Ok;
    public static SetupErgebnis Ok(string meldung = "") => new(SetupStufe.Ok, meldung);
    /// <summary>
    /// Only this factory can set the permissions flag; Ok always leaves it false.
    /// </summary>
    public static SetupErgebnis Fehler(string meldung, bool rechtefrage = false) =>
        new(SetupStufe.Fehler, meldung, rechtefrage);
}
