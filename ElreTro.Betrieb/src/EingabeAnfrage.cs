namespace ElreTro.Betrieb;

/// <summary>
/// Eine Angabe, die das Prüffenster vor dem Erstellen erfragt: Schlüssel, Bezeichnung, Hinweis
/// und ob das Feld leer bleiben darf.
/// </summary>
public sealed class EingabeAnfrage
{
    public EingabeAnfrage(string schluessel, string bezeichnung, string hinweis, bool kannLeer = false)
    {
        Schluessel = schluessel;
        Bezeichnung = bezeichnung;
        Hinweis = hinweis;
        Optional = kannLeer;
    }

    public string Schluessel { get; }
    public string Bezeichnung { get; }
    public string Hinweis { get; }

    /// <summary>Darf leer bleiben; ein Hinweis nur aus solchen Feldern wird nicht gezeigt.</summary>
    public bool Optional { get; }
}
