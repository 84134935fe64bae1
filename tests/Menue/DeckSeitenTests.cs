/*
 * Walks through the main menu after login against a TestServer whose data gets extra decks before
 * the client starts, then checks the pages, deck selection, the deck view and the more menu
 * through CSS classes and localized texts. Gehe navigates by the label text of a nav entry, and
 * Schriften reads all labels of one class in screen order. The counts in the assertions follow
 * from the seeded collection and the decks added at the start of each test, so changing that data
 * changes these numbers. Actions answered by the server are polled with Warte.
 */
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Galsanix.Tests.Spielserver;
using Galsanix.UI;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

namespace Galsanix.Tests
{
    /// <summary>Das Menü: die sechs Seiten, Spielen mit Deckspalte, Sammlung und Suchblöcken, die Decks-Seite mit Ansicht und Mehr-Menü.</summary>
    public class DeckSeitenTests
    {
        /// <summary>Klickt den Navigationspunkt mit diesem Text.</summary>
        internal static void Gehe(Spielumgebung u, string schluessel) =>
            u.Klicke(u.Alle("nav-text").First(e => ((Label)e).text == Texte.Hole(schluessel)));

        /// <summary>
        /// Casts each matching element to Label, so it throws if any element with that class is not
        /// a Label.
        /// </summary>
        internal static string[] Schriften(Spielumgebung u, string klasse) =>
            u.Alle(klasse).Select(e => ((Label)e).text).ToArray();

        [Fact]
        public async Task NavigationFuehrtZuDenSechsSeiten()
        {
            await using var server = await TestServer.Starte();
            using var u = new Spielumgebung(server.App.Urls.First());
            u.MeldeAn("Mara", "Runenfeuer2024");

            // Each entry pairs a nav key with a check that only its page satisfies; the play check
            // also requires the import text to be gone, which proves the previous page was left.
            var seiten = new (string Nav, System.Func<bool> Zeigt)[]
            {
                ("ui.nav.decks", () => u.Zeigt(Texte.Hole("ui.myDecks"))),
                ("ui.nav.cards", () => u.Alle("sammelkarte").Count == 33),
                ("ui.nav.import", () => u.Zeigt(Texte.Hole("ui.importCode"))),
                ("ui.nav.search", () => u.Zeigt(Texte.Hole("ui.searchPlayerHint"))),
                ("ui.nav.profile", () => u.Finde<Button>(Texte.Hole("ui.logout")) != null),
                ("ui.nav.play", () => u.Zeigt(Texte.Hole("ui.quickMatch")) && !u.Zeigt(Texte.Hole("ui.importCode"))),
            };
            foreach (var (nav, zeigt) in seiten)
            {
                Gehe(u, nav);
                Assert.True(zeigt(), nav + "\n" + u.Bildschirm());
                // Klasse returns the selected nav item, and its child at index 1 is the Label
                // holding the nav text.
                Assert.Equal(Texte.Hole(nav), ((Label)u.Klasse("nav-punkt--gewaehlt")[1]).text);
            }
        }

