using System;
using System.Linq;
using System.Threading.Tasks;
using Galsanix.Cards;
using Galsanix.Netzwerk;
using Galsanix.Tests.Spielserver;
using Galsanix.UI;
using UnityEngine.UIElements;
using Xunit;

namespace Galsanix.Tests
{
    /// <summary>Angreifen und Abfangen auf dem Brett einer Übungspartie, mit allem, was der Kampf zeigt.</summary>
    public class KampfTests
    {
        internal const string Meister = "der-runenklingen-meister";

        internal static readonly string[] Karten = new[]
        {
            "aetherfalter", "glutwolf", "flammenkrieger", "feuerstoss", "feuersplitter",
            "sternenwaechter", "aetherblick", "aethersplitter", "wandersoeldner", "grenzwache"
        }.SelectMany(k => Enumerable.Repeat(k, 3)).ToArray();

        /// <summary>Du beginnst, deine Hand hält Ätherfalter und Glutwolf, der Gegner hat bis zu seinem ersten Zug einen Ätherfalter.</summary>
        internal static readonly Lazy<int> Seed = new Lazy<int>(() => Enumerable.Range(1, 100000).First(s =>
        {
            var m = BrettUmgebung.Mischung(Karten, s);
            return m.Erster == 0 && m.Eigen.Take(5).Contains("aetherfalter") && m.Eigen.Take(5).Contains("glutwolf")
                && m.Fremd.Take(6).Contains("aetherfalter");
        }));

        internal static string Name(string id) => BundledCards.Catalog(Sitzung.Sprache).NameOf(BundledCards.Database.Get(id));

        /// <summary>Die gezeigte Karte der Klasse (handkarte, feldkarte) mit dem Namen der Karte; null wenn keine.</summary>
        internal static VisualElement Karte(Spielumgebung u, string klasse, string id) =>
            u.Alle(klasse).FirstOrDefault(e => Enumerable.Range(0, e.childCount).Any(i => e[i] is Label l && l.text == Name(id)));

        /// <summary>Der Text des Zustandskreises.</summary>
        internal static string Kreis(Spielumgebung u) => (u.Klasse("zustandskreis") as Button)?.text;

        internal static void Warte(Spielumgebung u, Func<bool> bedingung) => Assert.True(u.Warte(bedingung), u.Bildschirm());

        /// <summary>Mara auf dem Brett der Übungspartie mit Seed und Deck, die Hand behalten, in ihrer Hauptphase.</summary>
        internal static void Eroeffne(Spielumgebung u, TestServer s)
        {
            BrettUmgebung.Betrete(u, "Mara", "Runenfeuer2024", BrettUmgebung.GibDeck(s, "Mara", Meister, Karten));
            u.Klicke(Texte.Hole("ui.mulliganKeep"));
            Warte(u, () => Kreis(u) == Texte.Hole("ui.stateToCombat"));
        }

        /// <summary>Spielt die Kreatur aus der Hand, bis sie auf dem Feld steht.</summary>
        internal static void Spiele(Spielumgebung u, string id)
        {
            u.Klicke(Karte(u, "handkarte", id));
            u.Klicke(Texte.Hole("ui.playCard"));
            Warte(u, () => Karte(u, "feldkarte", id) != null);
        }

        /// <summary>Zum Kampf, kein Angriff; dann bis zur nächsten eigenen Hauptphase (oder der Bedingung).</summary>
        internal static void Passe(Spielumgebung u, Func<bool> bis = null)
        {
            u.Klicke(Texte.Hole("ui.stateToCombat"));
            Warte(u, () => Kreis(u) == Texte.Hole("ui.stateNoAttack"));
            u.Klicke(u.Klasse("zustandskreis"));
            Warte(u, bis ?? (() => Kreis(u) == Texte.Hole("ui.stateToCombat")));
        }

        [Fact]
        public async Task AngreifenUndAbfangenMitTrefferTodAnsagenTickerVerlaufUndBanner()
        {
            await using var s = await BrettUmgebung.Starte(Seed.Value);
            using var u = new Spielumgebung(s.App.Urls.First());
            Eroeffne(u, s);
            Spiele(u, "aetherfalter");
            Passe(u);
            // The opponent's whole turn came in between: the banner tells of the own turn again.
            Assert.NotNull(u.Klasse("zugbanner--du"));

            // Attacking: the picks and their total attack, then the hit on the opponent.
            Spiele(u, "glutwolf");
            u.Klicke(Texte.Hole("ui.stateToCombat"));
            Warte(u, () => u.Alle("waehlbar").Count == 1);
            u.Klicke(u.Klasse("waehlbar"));
            Assert.True(u.Zeigt(Texte.Hole("ui.attackersChosen", new object[] { 1, 1 })), u.Bildschirm());
            Assert.NotNull(u.Klasse("angreift"));
            u.Klicke(Texte.Hole("ui.stateAttack"));

            // The practice opponent blocks nothing, then attacks with its Ätherfalter.
            Warte(u, () => Kreis(u) == Texte.Hole("ui.blockNone"));
            Assert.True(u.Zeigt(Texte.Hole("ui.eventDamageToOpponent", new object[] { 1 })));
            Assert.NotNull(u.Klasse("zugbanner--gegner"));

            // Blocking: attacker, then blocker, both numbered as pair 1.
            u.Klicke(u.Klasse("angreifer"));
            u.Klicke(Karte(u, "feldkarte", "glutwolf"));
            Assert.Equal(new[] { "1", "1" }, u.Alle("paar-marke").Select(m => ((Label)m).text));
            Assert.Equal(Texte.Hole("ui.confirmBlock"), Kreis(u));
            u.Klicke(u.Klasse("zustandskreis"));

            Warte(u, () => u.Zeigt(Texte.Hole("ui.eventCreatureDies", new object[] { Name("aetherfalter") })));
            Assert.NotNull(u.Klasse("zugbanner--du"));
            // After the banner the hits play: the Glutwolf shows the Ätherfalter's 1 damage.
            Warte(u, () => Karte(u, "feldkarte", "glutwolf").Query<Label>(className: "schadenszahl").ToList().Any(z => z.text == "−1"));

            // The dead Ätherfalter is lent from the opponent's graveyard: marked in the hand, newest in the ticker.
            Assert.Equal(Texte.Hole("ui.borrowedMark"), ((Label)u.Klasse("leihmarke")).text);
            string du = Texte.Hole("ui.historyYou");
            Assert.Equal("☙  " + Texte.Hole("ui.historyBorrowed", new object[] { du, Name("aetherfalter") }), ((Label)u.Klasse("ticker")[0]).text);
            u.Klicke(u.Klasse("buch"));
            Assert.True(u.Zeigt(Texte.Hole("ui.historyAttack", new object[] { du, 1 })), u.Bildschirm());
            Assert.True(u.Zeigt(Texte.Hole("ui.historyBlocked", new object[] { du, 1 })));
        }
    }
}
