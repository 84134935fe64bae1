using System;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Galsanix.Protocol.Messages;
using Galsanix.Spielserver;
using Newtonsoft.Json;
using Xunit;

namespace Galsanix.Tests.Spielserver
{
    /// <summary>The match socket of the server stand-in, through real WebSockets: sign-in, queue, decks, tables, invitations, the match's end.</summary>
    public class LobbyTests
    {
        /// <summary>One client socket; incoming messages are queued in order.</summary>
        internal sealed class Sockel : IAsyncDisposable
        {
            private readonly ClientWebSocket _ws = new ClientWebSocket();
            private readonly Channel<ServerMessage> _ein = Channel.CreateUnbounded<ServerMessage>();

            public static async Task<Sockel> Oeffne(TestServer s, string token, bool erwarteAnmeldung = true)
            {
                var k = new Sockel();
                await k._ws.ConnectAsync(new Uri(s.App.Urls.First().Replace("http://", "ws://") + "/api/match"), CancellationToken.None);
                _ = Task.Run(k.Lies);
                await k.Sende(new ClientMessage { Type = "auth", Token = token });
                if (erwarteAnmeldung)
                    Assert.Equal("authenticated", (await k.Naechste()).Type);
                return k;
            }

            public Task Sende(ClientMessage m) =>
                _ws.SendAsync(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(m)), WebSocketMessageType.Text, true, CancellationToken.None);

            public Task Sende(string typ) => Sende(new ClientMessage { Type = typ });

            public Task Handle(ActionMessage a) => Sende(new ClientMessage { Type = "action", Action = a });

            /// <summary>The next message; null when the server closed the socket.</summary>
            public async Task<ServerMessage> Naechste(int fristMs = 5000)
            {
                using var frist = new CancellationTokenSource(fristMs);
                try { return await _ein.Reader.ReadAsync(frist.Token); }
                catch (ChannelClosedException) { return null; }
            }

            /// <summary>Skips messages up to the next one of the type.</summary>
            public async Task<ServerMessage> Erwarte(string typ)
            {
                for (var m = await Naechste(); ; m = await Naechste())
                {
                    Assert.NotNull(m);
                    if (m.Type == typ)
                        return m;
                }
            }

            /// <summary>The next message, which must be an error; its key.</summary>
            public async Task<string> Fehler() => (await Erwarte("error")).Error;

            private async Task Lies()
            {
                var puffer = new byte[1 << 16];
                try
                {
                    while (true)
                    {
                        var text = new StringBuilder();
                        WebSocketReceiveResult teil;
                        do
                        {
                            teil = await _ws.ReceiveAsync(puffer, CancellationToken.None);
                            text.Append(Encoding.UTF8.GetString(puffer, 0, teil.Count));
                        } while (!teil.EndOfMessage);
                        if (teil.MessageType == WebSocketMessageType.Close)
                            break;
                        _ein.Writer.TryWrite(JsonConvert.DeserializeObject<ServerMessage>(text.ToString()));
                    }
                }
                catch (WebSocketException)
                {
                }
                _ein.Writer.TryComplete();
            }

            public async ValueTask DisposeAsync()
            {
                // A server that is already gone must not hide the test's own failure.
                try
                {
                    if (_ws.State == WebSocketState.Open)
                        await _ws.CloseAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
                }
                catch (WebSocketException)
                {
                }
                _ws.Dispose();
            }
        }

        private static async Task<Sockel> Melde(TestServer s, string name, string passwort) =>
            await Sockel.Oeffne(s, await s.Anmelden(name, passwort));

        private static long Id(TestServer s, string name) => s.Daten.KontoMitName(name).Id;

        private static long DeckVon(TestServer s, string name) => s.Daten.Decks.First(d => d.KontoId == Id(s, name)).Id;

        private static async Task Paare(Sockel a, Sockel b)
        {
            await a.Sende(new ClientMessage { Type = "queue", Practice = false });
            await a.Erwarte("queued");
            await b.Sende(new ClientMessage { Type = "queue", Practice = false });
            await a.Erwarte("matchFound");
            await b.Erwarte("matchFound");
        }

