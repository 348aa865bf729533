using ElreTro.Extraction;
using Xunit;

namespace ElreTro.Tests.Extraction;

/// <summary>Zwei Arbeitsplätze mit örtlicher Kopie teilen eine Vorlagen-Ablage auf der Freigabe.</summary>
public sealed class VorlagenFreigabeTests : IDisposable
{
    private readonly string _ordner = Directory.CreateTempSubdirectory("freigabe-").FullName;

    public void Dispose() => Directory.Delete(_ordner, true);

    private SqliteTemplateStore Arbeitsplatz(string name) =>
        new(Path.Combine(_ordner, "Freigabe", "Vorlagen", "vorlagen.db"), geteilt: true,
            zwischenspeicherOrdner: Path.Combine(_ordner, name));

    [Fact]
    public void Aenderung_des_einen_arbeitsplatzes_kommt_beim_anderen_an()
    {
        using var a = Arbeitsplatz("pc-a");
        using var b = Arbeitsplatz("pc-b");
        var vorlage = new RechnungTemplate { Name = "Lieferant A" };
        vorlage.Regionen.Add(new TemplateRegion { Rolle = RegionRolle.Belegnummer, Typ = RegionTyp.LabelWert, Label = "Beleg-Nr.:" });
        vorlage.Spalten.Add(new SpaltenBand { Name = "Gesamt", Von = 480, Bis = 560, Steuersatz = 19m });

        Assert.True(a.Speichere(vorlage, "angelegt", false));

        // B fetches the published state; region and column survive the JSON round trip.
        var geholt = b.Lade("Lieferant A");
        Assert.NotNull(geholt);
        Assert.Equal((RegionRolle.Belegnummer, RegionTyp.LabelWert, "Beleg-Nr.:"),
            (geholt.Regionen[0].Rolle, geholt.Regionen[0].Typ, geholt.Regionen[0].Label));
        Assert.Equal(("Gesamt", 19m), (geholt.Spalten[0].Rolle, geholt.Spalten[0].Steuersatz));

        // B deletes; A follows and keeps its emptied local state as a backup beside its copy.
        Assert.True(b.Loesche("Lieferant A"));
        Assert.Empty(a.LadeAlle());
        Assert.Single(Directory.GetFiles(Path.Combine(_ordner, "pc-a"), "*.vor-leeren.bak"));
    }
}
