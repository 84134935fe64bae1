/*
 * Drives the deck builder through the signed-in client against a freshly started test server, and
 * checks what it shows and what the server then stores. The first test covers the master choice,
 * the name field, the text search and the three pick filters. The second builds a deck up to the
 * full count, saves, discards, and deletes it. The third seeds broken decks straight into server
 * data and checks the status text for each one. The small helpers find screen elements by CSS
 * class and card names by their German catalog text, so every lookup depends on the "de" catalog.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Galsanix.Cards;
using Galsanix.Tests.Spielserver;
using Galsanix.UI;
using UnityEngine.UIElements;
using Xunit;

namespace Galsanix.Tests
{
    /// <summary>Der Deckbau: Meisterwahl, Name, Suche und Filter, Hinzufügen und Entfernen, Statuszeile, Speichern, Löschen, Verlassen.</summary>
    public class DeckbauTests
    {
        /// <summary>
        /// Resolves a card id to its German display name, which is the text the search rows and
        /// master tiles show.
        /// </summary>
        private static string Name(string id) => BundledCards.Catalog("de").NameOf(BundledCards.Database.Get(id));

        /// <summary>
        /// Collects the names shown in the builder's search result rows, in screen order.
        /// </summary>
        private static string[] Treffer(Spielumgebung u) => DeckSeitenTests.Schriften(u, "deck-suchname");

        /// <summary>
        /// Reads the builder's status line, which reports either the deck's progress or its first
        /// error.
        /// </summary>
        private static string Status(Spielumgebung u) => ((Label)u.Klasse("deck-status")).text;

        private static void Fuege(Spielumgebung u, string id, int mal)
        {
            // Each click adds one copy of the first search row whose labels include the card's
            // name. First throws if no row matches, so the card must be visible under the current
            // search and filters.
            for (int i = 0; i < mal; i++) u.Klicke(u.Alle("deck-suchzeile").First(z => z.Query<Label>().ToList().Any(l => l.text == Name(id))));
        }

        [Fact]
        public async Task NeuesDeckBeginntMitMeisterwahlUndFiltert()
        {
            await using var server = await TestServer.Starte();
            using var u = new Spielumgebung(server.App.Urls.First());
            u.MeldeAn("Mara", "Runenfeuer2024");
            u.Klicke(u.Hole<Button>(Texte.Hole("ui.newDeck")));

            // Nur die eigenen Meister; ohne Meister sucht die Liste nichts.
            Assert.Equal(new[] { Name("der-zwergen-schmied"), Name("der-ritter-von-valandor") }, DeckSeitenTests.Schriften(u, "deck-meistername"));
            // Until a master is picked, the list shows only a prompt to choose one.
            Assert.True(u.Zeigt(Texte.Hole("ui.chooseMasterFirst")), u.Bildschirm());
            // Index 1 is the second of the account's two master tiles.
            u.Klicke(u.Alle("deck-meisterkachel")[1]);
            // Picking a master removes the tile grid entirely.
            Assert.Null(u.Klasse("deck-meisterkachel"));
            Assert.Equal(Name("der-ritter-von-valandor"), DeckSeitenTests.Schriften(u, "deck-kopf-meister").Single());
            var namensfeld = (TextField)u.Klasse("deck-namensfeld");
            // A new deck starts with the localized default name, which is then overwritten.
            Assert.Equal(Texte.Hole("ui.newDeckName"), namensfeld.value);
            u.Tippe(namensfeld, "Ritter");

            // Erde, Luft und Neutral, was Mara besitzt: 12 Karten.
            Assert.Equal(12, Treffer(u).Length);
            // The search matches a part of the name regardless of case, so the upper-case fragment
            // still finds exactly one card.
            u.Tippe(Texte.Hole("ui.searchCards"), "WOLK");
            Assert.Equal(new[] { Name("wolkenreiter") }, Treffer(u));
            u.Klicke(u.Hole<Button>(Texte.Hole("ui.reset")));
            Assert.Equal(12, Treffer(u).Length);

            // Each pick field opens a list of buttons; the entry is matched by its exact button
            // text. Field 0 is the rune, field 1 the card kind, and field 2 a value chosen by the
            // text "3".
            void Waehle(int feld, string eintrag)
            {
                u.Klicke(u.Alle("deck-wahl")[feld]);
                u.Klicke(u.Alle("deck-wahlliste-zeile").First(z => ((Button)z).text == eintrag));
            }
            Waehle(0, Texte.Hole("ui.rune.Air"));
            // The rune filter keeps four air cards in the builder's listed order.
            Assert.Equal(new[] { "luftsplitter", "windschnitt", "sturmfalke", "wolkenreiter" }.Select(Name), Treffer(u));
            Waehle(1, Texte.Hole("ui.kind.creatures"));
            // Filters combine: air plus creatures leaves two cards, and adding "3" leaves one.
            Assert.Equal(new[] { "sturmfalke", "wolkenreiter" }.Select(Name), Treffer(u));
            Waehle(2, "3");
            Assert.Equal(new[] { Name("wolkenreiter") }, Treffer(u));
            u.Klicke(u.Hole<Button>(Texte.Hole("ui.reset")));
            // Reset clears the search and all three pick fields back to "all", but keeps the typed
            // deck name.
            Assert.Equal(12, Treffer(u).Length);
            Assert.All(u.Alle("deck-wahl"), f => Assert.Equal(Texte.Hole("ui.all"), ((Button)f).text));
            Assert.Equal("Ritter", ((TextField)u.Klasse("deck-namensfeld")).value);
        }

        [Fact]
        public async Task KartenReinRausSpeichernVerlassenLoeschen()
        {
            await using var server = await TestServer.Starte();
            var mara = server.Daten.KontoMitName("Mara");
            using var u = new Spielumgebung(server.App.Urls.First());
            u.MeldeAn("Mara", "Runenfeuer2024");
            DeckSeitenTests.Gehe(u, "ui.nav.decks");
            u.Klicke(u.Hole<Button>(Texte.Hole("ui.newDeck")));
            u.Klicke(u.Alle("deck-meisterkachel")[0]);
            u.Tippe((TextField)u.Klasse("deck-namensfeld"), "Testdeck");
            // An empty draft reports 30 as the count still missing.
            Assert.Equal(Texte.Hole("ui.deckDraft", 30), Status(u));

            // Höchstens drei Kopien; vom Grauen Splitter hat Mara nur einen.
            Fuege(u, "glutwolf", 4);
            Fuege(u, "grauer-splitter", 2);
            // The caps apply while adding: four clicks add only three copies and two clicks add
            // only one, so 30 − 3 − 1 = 26 are missing.
            Assert.Equal(Texte.Hole("ui.deckDraft", 26), Status(u));
            // Rows at their limit get the "--voll" class and show owned/used; here 1/1 for the
            // single-copy card and 3/3 for the capped one.
            Assert.Equal(new[] { "1/1", "3/3" }, u.Alle("deck-suchzeile--voll").Select(z => z.Query<Label>().ToList().Last().text));
            u.Klicke(u.Alle("deck-kachel-weg")[0]);
            // Removing the first tile takes out a whole group. Back to 27 missing means that tile
            // held a single copy, and one tile (the three copies) remains.
            Assert.Equal(Texte.Hole("ui.deckDraft", 27), Status(u));
            Assert.Single(u.Alle("deck-kachel"));

            // Verlassen mit Ungespeichertem fragt erst.
            u.Klicke(u.Hole<Button>(Texte.Hole("ui.back")));
            // Leaving with unsaved changes opens a confirmation; cancel keeps the builder open.
            Assert.True(u.Zeigt(Texte.Hole("ui.unsavedTitle")), u.Bildschirm());
            u.Klicke(u.Hole<Button>(Texte.Hole("ui.cancel")));
            Assert.False(u.Zeigt(Texte.Hole("ui.unsavedTitle")));

            foreach (var id in new[] { "feuersplitter", "feuerstoss", "erdsplitter", "steinhagel", "wandersoeldner", "grenzwache", "hoehlenbaer", "felsgolem", "flammenkrieger" })
                Fuege(u, id, 3);
            // Nine cards × 3 copies = 27, plus the 3 already in, makes 30, and the status switches
            // to valid.
            Assert.Equal(Texte.Hole("ui.deckValid"), Status(u));
            u.Klicke(u.Hole<Button>(Texte.Hole("ui.save")));
            // Saving returns to the deck list asynchronously, so the test waits for its heading.
            Assert.True(u.Warte(() => u.Zeigt(Texte.Hole("ui.myDecks"))), u.Bildschirm());
            var deck = server.Daten.Decks.Single(d => d.Name == "Testdeck");
            // The stored deck belongs to the signed-in account and holds all 30 card ids.
            Assert.Equal((mara.Id, 30), (deck.KontoId, deck.KartenIds.Count));
            Assert.Equal("Testdeck", DeckSeitenTests.Schriften(u, "deck-kopf-name").Single());

            // Geändert und verworfen bleibt es, wie es war.
            u.Klicke(u.Hole<Button>(Texte.Hole("ui.edit")));
            u.Tippe((TextField)u.Klasse("deck-namensfeld"), "Anders");
            u.Klicke(u.Hole<Button>(Texte.Hole("ui.back")));
            u.Klicke(u.Hole<Button>(Texte.Hole("ui.discard")));
            Assert.True(u.Zeigt(Texte.Hole("ui.myDecks")), u.Bildschirm());
            // Discarding the rename leaves the stored deck object's name unchanged.
            Assert.Equal("Testdeck", deck.Name);

            // Löschen im Deckbau fragt nach.
            u.Klicke(u.Hole<Button>(Texte.Hole("ui.edit")));
            u.Klicke(u.Hole<Button>(Texte.Hole("ui.delete")));
            Assert.True(u.Zeigt(Texte.Hole("ui.deleteDeckTitle")), u.Bildschirm());
            // The confirm button in the delete dialog carries the warning class.
            u.Klicke(u.Klasse("deck-knopf--warnung"));
            // One row left means only the account's original deck remains.
            Assert.True(u.Warte(() => u.Alle("deck-zeile").Count == 1), u.Bildschirm());
            Assert.DoesNotContain(server.Daten.Decks, d => d.Name == "Testdeck");
        }

        [Fact]
        public async Task StatuszeileNenntJedenFehler()
        {
            await using var server = await TestServer.Starte();
            var mara = server.Daten.KontoMitName("Mara");
            // Single requires the account to own exactly one deck at start; its 30 cards are the
            // base for every broken case.
            var karten = server.Daten.Decks.Single(d => d.KontoId == mara.Id).KartenIds;
            const string schmied = "der-zwergen-schmied";
            // Each case breaks one rule: a non-master card as master, 31 cards, a card of a rune
            // the master does not allow, and an extra copy that the test expects to exceed the
            // copy limit.
            var faelle = new (string Meister, List<string> Karten, string Text)[]
            {
                ("glutwolf", karten.ToList(), Texte.Hole("ui.chooseRuneMaster")),
                (schmied, karten.Append("grenzwache").ToList(), Texte.Hole("ui.deckTooManyCards", 31, 30)),
                (schmied, karten.Take(29).Append("nebelnixe").ToList(), Texte.Hole("ui.deckRuneNotAllowed")),
                (schmied, karten.Take(29).Append("glutwolf").ToList(), Texte.Hole("ui.deckTooManyCopies")),
            };
            // Cases are stored directly in server data, bypassing the builder's own checks.
            for (int i = 0; i < faelle.Length; i++) server.Daten.NeuesDeck(mara.Id, "Fall " + i, faelle[i].Meister, faelle[i].Karten);
            using var u = new Spielumgebung(server.App.Urls.First());
            u.MeldeAn("Mara", "Runenfeuer2024");
            DeckSeitenTests.Gehe(u, "ui.nav.decks");

            for (int i = 0; i < faelle.Length; i++)
            {
                // Row 0 is the pre-existing deck, so case i sits at row i + 1.
                u.Klicke(u.Alle("deck-zeile")[i + 1]);
                u.Klicke(u.Hole<Button>(Texte.Hole("ui.edit")));
                Assert.Equal(faelle[i].Text, Status(u));
                Assert.True(u.Klasse("deck-status").ClassListContains("deck-status--fehler"));
                // Any error marks the status with the error class and disables saving.
                Assert.False(u.Hole<Button>(Texte.Hole("ui.save")).enabledInHierarchy);
                u.Klicke(u.Hole<Button>(Texte.Hole("ui.back")));
            }
        }
    }
}