        private static async Task Warte(Func<bool> bedingung)
        {
            for (int i = 0; i < 100 && !bedingung(); i++)
                await Task.Delay(50);
            Assert.True(bedingung());
        }

        [Fact]
        public async Task AnmeldungAnwesenheitUndMeldungen()
        {
            await using var s = await TestServer.Starte();
            await using var falsch = await Sockel.Oeffne(s, "kein-token", false);
            Assert.Equal("error.session.invalid", (await falsch.Naechste()).Error);
            Assert.Null(await falsch.Naechste());

            string mara = await s.Anmelden("Mara", "Runenfeuer2024");
            var lena = await Melde(s, "Lena", "Splitterkrieg1");
            Assert.Equal("online", s.Daten.Zustand(Id(s, "Lena")));
            Assert.Equal(200, (await s.Rufe("POST", "/api/friends", new { displayName = "Lena" }, mara)).Status);
            Assert.Equal("friendsChanged", (await lena.Naechste()).Type);
            Assert.Equal(200, (await s.Rufe("POST", "/api/messages", new { toDisplayName = "Lena", subject = "Hallo", text = "Eine Partie?" }, mara)).Status);
            Assert.Equal("messagesChanged", (await lena.Naechste()).Type);
            await lena.DisposeAsync();
            await Warte(() => s.Daten.Zustand(Id(s, "Lena")) == "offline");
        }

        [Fact]
        public async Task SchnellspielPaarenVerlassenUndSchliessen()
        {
            await using var s = await TestServer.Starte();
            await using var mara = await Melde(s, "Mara", "Runenfeuer2024");
            var finn = await Melde(s, "Finn", "Shardstorm2024");
            await mara.Sende(new ClientMessage { Type = "queue", Practice = false });
            Assert.Equal("queued", (await mara.Naechste()).Type);
            await finn.Sende(new ClientMessage { Type = "queue", Practice = false });
            Assert.Equal("queued", (await finn.Naechste()).Type);
            var gefunden = await mara.Naechste();
            Assert.Equal(("matchFound", "Finn"), (gefunden.Type, gefunden.OpponentName));
            Assert.Equal("Mara", (await finn.Erwarte("matchFound")).OpponentName);
            await mara.Sende(new ClientMessage { Type = "queue", Practice = true });
            Assert.Equal("error.match.alreadyQueued", await mara.Fehler());

            await finn.Sende("leaveQueue");
            Assert.Equal("queueLeft", (await finn.Naechste()).Type);
            var abgesagt = await mara.Erwarte("matchCancelled");
            Assert.Equal("error.match.opponentLeft", abgesagt.Error);
            await mara.Sende(new ClientMessage { Type = "selectDeck", DeckId = DeckVon(s, "Mara") });
            Assert.Equal("error.match.notPairing", await mara.Fehler());

            // Mara went back into the queue: Finn's next search pairs them.
            await finn.Sende(new ClientMessage { Type = "queue", Practice = false });
            await mara.Erwarte("matchFound");
            await finn.Erwarte("matchFound");
            await finn.DisposeAsync();
            Assert.Equal("error.match.opponentLeft", (await mara.Erwarte("matchCancelled")).Error);
        }

