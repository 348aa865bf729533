/*
 * Turns a printer's settings into a list card whose summary names the port, the target format and
 * the configured output targets, plus a value-with-label record for choice lists.
 */
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using Avalonia;
using Avalonia.Data.Converters;
using Avalonia.Media;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media.Imaging;
using Avalonia.Controls.Shapes;
using ElreTro.Core;
using ElreTro.Pipeline;

namespace ElreTro.Desktop.ViewModels;

public sealed record DruckerKarte(DruckerEinstellungen Drucker)
{
    public string Name => Drucker.Name;
    public string Beschreibung
    {
        get
        {
            var ziele = new System.Collections.Generic.List<string>();
            if (Drucker.Ausgabeordner is not null) ziele.Add("Ausgabe");
            if (Drucker.Archiv is not null) ziele.Add("Archiv");
            if (Drucker.Mail?.Aktiv == true) ziele.Add("Mail");
            if (!string.IsNullOrWhiteSpace(Drucker.LastschriftOrdner)) ziele.Add("Lastschrift-Ordner");
            // Targets keep a fixed order: with only an archive and active mail this gives "Archiv,
            // Mail", and with none it gives "KEIN ZIEL".
            string ziel = ziele.Count == 0 ? "KEIN ZIEL" : string.Join(", ", ziele);
            return $"Port {Drucker.Port}  ·  {DruckerViewModel.FormatText(Drucker.Zielformat)}  ·  {ziel}" + (Drucker.Aktiv ? "" : "  ·  inaktiv");
        }
    }
}

public sealed record Auswahl<T>(T Wert, string Text)
{
    /// <summary>
    /// Returning Text lets controls that show items through ToString display the label instead of
    /// the value.
    /// </summary>
    public override string ToString() => Text;
}
