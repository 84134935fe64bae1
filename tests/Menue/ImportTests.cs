/*
 * Checks deck import by share code from two entry points: the import page and the import button on
 * the play page. An unknown code must show an error message and let the window be closed. A known
 * code, typed in lower case with stray spaces and a space in place of a hyphen, must copy the
 * other account's deck into the signed-in account's decks and select it on the play page.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Galsanix.Tests.Spielserver;
using Galsanix.UI;
using UnityEngine.UIElements;
using Xunit;

namespace Galsanix.Tests
{
    /// <summary>Die Import-Seite und das Import-Fenster auf Spielen.</summary>
    public class ImportTests
    {
        [Fact]
        public async Task GeteilterCodeHoltDasDeckFalscherZeigtDenFehler()
        {
            await using var server = await TestServer.Starte();
            var marasDeck = server.Daten.Decks.Single(d => d.KontoId == server.Daten.KontoMitName("Mara").Id);
            // Gives the other account's deck a known share code to import by.
            marasDeck.TeilCode = "ABCDEFGHJKMN";
            long lena = server.Daten.KontoMitName("Lena").Id;
            // An empty own deck exists beforehand, so a successful import shows exactly two deck
            // cards.
            server.Daten.NeuesDeck(lena, "Eigenes", "die-druidin", new List<string>());
            using var u = new Spielumgebung(server.App.Urls.First());
            u.MeldeAn("Lena", "Splitterkrieg1");

            // Die Import-Seite öffnet das Fenster; ein unbekannter Code zeigt den Fehler.
            DeckSeitenTests.Gehe(u, "ui.nav.import");
            u.Tippe(Texte.Hole("ui.importCodePlaceholder"), "ZZZZ-ZZZZ-ZZZZ");
            u.Klicke(u.Hole<Button>(Texte.Hole("ui.import")));
            Assert.True(u.Warte(() => u.Zeigt(Texte.Hole("error.deck.shareCodeUnknown"))), u.Bildschirm());
            Assert.True(u.Klasse("seiten-meldung").ClassListContains("seiten-meldung--fehler"));
            u.Klicke(Texte.Hole("ui.close"));
            // After closing, the import window's heading is no longer on screen.
            Assert.False(u.Zeigt(Texte.Hole("ui.importCode")));

            // Vom Knopf auf Spielen: Schreibweise egal; das Deck kommt und ist auf Spielen gewählt.
            DeckSeitenTests.Gehe(u, "ui.nav.play");
            u.Klicke(u.Hole<Button>(Texte.Hole("ui.importDeck")));
            // Differs from the stored code only in case, spacing and separators; the import still
            // has to find it.
            u.Tippe(Texte.Hole("ui.importCodePlaceholder"), " abcd efgh-jkmn");
            u.Klicke(u.Hole<Button>(Texte.Hole("ui.import")));
            Assert.True(u.Warte(() => u.Alle("deck-karte").Count == 2), u.Bildschirm());
            Assert.False(u.Zeigt(Texte.Hole("ui.importCode")));
            // A successful import closes the window and stays on the play page.
            Assert.True(u.Zeigt(Texte.Hole("ui.quickMatch")));
            Assert.Equal(marasDeck.Name, u.Klasse("deck-karte--gewaehlt").Query<Label>(className: "deck-titel").ToList().Single().text);
            // The imported deck is the newest deck of the importing account, with the source's
            // master and card list.
            var lenas = server.Daten.Decks.Last(d => d.KontoId == lena);
            Assert.Equal(marasDeck.MeisterId, lenas.MeisterId);
            Assert.Equal(marasDeck.KartenIds, lenas.KartenIds);
        }
    }
}