        [Fact]
        public async Task SpielenZeigtDecksSammlungUndSuchbloecke()
        {
            await using var server = await TestServer.Starte();
            var mara = server.Daten.KontoMitName("Mara");
            var erstes = server.Daten.Decks.Single(d => d.KontoId == mara.Id);
            // The second deck is added before login, so the menu loads both decks from the start.
            server.Daten.NeuesDeck(mara.Id, "Zweites", erstes.MeisterId, erstes.KartenIds.ToList());
            using var u = new Spielumgebung(server.App.Urls.First());
            u.MeldeAn("Mara", "Runenfeuer2024");

            // The play page shows 15 collection cards per page, and the pager reads page 1 of 3.
            Assert.Equal(15, u.Alle("sammelkarte").Count);
            Assert.True(u.Zeigt(Texte.Hole("ui.page", 1, 3)), u.Bildschirm());
            Assert.Equal(4, u.Alle("suchblock").Count);
            foreach (var titel in new[] { "ui.quickMatch", "ui.friendlyMatch", "ui.enterCode", "ui.practice" })
                Assert.True(u.Zeigt(Texte.Hole(titel)), titel);

            // Das erste Deck ist gewählt; ein Klick wählt das zweite, ein zweiter öffnet es im Deckbau.
            Assert.Equal(new[] { true, false }, u.Alle("deck-karte").Select(e => e.ClassListContains("deck-karte--gewaehlt")));
            // A first click on an unselected deck only selects it; the missing save button shows
            // the builder is not open.
            u.Klicke(u.Alle("deck-karte")[1]);
            Assert.Equal(new[] { false, true }, u.Alle("deck-karte").Select(e => e.ClassListContains("deck-karte--gewaehlt")));
            Assert.Null(u.Finde<Button>(Texte.Hole("ui.save")));
            // A second click on the already selected deck opens it in the deck builder,
            // recognizable by the save button and the name field.
            u.Klicke(u.Alle("deck-karte")[1]);
            Assert.NotNull(u.Finde<Button>(Texte.Hole("ui.save")));
            Assert.Equal("Zweites", ((TextField)u.Klasse("deck-namensfeld")).value);
        }

        [Fact]
        public async Task DeckAnsichtZeigtMeisterKurveZahlenUndGitter()
        {
            await using var server = await TestServer.Starte();
            var mara = server.Daten.KontoMitName("Mara");
            var erstes = server.Daten.Decks.Single(d => d.KontoId == mara.Id);
            // Zwei Graue Splitter statt der Grenzwachen: Mara hat nur einen.
            var karten = erstes.KartenIds.Where(k => k != "grenzwache").Concat(new[] { "grauer-splitter", "grauer-splitter" }).ToList();
            // The deck is stored before login and misses one card, so the list already shows the
            // missing-cards hint with count 1.
            server.Daten.NeuesDeck(mara.Id, "Knapp", erstes.MeisterId, karten);
            using var u = new Spielumgebung(server.App.Urls.First());
            u.MeldeAn("Mara", "Runenfeuer2024");
            Gehe(u, "ui.nav.decks");

            var zeilen = u.Alle("deck-zeile");
            Assert.Equal(2, zeilen.Count);
            Assert.True(zeilen[0].ClassListContains("deck-zeile--gewaehlt"));
            Assert.True(u.Zeigt(Texte.Hole("ui.missingCards", 1)), u.Bildschirm());
            u.Klicke(zeilen[1]);
            Assert.True(u.Alle("deck-zeile")[1].ClassListContains("deck-zeile--gewaehlt"));

            Assert.Equal("Knapp", Schriften(u, "deck-kopf-name").Single());
            // The master's name is looked up in the German catalog, which matches the session
            // language in this test.
            Assert.Equal(Galsanix.Cards.BundledCards.Catalog("de").NameOf(Galsanix.Cards.BundledCards.Database.Get(erstes.MeisterId)),
                Schriften(u, "deck-kopf-meister").Single());
            Assert.NotNull(u.Klasse("deck-rune--fire"));
            Assert.NotNull(u.Klasse("deck-rune--earth"));
            // Kosten 1: 3 Feuersplitter, 3 Feuerstöße, 2 Graue Splitter; 2: 12; 3: 3 Höhlenbären; 4: 6; 6: der Flammenkönig.
            Assert.Equal(new[] { "8", "12", "3", "6", "1" }, Schriften(u, "kurve-zahl"));
            // The curve counts 8 + 12 + 3 + 6 + 1 add up to 30, which matches the 30/30 total
            // shown.
            Assert.True(u.Zeigt("30/30"));
            // The three small counters also add up to the full deck: 16 + 6 + 8 = 30.
            Assert.Equal(new[] { "16", "6", "8" }, Schriften(u, "deck-zaehler-wert--klein"));

            // 11 verschiedene Karten: zehn auf der ersten Seite, eine auf der zweiten; die fehlende liegt im Schatten.
            Assert.Equal(10, u.Alle("deck-kachel").Count);
            Assert.Single(u.Alle("deck-kachel--fehlt"));
            // "›" pages forward to the one remaining tile, and "‹" brings back the first ten.
            u.Klicke("›");
            Assert.Single(u.Alle("deck-kachel"));
            u.Klicke("‹");
            Assert.Equal(10, u.Alle("deck-kachel").Count);
        }

