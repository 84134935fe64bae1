using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Galsanix.Cards;
using Galsanix.Netzwerk;
using Galsanix.Protocol.Messages;
using Galsanix.Protocol.Views;
using Galsanix.Tests.Spielserver;
using Galsanix.UI;
using UnityEngine.UIElements;
using Xunit;

namespace Galsanix.Tests
{
    /// <summary>
    /// Bringt einen Test auf das Brett einer gelenkten Partie: ein Deck aus gewählten Karten für
    /// das Konto, ein Seed (Server-Option <c>--Lobby:Seed</c>) mit bekannter Mischung, dann Anmelden
    /// und das Spielbrett laden, bis es die erste Ansicht zeigt.
    /// </summary>
    public static class BrettUmgebung
    {
        /// <summary>Das Brett hat eine Ansicht gezeichnet (die Hand steht).</summary>
        public static bool HatAnsicht(Spielumgebung u) => u.Alle("hand").Count > 0;

        /// <summary>Startet den Server mit festem Seed.</summary>
        public static System.Threading.Tasks.Task<TestServer> Starte(int seed) =>
            TestServer.Starte("--Lobby:Seed=" + seed);

        /// <summary>Speichert dem Konto ein Deck (die Karten gehören ihm dann) und gibt seine Id.</summary>
        public static long GibDeck(TestServer server, string name, string meister, IList<string> karten)
        {
            lock (server.Daten.Sperre)
            {
                var konto = server.Daten.KontoMitName(name);
                foreach (var g in karten.Append(meister).GroupBy(k => k))
                    konto.Sammlung[g.Key] = Math.Max(konto.Sammlung.GetValueOrDefault(g.Key), g.Count());
                return server.Daten.NeuesDeck(konto.Id, "Testdeck", meister, karten.ToList()).Id;
            }
        }

        /// <summary>
        /// Die Mischung der Partie mit diesem Seed: das Deck der Seite 0 (die ersten 5 sind die Hand,
        /// danach die Züge), das der Seite 1 (gleiche Karten) und wer beginnt.
        /// </summary>
        public static (List<string> Eigen, List<string> Fremd, int Erster) Mischung(IList<string> karten, int seed)
        {
            var partie = new global::Galsanix.Spielserver.Partie(new[] { "", "" }, new[] { "", "" }, new[] { karten, karten }, seed);
            return (partie.Reihenfolge(0), partie.Reihenfolge(1), partie.Erster);
        }

        /// <summary>Der erste Seed, dessen Mischung passt.</summary>
        public static int FindeSeed(IList<string> karten, Func<List<string>, List<string>, int, bool> passt) =>
            Enumerable.Range(1, 2000000).First(s =>
            {
                var m = Mischung(karten, s);
                return passt(m.Eigen, m.Fremd, m.Erster);
            });

        /// <summary>Ein Deck aus je drei dieser Karten.</summary>
        public static List<string> JeDrei(params string[] ids) => ids.SelectMany(id => Enumerable.Repeat(id, 3)).ToList();

        /// <summary>Der Kartenname in der Sprache der Sitzung.</summary>
        public static string Name(string id) => BundledCards.Catalog(Sitzung.Sprache).NameOf(BundledCards.Database.Get(id));

        /// <summary>Alle Texte eines Elements und seiner Kinder.</summary>
        public static string Text(VisualElement e) =>
            string.Join(" ", Spielumgebung.TexteVon(e).Where(t => !string.IsNullOrEmpty(t))
                .Concat(Enumerable.Range(0, e.childCount).Select(i => Text(e[i]))));

        /// <summary>Die Namen der Handkarten, von links.</summary>
        public static List<string> Hand(Spielumgebung u) =>
            u.Alle("handkarte").Select(e => Enumerable.Range(0, e.childCount).Select(i => e[i]).OfType<Label>().First().text).ToList();

        /// <summary>Wartet auf die Bedingung, sonst ein Fehler mit dem Bildschirm.</summary>
        public static void Bis(Spielumgebung u, Func<bool> bedingung) => Assert.True(u.Warte(bedingung), u.Bildschirm());

