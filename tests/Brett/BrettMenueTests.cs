/*
 * Drives the board UI through Spielumgebung against a test server and checks every step by the
 * texts and CSS classes on screen. The first test opens a seeded practice match, reaches the
 * attack choice, then works through the gear menu (two display switches, credits and back,
 * conceding with its question) until the lost panel returns to the main menu. The second runs a
 * rated quick match whose other side, Finn, plays over a raw socket: he queues, chooses his deck
 * on matchFound while Mara enters the board, then concedes. The test then checks the win panel's
 * rating line.
 */
using System.Linq;
using System.Threading.Tasks;
using Galsanix.Protocol.Messages;
using Galsanix.Tests.Spielserver;
using Galsanix.UI;
using Xunit;
using static Galsanix.Tests.KampfTests;

namespace Galsanix.Tests
{
    /// <summary>Das Menü des Bretts (Einstellungen, Credits, Aufgeben) und die Endtafel bis zurück ins Menü.</summary>
    public class BrettMenueTests
    {
        /// <summary>
        /// Each menu action starts from the gear (class "zahnrad"), then clicks the entry found by
        /// its localized text.
        /// </summary>
        private static void OeffneMenue(Spielumgebung u, string eintrag)
        {
            u.Klicke(u.Klasse("zahnrad"));
            u.Klicke(Texte.Hole(eintrag));
        }

        [Fact]
        public async Task EinstellungenCreditsUndAufgebenBisZurVerlorenenUebung()
        {
            await using var s = await BrettUmgebung.Starte(Seed.Value);
            using var u = new Spielumgebung(s.App.Urls.First());
            Eroeffne(u, s);
            Spiele(u, "aetherfalter");
            Passe(u);
            u.Klicke(Texte.Hole("ui.stateToCombat"));
            // Waiting until the glow band and ticker exist means the later Assert.Null checks
            // prove the switches removed them.
            Warte(u, () => u.Klasse("wahlband--angriff") != null);
            Assert.NotNull(u.Klasse("ticker"));

            // Each of the two switches redraws the board at once: the glow band and the ticker go.
            OeffneMenue(u, "ui.settings");
            u.Klicke(Texte.Hole("ui.glowHints"));
            Assert.Null(u.Klasse("wahlband--angriff"));
            OeffneMenue(u, "ui.settings");
            u.Klicke(Texte.Hole("ui.historyTicker"));
            Assert.Null(u.Klasse("ticker"));

            // Credits take the settings' place, and their back leads to the settings again.
            OeffneMenue(u, "ui.settings");
            u.Klicke(Texte.Hole("ui.credits"));
            Assert.Null(u.Finde(Texte.Hole("ui.glowHints")));
            u.Klicke(Texte.Hole("ui.back"));
            u.Klicke(Texte.Hole("ui.close"));
            Assert.Null(u.Klasse("ueberlagerung"));

            // Conceding asks first; keep playing closes the question.
            OeffneMenue(u, "ui.concede");
            Assert.True(u.Zeigt(Texte.Hole("ui.concedeQuestion")));
            u.Klicke(Texte.Hole("ui.keepPlaying"));
            Assert.False(u.Zeigt(Texte.Hole("ui.concedeQuestion")));
            OeffneMenue(u, "ui.concede");
            // The question's confirm button carries the same text as the menu entry, so this
            // second click confirms the concede.
            u.Klicke(Texte.Hole("ui.concede"));

            Warte(u, () => u.Zeigt(Texte.Hole("ui.youLost")));
            Assert.True(u.Zeigt(Texte.Hole("ui.practiceNoRating")));
            u.Klicke(Texte.Hole("ui.back"));
            Warte(u, () => u.Szene == "Hauptmenue");
        }

        [Fact]
        public async Task SchnellspielGewonnenZeigtDieWertung()
        {
            await using var s = await TestServer.Starte();
            using var u = new Spielumgebung(s.App.Urls.First());
            // Finds the first deck owned by the named account; First throws if there is none.
            long DeckVon(string name) => s.Daten.Decks.First(d => d.KontoId == s.Daten.KontoMitName(name).Id).Id;
            // Read before the match so the expected text can be built: if vorher is 1200,
            // ui.ratingChange gets 1200, 1215, 15.
            int vorher = s.Daten.KontoMitName("Mara").Wertung;

            // Finn, the other side, through the raw match socket: queued, his deck once paired.
            await using var finn = await Sockel.Melde(s, "Finn", "Shardstorm2024");
            await finn.Sende(new ClientMessage { Type = "queue", Practice = false });
            await finn.Erwarte("queued");
            // Started before Betrete so Finn answers matchFound while Mara's board loads; awaiting
            // it afterwards ensures his deck is chosen before he concedes.
            var finnsDeck = Task.Run(async () =>
            {
                await finn.Erwarte("matchFound");
                await finn.Sende(new ClientMessage { Type = "selectDeck", DeckId = DeckVon("Finn") });
            });
            BrettUmgebung.Betrete(u, "Mara", "Runenfeuer2024", DeckVon("Mara"), gegenKi: false);
            await finnsDeck;
            await finn.Handle(new ActionMessage { Kind = "concede" });

            Warte(u, () => u.Zeigt(Texte.Hole("ui.youWon")));
            Assert.True(u.Zeigt(Texte.Hole("ui.ratingChange", new object[] { vorher, vorher + 15, 15 })), u.Bildschirm());
            Assert.False(u.Zeigt(Texte.Hole("ui.practiceNoRating")));
            u.Klicke(Texte.Hole("ui.back"));
            Warte(u, () => u.Szene == "Hauptmenue");
        }
    }
}
