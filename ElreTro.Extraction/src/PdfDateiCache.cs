using System.Security.Cryptography;

namespace ElreTro.Extraction;

/// <summary>
/// Gemeinsamer Cache für erkannte PDF-Daten mit begrenzter Kapazität; der zuletzt
/// benutzte Eintrag bleibt am längsten. Geschlüsselt nach Art und Prüfsumme der Dateibytes.
/// </summary>
public static class PdfDateiCache
{
    /// <summary>
    /// Number of entries kept by default; the least recently used entry is dropped first.
    /// </summary>
    public const int StandardKapazitaet = 256;

    private static readonly object Sperre = new();

    private static readonly Dictionary<string, LinkedListNode<Eintrag>> Index = new(StringComparer.Ordinal);
    private static readonly LinkedList<Eintrag> Reihenfolge = new();
    private static int _kapazitaet = StandardKapazitaet;
    private static long _treffer;
    private static long _fehlgriffe;

    /// <summary>Die Kapazität. 0 schaltet den Cache ab.</summary>
    public static int Kapazitaet
    {
        // Kapazitaet is read and written under the same lock as the entries, so the cache is never
        // trimmed against a stale limit.
        get { lock (Sperre) return _kapazitaet; }
        set
        {
            ArgumentOutOfRangeException.ThrowIfNegative(value);

            lock (Sperre)
            {
                _kapazitaet = value;
                // Lowering the capacity trims the oldest entries at once; setting 0 empties the
                // cache.
                Kuerze();
            }
        }
    }

    /// <summary>Treffer seit dem Start.</summary>
    public static long Treffer => Interlocked.Read(ref _treffer);

    /// <summary>Fehlgriffe seit dem Start.</summary>
    public static long Fehlgriffe => Interlocked.Read(ref _fehlgriffe);

    /// <summary>Anzahl der gehaltenen Einträge.</summary>
    public static int Anzahl
    {
        get { lock (Sperre) return Index.Count; }
    }

    /// <summary>Leert den Cache und die Zähler.</summary>
    public static void Leere()
    {
        lock (Sperre)
        {
            Index.Clear();
            Reihenfolge.Clear();
        }

        // The counters are reset outside the lock, so a concurrent lookup may be counted just
        // after clearing.
        Interlocked.Exchange(ref _treffer, 0);
        Interlocked.Exchange(ref _fehlgriffe, 0);
    }

    /// <summary>Die Prüfsumme der Dateibytes — hexadezimal.</summary>
    internal static string Pruefsumme(byte[] daten) => Convert.ToHexString(SHA256.HashData(daten));

    internal static string Schluessel(string art, string pruefsumme) => art + ":" + pruefsumme;

    internal static bool Versuche(string schluessel, out object? wert)
    {
        lock (Sperre)
        {
            if (Index.TryGetValue(schluessel, out var knoten))
            {
                // A hit moves the node to the front, making it the most recently used and the last
                // to be evicted.
                Reihenfolge.Remove(knoten);
                Reihenfolge.AddFirst(knoten);
                wert = knoten.Value.Wert;
                Interlocked.Increment(ref _treffer);
                return true;
            }
        }

        wert = null;
        Interlocked.Increment(ref _fehlgriffe);
        return false;
    }

    internal static void Merke(string schluessel, object wert)
    {
        lock (Sperre)
        {
            // With capacity 0 nothing is stored, so every later lookup misses.
            if (_kapazitaet == 0) return;

            if (Index.TryGetValue(schluessel, out var vorhanden))
            {
                Reihenfolge.Remove(vorhanden);
                // An existing entry under the same key is replaced with a new node at the front,
                // so the index never points to a removed node.
                Index.Remove(schluessel);
            }

            Index[schluessel] = Reihenfolge.AddFirst(new Eintrag(schluessel, wert));
            Kuerze();
        }
    }

    /// <remarks>Mit der Sperre rufen — die Kapazität schrumpft auch zur Laufzeit.</remarks>
    private static void Kuerze()
    {
        // Entries are removed from the back, the least recently used end, until the count fits the
        // capacity.
        while (Index.Count > _kapazitaet && Reihenfolge.Last is { } knoten)
        {
            Reihenfolge.RemoveLast();
            Index.Remove(knoten.Value.Schluessel);
        }
    }

    private sealed record Eintrag(string Schluessel, object Wert);
}
