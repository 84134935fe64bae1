// Stand-in of the game server: its store, kept in memory. One instance per built app; one lock
// (Sperre) for everything. The seeded accounts are listed in README.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using Galsanix.Cards;
using Galsanix.Engine.Decks;

namespace Galsanix.Spielserver
{
    /// <summary>Ein Spielerkonto mit seiner Sammlung (Karten-Id → Anzahl).</summary>
    public sealed class Konto
    {
        public long Id;
        public string Email;
        public string Anzeigename;
        public string Passwort;
        public string Sprache;
        public string Avatar;
        public DateTime Beitritt;
        public int Wertung = 1000;
        public int Siege;
        public int Niederlagen;
        public int Partien;
        public Dictionary<string, int> Sammlung = new Dictionary<string, int>();
    }

    /// <summary>Ein gespeichertes Deck; es behält seinen Teilcode.</summary>
    public sealed class GespeichertesDeck
    {
        public long Id;
        public long KontoId;
        public string Name;
        public string MeisterId;
        public List<string> KartenIds;
        public string TeilCode;
    }

    /// <summary>Eine Postnachricht; jede Seite löscht nur ihre Sicht.</summary>
    public sealed class Postnachricht
    {
        public long Von;
        public long An;
        public string Betreff;
        public string Text;
        public DateTime Zeit;
        public bool Gelesen;
        public bool WegBeimAbsender;
        public bool WegBeimEmpfaenger;
    }

    /// <summary>
    /// Alles, was der Server weiß: Konten, Sitzungen, Decks, Freundschaften, Post und wer gerade
    /// da ist. Wer liest oder schreibt, hält <see cref="Sperre"/>.
    /// </summary>
    public sealed class Spieldaten
    {
        private const string CodeZeichen = "ABCDEFGHJKMNPQRSTUVWXYZ23456789";

        public readonly object Sperre = new object();
        public readonly List<Konto> Konten = new List<Konto>();
        public readonly Dictionary<string, Konto> Tokens = new Dictionary<string, Konto>();
        public readonly List<GespeichertesDeck> Decks = new List<GespeichertesDeck>();
        /// <summary>Freundschaften, je Paar einmal als (kleinere Id, größere Id).</summary>
        public readonly HashSet<(long, long)> Freunde = new HashSet<(long, long)>();
        /// <summary>Offene Anfragen als (von, an).</summary>
        public readonly HashSet<(long, long)> Anfragen = new HashSet<(long, long)>();
        /// <summary>Blockaden als (wer blockiert, wen).</summary>
        public readonly HashSet<(long, long)> Blockiert = new HashSet<(long, long)>();
        /// <summary>Alle Nachrichten, älteste zuerst.</summary>
        public readonly List<Postnachricht> Nachrichten = new List<Postnachricht>();

        /// <summary>Offene Partie-Sockel je Konto; vom Sockel-Teil gepflegt.</summary>
        public readonly Dictionary<long, int> OffeneSockel = new Dictionary<long, int>();
        /// <summary>Konten in einer laufenden Partie; vom Sockel-Teil gepflegt.</summary>
        public readonly HashSet<long> ImSpiel = new HashSet<long>();
        /// <summary>
        /// Schickt <c>{"type":…}</c> an die offenen Sockel eines Kontos; vom Sockel-Teil gesetzt.
        /// Wird außerhalb der Sperre aufgerufen.
        /// </summary>
        public Action<long, string> Melde;

        private readonly List<(long, string)> _ausstehend = new List<(long, string)>();
        private long _naechstesKonto = 1;
        private long _naechstesDeck = 1;

        public Spieldaten()
        {
            Saeen();
        }

        public Konto KontoZuToken(string token)
        {
            lock (Sperre)
            {
                return token != null && Tokens.TryGetValue(token, out var k) ? k : null;
            }
        }

        public Konto KontoMitId(long id) => Konten.FirstOrDefault(k => k.Id == id);

        public Konto KontoMitName(string name) => Konten.FirstOrDefault(
            k => string.Equals(k.Anzeigename, name?.Trim(), StringComparison.OrdinalIgnoreCase));

        /// <summary>Das eigene Deck mit dieser Id, sonst null.</summary>
        public GespeichertesDeck DeckVon(long kontoId, long deckId) =>
            Decks.FirstOrDefault(d => d.Id == deckId && d.KontoId == kontoId);

        /// <summary><c>inMatch</c>, <c>online</c> (offener Sockel) oder <c>offline</c>.</summary>
        public string Zustand(long kontoId) =>
            ImSpiel.Contains(kontoId) ? "inMatch"
            : OffeneSockel.TryGetValue(kontoId, out int n) && n > 0 ? "online"
            : "offline";

        /// <summary>Eine gewertete Partie: der Sieger +15, der Verlierer −15.</summary>
        public void WerteAus(long siegerId, long verliererId)
        {
            lock (Sperre)
            {
                Konto sieger = KontoMitId(siegerId), verlierer = KontoMitId(verliererId);
                sieger.Wertung += 15;
                sieger.Siege++;
                sieger.Partien++;
                verlierer.Wertung -= 15;
                verlierer.Niederlagen++;
                verlierer.Partien++;
            }
        }

