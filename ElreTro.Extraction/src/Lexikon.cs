/*
 * Keeps a list of label entries, each with a label text, a role, one or more groups and optionally
 * a template binding, and answers lookups on them: whether a label is known for a role, which
 * labels a group holds, and which role a title or table column has. A lexicon starts from the
 * built-in base set (Standard), may be extended with entries from a SQLite template store
 * (AusStore, AusVorlagenDb), and is narrowed to one template by FuerVorlage, which copies the list
 * and fixes the template that bound entries must match. Gilt puts an instance into an async-local
 * slot, so code that runs in that flow reads it through Aktuell until the returned handle is
 * disposed. Outside any Gilt scope, Aktuell falls back to one shared base-set lexicon. Lookups
 * that take the first match walk the entries in insertion order, so built-in entries come before
 * store entries, and earlier built-in entries win over later ones.
 */
using System.Collections.Generic;

namespace ElreTro.Extraction
{
    /// <summary>
    /// Das Label-Lexikon: welches Wort welche Rolle im Beleg anzeigt (Rechnungsnummer,
    /// Netto im Summenblock, Spaltentitel, ...). Der eingebaute Grundstock wird um Eintraege
    /// aus der Vorlagen-DB ergaenzt; Eintraege mit Vorlage gelten nur fuer diese Vorlage.
    /// </summary>
    public sealed class LabelLexikon
    {
        /// <summary>
        /// Entries in insertion order: built-in ones first, then any added later through
        /// FuegeHinzu. FuerVorlage hands the new view a copy of this list, so adding to a view
        /// leaves its source unchanged. The order matters because SpaltenRolle returns the role of
        /// the first matching entry.
        /// </summary>
        private readonly List<LexikonEintrag> _eintraege;
        /// <summary>
        /// The template this view is narrowed to. It is null for lexicons from the public
        /// constructor, Standard, AusStore and AusVorlagenDb. With null, the Wirksam filter keeps
        /// only unbound entries, because an ordinal comparison of a non-empty name with null is
        /// false. Template-bound entries therefore stay invisible until FuerVorlage selects their
        /// template. Vorlagen is the one lookup that reads past this filter.
        /// </summary>
        private readonly string _vorlage;

        /// <summary>Ein leeres Lexikon.</summary>
        public LabelLexikon()
        {
            // No entries and no template, so every lookup gives an empty list, false, zero or
            // Keine until FuegeHinzu adds entries.
            _eintraege = new List<LexikonEintrag>();
        }

        // Eine Vorlagen-Sicht (FuerVorlage) bekommt eine Kopie der Eintraege,
        // ohne die Datenbank erneut zu lesen.
        private LabelLexikon(List<LexikonEintrag> eintraege, string vorlage)
        {
            // Takes the list as given. FuerVorlage always passes a fresh copy, so the source
            // lexicon's list is never reached through this instance.
            _eintraege = eintraege;
            // Either null or a non-empty name, because FuerVorlage maps an empty name to null, so
            // both mean "no template".
            _vorlage = vorlage;
        }

        // Was zur Vorlage passt: Eintrag ohne Vorlage-Bindung gilt ueberall, sonst nur fuer seine.
        private IEnumerable<LexikonEintrag> Wirksam => System.Linq.Enumerable.Where(_eintraege,
            e => string.IsNullOrEmpty(e.Vorlage) || string.Equals(e.Vorlage, _vorlage, System.StringComparison.Ordinal));

        // Async-lokal: innerhalb von Gilt() trifft jeder Aufruf von Aktuell
        // zuerst auf das zur Vorlage passende Lexikon.
        private static readonly System.Threading.AsyncLocal<LabelLexikon> Lesend = new System.Threading.AsyncLocal<LabelLexikon>();

        /// <summary>Das aktuell geltende Lexikon: die je Vorlage veraenderte Sicht, sonst der Grundstock.</summary>
        internal static LabelLexikon Aktuell => Lesend.Value ?? GrundstockLexikon;

        /// <summary>Laesst dieses Lexikon als das geltende gelten, bis zum Entsorgen (je Vorlage verschieden).</summary>
        public System.IDisposable Gilt()
        {
            // Captures the slot value from before this scope, which may be the lexicon of an
            // enclosing Gilt or null. Dispose puts exactly that value back, so nested scopes must
            // be disposed innermost first, as nested using blocks do. If an outer handle is
            // disposed before an inner one, the inner Dispose later puts the outer lexicon back
            // into the slot after its scope has ended.
            var vorher = Lesend.Value;
            // From here on, Aktuell returns this instance in this flow and in async work started
            // from it. An AsyncLocal value set inside an awaited async method does not flow back
            // to that method's caller, so a scope opened in an async helper ends for the caller
            // when the helper returns.
            Lesend.Value = this;
            // The handle is the only way back to the earlier value. If it is never disposed, this
            // lexicon stays current for the rest of the flow.
            return new LeseEnde(vorher);
        }

        /// <summary>
        /// Undoes exactly one Gilt call by restoring the value that call replaced.
        /// </summary>
        private sealed class LeseEnde : System.IDisposable
        {
            private readonly LabelLexikon _vorher;
            /// <summary>
            /// Set on the first Dispose, so repeated Dispose calls do nothing. A second restore
            /// could overwrite a value that a later Gilt has set meanwhile.
            /// </summary>
            private bool _beendet;
            public LeseEnde(LabelLexikon vorher) { _vorher = vorher; }
            public void Dispose()
            {
                if (_beendet) return;
                _beendet = true;
                // Restores the captured value, not null, so the lexicon of an enclosing scope
                // becomes current again. If there was none, Aktuell falls back to the base set.
                Lesend.Value = _vorher;
            }
        }

        /// <summary>Der eine Grundstock (einmal gebaut, nicht je Aufruf neu).</summary>
        private static readonly LabelLexikon GrundstockLexikon = Standard();