        /// <summary>Öffnet die (nicht geliehene) Handkarte und klickt den Knopf der Überlagerung.</summary>
        public static void Spiele(Spielumgebung u, string kartenId, string knopf)
        {
            Bis(u, () => Hauptphase(u) && Hand(u).Contains(Name(kartenId)));
            int vorher = Hand(u).Count;
            // Ein verblassendes Stück zeichnet das Brett nach 700 ms neu und schließt dabei die Karte.
            Bis(u, () =>
            {
                if (u.Finde<Button>(knopf) == null)
                    u.Klicke(u.Alle("handkarte").First(e => !e.ClassListContains("handkarte--geliehen") && Text(e).StartsWith(Name(kartenId))));
                return u.Finde<Button>(knopf) != null;
            });
            u.Klicke(knopf);
            if (knopf != Texte.Hole("ui.shardAttach"))
                Bis(u, () => Hand(u).Count < vorher);
        }

        /// <summary>
        /// Beendet den eigenen Zug ohne Angriff, fängt nichts ab, legt über dem Handlimit die ersten
        /// Karten ab (außer <paramref name="behalte"/>), bis wieder die eigene Hauptphase oder das
        /// Nähren da ist.
        /// </summary>
        public static void BeendeZug(Spielumgebung u, params string[] behalte)
        {
            Bis(u, () => Hauptphase(u));
            u.Klicke(Texte.Hole("ui.stateToCombat"));
            Bis(u, () => u.Finde<Button>(Texte.Hole("ui.stateNoAttack")) != null);
            u.Klicke(Texte.Hole("ui.stateNoAttack"));
            var namen = behalte.Select(Name).ToList();
            Bis(u, () =>
            {
                if (u.Finde<Button>(Texte.Hole("ui.blockNone")) is { } nichts && nichts.enabledInHierarchy)
                    u.Klicke(nichts);
                else if (u.Zeigt(Texte.Hole("prompt.handLimitDiscard")))
                {
                    var weg = u.Alle("handkarte").Where(e => !namen.Any(n => Text(e).StartsWith(n))).ToList();
                    for (int i = 0; i < Hand(u).Count - 7; i++)
                        u.Klicke(weg[i]);
                    u.Klicke(Texte.Hole("ui.confirm"));
                }
                return Hauptphase(u) || u.Zeigt(Texte.Hole("prompt.nourish"));
            });
        }

        /// <summary>Die eigene Hauptphase: der Zustandskreis führt zum Kampf.</summary>
        public static bool Hauptphase(Spielumgebung u) => u.Finde<Button>(Texte.Hole("ui.stateToCombat")) is { } k && k.enabledInHierarchy;

        /// <summary>Meldet sich an und lädt das Brett mit dem Deck, bis es die erste Ansicht zeigt.</summary>
        public static void Betrete(Spielumgebung u, string login, string passwort, long deck, bool gegenKi = true)
        {
            u.MeldeAn(login, passwort);
            Spielbrett.GewaehltesDeck = deck;
            Spielbrett.GegenKi = gegenKi;
            u.Lade("Spielbrett");
            Assert.True(u.Warte(() => HatAnsicht(u)), u.Bildschirm());
        }
    }

    /// <summary>
    /// Die andere Seite einer Schnellsuche ohne Brett: ein Sockel, der sich anmeldet, anstellt, das
    /// Deck wählt und jede eigene Entscheidung mit dem Zug der Strategie beantwortet.
    /// </summary>
    public sealed class Gegenseite : IAsyncDisposable
    {
        private Sockel _sockel;
        /// <summary>Die letzte Ansicht.</summary>
        public volatile GameView Ansicht;

        public static async Task<Gegenseite> Starte(TestServer server, string login, string passwort, long deck, Func<GameView, ActionMessage> strategie)
        {
            var g = new Gegenseite { _sockel = await Sockel.Melde(server, login, passwort) };
            await g._sockel.Sende(new ClientMessage { Type = "queue", Practice = false });
            _ = Task.Run(async () =>
            {
                for (var m = await g._sockel.Naechste(Timeout.Infinite); m != null; m = await g._sockel.Naechste(Timeout.Infinite))
                {
                    if (m.Type == "matchFound")
                        await g._sockel.Sende(new ClientMessage { Type = "selectDeck", DeckId = deck });
                    if (m.Type != "state")
                        continue;
                    g.Ansicht = m.View;
                    if (m.View.Pending is { IsYours: true })
                        await g._sockel.Handle(strategie(m.View));
                }
            });
            return g;
        }

        public ValueTask DisposeAsync() => _sockel.DisposeAsync();
    }
}