        [Fact]
        public async Task MehrMenueTeiltVerdoppeltUndLoeschenFragtNach()
        {
            await using var server = await TestServer.Starte();
            var mara = server.Daten.KontoMitName("Mara");
            var erstes = server.Daten.Decks.Single(d => d.KontoId == mara.Id);
            // 18 fillers plus the original make 19 decks, so a single duplicate reaches the limit
            // of 20.
            for (int i = 0; i < 18; i++) server.Daten.NeuesDeck(mara.Id, "Füller " + i, erstes.MeisterId, erstes.KartenIds.ToList());
            using var u = new Spielumgebung(server.App.Urls.First());
            u.MeldeAn("Mara", "Runenfeuer2024");
            Gehe(u, "ui.nav.decks");

            // Teilen: der Code steht da und lässt sich kopieren.
            u.Klicke(Texte.Hole("ui.more"));
            u.Klicke(Texte.Hole("ui.share"));
            // The share code appears only after a server reply, hence the wait.
            Assert.True(u.Warte(() => u.Klasse("teilcode") != null), u.Bildschirm());
            string code = ((Label)u.Klasse("teilcode")).text;
            Assert.Matches("^[A-Z0-9]{4}-[A-Z0-9]{4}-[A-Z0-9]{4}$", code);
            // The shown code is the deck's TeilCode in three groups of four joined by hyphens, so
            // removing the hyphens must give back the stored code.
            Assert.Equal(code.Replace("-", ""), erstes.TeilCode);
            u.Klicke(Texte.Hole("ui.copy"));
            Assert.Equal(code, GUIUtility.systemCopyBuffer);
            u.Klicke(Texte.Hole("ui.close"));

            // Verdoppeln bis zur Grenze von 20; dort ist es ausgeschaltet.
            u.Klicke(Texte.Hole("ui.more"));
            u.Klicke(u.Hole<Button>(Texte.Hole("ui.duplicate")));
            // Duplicating goes through the server, so the list is polled until it has 20 rows; the
            // header then names the copy, which means the copy is now selected.
            Assert.True(u.Warte(() => u.Alle("deck-zeile").Count == 20), u.Bildschirm());
            string kopie = Texte.Hole("ui.copyOf", erstes.Name);
            Assert.Equal(kopie, Schriften(u, "deck-kopf-name").Single());
            u.Klicke(Texte.Hole("ui.more"));
            // At 20 decks the duplicate button is disabled in the hierarchy.
            Assert.False(u.Hole<Button>(Texte.Hole("ui.duplicate")).enabledInHierarchy);
            // A click on the content area beside the menu closes the open more menu.
            u.Klicke(u.Klasse("inhalt"));

            // Löschen fragt; Abbrechen behält das Deck, Löschen nimmt es weg.
            u.Klicke(Texte.Hole("ui.delete"));
            // The confirmation names the selected deck, which is now the copy.
            Assert.True(u.Zeigt(Texte.Hole("ui.deleteDeckHint", kopie)), u.Bildschirm());
            u.Klicke(Texte.Hole("ui.cancel"));
            // Cancel leaves all 20 decks in the server's data.
            Assert.Equal(20, server.Daten.Decks.Count(d => d.KontoId == mara.Id));
            u.Klicke(Texte.Hole("ui.delete"));
            // The confirm button is found by its warning class.
            u.Klicke(u.Klasse("deck-knopf--warnung"));
            // After confirming, 19 rows remain and no deck with the copy's name is left on the
            // server.
            Assert.True(u.Warte(() => u.Alle("deck-zeile").Count == 19), u.Bildschirm());
            Assert.DoesNotContain(server.Daten.Decks, d => d.Name == kopie);
        }
    }
}