        /// <summary>Grundstock plus die Eintraege aus dem Store; schlaegt das Laden fehl, bleibt der Grundstock.</summary>
        public static LabelLexikon AusStore(SqliteTemplateStore store)
        {
            // Starts from a fresh base set, not from the shared GrundstockLexikon. FuegeHinzu
            // appends to the list and would otherwise change what Aktuell returns outside any Gilt
            // scope.
            var lexikon = Standard();
            // A null store gives the plain base set, without a warning.
            if (store != null)
            {
                try
                {
                    // Store entries are appended after the built-in ones, so in SpaltenRolle a
                    // matching built-in entry wins over a store entry. FuegeHinzu throws for a
                    // blank label, and the catch below takes that like any load failure. Loading
                    // then stops at that entry, and the entries added before it remain in the
                    // lexicon.
                    foreach (var eintrag in store.LadeLexikon())
                        lexikon.FuegeHinzu(eintrag);
                }
                catch (System.Exception ex)
                {
                    // Every exception type is caught here, from LadeLexikon as well as from
                    // FuegeHinzu. The caller always gets a usable lexicon, and only the log shows
                    // the failure.
                    ElreTro.Core.Protokoll.Warnung(
                        $"Lexikon-Eintraege konnten nicht geladen werden ({ex.GetType().Name}: {ex.Message}) - "
                        + "der Grundstock bleibt wirksam.");
                }
            }
            // Returned without a template, so store entries bound to a template take effect only
            // after FuerVorlage.
            return lexikon;
        }

        /// <summary>Das Lexikon aus der Vorlagen-DB; fehlt sie oder ist sie nicht lesbar, der Grundstock.</summary>
        public static LabelLexikon AusVorlagenDb(string vorlagenDb, ElreTro.Core.Arbeitsumgebung umgebung = null)
        {
            // An empty path or a file that does not exist counts as no database. The base set is
            // returned without opening SQLite and without a warning.
            if (string.IsNullOrEmpty(vorlagenDb) || !System.IO.File.Exists(vorlagenDb))
                return Standard();
            try
            {
                // The store is disposed when AusStore returns. By then the entries are held in the
                // lexicon's list, so the result does not need the store to stay open.
                using (var store = new SqliteTemplateStore(vorlagenDb, 12, null, null, umgebung))
                {
                    // AusStore already catches every failure while loading entries. The filter
                    // below therefore handles failures while opening or disposing the store, and
                    // exception types other than the four listed propagate to the caller.
                    return AusStore(store);
                }
            }
            catch (System.Exception ex) when (ex is System.IO.IOException
                || ex is System.InvalidOperationException
                || ex is System.UnauthorizedAccessException
                || ex is Microsoft.Data.Sqlite.SqliteException)
            {
                ElreTro.Core.Protokoll.Warnung(
                    $"Wörterbuch der Firma nicht lesbar ({ex.GetType().Name}: {ex.Message}) - der Grundstock gilt.");
                // After such a failure the result is a fresh base set, the same as for a missing
                // file.
                return Standard();
            }
        }

        /// <summary>Die Sicht fuer eine Vorlage: Eintraege ohne Vorlage plus die dieser Vorlage.</summary>
        public LabelLexikon FuerVorlage(string vorlage) =>
            new LabelLexikon(new List<LexikonEintrag>(_eintraege), string.IsNullOrEmpty(vorlage) ? null : vorlage);

        /// <summary>Ein Lexikon mit dem Grundstock.</summary>
        public static LabelLexikon Standard()
        {
            // Every call builds a new instance with new entry objects, because Grundstock is an
            // iterator that creates its entries on each enumeration. Callers can therefore add
            // entries without affecting other lexicons. The one shared base-set instance is the
            // static GrundstockLexikon, which Aktuell uses outside any Gilt scope.
            var lexikon = new LabelLexikon();
            // Built-in entries go through FuegeHinzu like store entries, so they are trimmed the
            // same way. None of them has a blank label, so this loop never throws.
            foreach (var eintrag in Grundstock())
                lexikon.FuegeHinzu(eintrag);
            return lexikon;
        }

        /// <summary>Fuegt einen Eintrag hinzu (Label getrimmt; ohne Label ein Fehler).</summary>
        public void FuegeHinzu(LexikonEintrag eintrag)
        {
            // Null or blank labels are rejected before anything is added, so every stored label is
            // non-empty. A stored label made only of colons, such as ":", still reduces to an
            // empty key in KenntLabel and never matches there.
            if (string.IsNullOrWhiteSpace(eintrag.Label))
                throw new System.ArgumentException("Lexikon-Eintrag ohne Label.", nameof(eintrag));
            // Only surrounding white space is removed. Case, inner spaces and a trailing colon
            // stay, and this stored text is what TitelPasst and SpaltenRolle compare titles
            // against.
            eintrag.Label = eintrag.Label.Trim();
            // There is no duplicate check. The same label may be stored more than once with the
            // same or a different role, and Labels then lists it once per entry.
            _eintraege.Add(eintrag);
        }

        /// <summary>Wie viele Lexikon-Eintraege wirksam sind.</summary>
        public int Anzahl => System.Linq.Enumerable.Count(Wirksam);

        /// <summary>Alle wirksamen Eintraege einer Gruppe (<see cref="LexikonGruppen"/>).</summary>
        public IReadOnlyList<LexikonEintrag> Eintraege(string gruppe) =>
            System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(Wirksam, e => e.Gruppen.Contains(gruppe)));

