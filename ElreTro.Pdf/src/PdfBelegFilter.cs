/*
 * Scans a PDF content stream token by token and rebuilds it in a new buffer, tracking fill colour,
 * the CTM and the q/Q stack in a Zustand. Filter reads each operand and copies it to the output.
 * Each operator word goes through Zustand.Operator, which may rewrite it or drop it. A white fill
 * on a constructed path becomes n, or s/S when the path is also stroked. Images drawn with Do or
 * inline BI…EI are dropped when the options and the image's CTM bounds allow it. Any token that
 * cannot be parsed aborts the filter, and the result then holds the input unchanged.
 */
using System;
using System.Collections.Generic;
using System.Text;

using UglyToad.PdfPig.Core;

namespace ElreTro.Pdf;

/// Dünnt einen Inhaltsstrom aus: weiße Flächen und ausgewählte Bilder fallen weg
internal static class PdfBelegFilter
{
    /// <summary>
    /// Each colour channel must reach this value to count as white, so 0.99 qualifies and 0.97 does
    /// not.
    /// </summary>
    private const double Weiss = 0.98;

    /// Filtert den Inhaltsstrom; <c>false</c>, wenn er sich nicht zerlegen lässt
    public static bool Filter(byte[] eingang, Optionen optionen, out Ergebnis ergebnis)
    {
        // Preset so that every false return hands back the unchanged input with zero counts.
        ergebnis = new Ergebnis(eingang, 0, 0);
        Zustand z = new(optionen);

        // Latin-1 tastet jedes Byte auf das Zeichen gleicher Zahl ab
        string s = Encoding.Latin1.GetString(eingang);
        // Zustand owns this buffer, so Operator can append to it and truncate it while Filter
        // writes operands into it.
        StringBuilder aus = z.Aus;
        int i = 0, n = s.Length;

        while (i < n)
        {
            char c = s[i];

            // Whitespace and NUL only separate tokens; the output adds its own single spaces, so
            // the original spacing and line breaks are not kept.
            if (char.IsWhiteSpace(c) || c == '\0')
            {
                i++;
                continue;
            }

            if (c == '(')
            {
                // Zeichenkette; Klammern können in ihr verschachtelt sein
                int tiefe = 1, j = i + 1;

                while (j < n && tiefe > 0)
                {
                    // A backslash skips the escaped character, so \( and \) leave the depth
                    // unchanged.
                    if (s[j] == '\\') { j += 2; continue; }

                    if (s[j] == '(') tiefe++;
                    else if (s[j] == ')') tiefe--;

                    j++;
                }

                // The string ran to the end of the stream without closing.
                if (tiefe != 0) return false;

                // The string is copied verbatim with its delimiters and escapes.
                aus.Append(s, i, j - i).Append(' ');
                z.Operanden();
                i = j;
                continue;
            }

            if (c == '<')
            {
                if (i + 1 < n && s[i + 1] == '<')
                {
                    // A dictionary is copied as one opaque operand up to the first >>.
                    int ende = s.IndexOf(">>", i, StringComparison.Ordinal);
                    if (ende < 0) return false;
                    aus.Append(s, i, ende + 2 - i).Append(' ');
                    z.Operanden();
                    i = ende + 2;
                }
                else
                {
                    // A hex string is copied up to the first >.
                    int ende = s.IndexOf('>', i);
                    if (ende < 0) return false;
                    aus.Append(s, i, ende + 1 - i).Append(' ');
                    z.Operanden();
                    i = ende + 1;
                }

                continue;
            }

            if (c == '[' || c == ']')
            {
                // Brackets are emitted as tokens of their own, and the array elements are read as
                // ordinary operands.
                aus.Append(c).Append(' ');
                z.Operanden();
                i++;
                continue;
            }

            if (char.IsDigit(c) || c == '-' || c == '+' || c == '.')
            {
                int j = i;

                while (j < n && (char.IsDigit(s[j]) || s[j] == '-' || s[j] == '+'
                   || s[j] == '.' || s[j] == 'e' || s[j] == 'E'
                   || ((s[j] == '-' || s[j] == '+') && j > i
                       && (s[j - 1] == 'e' || s[j - 1] == 'E'))))
                    j++;

                if (!double.TryParse(s.AsSpan(i, j - i), System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out double wert)
                    || j == i)
                    return false;

                z.Zahlen.Add(wert);
                // Numbers are re-emitted in round-trip form rather than copied, so 0.50 becomes
                // 0.5 and +3 becomes 3.
                aus.Append(wert.ToString("R", System.Globalization.CultureInfo.InvariantCulture)).Append(' ');
                i = j;
                continue;
            }

            if (c == '/')
            {
                // Name; seine Stelle in der Ausgabe wird gemerkt, damit ein folgendes Do ihn wieder entfernen kann
                int ende = i + 1;

                while (ende < n && !char.IsWhiteSpace(s[ende])
                   && s[ende] != '/' && s[ende] != '[' && s[ende] != ']'
                   && s[ende] != '<' && s[ende] != '>' && s[ende] != '(' && s[ende] != ')')
                    ende++;

                // Pending operands are cleared before the name is recorded, and Anfang is the
                // output length before the name, which Do later uses as its cut point.
                z.Operanden();
                z.Name = (s.Substring(i + 1, ende - i - 1), aus.Length);
                aus.Append(s, i, ende - i).Append(' ');
                i = ende;
                continue;
            }

            if (char.IsLetter(c) || c == '\'' || c == '*')
            {
                int j = i;

                while (j < n && (char.IsLetter(s[j]) || s[j] == '*' || s[j] == '\''))
                    j++;

                string op = s[i..j];

                if (op == "BI")
                {
                    // Inline-Bild bis EI; fällt es weg, wird es nicht geschrieben
                    int ende = SucheInlineImageEnde(s, j);
                    if (ende < 0) return false;

                    // Inline images are judged only by the CTM bounds, with no name check, and a
                    // kept image is copied verbatim from BI through EI.
                    if (z.BildFaelltWeg()) z.Bilder++;
                    else aus.Append(s, i, ende - i).Append(' ');

                    z.Pfad = false;
                    z.Operanden();
                    i = ende;
                    continue;
                }

                // Every other word, known or not, goes to Operator, and afterwards the pending
                // numbers and name count as consumed.
                if (!z.Operator(op)) return false;

                z.Zahlen.Clear();
                z.Name = null;
                i = j;
                continue;
            }

            // Any other character, for example a stray > or {, makes the stream unparseable.
            return false;
        }

        // Latin-1 schreibt die Zeichen 0–255 als die Bytes gleicher Zahl zurück, ohne Verlust
        ergebnis = new Ergebnis(Encoding.Latin1.GetBytes(aus.ToString()), z.Flaechen, z.Bilder);
        return true;
    }

