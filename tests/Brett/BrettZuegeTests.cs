/*
 * Plays whole matches against a test server through the board UI. FindeSeed picks a seed whose
 * shuffle puts the cards each scenario needs at known positions, and Mischung with the same seed
 * returns those orders, so tests can predict each draw by index. Uebung opens a practice match in
 * which the board player is side 0 and starts. Schnellsuche starts a quick match in which a
 * Gegenseite on its own socket answers every pending decision through a strategy function (Still
 * or Schmied), and the board player, as side 1, keeps her hand at once. Each test then clicks
 * through turns with Spiele and BeendeZug and waits on UI states with Bis; server, board and
 * opponent are disposed through using.
 */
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
    /// Die Züge auf dem Brett: Mulligan, Nähren, Kreatur, die drei
    /// Zauberformen mit ihrer Wahl, Splitter und Schmieden — in einer Übungspartie oder einer
    /// Schnellsuche gegen einen Sockel, mit festem Seed.
    /// </summary>
    public class BrettZuegeTests
    {
        /// <summary>
        /// Both sides build their decks with this master, so Schmied can forge Fire and place Earth
        /// shards just as the board player does.
        /// </summary>
        private const string Meister = "der-zwergen-schmied";
        /// <summary>
        /// Mischung shuffles this list with the seed, so its content and order fix which card every
        /// index of the returned orders holds.
        /// </summary>
        private static readonly List<string> Deck = JeDrei("glutwolf", "hoehlenbaer", "wandersoeldner", "grenzwache", "feuerstoss",
            "runenfunke", "steinhagel", "feuersplitter", "erdsplitter", "grauer-splitter");

        /// <summary>
        /// Shortcut for the localized UI text, so clicks and asserts name buttons and messages
        /// through their keys rather than literal strings.
        /// </summary>
        private static string H(string schluessel, params object[] werte) => Texte.Hole(schluessel, werte);

        /// <summary>Eine Übungspartie von Mara (Seite 0) mit dem ersten passenden Seed; ihre Mischung.</summary>
        private static async Task<(TestServer, Spielumgebung, List<string>)> Uebung(Func<List<string>, List<string>, bool> passt)
        {
            // Side 0 is the board player here, so FindeSeed's first deck is hers and erster == 0
            // makes her begin; passt always receives her order first.
            int seed = FindeSeed(Deck, (e, f, erster) => erster == 0 && passt(e, f));
            var s = await Starte(seed);
            var u = new Spielumgebung(s.App.Urls.First());
            Betrete(u, "Mara", "Runenfeuer2024", GibDeck(s, "Mara", Meister, Deck));
            // Returns her shuffled order from the same seed, so callers can index it to predict
            // her hand and her draws.
            return (s, u, Mischung(Deck, seed).Eigen);
        }

        /// <summary>
        /// Eine Schnellsuche: Finn (Seite 0, ohne Brett) zieht nach der Strategie, Mara (Seite 1)
        /// auf dem Brett beginnt; ihre Mischung und seine.
        /// </summary>
        private static async Task<(TestServer, Spielumgebung, Gegenseite, List<string>, List<string>)> Schnellsuche(
            Func<List<string>, List<string>, bool> passt, Func<GameView, ActionMessage> strategie)
        {
            // The board player is side 1, so FindeSeed's first order is the opponent's: the
            // parameters are swapped so that passt still gets hers first, and erster == 1 makes
            // her begin.
            int seed = FindeSeed(Deck, (f, e, erster) => erster == 1 && passt(e, f));
            var s = await Starte(seed);
            // The opponent joins over its own socket and answers every decision with strategie,
            // without a board.
            var finn = await Gegenseite.Starte(s, "Finn", "Shardstorm2024", GibDeck(s, "Finn", Meister, Deck), strategie);
            var u = new Spielumgebung(s.App.Urls.First());
            Betrete(u, "Mara", "Runenfeuer2024", GibDeck(s, "Mara", Meister, Deck), false);
            // Keeping the hand here means every Schnellsuche test starts past the mulligan.
            u.Klicke(H("ui.mulliganKeep"));
            var m = Mischung(Deck, seed);
            // Fremd is side 1, which is the board player here, so the fourth tuple element is her
            // order and the fifth is the opponent's; callers destructure them as (e, f).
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

        /// <summary>
        /// Counts copies of id among the first bis cards of an order. For example, Anzahl(["a",
        /// "b", "a"], "a", 2) is 1, because only index 0 lies within the first two.
        /// </summary>
        private static int Anzahl(List<string> karten, string id, int bis) => karten.Take(bis).Count(k => k == id);

        /// <summary>
        /// Matches by localized name rather than id, because field cards show only text; returns
        /// null while no such card is shown, which the Bis conditions rely on.
        /// </summary>
        private static VisualElement Kreatur(Spielumgebung u, string id) => u.Alle("feldkarte").FirstOrDefault(e => Text(e).Contains(Name(id)));

        /// <summary>
        /// Reads the last mana-zahl label. Its text has the form "available / total", for example
        /// "0 / 2" after a 2-cost creature is played from 2 mana.
        /// </summary>
        private static string Mana(Spielumgebung u) => ((Label)u.Alle("mana-zahl").Last()).text;

        [Fact]
        public async Task Mulligan_behalten_und_neue_Hand()
        {
            // The filter accepts any seed, so only the seed's shuffle decides the cards.
            var (s, u, eigen) = await Uebung((e, f) => true);
            await using var _ = s;
            using var __ = u;
            // Before the mulligan decision, the hand is exactly the first five cards of her order.
            Assert.Equal(eigen.Take(5).Select(Name), Hand(u));
            u.Klicke(H("ui.mulliganKeep"));
            Bis(u, () => Hand(u).Count == 6);
            // Keeping draws index 5, so the hand becomes the first six cards.
            Assert.Equal(eigen.Take(6).Select(Name), Hand(u));

            // Dieselbe Partie noch einmal (gleicher Seed), jetzt mit neuer Hand.
            u.Lade("Spielbrett");
            // Reloading the board brings the mulligan prompt back for the same seed, so the
            // alternative choice can be compared with the kept hand.
            Bis(u, () => u.Zeigt(H("ui.mulliganTake")));
            u.Klicke(H("ui.mulliganTake"));
            Bis(u, () => Hand(u).Count == 6);
            // A new hand must differ from the first six cards of the order.
            Assert.NotEqual(eigen.Take(6).Select(Name), Hand(u));
        }

        [Fact]
        public async Task Kreatur_Manastein_Splitter_angelegt_und_frei()
        {
            // Needs the wolf and the grey shard among the six cards held after keeping, and both
            // fire shards by index 6, the draw of the next turn.
            var (s, u, _) = await Uebung((e, f) => e.Take(6).Contains("glutwolf") && e.Take(6).Contains("grauer-splitter") && Anzahl(e, "feuersplitter", 7) >= 2);
            await using var _s = s;
            using var _u = u;
            u.Klicke(H("ui.mulliganKeep"));
            Spiele(u, "grauer-splitter", H("ui.shardManaStone"));
            // Placing the grey shard as a mana stone gives 2 of 2 mana in the first turn, and the
            // shard leaves the hand.
            Bis(u, () => Mana(u) == "2 / 2" && !Hand(u).Contains(Name("grauer-splitter")));
            Spiele(u, "glutwolf", H("ui.playCard"));
            // The wait also requires the ⧗ mark on the freshly played wolf. Casting it spends the
            // whole 2 mana, giving "0 / 2".
            Bis(u, () => Kreatur(u, "glutwolf") is { } k && Text(k).Contains("2 / 2") && Text(k).Contains("⧗"));
            Assert.Equal("0 / 2", Mana(u));
            BeendeZug(u);

            // Attaching needs a target: the click on the wolf completes the play and raises it
            // from 2 / 2 to 3 / 2.
            Spiele(u, "feuersplitter", H("ui.shardAttach"));
            u.Klicke(Kreatur(u, "glutwolf"));
            Bis(u, () => Text(Kreatur(u, "glutwolf")).Contains("3 / 2"));
            var wolf = Kreatur(u, "glutwolf");
            // An attached shard appears as a splitterband child inside the creature's element.
            Assert.Contains(Enumerable.Range(0, wolf.childCount), i => wolf[i].ClassListContains("splitterband"));
            // A bare shard joins the shard pile instead; the wolf keeps 3 / 2 and the mana ends at
            // "1 / 3".
            Spiele(u, "feuersplitter", H("ui.shardPlaceBare"));
            Bis(u, () => u.Alle("splitter-zahl").Any(z => ((Label)z).text == "2"));
            Assert.Contains("3 / 2", Text(Kreatur(u, "glutwolf")));
            Assert.Equal("1 / 3", Mana(u));
        }
        [Fact]
        public async Task Schmieden_Runenring_Wahnsinn_Naehren_zahlen_und_lassen()
        {
            // Needs a fire shard in her opening six and all three by index 6, then an earth shard
            // by index 8 and all three by index 9. With Still as the opponent, nothing interferes
            // with her runes.
            var (s, u, finn, e, _) = await Schnellsuche((e, f) => Anzahl(e, "feuersplitter", 6) >= 1 && Anzahl(e, "feuersplitter", 7) == 3
                && Anzahl(e, "erdsplitter", 9) >= 1 && Anzahl(e, "erdsplitter", 10) == 3, Still);
            await using var _s = s;
            using var _u = u;
            await using var _f = finn;
            string feuer = H("ui.rune.Fire"), erde = H("ui.rune.Earth");
            // One fire shard in the first turn and two in the second give the three that the forge
            // needs.
            Spiele(u, "feuersplitter", H("ui.shardPlaceBare"));
            BeendeZug(u);
            Spiele(u, "feuersplitter", H("ui.shardPlaceBare"));
            Spiele(u, "feuersplitter", H("ui.shardPlaceBare"));
            BeendeZug(u);
            // Drei Feuersplitter: die Gemme schmiedet, der Runenring leuchtet.
            Bis(u, () => u.Alle("gemme--schmiedbar").Count == 1);
            u.Klicke(u.Klasse("gemme--schmiedbar"));
            Bis(u, () => u.Zeigt(H("ui.runeActive", feuer)));
            // After forging in the same turn, 1 of 3 mana is left.
            Assert.Equal("1 / 3", Mana(u));
            BeendeZug(u);
            // At the start of the next turn the fire rune asks to be nourished; paying leaves "3 /
            // 4" shown.
            u.Klicke(H("ui.nourishPay", feuer));
            Bis(u, () => u.Zeigt(H("ui.runeNourished", feuer)) && Mana(u) == "3 / 4");
            Spiele(u, "erdsplitter", H("ui.shardPlaceBare"));
            BeendeZug(u);
            // Every later turn asks again for the fire rune, so it is paid each time to keep it.
            u.Klicke(H("ui.nourishPay", feuer));
            Spiele(u, "erdsplitter", H("ui.shardPlaceBare"));
            Spiele(u, "erdsplitter", H("ui.shardPlaceBare"));
            BeendeZug(u);
            u.Klicke(H("ui.nourishPay", feuer));
            Bis(u, () => u.Alle("gemme--schmiedbar").Count == 1);
            u.Klicke(u.Klasse("gemme--schmiedbar"));
            // Zwei Runen: der Wahnsinnsmarker zeigt 2 × 1.
            Bis(u, () => u.Zeigt(H("ui.runeActive", erde)) && u.Alle("wahnsinn-zahl").Any(z => ((Label)z).text == "−2"));
            BeendeZug(u);
            // With two runes, both ask to be nourished: fire is paid, and only then is earth let
            // go.
            Bis(u, () => u.Zeigt(H("ui.nourishLet", erde)));
            u.Klicke(H("ui.nourishPay", feuer));
            // Paying removes only the fire button; the earth choice must still be open before it
            // is clicked.
            Bis(u, () => u.Finde<Button>(H("ui.nourishPay", feuer)) == null && u.Zeigt(H("ui.nourishLet", erde)));
            u.Klicke(H("ui.nourishLet", erde));
            Bis(u, () => Hauptphase(u) && u.Alle("wahnsinn-zahl").Count == 0);
            // Waits for the earth rune to disappear; Assert.True on u.Warte prints the screen if
            // it never does.
            Assert.True(u.Warte(() => !u.Zeigt(H("ui.runeActive", erde))), u.Bildschirm());
            Assert.True(u.Zeigt(H("ui.runeNourished", feuer)));
        }

        [Fact]
        public async Task Gu_auf_Kreatur_und_Ardai_mit_Reihenfolge()
        {
            // Needs two spell copies by index 7 and an opponent creature among his first seven
            // cards. e[9] != e[10] makes the final draw tell the returned card apart from the next
            // one in the order.
            var (s, u, e) = await Uebung((e, f) => Anzahl(e, "runenfunke", 8) >= 2 && (f.Take(7).Contains("glutwolf") || f.Take(7).Contains("wandersoeldner"))
                && e[9] != e[10]);
            await using var _s = s;
            using var _u = u;
            u.Klicke(H("ui.mulliganKeep"));
            BeendeZug(u);
            BeendeZug(u);
            // After two turns the practice opponent has one creature on the field, which is the
            // only possible target.
            Bis(u, () => u.Alle("feldkarte").Count == 1);
            // The spell is played in its Gu form, picked by the form's button text.
            Spiele(u, "runenfunke", "Gu (1)");
            u.Klicke(u.Klasse("feldkarte"));
            u.Klicke(H("ui.confirm"));
            // Gu removes the targeted creature, leaving the field empty.
            Bis(u, () => Hauptphase(u) && u.Alle("feldkarte").Count == 0);

            // Ardai: die obersten drei; eine auf die Hand, die dritte zuoberst zurück.
            int vorher = Hand(u).Count;
            // Ardai shows the top three cards, e[8], e[9] and e[10]. e[8] goes to the end of the
            // hand, and the last shown card, e[10], is put back with position mark "1".
            Spiele(u, "runenfunke", "Ardai (2)");
            Bis(u, () => u.Alle("gezeigte-karte").Count == 3);
            u.Klicke(u.Alle("gezeigte-karte").First(k => Text(k).StartsWith(Name(e[8]))));
            u.Klicke(H("ui.confirm"));
            Bis(u, () => u.Alle("gezeigte-karte").Count == 2);
            Assert.Equal(Name(e[8]), Hand(u).Last());
            u.Klicke(u.Alle("gezeigte-karte").Last());
            Assert.Contains("1", Text(u.Alle("gezeigte-karte").Last()));
            u.Klicke(H("ui.confirm"));
            Bis(u, () => Hauptphase(u));
            // The cast spell left the hand and e[8] joined it, so the count is unchanged.
            Assert.Equal(vorher, Hand(u).Count);
            BeendeZug(u);
            // The next draw lands at index vorher and is e[10], the card put back on top.
            Assert.Equal(Name(e[10]), Hand(u)[vorher]);
        }

        [Fact]
        public async Task Vae_unter_das_Deck_und_aus_dem_Friedhof()
        {
            // e[8] != e[9] lets the later draw prove that the first shown card left the top.
            var (s, u, e) = await Uebung((e, f) => Anzahl(e, "runenfunke", 8) >= 2 && e[8] != e[9]);
            await using var _s = s;
            using var _u = u;
            u.Klicke(H("ui.mulliganKeep"));
            BeendeZug(u);
            BeendeZug(u);
            Spiele(u, "runenfunke", "Vae (3)");
            Bis(u, () => u.Alle("gezeigte-karte").Count == 3);
            // The first shown card, e[8], goes under the deck, so the next draw must be e[9].
            u.Klicke(u.Alle("gezeigte-karte").First());
            u.Klicke(H("ui.confirm"));
            // Eigener Friedhof leer, der Gegner ohne Splitter und Runen: der Zauber endet.
            Bis(u, () => Hauptphase(u));
            int vorher = Hand(u).Count;
            BeendeZug(u, "runenfunke");
            Assert.Equal(Name(e[9]), Hand(u)[vorher]);

            // The second Vae confirms the shown cards without picking one. The only choice left is
            // the first spell, now in her graveyard, and picking it returns it to the hand.
            Spiele(u, "runenfunke", "Vae (3)");
            Bis(u, () => u.Alle("gezeigte-karte").Count == 3);
            u.Klicke(H("ui.confirm"));
            Bis(u, () => u.Alle("auswahl-knopf").Count == 1);
            u.Klicke(u.Alle("auswahl-knopf").Single(k => Text(k) == Name("runenfunke")));
            u.Klicke(H("ui.confirm"));
            Bis(u, () => Hauptphase(u) && Hand(u).Contains(Name("runenfunke")));
        }

        /// <summary>
        /// Finn legt drei Feuersplitter und schmiedet; nach dem Verblassen spielt er die geliehene
        /// Karte (Gu ohne Ziel) und legt einen Erdsplitter.
        /// </summary>
        private static ActionMessage Schmied(GameView v)
        {
            var du = v.You;
            if (v.Pending.Kind != "MainPhaseDecision")
                return Still(v);
            // A fire shard in his graveyard counts as the sign that forging is done; after that,
            // no further fire shards are placed.
            bool geschmiedet = du.Graveyard.Any(k => k.CardId == "feuersplitter");
            var feuer = du.Shards.Where(k => k.CardId == "feuersplitter").Select(k => k.InstanceId).ToList();
            // Borrowed cards are excluded, so only his own copies are placed as shards.
            CardView Karte(string id) => du.Hand.FirstOrDefault(k => k.CardId == id && !k.Borrowed);
            if (!geschmiedet && feuer.Count == 3 && du.AvailableMana >= 2)
                return new ActionMessage { Kind = "forge", Rune = "Fire", ShardIds = feuer };
            if (!geschmiedet && Karte("feuersplitter") is { } f && du.AvailableMana >= 1)
                return new ActionMessage { Kind = "placeShard", CardId = f.InstanceId };
            if (du.Hand.FirstOrDefault(k => k.Borrowed) is { } b && du.AvailableMana >= 2)
                return new ActionMessage { Kind = "castSpell", CardId = b.InstanceId, Form = "gu" };
            // The earth shard waits until his rune and shards are gone, which gives the board
            // player's second Vae a single enemy shard to target.
            if (geschmiedet && du.Runes.Count == 0 && du.Shards.Count == 0 && Karte("erdsplitter") is { } erd && du.AvailableMana >= 2)
                return new ActionMessage { Kind = "placeShard", CardId = erd.InstanceId };
            return new ActionMessage { Kind = "endMain" };
        }

        [Fact]
        public async Task Vae_gegnerische_Rune_und_gegnerischer_Splitter()
        {
            // The opponent's order must hold all three fire shards by index 6 and an earth shard
            // by index 8. Hers must hold two spell copies by index 9 and a shard among her opening
            // six.
            var (s, u, finn, e, f) = await Schnellsuche((e, f) => Anzahl(f, "feuersplitter", 7) == 3 && Anzahl(f, "erdsplitter", 9) >= 1
                && Anzahl(e, "runenfunke", 10) >= 2 && e.Take(6).Any(k => k.EndsWith("splitter")), Schmied);
            await using var _s = s;
            using var _u = u;
            await using var _f = finn;
            string feuer = H("ui.rune.Fire");
            // She places her first shard as a mana stone to pay for the later spells.
            Spiele(u, e.Take(6).First(k => k.EndsWith("splitter")), H("ui.shardManaStone"));
            BeendeZug(u, "runenfunke");
            BeendeZug(u, "runenfunke");
            BeendeZug(u, "runenfunke");
            // Three turns later the opponent has forged, and his fire rune is shown as active.
            Bis(u, () => u.Zeigt(H("ui.runeActive", feuer)));
            Spiele(u, "runenfunke", "Vae (3)");
            Bis(u, () => u.Alle("gezeigte-karte").Count == 3);
            u.Klicke(H("ui.confirm"));
            Bis(u, () => u.Alle("auswahl-knopf").Count == 1);
            // Vae's only choice here is the enemy fire rune; removing it hides the active rune.
            u.Klicke(u.Alle("auswahl-knopf").Single(k => Text(k) == feuer));
            u.Klicke(H("ui.confirm"));
            Bis(u, () => Hauptphase(u) && !u.Zeigt(H("ui.runeActive", feuer)));
            BeendeZug(u, "runenfunke");

            // After his turn, the opponent's single earth shard shows as a count of 1.
            Bis(u, () => u.Alle("splitter-zahl").Any(z => ((Label)z).text == "1"));
            Spiele(u, "runenfunke", "Vae (3)");
            Bis(u, () => u.Alle("gezeigte-karte").Count == 3);
            u.Klicke(H("ui.confirm"));
            // An enemy shard appears as a choice labeled with the enemy-shard text around the
            // card's name.
            string ziel = H("ui.enemyShard", Name("erdsplitter"));
            Bis(u, () => u.Alle("auswahl-knopf").Count == 1);
            u.Klicke(u.Alle("auswahl-knopf").Single(k => Text(k) == ziel));
            u.Klicke(H("ui.confirm"));
            Bis(u, () => Hauptphase(u) && u.Alle("splitter-zahl").Count == 0);
        }
    }
}
