using System.Linq;
using System.Threading.Tasks;
using Galsanix.Protocol.Messages;
using Galsanix.Tests.Spielserver;
using Galsanix.UI;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

namespace Galsanix.Tests
{
    /// <summary>
    /// Spielersuche im Hauptmenü (Hauptmenue.5, .6, .9, .10) bis zur Übergabe ans Brett: eine
    /// Spielumgebung spielt Mara, Finn ist ein eigener Partie-Sockel.
    /// </summary>
    public class SpielersucheTests
    {
        static string T(string schluessel, params object[] werte) => Texte.Hole(schluessel, werte);

        static long Id(TestServer s, string name) => s.Daten.KontoMitName(name).Id;

        static long DeckVon(TestServer s, string name) => s.Daten.Decks.First(d => d.KontoId == Id(s, name)).Id;

        /// <summary>Mara meldet sich an; das Menü hat seinen Partie-Sockel offen.</summary>
        static Spielumgebung Mara(TestServer s)
        {
            var u = new Spielumgebung(s.App.Urls.First());
            u.MeldeAn("Mara", "Runenfeuer2024");
            Assert.True(u.Warte(() => { lock (s.Daten.Sperre) return s.Daten.Zustand(Id(s, "Mara")) == "online"; }));
            return u;
        }

        static Task<Sockel> Finn(TestServer s) => Sockel.Melde(s, "Finn", "Shardstorm2024");

        static Task Sende(Sockel k, string typ, string code = null) => k.Sende(new ClientMessage { Type = typ, Practice = false, Code = code });

        static void Zeigt(Spielumgebung u, string text) => Assert.True(u.Warte(() => u.Zeigt(text)), u.Bildschirm());

        /// <summary>Klickt den letzten gezeigten Knopf mit dem Text: ein offenes Fenster liegt hinter Seite und Kopf.</summary>
        static void KlickeKnopf(Spielumgebung u, string schluessel) =>
            u.Klicke(u.Sichtbare().OfType<Button>().LastOrDefault(b => b.text == T(schluessel)) ?? u.Hole<Button>(T(schluessel)));

        /// <summary>Der Text des ersten gezeigten Elements mit der Klasse; null wenn keins.</summary>
        static string Text(Spielumgebung u, string klasse) => (u.Klasse(klasse) as TextElement)?.text;

        static void Seite(Spielumgebung u, int nummer) => u.Klicke(u.Alle("nav-punkt")[nummer]);

        /// <summary>Die Deckzeilen im Beitrittsfenster.</summary>
        static VisualElement[] Beitrittszeilen(Spielumgebung u) =>
            u.Klasse("beitritt").Query<VisualElement>(className: "deck-karte").ToList().ToArray();

        /// <summary>Quick match: the clock runs in the header and in the deck page's banner, the banner cancels;
        /// paired again, both decks in, the menu hands the connection to the board, which shows the first state.</summary>
        [Fact]
        public async Task SchnellspielUhrAbbrechenUndUebergabeAnsBrett()
        {
            await using var s = await TestServer.Starte();
            using var u = Mara(s);
            await using var finn = await Finn(s);

            KlickeKnopf(u, "ui.startSearch");
            Assert.True(u.Warte(() => Text(u, "tafel-uhr") == "00:00"), u.Bildschirm());
            u.Laufe(3.5);
            Assert.Equal("00:03", Text(u, "tafel-uhr"));
            Seite(u, 1);
            Assert.Equal("00:03", Text(u, "suchbanner-uhr"));
            u.Klicke(u.Klasse("suchbanner").Query<Button>().ToList().First());
            Assert.Null(u.Klasse("suchbanner"));
            await Task.Delay(200);
            await Sende(finn, "queue");
            await finn.Erwarte("queued");
            await Sende(finn, "leaveQueue");
            Assert.Equal("queueLeft", (await finn.Naechste()).Type);

            Seite(u, 0);
            KlickeKnopf(u, "ui.startSearch");
            Assert.True(u.Warte(() => Text(u, "tafel-uhr") == "00:00"), u.Bildschirm());
            await Sende(finn, "queue");
            Assert.Equal("Mara", (await finn.Erwarte("matchFound")).OpponentName);
            Zeigt(u, T("ui.joinTitle"));
            Assert.Equal("—:—", Text(u, "tafel-uhr"));
            KlickeKnopf(u, "ui.joinMatch");
            await finn.Sende(new ClientMessage { Type = "selectDeck", DeckId = DeckVon(s, "Finn") });
            await finn.Erwarte("state");
            Assert.True(u.Warte(() => u.Szene == "Spielbrett" && u.Zeigt(T("ui.mulliganKeep"))), u.Bildschirm());
            Assert.Equal(DeckVon(s, "Mara"), Spielbrett.GewaehltesDeck);
        }

