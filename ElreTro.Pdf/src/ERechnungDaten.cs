using System;
using System.Collections.Generic;
using ElreTro.Core;

namespace ElreTro.Pdf
{
    /// <summary>
    /// Wird geworfen, wenn eine E-Rechnungs-XML nicht gelesen werden kann.
    /// </summary>
    public sealed class ERechnungDatenException : Exception
    {
        /// <inheritdoc cref="Exception()"/>
        public ERechnungDatenException() { }

        /// <inheritdoc cref="Exception(string)"/>
        public ERechnungDatenException(string message) : base(message) { }

        /// <inheritdoc cref="Exception(string, Exception)"/>
        public ERechnungDatenException(string message, Exception innerException)
            : base(message, innerException) { }
    }

    /// <summary>
    /// Inhalt einer E-Rechnung für die Anzeige: Parteien, Summen, Steuern und
    /// Positionen; Beträge und Datum sind null, wo kein Wert vorliegt.
    /// </summary>
    public sealed class ERechnungInhalt
    {
        /// <summary>
        /// Empty string when there is no number, never null.
        /// </summary>
        public string Nummer { get; init; } = string.Empty;
        public DateTime? Datum { get; init; }
        public string TypCode { get; init; } = string.Empty;
        /// <summary>
        /// Pairs of label and number; empty list by default.
        /// </summary>
        public IReadOnlyList<(string Name, string Nummer)> VerkaeuferSteuerNummern { get; init; } = Array.Empty<(string, string)>();
        public IReadOnlyList<string> Ibans { get; init; } = Array.Empty<string>();
        /// <summary>
        /// A value type, so it keeps its default when not set.
        /// </summary>
        public Belegart Belegart { get; init; }
        /// <summary>
        /// Null when the party is not present.
        /// </summary>
        public ERechnungPartei? Verkaeufer { get; init; }
        public ERechnungPartei? Kaeufer { get; init; }
        public ERechnungPartei? Lieferanschrift { get; init; }
        /// <summary>
        /// Null amounts mean the invoice has no such value, not zero.
        /// </summary>
        public decimal? SteuerBasisSumme { get; init; }
        public decimal? SteuerSumme { get; init; }
        public decimal? Brutto { get; init; }
        public decimal? Vorauszahlung { get; init; }
        public decimal? Rundung { get; init; }
        public decimal? Zahlbetrag { get; init; }
        /// <summary>
        /// Lists are never null; the default is an empty array.
        /// </summary>
        public IReadOnlyList<ERechnungSteuer> Steuern { get; init; } = Array.Empty<ERechnungSteuer>();
        public IReadOnlyList<ERechnungPosition> Positionen { get; init; } = Array.Empty<ERechnungPosition>();
    }

    /// <summary>Ein anzeigefähiger Geschäftspartner (Name + Adressteile).</summary>
    /// <param name="Name">Firmen- oder Personenname.</param>
    /// <param name="Strasse">Strasse und Hausnummer.</param>
    /// <param name="Plz">Postleitzahl.</param>
    /// <param name="Ort">Ort.</param>
    public sealed record ERechnungPartei(string Name, string Strasse, string Plz, string Ort);
}