    private static int SucheInlineImageEnde(string s, int ab)
    {
        int n = s.Length;

        // Returns the index just after the first EI that is not followed by a letter, or -1 when
        // there is none, which makes Filter fail.
        for (int i = ab; i < n; i++)
            if (s[i] == 'E' && i + 1 < n && s[i + 1] == 'I'
                && (i + 2 >= n || char.IsWhiteSpace(s[i + 2]) || !char.IsLetter(s[i + 2])))
                return i + 2;

        return -1;
    }

    /// WeisseFlaechen: weiß gefüllte Flächen herausnehmen;
    /// BildNamen: die Namen der Bilder, die bei <c>Do</c> wegfallen dürfen;
    /// BildWeg: entscheidet nach dem Umriss, ob ein Bild wegfällt; <c>null</c> ⇒ alle Bilder bleiben
    internal sealed record Optionen(bool WeisseFlaechen, IReadOnlySet<string> BildNamen, Func<PdfRectangle, bool> BildWeg)
    {
        /// <summary>
        /// Only white areas are removed: BildWeg is null, so BildFaelltWeg returns false and every
        /// image stays.
        /// </summary>
        public static Optionen NurWeiss { get; } = new(true, new HashSet<string>(), null);
    }

    /// Der Ausgabestrom und wie viele Flächen und Bilder wegfielen
    internal readonly record struct Ergebnis(byte[] Strom, int Flaechen, int Bilder);

    /// Zustand beim Lesen: Füllfarbe, CTM und der Stapel für <c>q</c>/<c>Q</c>
    private sealed class Zustand
    {
        private readonly Optionen _optionen;
        /// <summary>
        /// Starts at (0,0,0), black, so a fill made before any colour operator is never treated as
        /// white.
        /// </summary>
        private (double R, double G, double B) _fill;
        private Matrix _ctm = Matrix.Einheit;
        private readonly Stack<((double R, double G, double B) Fill, Matrix Ctm)> _stapel = new();

        public StringBuilder Aus { get; } = new();
        public List<double> Zahlen { get; } = new();
        public (string Name, int Anfang)? Name { get; set; }
        /// <summary>
        /// Set by path construction operators and cleared by painting, by an inline image or by a
        /// replacement; white-fill removal requires it.
        /// </summary>
        public bool Pfad { get; set; }
        public int Flaechen { get; private set; }
        public int Bilder { get; set; }

        public Zustand(Optionen optionen)
        {
            _optionen = optionen;
        }

        public void Operanden() { Zahlen.Clear(); Name = null; }

        /// Ob ein Bild am Ort der aktuellen CTM wegfällt
        public bool BildFaelltWeg()
        {
            var w = _optionen.BildWeg;
            // With no BildWeg, no image is dropped, whatever its name.
            return w is not null && w(_ctm.Umriss());
        }

