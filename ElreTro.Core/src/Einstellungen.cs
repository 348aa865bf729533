using System.Text.Json;
using System.Text.Json.Serialization;

namespace ElreTro.Core;

/// <summary>Ziel für Ausgabe-PDF oder Archiv.</summary>
public sealed class ZielOrdner
{
    public string Pfad { get; set; } = string.Empty;
}

/// <summary>E-Mail-Versand des erzeugten PDFs.</summary>
public sealed class MailEinstellungen
{
    /// <summary>Versand über die MAPI-Schnittstelle des E-Mail-Programms.</summary>
    public const string Mapi = "Mapi";

    /// <summary>Versand über Outlook.</summary>
    public const string Outlook = "Outlook";

    /// <summary>E-Mail auslösen?</summary>
    public bool Aktiv { get; set; }

    /// <summary>Läuft der Versand über Outlook?</summary>
    [JsonIgnore]
    public bool UeberOutlook => string.Equals(Schnittstelle, Outlook, StringComparison.OrdinalIgnoreCase);

    /// <summary>Erwartetes E-Mail-Programm beim Versand.</summary>
    public string Schnittstelle { get; set; } = Mapi;

    public bool Html { get; set; }

    public bool OutlookVorlage { get; set; }

    /// <summary>An wen die E-Mail gehen soll.</summary>
    public string Empfaenger { get; set; } = string.Empty;

    /// <summary>Betreffmuster mit denselben Platzhaltern wie im Dateinamen/für die Ordnerstruktur.</summary>
    public string BetreffMuster { get; set; } = "[Belegart] [RG-Nr]";

    public string Text { get; set; } = string.Empty;

    public string Absender { get; set; } = string.Empty;

    public bool OutlookSignatur { get; set; } = true;
}

/// <summary>Eine Briefpapier-Vorlage und die Belegseiten, auf die sie gelegt wird.</summary>
public sealed class BriefpapierSeiteEinstellungen
{
    /// <summary>Gilt diese Vorlage für die Seite <paramref name="seite"/>?</summary>
    public bool Trifft(int seite, int letzteSeite) => Zuordnung switch
    {
        BriefpapierZuordnung.GenauDieseSeite => seite == Von,
        BriefpapierZuordnung.AbDieserSeite => seite >= Von,
        BriefpapierZuordnung.VonBis => seite >= Von && seite <= Bis,
        BriefpapierZuordnung.AlleSeiten => true,
        BriefpapierZuordnung.LetzteSeite => seite == letzteSeite,
        _ => false,
    };

    /// <summary>Dateiname in der Arbeitsumgebung.</summary>
    public string Datei { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// With the defaults Von = 1 and AbDieserSeite, a new entry applies to every page.
    /// </summary>
    public BriefpapierZuordnung Zuordnung { get; set; } = BriefpapierZuordnung.AbDieserSeite;
    public int Von { get; set; } = 1;
    /// <summary>
    /// Bis is only read for VonBis; a Bis below Von makes that rule match no page.
    /// </summary>
    public int Bis { get; set; } = 1;
}

/// <summary>
/// Briefpapier-Unterlage: mehrere Seiten, nach ihrer Zuordnung zur Rechnungsseite gelegt.
/// </summary>
public sealed class BriefpapierEinstellungen
{
    /// <summary>
    /// Accepts both the object form and the older plain file name form; writing always produces the
    /// object form.
    /// </summary>
    [JsonConverter(typeof(BriefpapierSeitenJsonConverter))]
    public List<BriefpapierSeiteEinstellungen> Seiten { get; set; } = [];

    public bool ImVordergrund { get; set; }

    public GrafikenEntfernen GrafikenEntfernen { get; set; }

    public bool WeisseFlaechenEntfernen { get; set; } = true;
}

/// <summary>
/// Ein Druckerprofil: Empfangsport, Zielformat, Ausgabe, Archiv, Briefpapier und Bezahlcode.
/// </summary>
public sealed class DruckerEinstellungen
{
    public string Name { get; set; } = string.Empty;

    public int Port { get; set; }

    public bool Aktiv { get; set; } = true;

    public bool Langtext { get; set; } = true;

    public ZugferdFormat Zielformat { get; set; }

    public AusgabeForm Ausgabeform { get; set; }

    /// <summary>
    /// Not initialised, so it is null unless the JSON supplies it.
    /// </summary>
    public MailEinstellungen Mail { get; set; }

    public string DateiMuster { get; set; } = "[Belegart] [RG-Nr]";

    public PruefVerhalten Prueffenster { get; set; } = PruefVerhalten.NurBeiNachfragen;

    public string LastschriftOrdner { get; set; } = string.Empty;
    public bool UnterordnerJeJahr { get; set; } = true;

    public ZielOrdner Ausgabeordner { get; set; }
    public ZielOrdner Archiv { get; set; }
    public BriefpapierEinstellungen Briefpapier { get; set; }

    /// <summary>
    /// Nullable, so "not set" stays distinct from an explicit false.
    /// </summary>
    public bool? BezahlCode { get; set; }
    public BezahlCodeDesign BezahlCodeDesign { get; set; }
    public string? BezahlCodeText { get; set; }
}

/// <summary>
/// Liest die Briefpapier-Seiten als Objekte – oder im älteren Format als bloße Dateinamen: der erste gilt
/// dann für Seite 1, alle weiteren ab Seite 2.
/// </summary>
public sealed class BriefpapierSeitenJsonConverter : JsonConverter<List<BriefpapierSeiteEinstellungen>>
{
    /// <summary>
    /// The reader starts on the StartArray token and stops on EndArray, so the caller continues
    /// after the array.
    /// </summary>
    public override List<BriefpapierSeiteEinstellungen> Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        var liste = new List<BriefpapierSeiteEinstellungen>();
        if (reader.TokenType != JsonTokenType.StartArray)
            throw new JsonException("Briefpapier-Seiten: Array erwartet.");
        var erste = true;
        while (reader.Read())
        {
            if (reader.TokenType == JsonTokenType.EndArray)
                break;
            if (reader.TokenType == JsonTokenType.String)
            {
                // Only the first array element becomes page 1 exactly; every later string applies
                // from page 2 on. E.g. ["a.pdf","b.pdf"] gives a for page 1 and b for pages 2 and
                // up.
                liste.Add(new BriefpapierSeiteEinstellungen
                {
                    Datei = reader.GetString() ?? string.Empty,
                    Zuordnung = erste ? BriefpapierZuordnung.GenauDieseSeite : BriefpapierZuordnung.AbDieserSeite,
                    Von = erste ? 1 : 2,
                });
            }
            else if (reader.TokenType == JsonTokenType.StartObject)
            {
                // Deserialize leaves the reader on the object's EndObject, so the next Read moves
                // to the following element. A JSON null element is no object and is rejected
                // below.
                liste.Add(JsonSerializer.Deserialize<BriefpapierSeiteEinstellungen>(ref reader, options)
                    ?? new BriefpapierSeiteEinstellungen());
            }
            else
            {
                throw new JsonException($"Briefpapier-Seiten: Unerwartetes Token {reader.TokenType}.");
            }
            // Set after either branch, so a leading object also counts as the first element and
            // later strings get "from page 2".
            erste = false;
        }
        return liste;
    }

    public override void Write(Utf8JsonWriter writer, List<BriefpapierSeiteEinstellungen> value, JsonSerializerOptions options)
        => JsonSerializer.Serialize(writer, value, options);
}
