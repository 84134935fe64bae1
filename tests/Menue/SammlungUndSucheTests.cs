/*
 * Checks the cards and search pages of the main menu. The cards page lists the whole database, 33
 * per page, marks cards the account lacks, shows owned counts, and narrows by name, kind and rune.
 * The search page looks up a player's ranked place by name, with the button or the Enter key. An
 * unranked player is reported as not found.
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
    /// <summary>Die Seiten Karten und Suche des Hauptmenüs gegen den Server-Stand-in.</summary>
    public class SammlungUndSucheTests
    {
        // Die Navigation in NavPunkte-Reihenfolge: Spielen, Decks, Karten, Import, Suche, Profil.
        private const int Karten = 2, Suche = 4;

        [Fact]
        public async Task KartenZeigtSammlungMitSucheFilternBlaetternUndAnzahl()
        {
            await using var server = await TestServer.Starte();
            using var u = new Spielumgebung(server.App.Urls.First());
            u.MeldeAn("Mara", "Runenfeuer2024");
            u.Klicke(u.Alle("nav-punkt")[Karten]);

            var db = BundledCards.Database;
            // Rounds up the page count: (n + 32) / 33 in integer division, e.g. 40 cards → 72 / 33
            // = 2 pages.
            int seiten = (db.All.Count() + 32) / 33;   // 11 Spalten × 3 Reihen
            Assert.Equal(33, u.Alle("sammelkarte").Count);
            Assert.True(u.Zeigt(Texte.Hole("ui.page", 1, seiten)), u.Bildschirm());
            // The fourth print button steps forward one page.
            u.Klicke(u.Alle("druckknopf")[3]);       // Filter, Zurücksetzen, zurück, vor
            Assert.True(u.Zeigt(Texte.Hole("ui.page", 2, seiten)), u.Bildschirm());
            // Expects the whole database to fit on two pages, with the remainder after 33 on page
            // 2.
            Assert.Equal(db.All.Count() - 33, u.Alle("sammelkarte").Count);

            // Suche nach Namen: eine Karte, die Mara einmal hat, eine, die sie nicht hat.
            var mara = server.Daten.KontoMitName("Mara");
            var texte = BundledCards.Catalog("de");
            // Picks one card the account owns exactly once and one it does not own at all; missing
            // ids count as 0 copies.
            var einmal = db.DeckCards.First(k => mara.Sammlung.GetValueOrDefault(k.Id) == 1);
            var keine = db.DeckCards.First(k => !mara.Sammlung.ContainsKey(k.Id));
            var suchfeld = u.Alle("suchfeld").Single();
            u.Tippe(suchfeld, texte.NameOf(einmal));
            // A single hit shows its owned count with a multiplication sign, and the page count
            // drops to 1 of 1.
            Assert.Equal("1×", Assert.IsType<Label>(Assert.Single(u.Alle("sammel-anzahl"))).text);
            Assert.True(u.Zeigt(Texte.Hole("ui.page", 1, 1)), u.Bildschirm());
            u.Tippe(suchfeld, texte.NameOf(keine));
            // Unowned cards stay listed but carry the "fehlt" class.
            Assert.Single(u.Alle("sammelkarte--fehlt"));
            u.Tippe(suchfeld, "zzzz");
            // No match leaves the grid empty and shows the no-cards text.
            Assert.Empty(u.Alle("sammelkarte"));
            Assert.True(u.Zeigt(Texte.Hole("ui.noCards")), u.Bildschirm());

            // Zurücksetzen, dann Rune Feuer und Art Meister.
            u.Klicke(Texte.Hole("ui.reset"));
            Assert.Equal(33, u.Alle("sammelkarte").Count);
            u.Klicke(Texte.Hole("ui.filter"));
            u.Klicke(u.Hole<Button>(Texte.Hole("ui.kind.masters")));
            // The masters filter covers every rune master in the database, owned or not.
            Assert.Equal(db.RuneMasters.Count(), u.Alle("sammelkarte").Count);
            u.Klicke(u.Hole<Button>(Texte.Hole("ui.rune.Fire")));
            // Adding the fire rune keeps only masters whose first rune is fire.
            Assert.Equal(db.RuneMasters.Count(m => m.FirstRune == Rune.Fire), u.Alle("sammelkarte").Count);
        }

        [Fact]
        public async Task SucheZeigtPlatzEinesSpielersOderKeinen()
        {
            await using var server = await TestServer.Starte();
            using var u = new Spielumgebung(server.App.Urls.First());
            u.MeldeAn("Mara", "Runenfeuer2024");
            u.Klicke(u.Alle("nav-punkt")[Suche]);

            // Das Feld steht auf dem eigenen Namen; der Knopf sucht, Enter auch.
            var feld = Assert.IsType<TextField>(u.Alle("seiten-feld").Single());
            // The search field starts with the signed-in player's own name.
            Assert.Equal("Mara", feld.value);
            u.Klicke(u.Hole<Button>(Texte.Hole("ui.nav.search")));
            u.Beruhige();
            Assert.True(u.Zeigt("Mara — " + Texte.Hole("ui.rank", 1, 1045, 7, 4)), u.Bildschirm());
            // The lower-case name still finds the player, so the lookup ignores case.
            u.Tippe(feld, "finn");
            u.Taste(feld, UnityEngine.KeyCode.Return);
            u.Beruhige();
            Assert.True(u.Zeigt("Finn — " + Texte.Hole("ui.rank", 2, 1015, 3, 2)), u.Bildschirm());
            // Lena hat keine gewertete Partie.
            u.Tippe(feld, "Lena");
            u.Klicke(u.Hole<Button>(Texte.Hole("ui.nav.search")));
            u.Beruhige();
            Assert.True(u.Zeigt(Texte.Hole("ui.noPlayerFound")), u.Bildschirm());
        }
    }
}