        [Fact]
        public async Task DeckwahlPruefungenUndDeckFrist()
        {
            await using var s = await TestServer.Starte("--Lobby:DeckFristMs", "3000");
            await using var mara = await Melde(s, "Mara", "Runenfeuer2024");
            await using var finn = await Melde(s, "Finn", "Shardstorm2024");
            await Paare(mara, finn);
            async Task<string> Waehle(long id)
            {
                await mara.Sende(new ClientMessage { Type = "selectDeck", DeckId = id });
                var m = await mara.Naechste();
                return m.Type == "error" ? m.Error : m.Type;
            }

            Assert.Equal("error.deck.notFound", await Waehle(DeckVon(s, "Finn")));
            var eigenes = s.Daten.Decks.First(d => d.Id == DeckVon(s, "Mara"));
            var halb = s.Daten.NeuesDeck(Id(s, "Mara"), "Halb", eigenes.MeisterId, eigenes.KartenIds.Take(10).ToList());
            Assert.Equal("error.deck.invalid", await Waehle(halb.Id));
            var sammlung = s.Daten.KontoMitName("Mara").Sammlung;
            string karte = eigenes.KartenIds[0];
            int besitz = sammlung[karte];
            sammlung[karte] = 0;
            Assert.Equal("error.deck.cardsMissing", await Waehle(eigenes.Id));
            sammlung[karte] = besitz;
            Assert.Equal("deckAccepted", await Waehle(eigenes.Id));

            Assert.Equal("error.match.deckTimeout", (await mara.Erwarte("matchCancelled")).Error);
            Assert.Equal("error.match.deckTimeout", (await finn.Erwarte("matchCancelled")).Error);
        }

        [Fact]
        public async Task UebungAlleinGegenDenUebungsgegner()
        {
            await using var s = await TestServer.Starte();
            await using var mara = await Melde(s, "Mara", "Runenfeuer2024");
            int wertung = s.Daten.KontoMitName("Mara").Wertung;
            await mara.Sende(new ClientMessage { Type = "queue", Practice = true });
            Assert.Equal("queued", (await mara.Naechste()).Type);
            Assert.Equal(Lobby.UebungsName, (await mara.Naechste()).OpponentName);
            await mara.Sende(new ClientMessage { Type = "selectDeck", DeckId = DeckVon(s, "Mara") });
            Assert.Equal("deckAccepted", (await mara.Naechste()).Type);
            var ansicht = (await mara.Erwarte("state")).View;
            Assert.Equal((5, "MulliganDecision", true, Lobby.UebungsName), (ansicht.You.Hand.Count, ansicht.Pending.Kind, ansicht.Pending.IsYours, ansicht.Opponent.DisplayName));
            Assert.Equal("inMatch", s.Daten.Zustand(Id(s, "Mara")));

            await mara.Handle(new ActionMessage { Kind = "mulligan" });
            // A state after each step, the practice opponent's too, up to the player's turn.
            do ansicht = (await mara.Erwarte("state")).View;
            while (!ansicht.Pending.IsYours);
            Assert.Equal("MainPhaseDecision", ansicht.Pending.Kind);
            await mara.Handle(new ActionMessage { Kind = "mulligan" });
            Assert.Equal("error.noPendingDecision", (await mara.Naechste()).Error);

            await mara.Handle(new ActionMessage { Kind = "concede" });
            Assert.True((await mara.Erwarte("state")).View.IsOver);
            var ende = await mara.Naechste();
            Assert.Equal(("matchEnded", (int?)1, (int?)null, (int?)null), (ende.Type, ende.WinnerIndex, ende.RatingBefore, ende.RatingAfter));
            Assert.Equal(wertung, s.Daten.KontoMitName("Mara").Wertung);
            await mara.Handle(new ActionMessage { Kind = "endMain" });
            Assert.Equal("error.match.notPlaying", await mara.Fehler());
        }