        /// <summary>Practice alone: the practice opponent is found at once, the join starts the board.</summary>
        [Fact]
        public async Task UebungAllein()
        {
            await using var s = await TestServer.Starte();
            using var u = Mara(s);
            KlickeKnopf(u, "ui.startPractice");
            Zeigt(u, Galsanix.Spielserver.Lobby.UebungsName);
            Assert.True(u.Klasse("beitritt").Query<Label>().ToList().Any(l => l.text == T("ui.queue.practice")));
            KlickeKnopf(u, "ui.joinMatch");
            Assert.True(u.Warte(() => u.Szene == "Spielbrett" && u.Zeigt(T("ui.mulliganKeep"))), u.Bildschirm());
            Assert.True(Spielbrett.GegenKi);
        }

        /// <summary>The join window: only playable decks, the last chosen preselected, the countdown, join and
        /// the waiting text; "edit deck" cancels and opens the builder; cancel closes it.</summary>
        [Fact]
        public async Task BeitrittsfensterDeckwahlUhrBeitretenBauenAbbrechen()
        {
            await using var s = await TestServer.Starte();
            lock (s.Daten.Sperre)
            {
                var deck = s.Daten.Decks.First(d => d.Id == DeckVon(s, "Mara"));
                s.Daten.NeuesDeck(deck.KontoId, "Zweites", deck.MeisterId, deck.KartenIds.ToList());
                s.Daten.NeuesDeck(deck.KontoId, "Halbes", deck.MeisterId, deck.KartenIds.Take(10).ToList());
            }
            using var u = Mara(s);
            await using var finn = await Finn(s);
            u.Klicke("Zweites");
            KlickeKnopf(u, "ui.startSearch");
            Assert.True(u.Warte(() => Text(u, "tafel-uhr") == "00:00"), u.Bildschirm());
            await Sende(finn, "queue");
            Zeigt(u, T("ui.joinTitle"));

            var zeilen = Beitrittszeilen(u);
            Assert.Equal(new[] { "Maras Deck", "Zweites" }, zeilen.Select(z => z.Query<Label>(className: "deck-titel").ToList().First().text));
            Assert.True(zeilen[1].ClassListContains("deck-karte--gewaehlt"));
            Zeigt(u, T("ui.joinCountdown", 60));
            u.Laufe(10.5);
            Zeigt(u, T("ui.joinCountdown", 50));
            KlickeKnopf(u, "ui.joinMatch");
            Zeigt(u, T("ui.waitingForOpponentDeck"));
            Assert.False(u.Hole<Button>(T("ui.joinMatch")).enabledSelf);

            KlickeKnopf(u, "ui.editDeck");
            Assert.Equal("error.match.opponentLeft", (await finn.Erwarte("matchCancelled")).Error);
            Assert.True(u.Sichtbare().OfType<TextField>().Any(f => f.value == "Zweites"), u.Bildschirm());
            Assert.False(u.Zeigt(T("ui.joinTitle")), u.Bildschirm());

            // Finn went back into the queue, so Mara's next search pairs them at once.
            Seite(u, 0);
            KlickeKnopf(u, "ui.startSearch");
            Zeigt(u, T("ui.joinTitle"));
            await finn.Erwarte("matchFound");
            KlickeKnopf(u, "ui.cancel");
            Assert.Equal("error.match.opponentLeft", (await finn.Erwarte("matchCancelled")).Error);
            Assert.False(u.Zeigt(T("ui.joinTitle")));
            Assert.True(u.Warte(() => u.Hole<Button>(T("ui.startSearch")).enabledSelf), u.Bildschirm());
        }

        /// <summary>The opponent leaves before the board: the window closes, the message shows, and the search goes on.</summary>
        [Fact]
        public async Task GegnerSpringtVorDemBrettAb()
        {
            await using var s = await TestServer.Starte();
            using var u = Mara(s);
            await using var finn = await Finn(s);
            KlickeKnopf(u, "ui.startSearch");
            Assert.True(u.Warte(() => Text(u, "tafel-uhr") == "00:00"), u.Bildschirm());
            await Sende(finn, "queue");
            Zeigt(u, T("ui.joinTitle"));
            await Sende(finn, "leaveQueue");
            Zeigt(u, T("error.match.opponentLeft"));
            Assert.False(u.Zeigt(T("ui.joinTitle")));
            await Sende(finn, "queue");
            await finn.Erwarte("matchFound");
            Zeigt(u, T("ui.joinTitle"));
        }

