using System.Collections.Generic;

// Older copies of LexikonEintrag and LexikonGruppen, moved out of Lexikon.cs; the standalone
// files LexikonEintrag.cs and LexikonGruppen.cs are the fuller ones and are built instead.
namespace ElreTro.Extraction
{
    /// <summary>Lexikon-Eintrag: ein Label mit seiner Rolle und den Gruppen, in denen es gilt.</summary>
    public sealed class LexikonEintrag
    {
        /// <summary>Rolle des Worts/der Wortgruppe im Beleg.</summary>
        public LexikonRolle Rolle { get; set; }

        /// <summary>Das Label bzw. der Titel.</summary>
        public string Label { get; set; } = string.Empty;

        /// <summary>In welcher Anwendung der Eintrag gilt (siehe <see cref="LexikonGruppen"/>).</summary>
        public List<string> Gruppen { get; } = new List<string>();

        /// <summary>Zusaetzliche Schreibweisen fuer den Titelvergleich.</summary>
        public List<string> Synonyme { get; } = new List<string>();

        /// <summary>Alle diese Teile MUESSEN im Titel vorkommen (z.B. "artikel").</summary>
        public List<string> Erfordert { get; } = new List<string>();

        /// <summary>Keiner dieser Teile darf im Titel vorkommen.</summary>
        public List<string> Ausschluss { get; } = new List<string>();

        /// <summary>Nur das ganze Label zaehlt, nicht als Teilstring.</summary>
        public bool NurExakt { get; set; }

        /// <summary>Wo der Eintrag gilt: die Vorlage, an die er gebunden ist. Leer = ueberall.</summary>
        public string Vorlage { get; set; }
    }

    /// <summary>Lexikon-Gruppennamen.</summary>
    public static class LexikonGruppen
    {
        /// <summary>Labels auf der Kopfzeile im Anlerndialog.</summary>
        public const string AnlernKopf = "AnlernKopf";

        /// <summary>Woerter des Tabellenkopfs ("Pos"/"Nr" ...).</summary>
        public const string TabellenKopfWort = "TabellenKopfWort";

        /// <summary>Artikel-Titel im Tabellenkopf.</summary>
        public const string TabellenKopfArtikel = "TabellenKopfArtikel";

        /// <summary>Labels, die den Kunden verankern.</summary>
        public const string KundenAnker = "KundenAnker";

        /// <summary>Inlinelabels der Zusammenfassung ("Warenwert 96,00" in einer Zeile).</summary>
        public const string SummenBlockLabel = "SummenBlockLabel";

        /// <summary>Labels am Tabellenende.</summary>
        public const string TabellenEnde = "TabellenEnde";

        /// <summary>Rollen der Summenzeilen.</summary>
        public const string SummenRolle = "SummenRolle";

        /// <summary>Ausschluesse bei Nummern-Labels.</summary>
        public const string NrAusschluss = "NrAusschluss";

        /// <summary>Merkmale der Belegart Gutschrift.</summary>
        public const string BelegartGutschrift = "BelegartGutschrift";

        /// <summary>Merkmale der Belegart Korrektur.</summary>
        public const string BelegartKorrektur = "BelegartKorrektur";

        /// <summary>Merkmale der Belegart Rechnung.</summary>
        public const string BelegartRechnung = "BelegartRechnung";

        /// <summary>Zellentitel.</summary>
        public const string ZellenTitel = "ZellenTitel";

        /// <summary>Druckspalten-Titel fuer die Feldzuordnung.</summary>
        public const string HistogrammTitel = "HistogrammTitel";

        /// <summary>Ausschluesse bei USt-Angaben (USt-ID, Steuernummer).</summary>
        public const string UStAusschluss = "UStAusschluss";

        /// <summary>Spaltentitel des Tabellenkopfs.</summary>
        public const string SpaltenTitel = "SpaltenTitel";

        /// <summary>Kopfangaben (Faelligkeit, Kundennummer).</summary>
        public const string KopfAngabe = "KopfAngabe";
    }
}