        [Fact]
        public async Task SchnellspielEndeWertetUndVerlassenGibtOpponentLeft()
        {
            await using var s = await TestServer.Starte();
            await using var mara = await Melde(s, "Mara", "Runenfeuer2024");
            var finn = await Melde(s, "Finn", "Shardstorm2024");
            for (int runde = 0; runde < 2; runde++)
            {
                await Paare(mara, finn);
                await mara.Sende(new ClientMessage { Type = "selectDeck", DeckId = DeckVon(s, "Mara") });
                await finn.Sende(new ClientMessage { Type = "selectDeck", DeckId = DeckVon(s, "Finn") });
                var ansicht = (await mara.Erwarte("state")).View;
                Assert.Equal(("Finn", 5), (ansicht.Opponent.DisplayName, ansicht.Opponent.HandCount));
                Assert.Empty(ansicht.Opponent.Hand);
                Assert.Equal(5, (await finn.Erwarte("state")).View.You.Hand.Count);
                Assert.Equal("inMatch", s.Daten.Zustand(Id(s, "Finn")));
                await mara.Sende(new ClientMessage { Type = "queue", Practice = true });
                Assert.Equal("error.match.alreadyPlaying", await mara.Fehler());
                if (runde == 1)
                    break;

                await finn.Handle(new ActionMessage { Kind = "endMain" });
                Assert.Equal("actionRejected", (await finn.Naechste()).Type);
                await mara.Handle(new ActionMessage { Kind = "concede" });
                var ende = await mara.Erwarte("matchEnded");
                var andersrum = await finn.Erwarte("matchEnded");
                Assert.Equal(((int?)1, (int?)1045, (int?)1030), (ende.WinnerIndex, ende.RatingBefore, ende.RatingAfter));
                Assert.Equal(((int?)1, (int?)1015, (int?)1030), (andersrum.WinnerIndex, andersrum.RatingBefore, andersrum.RatingAfter));
                Assert.Equal((1030, 1030), (s.Daten.KontoMitName("Mara").Wertung, s.Daten.KontoMitName("Finn").Wertung));
            }
            await finn.DisposeAsync();
            Assert.Equal("opponentLeft", (await mara.Erwarte("opponentLeft")).Type);
            await Warte(() => s.Daten.Zustand(Id(s, "Mara")) == "online");
        }

        [Fact]
        public async Task TischeMitCodeUndEinladungen()
        {
            await using var s = await TestServer.Starte();
            await using var mara = await Melde(s, "Mara", "Runenfeuer2024");
            await using var finn = await Melde(s, "Finn", "Shardstorm2024");
            await mara.Sende(new ClientMessage { Type = "invite", AccountId = Id(s, "Lena") });
            Assert.Equal("error.table.offline", await mara.Fehler());

            await mara.Sende("createTable");
            string code = (await mara.Erwarte("tableCreated")).Code;
            Assert.Matches("^[A-Z0-9]{4}-[A-Z0-9]{4}-[A-Z0-9]{4}$", code);
            await mara.Sende(new ClientMessage { Type = "joinTable", Code = code });
            Assert.Equal("error.table.own", await mara.Fehler());

            await using var lena = await Melde(s, "Lena", "Splitterkrieg1");
            await lena.Sende("createTable");
            string lenasCode = (await lena.Erwarte("tableCreated")).Code;
            await lena.Sende("closeTable");
            await lena.Erwarte("tableClosed");
            await finn.Sende(new ClientMessage { Type = "joinTable", Code = lenasCode });
            Assert.Equal("error.table.unknownCode", await finn.Fehler());
            await finn.Sende(new ClientMessage { Type = "joinTable", Code = code.Replace("-", " ").ToLowerInvariant() });
            Assert.Equal("Mara", (await finn.Erwarte("matchFound")).OpponentName);
            Assert.Equal("Finn", (await mara.Erwarte("matchFound")).OpponentName);

            await finn.Sende("leaveQueue");
            await mara.Erwarte("matchCancelled");
            await mara.Sende(new ClientMessage { Type = "invite", AccountId = Id(s, "Lena") });
            string einladung = (await mara.Erwarte("tableCreated")).Code;
            var eingeladen = await lena.Erwarte("invited");
            Assert.Equal(("Mara", einladung), (eingeladen.OpponentName, eingeladen.Code));
            await lena.Sende(new ClientMessage { Type = "joinTable", Code = einladung });
            Assert.Equal("Mara", (await lena.Erwarte("matchFound")).OpponentName);
            Assert.Equal("Lena", (await mara.Erwarte("matchFound")).OpponentName);
        }
    }
}
