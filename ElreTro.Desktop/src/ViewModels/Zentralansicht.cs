using System.Runtime.CompilerServices;
using ElreTro.Betrieb;
using ElreTro.Core;

namespace ElreTro.Desktop.ViewModels;

/// <summary>Ein wartender Beleg je Zeile, mit dem Prüfknopf für genau diesen Beleg.</summary>
public sealed class WartendZeile
{
    public WartendZeile(WartenderBeleg beleg, Action<WartenderBeleg> pruefen)
    {
        Beleg = beleg;
        // Each row captures its own receipt, so the button always checks that one.
        PruefenBefehl = new Befehl(() => pruefen(beleg));
    }

    public WartenderBeleg Beleg { get; }
    public DateTime Seit => Beleg.Seit;
    public string ProfilName => Beleg.ProfilName;
    public string Grund => Beleg.Grund;
    public Befehl PruefenBefehl { get; }
}

/// <summary>
/// Eine Gruppe von Zeilen einer Firma, auf Wunsch mit dem Firmennamen als Überschrift.
/// </summary>
public class FirmenGruppe<T>

{
    /// <param name="firma">Der Firmenname.</param>
    /// <param name="mitUeberschrift">Ob die Gruppe eine Überschrift bekommt.</param>
    public FirmenGruppe(string? firma, bool mitUeberschrift, IReadOnlyList<T> zeilen)
    {
        Firma = firma;
        // A heading appears only if it is requested and a firm name exists; otherwise it is the
        // empty text, which HatUeberschrift reads as no heading.
        Ueberschrift = mitUeberschrift && firma != null ? firma : string.Empty;
        Zeilen = zeilen;
    }

    /// <summary>Der Firmenname; fehlt bei einer Gruppe ohne Firma.</summary>
    public string? Firma { get; }

    public string Ueberschrift { get; }

    public bool HatUeberschrift => Ueberschrift.Length > 0;

    public IReadOnlyList<T> Zeilen { get; }
}

/// <summary>
/// Ein Abschnitt der Hinweisseiten mit den Übersichtszeilen einer Firma.
/// </summary>
public sealed class HinweisGruppe : FirmenGruppe<UebersichtZeile>
{
    public HinweisGruppe(string? firma, bool mitUeberschrift, IReadOnlyList<UebersichtZeile> zeilen)
        : base(firma, mitUeberschrift, zeilen) { }
}

/// <summary>
/// Ein Punkt der Übersichtsseite: Dinge, die man im Auge behalten soll.
/// Immer gibt es einen Knopf, der die Seite öffnet, auf der der Punkt behandelt wird.
/// </summary>
public sealed class UebersichtZeile
{
    public UebersichtZeile(
        string text,
        bool erledigt,
        Action gehe,
        string knopf = "Ansehen",
        string? firma = null)
    {
        Text = text;
        Firma = firma;
        Erledigt = erledigt;
        Knopf = knopf;
        GeheBefehl = new Befehl(gehe);
    }

    public string Text { get; }

    /// <summary>
    /// Die Firma, um die es geht. Firmenunabhängige Zeilen haben keine.
    /// </summary>
    public string? Firma { get; }

    public bool Erledigt { get; }

    public bool Offen => !Erledigt;

    public string Symbol => Erledigt ? "✓" : "○";

    public string Knopf { get; }

    public Befehl GeheBefehl { get; }
}

/// <summary>
/// Ein Punkt zum Erledigen mit der Firma, zu der er gehört. Text, Knopf und Befehl kommen vom
/// <see cref="Punkt"/>.
/// </summary>
public sealed record ErledigenZeile(string Firma, UebersichtZeile Punkt)
{
    /// <summary>Firmenname mit Doppelpunkt und Leerzeichen, fehlt der Firmenbezug der leere Text.</summary>
    public string Vorsatz => Firma.Length > 0 ? Firma + ": " : string.Empty;

    public string Text => Punkt.Text;
    public string Knopf => Punkt.Knopf;
    public Befehl GeheBefehl => Punkt.GeheBefehl;
}