        /// <summary>Platz unter den Konten mit gewerteter Partie, nach Wertung; sonst null.</summary>
        public int? Platz(Konto k) =>
            k.Partien == 0 ? (int?)null
            : 1 + Konten.Count(o => o.Partien > 0 && o.Wertung > k.Wertung);

        /// <summary>Ein neuer Code aus 12 Buchstaben und Ziffern (Teilcodes, Tische).</summary>
        public static string NeuerCode() =>
            new string(Enumerable.Range(0, 12)
                .Select(_ => CodeZeichen[RandomNumberGenerator.GetInt32(CodeZeichen.Length)]).ToArray());

        /// <summary>Ein eingegebener Code ohne Leerzeichen, Striche und '+', groß geschrieben.</summary>
        public static string Bereinige(string code) =>
            new string((code ?? "").Where(c => c != '-' && c != '+' && !char.IsWhiteSpace(c)).ToArray()).ToUpperInvariant();

        public static string Formatiere(string code) =>
            code.Substring(0, 4) + "-" + code.Substring(4, 4) + "-" + code.Substring(8, 4);

        public Konto NeuesKonto(string email, string name, string passwort, string sprache, string avatar)
        {
            var k = new Konto
            {
                Id = _naechstesKonto++, Email = email, Anzeigename = name, Passwort = passwort,
                Sprache = sprache, Avatar = avatar, Beitritt = DateTime.UtcNow,
            };
            Konten.Add(k);
            return k;
        }

        public GespeichertesDeck NeuesDeck(long kontoId, string name, string meisterId, List<string> kartenIds)
        {
            var d = new GespeichertesDeck
            {
                Id = _naechstesDeck++, KontoId = kontoId, Name = name, MeisterId = meisterId,
                KartenIds = kartenIds,
            };
            Decks.Add(d);
            return d;
        }

        /// <summary>Merkt eine Meldung vor; <see cref="SendeMeldungen"/> schickt sie nach der Sperre.</summary>
        public void Merke(long kontoId, string typ) => _ausstehend.Add((kontoId, typ));

        public void SendeMeldungen()
        {
            List<(long, string)> jetzt;
            lock (Sperre)
            {
                jetzt = _ausstehend.ToList();
                _ausstehend.Clear();
            }
            foreach (var (konto, typ) in jetzt)
            {
                Melde?.Invoke(konto, typ);
            }
        }

        // Drei Konten: zwei mit Rang und fertigem Deck, eines ohne gewertete Partie und ohne Deck.
        private void Saeen()
        {
            var meister = BundledCards.Database.RuneMasters.ToList();
            var mara = NeuesKonto("mara@galsanix.test", "Mara", "Runenfeuer2024", "de", meister[0].Id);
            Gib(mara, meister[0], meister[1]);
            (mara.Wertung, mara.Siege, mara.Niederlagen, mara.Partien) = (1045, 7, 4, 11);
            mara.Beitritt = new DateTime(2025, 3, 14, 0, 0, 0, DateTimeKind.Utc);

            var finn = NeuesKonto("finn@galsanix.test", "Finn", "Shardstorm2024", "en", meister[2].Id);
            Gib(finn, meister[2], meister[3]);
            (finn.Wertung, finn.Siege, finn.Niederlagen, finn.Partien) = (1015, 3, 2, 5);
            finn.Beitritt = new DateTime(2025, 6, 2, 0, 0, 0, DateTimeKind.Utc);

            var lena = NeuesKonto("lena@galsanix.test", "Lena", "Splitterkrieg1", "de", meister[4].Id);
            Gib(lena, meister[4]);
            lena.Beitritt = new DateTime(2026, 1, 20, 0, 0, 0, DateTimeKind.Utc);

            Freunde.Add((mara.Id, finn.Id));
        }

        // Die Meister und je 3 (höchstens MaxCopies) jeder Deckkarte, die sie erlauben; eine
        // Karte nur einmal, so weit der erste Meister danach noch 30 Karten findet. Dazu ein
        // fertiges Deck für den ersten Meister, wenn das Konto mehr als einen hat.
        private void Gib(Konto k, params RuneMasterDefinition[] meister)
        {
            var db = BundledCards.Database;
            foreach (var m in meister)
            {
                k.Sammlung[m.Id] = 1;
                foreach (var karte in db.DeckCards.Where(c => DeckValidator.IsRuneAllowed(c, m)))
                {
                    k.Sammlung[karte.Id] = Math.Min(3, karte.MaxCopies);
                }
            }

            var erlaubt = db.DeckCards.Where(c => DeckValidator.IsRuneAllowed(c, meister[0])).ToList();
            int summe = erlaubt.Sum(c => k.Sammlung[c.Id]);
            var knapp = erlaubt.LastOrDefault(c => k.Sammlung[c.Id] == 3 && summe - 2 >= 30);
            if (knapp != null) k.Sammlung[knapp.Id] = 1;

            if (meister.Length < 2) return;
            var karten = erlaubt.SelectMany(c => Enumerable.Repeat(c.Id, k.Sammlung[c.Id])).Take(30).ToList();
            NeuesDeck(k.Id, k.Anzeigename + "s Deck", meister[0].Id, karten);
        }
    }
}