        /// <summary>Nur die Label einer Gruppe (gleiche Reihenfolge wie die Eintraege).</summary>
        public List<string> Labels(string gruppe) => System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(Eintraege(gruppe), e => e.Label));

        /// <summary>Ob ein Label mit dieser Rolle wirksam im Lexikon steht
        /// (verglichen ohne Doppelpunkt am Ende, klein).</summary>
        public bool KenntLabel(LexikonRolle rolle, string label)
        {
            // Both sides go through LabelSchluessel: trim, strip trailing colons, trim again,
            // lowercase. For example, " Netto : " becomes "netto" and matches a stored "Netto:" or
            // "netto". The group is not checked, so any wirksam entry with this role and label
            // counts, whatever its group. NurExakt, Synonyme, Erfordert and Ausschluss play no
            // part here.
            string gesucht = LabelSchluessel(label);
            // A null, blank or colon-only input gives an empty key and returns false at once.
            return gesucht.Length > 0
                && System.Linq.Enumerable.Any(Wirksam, e => e.Rolle == rolle && LabelSchluessel(e.Label) == gesucht);
        }

        /// <summary>Die Vorlagen, an die Eintraege mit diesem Label (je Gruppe und Rolle)
        /// gebunden sind - ueber alle Eintraege, nicht nur die wirksamen.</summary>
        public System.Collections.Generic.IReadOnlyList<string> Vorlagen(string gruppe, LexikonRolle rolle, string label)
        {
            // VorlagenLabelSchluessel normalises the same way as LabelSchluessel, so
            // "Rechnungsnummer:" and "rechnungsnummer" look up the same templates.
            string gesucht = VorlagenLabelSchluessel(label);
            // Reads _eintraege directly rather than Wirksam, so the result does not depend on the
            // template this view is narrowed to. Unbound entries are skipped, and each template
            // name appears once (ordinal, case-sensitive). An unknown label, or a lexicon without
            // template-bound entries, gives an empty list.
            return System.Linq.Enumerable.ToList(System.Linq.Enumerable.Distinct(
                System.Linq.Enumerable.Select(
                    System.Linq.Enumerable.Where(_eintraege, e => e.Rolle == rolle && e.Gruppen.Contains(gruppe)
                        && !string.IsNullOrEmpty(e.Vorlage) && VorlagenLabelSchluessel(e.Label) == gesucht),
                    e => e.Vorlage),
                System.StringComparer.Ordinal));
        }

        /// <summary>Die Label einer Gruppe mit genau dieser Rolle.</summary>
        public List<string> Labels(LexikonRolle rolle, string gruppe) =>
            System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(
                System.Linq.Enumerable.Where(Wirksam, e => e.Gruppen.Contains(gruppe) && e.Rolle == rolle), e => e.Label));

        /// <summary>Ob ein Titel (getrimmt, klein) zu einem Eintrag der Gruppe mit dieser Rolle passt
        /// (Erfordert/Ausschluss beachtet).</summary>
        public bool TitelPasst(string titel, LexikonRolle rolle, string gruppe)
        {
            // Only the title is normalised: it is trimmed and lowercased, and inner punctuation
            // and spaces stay. Labels, synonyms and Erfordert/Ausschluss words are compared as
            // stored, so an entry with an uppercase letter never matches. The title must not be
            // null.
            string t = titel.Trim().ToLowerInvariant();
            // Goes through the wirksam entries of the group. Any entry that passes gives true, so
            // the order of the entries does not change the result.
            foreach (var e in Eintraege(gruppe))
            {
                // Entries with another role in the same group are skipped. For example, a "betrag"
                // title tested for Menge is not accepted by the Gesamt entry.
                if (e.Rolle != rolle) continue;
                // The conditional operator binds more weakly than ||. An exact entry therefore
                // compares the whole title with its label and ignores its synonyms, while other
                // entries match when the label or any synonym occurs anywhere in the title
                // (ordinal substring). In ZellenTitel, "EP" becomes "ep" and equals the exact "ep"
                // entry, while "Anzahl Stk." contains "anzahl", a synonym of "menge".
                bool trifft = e.NurExakt ? t == e.Label : t.Contains(e.Label)
                    || System.Linq.Enumerable.Any(e.Synonyme, s => t.Contains(s));
                if (!trifft) continue;
                // Every Erfordert word must also occur. In ZellenTitel, "Artikel-Nr." becomes
                // "artikel-nr.", which contains both "nr." and the required "artikel", so it
                // passes as Pos, while "Nr." alone does not.
                if (e.Erfordert.Count > 0 && !System.Linq.Enumerable.All(e.Erfordert, t.Contains)) continue;
                // A single Ausschluss word rejects the entry. "Endbetrag" contains "betrag" but
                // also the excluded "endbetrag", so in ZellenTitel it does not pass as Gesamt.
                if (e.Ausschluss.Count > 0 && System.Linq.Enumerable.Any(e.Ausschluss, t.Contains)) continue;
                return true;
            }
            // Reached when no entry of the group with this role passed, including when the group
            // has no wirksam entries.
            return false;
        }

        /// <summary>Die Rolle einer Tabellenspalte nach ihrem Titel (klein, nur Buchstaben,
        /// Ziffern und '%'). Keine, wenn kein Spaltentitel passt.</summary>
        public LexikonRolle SpaltenRolle(string titel)
        {
            // Lowercases the title and keeps only letters, digits and '%'. "Pos.-Nr." becomes
            // "posnr", "Rab. %" becomes "rab%", and umlauts count as letters, so "Stück" becomes
            // "stück". Stored labels are not normalised, so a label containing a dot, a space or
            // an uppercase letter cannot match here. The title must not be null.
            string t = new string(System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Where(titel.ToLowerInvariant(), c => char.IsLetterOrDigit(c) || c == '%')));
            // A title without any letter, digit or '%', such as "---", gives Keine without looking
            // at any entry.
            if (t.Length == 0) return LexikonRolle.Keine;
            // The first match wins, so the order of the list decides conflicts. "Gesamtpreis"
            // becomes "gesamtpreis" and reaches the "gesamt" entry before "preis", so it gets
            // Gesamt. "Einzelpreis" matches the earlier "einzel" entry first. Store entries come
            // after the base set and decide only titles that no built-in entry matches.
            foreach (var e in Eintraege(LexikonGruppen.SpaltenTitel))
            {
                // The same matching rule as TitelPasst. "St." becomes "st" and equals the exact
                // "st" entry, so it gets Menge. "Stand" becomes "stand", which is not exactly "st"
                // and contains no other label or synonym, so it gets Keine.
                bool trifft = e.NurExakt
                    ? t == e.Label
                    : t.Contains(e.Label, System.StringComparison.Ordinal)
                      || System.Linq.Enumerable.Any(e.Synonyme, s => t.Contains(s, System.StringComparison.Ordinal));
                if (!trifft) continue;
                // Ausschluss is checked here, Erfordert is not. "Einheitspreis" becomes
                // "einheitspreis": it contains "einheit" but also the excluded "preis", so it goes
                // on to the later "preis" entry and gets Einzelpreis.
                if (System.Linq.Enumerable.Any(e.Ausschluss, a => t.Contains(a, System.StringComparison.Ordinal))) continue;
                // Every SpaltenTitel entry in the base set has a role other than Keine. Keine from
                // this method therefore means that no entry matched, unless a store entry with
                // role Keine matched.
                return e.Rolle;
            }
            return LexikonRolle.Keine;
        }

        /// <summary>Der Grundstock der eingebauten Eintraege.</summary>
        private static IEnumerable<LexikonEintrag> Grundstock()
        {
            // AnlernKopf labels keep their capitals and trailing colon. KenntLabel reduces both
            // sides to lowercase, colon-free keys. "Rechnungsnummer:", "Rechnungsnr.:" and
            // "Rechnungs-Nr.:" also appear below with role Referenz, so KenntLabel answers true
            // for both Belegnummer and Referenz.
            yield return new LexikonEintrag { Label = "Rechnungsnummer:", Rolle = LexikonRolle.Belegnummer, Gruppen = { LexikonGruppen.AnlernKopf } };
            yield return new LexikonEintrag { Label = "Gutschriftnummer:", Rolle = LexikonRolle.Belegnummer, Gruppen = { LexikonGruppen.AnlernKopf } };
            yield return new LexikonEintrag { Label = "Rechnungs-Nr.:", Rolle = LexikonRolle.Belegnummer, Gruppen = { LexikonGruppen.AnlernKopf } };
            yield return new LexikonEintrag { Label = "Rg.-Nr.:", Rolle = LexikonRolle.Belegnummer, Gruppen = { LexikonGruppen.AnlernKopf } };
            yield return new LexikonEintrag { Label = "Belegnummer:", Rolle = LexikonRolle.Belegnummer, Gruppen = { LexikonGruppen.AnlernKopf } };
            yield return new LexikonEintrag { Label = "RG-Nr.:", Rolle = LexikonRolle.Belegnummer, Gruppen = { LexikonGruppen.AnlernKopf } };
            yield return new LexikonEintrag { Label = "Rechnungsnr.:", Rolle = LexikonRolle.Belegnummer, Gruppen = { LexikonGruppen.AnlernKopf } };
            yield return new LexikonEintrag { Label = "Rechnungsnummer:", Rolle = LexikonRolle.Referenz, Gruppen = { LexikonGruppen.AnlernKopf } };
            yield return new LexikonEintrag { Label = "Rechnungsnr.:", Rolle = LexikonRolle.Referenz, Gruppen = { LexikonGruppen.AnlernKopf } };
            yield return new LexikonEintrag { Label = "Dokumentennummer:", Rolle = LexikonRolle.Belegnummer, Gruppen = { LexikonGruppen.AnlernKopf } };
            yield return new LexikonEintrag { Label = "Ausstellungsdatum:", Rolle = LexikonRolle.Belegdatum, Gruppen = { LexikonGruppen.AnlernKopf } };
            yield return new LexikonEintrag { Label = "Rechnung Nr.:", Rolle = LexikonRolle.Belegnummer, Gruppen = { LexikonGruppen.AnlernKopf } };
            yield return new LexikonEintrag { Label = "Rechnungsdatum:", Rolle = LexikonRolle.Belegdatum, Gruppen = { LexikonGruppen.AnlernKopf } };
            yield return new LexikonEintrag { Label = "Datum:", Rolle = LexikonRolle.Belegdatum, Gruppen = { LexikonGruppen.AnlernKopf } };
            yield return new LexikonEintrag { Label = "Referenz:", Rolle = LexikonRolle.Referenz, Gruppen = { LexikonGruppen.AnlernKopf } };
            yield return new LexikonEintrag { Label = "Rechnungs-Nr.:", Rolle = LexikonRolle.Referenz, Gruppen = { LexikonGruppen.AnlernKopf } };
            yield return new LexikonEintrag { Label = "Netto:", Rolle = LexikonRolle.NettoSumme, Gruppen = { LexikonGruppen.AnlernKopf } };
            yield return new LexikonEintrag { Label = "Gesamtnetto:", Rolle = LexikonRolle.NettoSumme, Gruppen = { LexikonGruppen.AnlernKopf } };
            yield return new LexikonEintrag { Label = "Brutto:", Rolle = LexikonRolle.BruttoSumme, Gruppen = { LexikonGruppen.AnlernKopf } };
            yield return new LexikonEintrag { Label = "Gesamtsumme:", Rolle = LexikonRolle.BruttoSumme, Gruppen = { LexikonGruppen.AnlernKopf } };
            yield return new LexikonEintrag { Label = "USt", Rolle = LexikonRolle.SteuerSumme, Gruppen = { LexikonGruppen.AnlernKopf } };

            // "Pos" and "Pos." are separate entries. LabelSchluessel strips only a trailing colon,
            // not a dot, so in KenntLabel "Pos." does not match "Pos".
            yield return new LexikonEintrag { Label = "Pos", Rolle = LexikonRolle.TabellenKopf, Gruppen = { LexikonGruppen.TabellenKopfWort } };
            yield return new LexikonEintrag { Label = "Pos.", Rolle = LexikonRolle.TabellenKopf, Gruppen = { LexikonGruppen.TabellenKopfWort } };
            yield return new LexikonEintrag { Label = "Nr", Rolle = LexikonRolle.TabellenKopf, Gruppen = { LexikonGruppen.TabellenKopfWort } };
            yield return new LexikonEintrag { Label = "Nr.", Rolle = LexikonRolle.TabellenKopf, Gruppen = { LexikonGruppen.TabellenKopfWort } };
            yield return new LexikonEintrag { Label = "Kundennummer:", Rolle = LexikonRolle.KundenAnker, Gruppen = { LexikonGruppen.KundenAnker } };
            yield return new LexikonEintrag { Label = "Kundennr.:", Rolle = LexikonRolle.KundenAnker, Gruppen = { LexikonGruppen.KundenAnker } };
            yield return new LexikonEintrag { Label = "Kunde:", Rolle = LexikonRolle.KundenAnker, Gruppen = { LexikonGruppen.KundenAnker } };
            yield return new LexikonEintrag { Label = "Rechnungsempfänger:", Rolle = LexikonRolle.KundenAnker, Gruppen = { LexikonGruppen.KundenAnker } };
            yield return new LexikonEintrag { Label = "Empfänger:", Rolle = LexikonRolle.KundenAnker, Gruppen = { LexikonGruppen.KundenAnker } };
            yield return new LexikonEintrag { Label = "Artikel", Rolle = LexikonRolle.TabellenKopf, Gruppen = { LexikonGruppen.TabellenKopfArtikel } };
            yield return new LexikonEintrag { Label = "Warenwert", Rolle = LexikonRolle.NettoSumme, Gruppen = { LexikonGruppen.SummenBlockLabel } };
            yield return new LexikonEintrag { Label = "Netto", Rolle = LexikonRolle.NettoSumme, Gruppen = { LexikonGruppen.SummenBlockLabel } };
            yield return new LexikonEintrag { Label = "Endbetrag", Rolle = LexikonRolle.BruttoSumme, Gruppen = { LexikonGruppen.SummenBlockLabel } };
            yield return new LexikonEintrag { Label = "Rechnungsbetrag", Rolle = LexikonRolle.BruttoSumme, Gruppen = { LexikonGruppen.SummenBlockLabel } };
            yield return new LexikonEintrag { Label = "Gesamtbetrag", Rolle = LexikonRolle.BruttoSumme, Gruppen = { LexikonGruppen.SummenBlockLabel } };
            yield return new LexikonEintrag { Label = "Endsumme", Rolle = LexikonRolle.BruttoSumme, Gruppen = { LexikonGruppen.SummenBlockLabel } };
            yield return new LexikonEintrag { Label = "Offener Betrag", Rolle = LexikonRolle.BruttoSumme, Gruppen = { LexikonGruppen.SummenBlockLabel } };
            yield return new LexikonEintrag { Label = "Zu zahlender Betrag", Rolle = LexikonRolle.BruttoSumme, Gruppen = { LexikonGruppen.SummenBlockLabel } };
            // "Netto:" and "Gesamtnetto:" already appear under AnlernKopf. Here they belong to
            // TabellenEnde, and Eintraege keeps the two uses apart by group.
            yield return new LexikonEintrag { Label = "Netto:", Rolle = LexikonRolle.NettoSumme, Gruppen = { LexikonGruppen.TabellenEnde } };
            yield return new LexikonEintrag { Label = "Nettobetrag:", Rolle = LexikonRolle.NettoSumme, Gruppen = { LexikonGruppen.TabellenEnde } };
            yield return new LexikonEintrag { Label = "Gesamtnetto:", Rolle = LexikonRolle.NettoSumme, Gruppen = { LexikonGruppen.TabellenEnde } };
            // "Summe" is the only TabellenEnde entry whose role is also TabellenEnde; the others
            // carry NettoSumme. For this group, Labels(gruppe) and Labels(rolle, gruppe) therefore
            // give different lists.
            yield return new LexikonEintrag { Label = "Summe", Rolle = LexikonRolle.TabellenEnde, Gruppen = { LexikonGruppen.TabellenEnde } };

            // SummenRolle labels are lowercase and have no colon, so they can match the lowercased
            // titles in TitelPasst. Short words such as "netto" match any title that contains
            // them.
            yield return new LexikonEintrag { Label = "endbetrag", Rolle = LexikonRolle.BruttoSumme, Gruppen = { LexikonGruppen.SummenRolle } };
            yield return new LexikonEintrag { Label = "nettobetrag", Rolle = LexikonRolle.NettoSumme, Gruppen = { LexikonGruppen.SummenRolle } };
            yield return new LexikonEintrag { Label = "nettosumme", Rolle = LexikonRolle.NettoSumme, Gruppen = { LexikonGruppen.SummenRolle } };
            yield return new LexikonEintrag { Label = "gesamtnetto", Rolle = LexikonRolle.NettoSumme, Gruppen = { LexikonGruppen.SummenRolle } };
            yield return new LexikonEintrag { Label = "rechnungsbetrag", Rolle = LexikonRolle.BruttoSumme, Gruppen = { LexikonGruppen.SummenRolle } };
            yield return new LexikonEintrag { Label = "gutschriftsbetrag", Rolle = LexikonRolle.BruttoSumme, Gruppen = { LexikonGruppen.SummenRolle } };

            yield return new LexikonEintrag { Label = "endsumme", Rolle = LexikonRolle.BruttoSumme, Gruppen = { LexikonGruppen.SummenRolle } };
            yield return new LexikonEintrag { Label = "offener betrag", Rolle = LexikonRolle.BruttoSumme, Gruppen = { LexikonGruppen.SummenRolle } };
            yield return new LexikonEintrag { Label = "brutto", Rolle = LexikonRolle.BruttoSumme, Gruppen = { LexikonGruppen.SummenRolle } };
            yield return new LexikonEintrag { Label = "gesamtbetrag", Rolle = LexikonRolle.BruttoSumme, Gruppen = { LexikonGruppen.SummenRolle } };
            yield return new LexikonEintrag { Label = "gesamtsumme", Rolle = LexikonRolle.BruttoSumme, Gruppen = { LexikonGruppen.SummenRolle } };
            yield return new LexikonEintrag { Label = "warenwert", Rolle = LexikonRolle.NettoSumme, Gruppen = { LexikonGruppen.SummenRolle } };
            yield return new LexikonEintrag { Label = "netto", Rolle = LexikonRolle.NettoSumme, Gruppen = { LexikonGruppen.SummenRolle } };
            yield return new LexikonEintrag { Label = "zwischensumme", Rolle = LexikonRolle.NettoSumme, Gruppen = { LexikonGruppen.SummenRolle } };
            yield return new LexikonEintrag { Label = "mwst", Rolle = LexikonRolle.SteuerSumme, Gruppen = { LexikonGruppen.SummenRolle } };
            yield return new LexikonEintrag { Label = "ust", Rolle = LexikonRolle.SteuerSumme, Gruppen = { LexikonGruppen.SummenRolle } };
            yield return new LexikonEintrag { Label = "steuer", Rolle = LexikonRolle.SteuerSumme, Gruppen = { LexikonGruppen.SummenRolle } };
            yield return new LexikonEintrag { Label = "vat", Rolle = LexikonRolle.SteuerSumme, Gruppen = { LexikonGruppen.SummenRolle } };
            yield return new LexikonEintrag { Label = "tax", Rolle = LexikonRolle.SteuerSumme, Gruppen = { LexikonGruppen.SummenRolle } };

            yield return new LexikonEintrag { Label = "subtotal", Rolle = LexikonRolle.NettoSumme, Gruppen = { LexikonGruppen.SummenRolle } };
            yield return new LexikonEintrag { Label = "total", Rolle = LexikonRolle.BruttoSumme, Gruppen = { LexikonGruppen.SummenRolle } };
            // Because matching is by substring, "Total VAT" also contains "total", so a
            // BruttoSumme check in this group accepts it as well. Only the role asked for
            // separates the two entries.
            yield return new LexikonEintrag { Label = "total vat", Rolle = LexikonRolle.SteuerSumme, Gruppen = { LexikonGruppen.SummenRolle } };
            yield return new LexikonEintrag { Label = "total tax", Rolle = LexikonRolle.SteuerSumme, Gruppen = { LexikonGruppen.SummenRolle } };

            // NrAusschluss entries have role Keine. They appear in Labels(gruppe) and Eintraege
            // for their group, but not in lookups by any other role.
            yield return new LexikonEintrag { Label = "Auftrag", Rolle = LexikonRolle.Keine, Gruppen = { LexikonGruppen.NrAusschluss } };

            yield return new LexikonEintrag { Label = "Kunden", Rolle = LexikonRolle.Keine, Gruppen = { LexikonGruppen.NrAusschluss } };

            yield return new LexikonEintrag { Label = "Bestell.-Nr.", Rolle = LexikonRolle.Keine, Gruppen = { LexikonGruppen.NrAusschluss } };
            yield return new LexikonEintrag { Label = "Bestell", Rolle = LexikonRolle.Keine, Gruppen = { LexikonGruppen.NrAusschluss } };
            yield return new LexikonEintrag { Label = "Lieferschein", Rolle = LexikonRolle.Keine, Gruppen = { LexikonGruppen.NrAusschluss } };

            yield return new LexikonEintrag { Label = "Seite", Rolle = LexikonRolle.Keine, Gruppen = { LexikonGruppen.NrAusschluss } };

            yield return new LexikonEintrag { Label = "gutschrift", Rolle = LexikonRolle.GutschriftMerkmal, Gruppen = { LexikonGruppen.BelegartGutschrift } };
            yield return new LexikonEintrag { Label = "gutschriftnummer", Rolle = LexikonRolle.GutschriftMerkmal, Gruppen = { LexikonGruppen.BelegartGutschrift } };

            // Yields one KorrekturMerkmal entry per word, in array order.
            foreach (string d in new[] { "rechnungskorrektur", "korrekturrechnung", "stornorechnung", "rechnungsstorno", "storno" })
            {
                yield return new LexikonEintrag { Label = d, Rolle = LexikonRolle.KorrekturMerkmal, Gruppen = { LexikonGruppen.BelegartKorrektur } };
            }

            yield return new LexikonEintrag { Label = "rechnungsnummer", Rolle = LexikonRolle.RechnungsMerkmal, Gruppen = { LexikonGruppen.BelegartRechnung } };
            yield return new LexikonEintrag { Label = "rechnung", Rolle = LexikonRolle.RechnungsMerkmal, Gruppen = { LexikonGruppen.BelegartRechnung } };

            // NurExakt, Synonyme, Erfordert and Ausschluss take effect only in TitelPasst and
            // SpaltenRolle. KenntLabel and Labels ignore them.
            yield return new LexikonEintrag { Label = "menge", Rolle = LexikonRolle.Menge, Gruppen = { LexikonGruppen.ZellenTitel }, Synonyme = { "anzahl", "qty", "quantity" } };
            yield return new LexikonEintrag { Label = "vk.preis", Rolle = LexikonRolle.Einzelpreis, Gruppen = { LexikonGruppen.ZellenTitel }, Synonyme = { "einzelpreis", "unit" } };
            // With NurExakt, only a title that is exactly "ep" after trimming and lowercasing
            // matches. "ep." or "ep netto" does not.
            yield return new LexikonEintrag { Label = "ep", Rolle = LexikonRolle.Einzelpreis, Gruppen = { LexikonGruppen.ZellenTitel }, NurExakt = true };
            yield return new LexikonEintrag { Label = "nettowert", Rolle = LexikonRolle.Gesamt, Gruppen = { LexikonGruppen.ZellenTitel }, Synonyme = { "gesamt", "total", "value" } };
            yield return new LexikonEintrag { Label = "betrag", Rolle = LexikonRolle.Gesamt, Gruppen = { LexikonGruppen.ZellenTitel }, Ausschluss = { "endbetrag" } };
            yield return new LexikonEintrag { Label = "pos", Rolle = LexikonRolle.Pos, Gruppen = { LexikonGruppen.ZellenTitel } };
            yield return new LexikonEintrag { Label = "nr.", Rolle = LexikonRolle.Pos, Gruppen = { LexikonGruppen.ZellenTitel }, Erfordert = { "artikel" } };
            // HistogrammTitel repeats the ZellenTitel roles with longer synonym lists. Here "ep",
            // "preis", "summe" and "betrag" are substring synonyms with no Ausschluss, unlike the
            // exact "ep" and the "endbetrag" exclusion in ZellenTitel.
            yield return new LexikonEintrag { Label = "menge", Rolle = LexikonRolle.Menge, Gruppen = { LexikonGruppen.HistogrammTitel }, Synonyme = { "anzahl", "qty", "quantity" } };
            yield return new LexikonEintrag { Label = "vk.preis", Rolle = LexikonRolle.Einzelpreis, Gruppen = { LexikonGruppen.HistogrammTitel }, Synonyme = { "einzelpreis", "preis", "unit price", "ep" } };
            yield return new LexikonEintrag { Label = "nettowert", Rolle = LexikonRolle.Gesamt, Gruppen = { LexikonGruppen.HistogrammTitel }, Synonyme = { "gesamt", "summe", "total", "betrag", "value" } };

            // "rechnungsbetrag" and "nettobetrag" already appear above with the same role, so
            // Labels for SummenRolle lists each of them twice.
            yield return new LexikonEintrag { Label = "rechnungssumme", Rolle = LexikonRolle.BruttoSumme, Gruppen = { LexikonGruppen.SummenRolle } };
            yield return new LexikonEintrag { Label = "rechnungsbetrag", Rolle = LexikonRolle.BruttoSumme, Gruppen = { LexikonGruppen.SummenRolle } };
            yield return new LexikonEintrag { Label = "gesamtsumme brutto", Rolle = LexikonRolle.BruttoSumme, Gruppen = { LexikonGruppen.SummenRolle } };
            yield return new LexikonEintrag { Label = "bruttorechnungsbetrag", Rolle = LexikonRolle.BruttoSumme, Gruppen = { LexikonGruppen.SummenRolle } };
            yield return new LexikonEintrag { Label = "rechnungs-betrag", Rolle = LexikonRolle.BruttoSumme, Gruppen = { LexikonGruppen.SummenRolle } };
            yield return new LexikonEintrag { Label = "netto-betrag", Rolle = LexikonRolle.NettoSumme, Gruppen = { LexikonGruppen.SummenRolle } };
            yield return new LexikonEintrag { Label = "nettorechnungsbetrag", Rolle = LexikonRolle.NettoSumme, Gruppen = { LexikonGruppen.SummenRolle } };
            yield return new LexikonEintrag { Label = "nettobetrag", Rolle = LexikonRolle.NettoSumme, Gruppen = { LexikonGruppen.SummenRolle } };
            yield return new LexikonEintrag { Label = "positionsnetto", Rolle = LexikonRolle.NettoSumme, Gruppen = { LexikonGruppen.SummenRolle } };
            yield return new LexikonEintrag { Label = "netto-warenwert", Rolle = LexikonRolle.NettoSumme, Gruppen = { LexikonGruppen.SummenRolle } };
            yield return new LexikonEintrag { Label = "umsatzsteuer", Rolle = LexikonRolle.SteuerSumme, Gruppen = { LexikonGruppen.SummenRolle } };
            yield return new LexikonEintrag { Label = "mehrwertsteuer", Rolle = LexikonRolle.SteuerSumme, Gruppen = { LexikonGruppen.SummenRolle } };
            yield return new LexikonEintrag { Label = "ust-betrag", Rolle = LexikonRolle.SteuerSumme, Gruppen = { LexikonGruppen.SummenRolle } };

            yield return new LexikonEintrag { Label = "gesamtsumme netto", Rolle = LexikonRolle.NettoSumme, Gruppen = { LexikonGruppen.SummenRolle } };
            foreach (string m in new[] { "bemessungsgrundlage", "basisbetrag" })
                yield return new LexikonEintrag { Label = m, Rolle = LexikonRolle.NettoSumme, Gruppen = { LexikonGruppen.SummenRolle } };
            foreach (string m in new[] { "steuerbetrag" })
                yield return new LexikonEintrag { Label = m, Rolle = LexikonRolle.SteuerSumme, Gruppen = { LexikonGruppen.SummenRolle } };

            // These words have role Keine in UStAusschluss. "vat" also appears under SummenRolle
            // as SteuerSumme, and the group filter keeps the two uses apart.
            foreach (string m in new[] { "ustid", "ustident", "uidnr", "vat", "ustidnr", "steuernr", "steuernummer" })
                yield return new LexikonEintrag { Label = m, Rolle = LexikonRolle.Keine, Gruppen = { LexikonGruppen.UStAusschluss } };

            // SpaltenTitel labels already have the form SpaltenRolle produces: lowercase, only
            // letters, digits and '%'. Their order is the match priority. "Leistungszeitraum"
            // contains the synonym "leistung" but also the excluded "zeitraum", so it is not read
            // as Bezeichnung.
            yield return new LexikonEintrag { Label = "bezeichnung", Rolle = LexikonRolle.Bezeichnung, Gruppen = { LexikonGruppen.SpaltenTitel }, Synonyme = { "beschreibung", "leistung", "description", "text" }, Ausschluss = { "datum", "zeitraum" } };
            // Exact, so only the title "Artikel" matches. "Artikelnr" goes past it to the
            // "artikelnr" entry and gets Artikelnummer.
            yield return new LexikonEintrag { Label = "artikel", Rolle = LexikonRolle.Bezeichnung, Gruppen = { LexikonGruppen.SpaltenTitel }, NurExakt = true };
            yield return new LexikonEintrag { Label = "item", Rolle = LexikonRolle.Bezeichnung, Gruppen = { LexikonGruppen.SpaltenTitel }, NurExakt = true };
            yield return new LexikonEintrag { Label = "produkt", Rolle = LexikonRolle.Bezeichnung, Gruppen = { LexikonGruppen.SpaltenTitel }, NurExakt = true };
            yield return new LexikonEintrag { Label = "artikelnr", Rolle = LexikonRolle.Artikelnummer, Gruppen = { LexikonGruppen.SpaltenTitel }, Synonyme = { "artikelnummer", "artnr", "materialnr", "matnr", "sku", "itemno", "bestellnr", "teilenr" } };
            yield return new LexikonEintrag { Label = "menge", Rolle = LexikonRolle.Menge, Gruppen = { LexikonGruppen.SpaltenTitel }, Synonyme = { "anzahl", "qty", "quantity" } };
            foreach (string m in new[] { "stk", "stck", "stück" })
                yield return new LexikonEintrag { Label = m, Rolle = LexikonRolle.Menge, Gruppen = { LexikonGruppen.SpaltenTitel }, NurExakt = true };
            foreach (string m in new[] { "st" })
                yield return new LexikonEintrag { Label = m, Rolle = LexikonRolle.Menge, Gruppen = { LexikonGruppen.SpaltenTitel }, NurExakt = true };
            foreach (string m in new[] { "geliefert", "liefermenge" })
                yield return new LexikonEintrag { Label = m, Rolle = LexikonRolle.Menge, Gruppen = { LexikonGruppen.SpaltenTitel } };
            // Excludes "preis", so a per-unit price title goes on to the price entries further
            // down.
            yield return new LexikonEintrag { Label = "einheit", Rolle = LexikonRolle.Einheit, Gruppen = { LexikonGruppen.SpaltenTitel }, Ausschluss = { "preis" } };
            yield return new LexikonEintrag { Label = "me", Rolle = LexikonRolle.Einheit, Gruppen = { LexikonGruppen.SpaltenTitel }, NurExakt = true };
            yield return new LexikonEintrag { Label = "unit", Rolle = LexikonRolle.Einheit, Gruppen = { LexikonGruppen.SpaltenTitel }, NurExakt = true };
            yield return new LexikonEintrag { Label = "eh", Rolle = LexikonRolle.Einheit, Gruppen = { LexikonGruppen.SpaltenTitel }, NurExakt = true };
            yield return new LexikonEintrag { Label = "einh", Rolle = LexikonRolle.Einheit, Gruppen = { LexikonGruppen.SpaltenTitel }, NurExakt = true };
            // Must come before "rabatt", because "rabattbetrag" contains "rabatt" and the first
            // match wins. In the other order, every discount amount column would get
            // RabattProzent.
            yield return new LexikonEintrag { Label = "rabattbetrag", Rolle = LexikonRolle.RabattBetrag, Gruppen = { LexikonGruppen.SpaltenTitel }, Synonyme = { "rabatteur" } };
            yield return new LexikonEintrag { Label = "rabatt", Rolle = LexikonRolle.RabattProzent, Gruppen = { LexikonGruppen.SpaltenTitel }, Synonyme = { "discount", "nachlass" } };
            yield return new LexikonEintrag { Label = "rab", Rolle = LexikonRolle.RabattProzent, Gruppen = { LexikonGruppen.SpaltenTitel }, NurExakt = true };
            yield return new LexikonEintrag { Label = "rab%", Rolle = LexikonRolle.RabattProzent, Gruppen = { LexikonGruppen.SpaltenTitel }, NurExakt = true };
            // These are substring matches placed before the price entries. "Preis inkl. MwSt."
            // becomes "preisinklmwst", matches the synonym "mwst" here, and gets UstSatz rather
            // than Einzelpreis.
            yield return new LexikonEintrag { Label = "ust", Rolle = LexikonRolle.UstSatz, Gruppen = { LexikonGruppen.SpaltenTitel }, Synonyme = { "mwst", "steuer", "vat", "tax" } };
            yield return new LexikonEintrag { Label = "einzel", Rolle = LexikonRolle.Einzelpreis, Gruppen = { LexikonGruppen.SpaltenTitel }, Synonyme = { "stueckpreis", "stückpreis", "unitprice", "listenpreis", "vkpreis" } };
            yield return new LexikonEintrag { Label = "ep", Rolle = LexikonRolle.Einzelpreis, Gruppen = { LexikonGruppen.SpaltenTitel }, NurExakt = true };
            yield return new LexikonEintrag { Label = "epreis", Rolle = LexikonRolle.Einzelpreis, Gruppen = { LexikonGruppen.SpaltenTitel }, NurExakt = true };
            yield return new LexikonEintrag { Label = "vk", Rolle = LexikonRolle.Einzelpreis, Gruppen = { LexikonGruppen.SpaltenTitel }, NurExakt = true };
            yield return new LexikonEintrag { Label = "evk", Rolle = LexikonRolle.Einzelpreis, Gruppen = { LexikonGruppen.SpaltenTitel }, NurExakt = true };
            // Placed before "preis", so "Gesamtpreis", and "Nettopreis" through the synonym
            // "netto", get Gesamt. "Endbetrag" is excluded here, finds no later entry and stays
            // Keine.
            yield return new LexikonEintrag { Label = "gesamt", Rolle = LexikonRolle.Gesamt, Gruppen = { LexikonGruppen.SpaltenTitel }, Synonyme = { "netto", "betrag", "summe", "total", "amount", "wert", "gpreis" }, Ausschluss = { "endbetrag" } };
            yield return new LexikonEintrag { Label = "preis", Rolle = LexikonRolle.Einzelpreis, Gruppen = { LexikonGruppen.SpaltenTitel }, Synonyme = { "price" } };
            // Exact only, so "nr" must be the whole normalised title and "Artikelnr" is not read
            // as Pos. As the last SpaltenTitel entries, they match only titles that no earlier
            // entry took.
            foreach (string m in new[] { "pos", "posnr", "position", "nr", "lfd", "lfdnr" })
                yield return new LexikonEintrag { Label = m, Rolle = LexikonRolle.Pos, Gruppen = { LexikonGruppen.SpaltenTitel }, NurExakt = true };
            // KopfAngabe labels keep capitals, umlauts and inner spaces. KenntLabel compares
            // lowercase, colon-free keys, so "Fällig am:" matches "Fällig am". NurExakt takes
            // effect only in TitelPasst and SpaltenRolle.
            foreach (string m in new[] { "Nettofälligkeit", "Fälligkeit", "Fälligkeitsdatum", "Fällig am", "Zahlungsziel", "Zahlbar bis", "Zahlung bis", "Zahlungstermin" })
                yield return new LexikonEintrag { Label = m, Rolle = LexikonRolle.Faelligkeit, Gruppen = { LexikonGruppen.KopfAngabe }, NurExakt = true };
            // Each spelling is its own entry because LabelSchluessel removes only surrounding
            // spaces and trailing colons, not inner dots, dashes or spaces. "Kd.Nr." and "Kd-Nr."
            // therefore never share a key.
            foreach (string m in new[] { "Kunden-Nr.", "Kunden-Nr", "Kunden Nr.", "Kundennr.", "Kundennr", "Kundennummer", "Kunden-Nummer", "Kd.Nr.", "Kd.Nr", "Kd.-Nr.", "Kd-Nr.", "Ihre Kd.Nr", "Ihre Kd.Nr.", "Ihre Kundennummer" })
                yield return new LexikonEintrag { Label = m, Rolle = LexikonRolle.Kundennummer, Gruppen = { LexikonGruppen.KopfAngabe }, NurExakt = true };
        }

        // Vergleichsschluessel eines Labels: getrimmt, ohne Doppelpunkt am Ende, klein.
        internal static string LabelSchluessel(string t) =>
            (t ?? string.Empty).Trim().TrimEnd(':').Trim().ToLowerInvariant();

        // Vergleichsschluessel eines Labels bei der Vorlagen-Suche.
        internal static string VorlagenLabelSchluessel(string t) =>
            (t ?? string.Empty).Trim().TrimEnd(':').Trim().ToLowerInvariant();
    }
}
