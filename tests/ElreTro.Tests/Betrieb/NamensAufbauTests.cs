using ElreTro.Betrieb;
using ElreTro.Tests.Pipeline;
using Xunit;

namespace ElreTro.Tests.Betrieb;

/// <summary>Die Klick-Korrektur des Kundennamens lernt den Aufbau des Adressblocks aus der Region, die das Anlernen schreibt.</summary>
public class NamensAufbauTests
{
    [Fact]
    public void Gezeigter_kundenname_schlaegt_den_aufbau_des_adressblocks_vor()
    {
        using var d = new Datenordner();
        var dienst = new PruefAnsichtDienst(d.Umgebung);
        // The first receipt becomes the layout; the second is read with it.
        Assert.True(dienst.Fuehre(PruefAnsichtTests.ImDienstGehalten(d, "1001"), BelegAktion.ErneutVerarbeiten).Erledigt);
        var beleg = PruefAnsichtTests.ImDienstGehalten(d, "1002");
        var stelle = dienst.Erzeuge(beleg).Felder.Single(f => f.Schluessel == "Kundenname").Stelle;
        var auswahl = ((IPruefQuelle)dienst).TextDerStelle(beleg, "Kundenname", stelle, "Kunde AG")!;

        var vorschlag = dienst.SchlageRegelVor(beleg, auswahl, "Kunde AG");

        Assert.Null(vorschlag.Fehler);
        Assert.NotNull(vorschlag.Region?.NamensAufbau);
    }
}
