namespace ElreTro.Pdf;

/// <summary>
///      Partei (Verkäufer/Käufer, Zahlungsempfänger) einer eingebetteten E-Rechnung, soweit sie in der E-Rechnung enthalten ist.
///      </summary>
public sealed record ERechnungBelegPartei
{
    /// <summary>
    ///      Name.
    ///      </summary>
    public string Name { get; init; } = string.Empty;

    /// <summary>
    ///      Strasse.
    ///      </summary>
    public string Strasse { get; init; } = string.Empty;

    /// <summary>
    ///      Plz.
    ///      </summary>
    public string Plz { get; init; } = string.Empty;

    /// <summary>
    ///      Ort.
    ///      </summary>
    public string Ort { get; init; } = string.Empty;

    /// <summary>
    ///      Land.
    ///      </summary>
    public string Land { get; init; } = string.Empty;

    /// <summary>
    ///      Ust Id Nr.
    ///      </summary>
    public string UStIdNr { get; init; } = string.Empty;

    /// <summary>
    ///      Steuernummer.
    ///      </summary>
    public string Steuernummer { get; init; } = string.Empty;

    /// <summary>
    ///      Ansprechpartner.
    ///      </summary>
    public string Ansprechpartner { get; init; } = string.Empty;

    /// <summary>
    ///      Telefon.
    ///      </summary>
    public string Telefon { get; init; } = string.Empty;

    /// <summary>
    ///      Mail.
    ///      </summary>
    public string Mail { get; init; } = string.Empty;

    /// <summary>Register (z. B. Handelsregister- oder Vereinsregister-Nummer).</summary>
    public string Register { get; init; } = string.Empty;

    /// <summary>
    ///      Anschrift.
    ///      </summary>
    public IReadOnlyList<string> Anschrift()
    {
        // Empty fields are skipped so no blank lines appear. A party with no name, street,
        // postcode or town yields an empty list.
        List<string> zeilen = [];
        if (Name.Length > 0) zeilen.Add(Name);
        if (Strasse.Length > 0) zeilen.Add(Strasse);
        // Trim drops the joining space when only one of postcode or town is set, and leaves an
        // empty string when neither is.
        string ort = (Plz + " " + Ort).Trim();
        // The country is appended only when it is set and is not DE, compared case-insensitively.
        // With no postcode or town, the country is not shown at all.
        if (ort.Length > 0) zeilen.Add(Land.Length > 0 && !Land.Equals("DE", StringComparison.OrdinalIgnoreCase) ? ort + ", " + Land : ort);
        return zeilen;
    }
}