        /// Schreibt den Operator oder seinen Ersatz in die Ausgabe
        public bool Operator(string op)
        {
            switch (op)
            {
                case "q":
                    _stapel.Push((_fill, _ctm));
                    break;

                case "Q":
                    // An unmatched Q leaves the state as it is and is still written out.
                    if (_stapel.Count > 0)
                    {
                        (_fill, _ctm) = _stapel.Pop();
                    }

                    break;

                case "cm":
                    if (Zahlen.Count >= 6)
                    {
                        // The last six numbers form the new matrix, which is premultiplied onto
                        // the CTM; after an identity CTM, cm 2 0 0 2 0 0 scales it by 2.
                        _ctm = new Matrix(Zahlen[^6], Zahlen[^5], Zahlen[^4], Zahlen[^3], Zahlen[^2], Zahlen[^1]).Mal(_ctm);
                    }

                    break;

                case "Do" when Name is { } bild && _optionen.BildNamen.Contains(bild.Name) && BildFaelltWeg():
                    // der Name und das Do fallen aus der Ausgabe
                    Aus.Length = bild.Anfang;
                    Bilder++;
                    return true;

                case "rg" when Zahlen.Count >= 3:
                    _fill = (Zahlen[^3], Zahlen[^2], Zahlen[^1]);
                    break;

                case "g" when Zahlen.Count >= 1:
                    // For example, 0.99 g gives (0.99, 0.99, 0.99), which IstWeiss counts as
                    // white.
                    _fill = (Zahlen[^1], Zahlen[^1], Zahlen[^1]);
                    break;

                // Cases are tried in order, so sc or scn with exactly four numbers takes this CMYK
                // branch before the three-number branch below; 0 0 0 0.01 k gives 0.99 per
                // channel, which counts as white.
                case "k" when Zahlen.Count >= 4:
                // Four operands of sc/scn are CMYK components as well.
                case "sc" or "scn" when Zahlen.Count == 4:
                    // For CMYK, the components are converted to RGB when testing for white.
                    _fill = ((1 - Zahlen[^4]) * (1 - Zahlen[^1]), (1 - Zahlen[^3]) * (1 - Zahlen[^1]), (1 - Zahlen[^2]) * (1 - Zahlen[^1]));
                    break;

                // Reached with three numbers, or with more than four, and the last three are read
                // as RGB; sc with two numbers matches no case and leaves the fill unchanged.
                case "sc" or "scn" when Zahlen.Count >= 3:
                    _fill = (Zahlen[^3], Zahlen[^2], Zahlen[^1]);
                    break;

                case "sc" or "scn" when Zahlen.Count == 1:
                    _fill = (Zahlen[^1], Zahlen[^1], Zahlen[^1]);
                    break;

                case "re" or "c" or "h" or "l" or "m" or "v" or "y":
                    Pfad = true;
                    break;

                case "f" or "f*" when _optionen.WeisseFlaechen && Pfad && IstWeiss(_fill):
                    // n ends the path without painting, so the white area disappears while its
                    // path operators remain in the output.
                    Aus.Append("n ");
                    Flaechen++;
                    Pfad = false;
                    return true;

                // b and b* become s because they also close the path, and B and B* become S.
                case "b" or "b*" or "B" or "B*" when _optionen.WeisseFlaechen && Pfad && IstWeiss(_fill):
                    // füllend und Kontur: die Kontur bleibt gezeichnet
                    Aus.Append(op is "b" or "b*" ? "s " : "S ");
                    Flaechen++;
                    Pfad = false;
                    return true;

                // Painting without a replacement still ends the path, so a later fill needs new
                // path operators before it can be removed.
                case "n" or "S" or "s" or "f" or "f*" or "b" or "b*" or "B" or "B*":
                    Pfad = false;
                    break;
            }

            // Unknown operators are copied through unchanged, just like the state operators above.
            Aus.Append(op).Append(' ');
            return true;
        }

        /// <summary>
        /// All three channels must reach Weiss, so 0.99 0.99 0.97 rg stays.
        /// </summary>
        private static bool IstWeiss((double R, double G, double B) farbe)
            => farbe.R >= Weiss && farbe.G >= Weiss && farbe.B >= Weiss;
    }

    /// Transformationsmatrix [a b c d e f]
    private readonly record struct Matrix(double A, double B, double C, double D, double E, double F)
    {
        public static Matrix Einheit { get; } = new(1, 0, 0, 1, 0, 0);

        /// Diese Matrix, gefolgt von <paramref name="m"/>
        public Matrix Mal(Matrix m)
            => new(
                A * m.A + B * m.C, A * m.B + B * m.D, C * m.A + D * m.C, C * m.B + D * m.D,
                E * m.A + F * m.C + m.E, E * m.B + F * m.D + m.F);

        /// <summary>
        /// Maps the unit square's corners (0,0), (1,0), (0,1) and (1,1) through the matrix and
        /// returns their axis-aligned bounds; 100 0 0 50 10 20 gives (10,20) to (110,70).
        /// </summary>
        public PdfRectangle Umriss()
        {
            double x0 = E, x1 = A + E, x2 = C + E, x3 = A + C + E;
            double y0 = F, y1 = B + F, y2 = D + F, y3 = B + D + F;

            return new PdfRectangle(
                Math.Min(Math.Min(x0, x1), Math.Min(x2, x3)),
                Math.Min(Math.Min(y0, y1), Math.Min(y2, y3)),
                Math.Max(Math.Max(x0, x1), Math.Max(x2, x3)),
                Math.Max(Math.Max(y0, y1), Math.Max(y2, y3)));
        }
    }
}
