/*
 * Tests core rules that need no data folder: license key parsing, IBAN and VAT id checks, the
 * GiroCode text, customer lookup, the customer file round trip and cleaning of folder names.
 */
using ElreTro.Core;
using Xunit;

namespace ElreTro.Tests.Core;

public class KernRegelnTests
{
    [Theory]
    [InlineData("NITZ-ABC", "zu kurz")]
    [InlineData("NITZ-AAAAA-BBBBB-CCCCC-DDDDD-EE", "Tippfehler")]
    public void Lizenzschluessel_abgelehnt(string text, string meldung)
    {
        // On rejection the out license must be null and the error text must name the cause.
        Assert.False(LizenzSchluessel.TryLese(text, out var lizenz, out var fehler));
        Assert.Null(lizenz);
        Assert.Contains(meldung, fehler);
    }

    [Theory]
    [InlineData("DE89 3704 0044 0532 0130 00", true)]
    [InlineData("DE89 3704 0044 0532 0130 01", false)]
    [InlineData("DE89", false)]
    public void Iban_pruefziffer(string iban, bool gueltig) => Assert.Equal(gueltig, IbanValidator.IstGueltig(iban));

    /// <summary>
    /// Blanks after the country code are accepted, and eight German digits are too few. The two
    /// Swiss numbers differ only in the last digit and only one passes, so a check digit is tested.
    /// </summary>
    [Theory]
    [InlineData("DE 123456789", true)]
    [InlineData("DE12345678", false)]
    [InlineData("ATU12345678", true)]
    [InlineData("CHE-123.456.788 MWST", true)]
    [InlineData("CHE-123.456.789", false)]
    public void UStIdNr_fuer_kunden(string nummer, bool gueltig) => Assert.Equal(gueltig, UStIdNrValidator.IstGueltigKunde(nummer));

    [Fact]
    public void GiroCode_zeilenfolge_nach_epc()
    {
        var text = GiroCode.Text("Muster GmbH", "DE89 3704 0044 0532 0130 00", "COBADEFFXXX", 119.5m, "RE-2026-001");
        // Line by line: BCD, 002, 1, SCT, the BIC, the name, the IBAN without spaces, the amount
        // as EUR with two decimals (119.5 gives EUR119.50), two empty lines and finally the
        // reference text.
        Assert.Equal("BCD\n002\n1\nSCT\nCOBADEFFXXX\nMuster GmbH\nDE89370400440532013000\nEUR119.50\n\n\nRE-2026-001", text);
        // Without a purpose the trailing empty fields are dropped.
        Assert.EndsWith("EUR1.00", GiroCode.Text("A", "DE89370400440532013000", "", 1m, ""));
    }

    [Fact]
    public void Kunde_erst_nach_nummer_dann_nach_name_und_alias()
    {
        var stamm = new KundenStamm
        {
            Kunden =
            {
                new Kunde { Name = "Muster GmbH", Kundennummer = "K-1" },
                new Kunde { Name = "Muster GmbH", Kundennummer = "K-2", Aliase = { "Muster Gesellschaft" } },
            }
        };
        // The number is tried first, ignoring case and surrounding blanks. With the unknown K-9
        // the lookup falls back to the name, ignoring case, and returns the first of the two
        // customers with that name.
        Assert.Equal("K-2", stamm.Finde("Muster GmbH", " k-2 ")?.Kundennummer);
        Assert.Equal("K-1", stamm.Finde("muster gmbh", "K-9")?.Kundennummer);
        Assert.Equal("K-2", stamm.Finde("Muster Gesellschaft")?.Kundennummer);
        Assert.Null(stamm.Finde(""));
    }

    [Fact]
    public void Kunden_datei_hin_und_zurueck()
    {
        var pfad = Path.Combine(Path.GetTempPath(), "elretro-" + Guid.NewGuid().ToString("N"), KundenStamm.DateiName);
        KundenStamm.Aendere(pfad, s =>
        {
            s.Kunden.Add(new Kunde { Name = "Beispiel AG", Iban = "DE89370400440532013000", Steuerkategorie = Steuerkategorie.ReverseCharge });
            return true;
        });
        var kunde = Assert.Single(KundenStamm.Lade(pfad).Kunden);
        Assert.Equal(Steuerkategorie.ReverseCharge, kunde.Steuerkategorie);
        // The tax category is written to the file as the string "reverseCharge".
        Assert.Contains("\"reverseCharge\"", File.ReadAllText(pfad));
        Directory.Delete(Path.GetDirectoryName(pfad)!, true);
    }

    /// <summary>
    /// Reserved characters become underscores, and a trailing dot is dropped. A reserved device
    /// name, in any letter case, gets a leading underscore.
    /// </summary>
    [Theory]
    [InlineData("Rechnung: 12/2026?", "Rechnung_ 12_2026_")]
    [InlineData("NUL.", "_NUL")]
    [InlineData("con", "_con")]
    public void Ordnernamen_windows_tauglich(string name, string erwartet) => Assert.Equal(erwartet, OrdnerKonventionen.Bereinige(name));
}
