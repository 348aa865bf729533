using ElreTro.Extraction;
using Xunit;

namespace ElreTro.Tests.Extraction;

/// <summary>Regeln beim Lesen eines Kopfwerts an seinem Label.</summary>
public class KopfwerteTests
{
    /// <summary>Eine Zeile aus Wörtern, je 6 pt pro Zeichen breit, ab x = 56.</summary>
    private static List<TextWort> Zeile(double y, string text)
    {
        var zeile = new List<TextWort>();
        double x = 56;
        foreach (var wort in text.Split(' '))
        {
            zeile.Add(new TextWort(wort, 1, x, y, wort.Length * 6, 10));
            x += wort.Length * 6 + 4;
        }
        return zeile;
    }

    [Theory]
    // The label inside a sentence is skipped; the one heading its own line is read.
    [InlineData("Bitte geben Sie bei Zahlung stets die Beleg-Nr.: an.", "RE-77")]
    // A label behind a reference word belongs to another document.
    [InlineData("Bezug Beleg-Nr.: AB-12", "RE-77")]
    // A short line with the label first is read as it stands.
    [InlineData("Beleg-Nr.: RE-11", "RE-11")]
    public void Belegnummer_nur_am_label_ausserhalb_von_saetzen(string obereZeile, string erwartet)
    {
        var zeilen = new List<List<TextWort>> { Zeile(700, obereZeile), Zeile(680, "Beleg-Nr.: RE-77") };
        var vorlage = new RechnungTemplate { Name = "Test" };
        vorlage.Regionen.Add(new TemplateRegion { Rolle = RegionRolle.Belegnummer, Typ = RegionTyp.LabelWert, Label = "Beleg-Nr.:" });

        var ergebnis = RechnungsExtraktor.Extrahiere(zeilen, vorlage);

        Assert.Equal(erwartet, ergebnis.Werte[RegionRolle.Belegnummer].Wert);
    }
}