        /// <summary>A private table: create shows the code, copy, close (or a click beside the window) makes it unknown;
        /// joining one with its code pairs both.</summary>
        [Fact]
        public async Task TischAufmachenKopierenSchliessenUndBeitreten()
        {
            await using var s = await TestServer.Starte();
            using var u = Mara(s);
            await using var finn = await Finn(s);
            KlickeKnopf(u, "ui.enterCode");
            KlickeKnopf(u, "ui.table.create");
            Assert.True(u.Warte(() => Text(u, "tisch-code") is { Length: 14 }), u.Bildschirm());
            string code = Text(u, "tisch-code");
            KlickeKnopf(u, "ui.table.copy");
            Assert.Equal(code, GUIUtility.systemCopyBuffer);
            Zeigt(u, T("ui.table.copied"));
            KlickeKnopf(u, "ui.cancel");
            Assert.False(u.Zeigt(code));
            await Task.Delay(200);
            await Sende(finn, "joinTable", code);
            Assert.Equal("error.table.unknownCode", await finn.Fehler());
            // A click on the empty overlay beside the window closes the table the same way.
            KlickeKnopf(u, "ui.enterCode");
            KlickeKnopf(u, "ui.table.create");
            Assert.True(u.Warte(() => Text(u, "tisch-code") is { Length: 14 }), u.Bildschirm());
            code = Text(u, "tisch-code");
            u.Klicke(u.Klasse("inhalt"));
            Assert.False(u.Zeigt(code));
            await Task.Delay(200);
            await Sende(finn, "joinTable", code);
            Assert.Equal("error.table.unknownCode", await finn.Fehler());

            await Sende(finn, "createTable");
            string finnsCode = (await finn.Erwarte("tableCreated")).Code;
            KlickeKnopf(u, "ui.enterCode");
            KlickeKnopf(u, "ui.table.join");
            u.Tippe(T("ui.table.codePlaceholder"), finnsCode.ToLowerInvariant());
            KlickeKnopf(u, "ui.table.join");
            Assert.Equal("Mara", (await finn.Erwarte("matchFound")).OpponentName);
            Zeigt(u, T("ui.joinTitle"));
            Assert.True(u.Zeigt("Finn"));
        }

        /// <summary>Challenges: Mara challenges Finn from the friends panel and from the profile window (Finn is
        /// invited with her table's code); Finn's challenge brings up Mara's invitation, decline closes it, accept pairs.</summary>
        [Fact]
        public async Task HerausforderungAusFreundenUndProfilAblehnenAnnehmen()
        {
            await using var s = await TestServer.Starte();
            await using var finn = await Finn(s);
            using var u = Mara(s);

            void FinnWaehlen()
            {
                u.Klicke(T("ui.friends"));
                u.Beruhige();
                u.Klicke(u.Hole<Label>("Finn"));
            }
            // Closes Mara's table; tableClosed comes back before the next window opens.
            async Task Abbrechen()
            {
                KlickeKnopf(u, "ui.cancel");
                await Task.Delay(300);
                u.Bilder(3);
            }
            FinnWaehlen();
            KlickeKnopf(u, "ui.challenge");
            var einladung = await finn.Erwarte("invited");
            Assert.Equal("Mara", einladung.OpponentName);
            Zeigt(u, einladung.Code);
            await Abbrechen();
            FinnWaehlen();
            KlickeKnopf(u, "ui.viewProfile");
            u.Beruhige();
            KlickeKnopf(u, "ui.challenge");
            Assert.Equal("Mara", (await finn.Erwarte("invited")).OpponentName);
            await Abbrechen();

            await finn.Sende(new ClientMessage { Type = "invite", AccountId = Id(s, "Mara") });
            Zeigt(u, T("ui.invite.text", "Finn"));
            KlickeKnopf(u, "ui.invite.decline");
            Assert.False(u.Zeigt(T("ui.invite.text", "Finn")));
            await finn.Sende(new ClientMessage { Type = "invite", AccountId = Id(s, "Mara") });
            Zeigt(u, T("ui.invite.text", "Finn"));
            KlickeKnopf(u, "ui.invite.accept");
            Assert.Equal("Mara", (await finn.Erwarte("matchFound")).OpponentName);
            Zeigt(u, T("ui.joinTitle"));
        }

        /// <summary>The board started without a hand-over connects, queues and picks the chosen deck when matched.</summary>
        [Fact]
        public async Task BrettOhneUebergabeStelltSichAnUndWaehltDasDeck()
        {
            await using var s = await TestServer.Starte();
            using var u = Mara(s);
            Spielbrett.GewaehltesDeck = DeckVon(s, "Mara");
            Spielbrett.GegenKi = true;
            u.Lade("Spielbrett");
            Assert.True(u.Warte(() => u.Zeigt(T("ui.mulliganKeep"))), u.Bildschirm());
        }
    }
}
