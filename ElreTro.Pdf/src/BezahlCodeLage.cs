using System.Collections.Generic;
using ElreTro.Core;

namespace ElreTro.Pdf;

/// <summary>Die Lage eines Bezahlcodes auf einer Seite, mit Rand um die Form.</summary>
/// <param name="Ausgewichen">Der zuletzt gemerkte Platz ist von einem anderen Code belegt, und dieser hier ist an einen freien ausgewichen.</param>
/// <param name="VonHand">Auf diesem Beleg von Hand platziert.</param>
/// <param name="Ueberdeckt">Es gab für diesen Code keinen freien Platz mehr, er liegt über dem Beleg.</param>
public sealed record BezahlCodeLage(int Seite, double Links, double Oben, double Groesse, BezahlCodeBild Bild,
    BezahlCodeForm Form, bool Automatisch, bool Ausgewichen, bool VonHand = false, bool Ueberdeckt = false)
{
    /// <summary>Die Fläche der Form.</summary>
    public BezahlCodeMasse Masse => Bild.Masse(Groesse, Form);

    public double GesamtBreite => Masse.Breite;

    public double GesamtHoehe => Masse.Hoehe;

    /// <summary>
    /// Links and Oben locate the code itself; the shape's outline extends beyond it by CodeLinks
    /// and CodeOben, so the outer box starts that far up and to the left.
    /// </summary>
    public double GesamtLinks => Links - Masse.CodeLinks;

    public double GesamtOben => Oben - Masse.CodeOben;

    public BezahlCodePlatz Platz => new(Links, Oben, Groesse);

    public IReadOnlyList<BezahlCodeTeil> Zeichnung => Bild.Zeichnung(Links, Oben, Groesse, Form);
}

/// <summary>Eine Stelle für einen Bezahlcode in einer Form.</summary>
public sealed record BezahlCodeStelle(BezahlCodePlatz Platz, BezahlCodeForm Form);

/// <summary>Der geplante Code und der Grund, wenn keiner passt.</summary>
public sealed record BezahlCodePlan(BezahlCodeInhalt? Inhalt, BezahlCodeLage? Lage, string? Grund)
{
    /// <summary>
    /// A plan counts as having a code only when both content and position exist; either alone
    /// yields the reason text.
    /// </summary>
    public bool MitCode => Inhalt is not null && Lage is not null;

    /// <summary>
    /// Order matters: Ueberdeckt is checked first, so a code covering the document reports that
    /// even if it was also placed by hand or moved aside. Without a code, Grund is shown, or an
    /// empty string if it is null.
    /// </summary>
    public string Text => MitCode
        ? Inhalt!.Kurz + (Lage!.Ueberdeckt
            ? " – kein freier Platz, liegt über dem Beleg (an eine freie Stelle ziehen)"
            : Lage.VonHand
                ? " – auf diesem Beleg von Hand platziert"
                : Lage.Ausgewichen
                    ? " – gemerkter Platz belegt, an freie Stelle ausgewichen"
                    : Lage.Automatisch
                        ? " – Platz selbst gewählt"
                        : string.Empty)
        : Grund ?? string.Empty;
}
