using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Galsanix.Protocol.Messages;
using Galsanix.Protocol.Views;
using Galsanix.Tests.Spielserver;
using Galsanix.UI;
using UnityEngine.UIElements;
using Xunit;
using static Galsanix.Tests.BrettUmgebung;

namespace Galsanix.Tests
{
    /// <summary>
    /// Die Züge auf dem Brett (Issue 7, erste Hälfte): Mulligan, Nähren, Kreatur, die drei
    /// Zauberformen mit ihrer Wahl, Splitter und Schmieden — in einer Übungspartie oder einer
    /// Schnellsuche gegen einen Sockel, mit festem Seed.
    /// </summary>
    public class BrettZuegeTests
    {
        private const string Meister = "der-zwergen-schmied";
        private static readonly List<string> Deck = JeDrei("glutwolf", "hoehlenbaer", "wandersoeldner", "grenzwache", "feuerstoss",
            "runenfunke", "steinhagel", "feuersplitter", "erdsplitter", "grauer-splitter");

        private static string H(string schluessel, params object[] werte) => Texte.Hole(schluessel, werte);

        /// <summary>Eine Übungspartie von Mara (Seite 0) mit dem ersten passenden Seed; ihre Mischung.</summary>
        private static async Task<(TestServer, Spielumgebung, List<string>)> Uebung(Func<List<string>, List<string>, bool> passt)
        {
            int seed = FindeSeed(Deck, (e, f, erster) => erster == 0 && passt(e, f));
            var s = await Starte(seed);
            var u = new Spielumgebung(s.App.Urls.First());
            Betrete(u, "Mara", "Runenfeuer2024", GibDeck(s, "Mara", Meister, Deck));
            return (s, u, Mischung(Deck, seed).Eigen);
        }

        /// <summary>
        /// Eine Schnellsuche: Finn (Seite 0, ohne Brett) zieht nach der Strategie, Mara (Seite 1)
        /// auf dem Brett beginnt; ihre Mischung und seine.
        /// </summary>
        private static async Task<(TestServer, Spielumgebung, Gegenseite, List<string>, List<string>)> Schnellsuche(
            Func<List<string>, List<string>, bool> passt, Func<GameView, ActionMessage> strategie)
        {
            int seed = FindeSeed(Deck, (f, e, erster) => erster == 1 && passt(e, f));
            var s = await Starte(seed);
            var finn = await Gegenseite.Starte(s, "Finn", "Shardstorm2024", GibDeck(s, "Finn", Meister, Deck), strategie);
            var u = new Spielumgebung(s.App.Urls.First());
            Betrete(u, "Mara", "Runenfeuer2024", GibDeck(s, "Mara", Meister, Deck), false);
            u.Klicke(H("ui.mulliganKeep"));
            var m = Mischung(Deck, seed);
            return (s, u, finn, m.Fremd, m.Eigen);
        }

        /// <summary>Der Zug des Gegners, der nichts spielt und nicht angreift.</summary>
        private static ActionMessage Still(GameView v) => v.Pending.Kind switch
        {
            "MulliganDecision" => new ActionMessage { Kind = "mulligan" },
            "MainPhaseDecision" => new ActionMessage { Kind = "endMain" },
            "DeclareAttackersDecision" => new ActionMessage { Kind = "declareAttackers", AttackerIds = new List<int>() },
            _ => new ActionMessage { Kind = "choose", ChosenIds = v.Pending.Options.Take(v.Pending.Minimum).ToList() }
        };

        private static int Anzahl(List<string> karten, string id, int bis) => karten.Take(bis).Count(k => k == id);

        private static VisualElement Kreatur(Spielumgebung u, string id) => u.Alle("feldkarte").FirstOrDefault(e => Text(e).Contains(Name(id)));

        private static string Mana(Spielumgebung u) => ((Label)u.Alle("mana-zahl").Last()).text;

        [Fact]
        public async Task Mulligan_behalten_und_neue_Hand()
        {
            var (s, u, eigen) = await Uebung((e, f) => true);
            await using var _ = s;
            using var __ = u;
            Assert.Equal(eigen.Take(5).Select(Name), Hand(u));
            u.Klicke(H("ui.mulliganKeep"));
            Bis(u, () => Hand(u).Count == 6);
            Assert.Equal(eigen.Take(6).Select(Name), Hand(u));

            // Dieselbe Partie noch einmal (gleicher Seed), jetzt mit neuer Hand.
            u.Lade("Spielbrett");
            Bis(u, () => u.Zeigt(H("ui.mulliganTake")));
            u.Klicke(H("ui.mulliganTake"));
            Bis(u, () => Hand(u).Count == 6);
            Assert.NotEqual(eigen.Take(6).Select(Name), Hand(u));
        }

        [Fact]
        public async Task Kreatur_Manastein_Splitter_angelegt_und_frei()
        {
            var (s, u, _) = await Uebung((e, f) => e.Take(6).Contains("glutwolf") && e.Take(6).Contains("grauer-splitter") && Anzahl(e, "feuersplitter", 7) >= 2);
            await using var _s = s;
            using var _u = u;
            u.Klicke(H("ui.mulliganKeep"));
            Spiele(u, "grauer-splitter", H("ui.shardManaStone"));
            Bis(u, () => Mana(u) == "2 / 2" && !Hand(u).Contains(Name("grauer-splitter")));
            Spiele(u, "glutwolf", H("ui.playCard"));
            Bis(u, () => Kreatur(u, "glutwolf") is { } k && Text(k).Contains("2 / 2") && Text(k).Contains("⧗"));
            Assert.Equal("0 / 2", Mana(u));
            BeendeZug(u);

            Spiele(u, "feuersplitter", H("ui.shardAttach"));
            u.Klicke(Kreatur(u, "glutwolf"));
            Bis(u, () => Text(Kreatur(u, "glutwolf")).Contains("3 / 2"));
            var wolf = Kreatur(u, "glutwolf");
            Assert.Contains(Enumerable.Range(0, wolf.childCount), i => wolf[i].ClassListContains("splitterband"));
            Spiele(u, "feuersplitter", H("ui.shardPlaceBare"));
            Bis(u, () => u.Alle("splitter-zahl").Any(z => ((Label)z).text == "2"));
            Assert.Contains("3 / 2", Text(Kreatur(u, "glutwolf")));
            Assert.Equal("1 / 3", Mana(u));
        }
    }
}
