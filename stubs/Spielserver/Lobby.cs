// Stand-in of the game server: the match socket /api/match — sign-in, quick match and practice,
// deck choice, private tables, invitations, pushes, and the match's actions.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Galsanix.Cards;
using Galsanix.Engine.Decks;
using Galsanix.Protocol.Messages;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;

namespace Galsanix.Spielserver
{
    /// <summary>
    /// The lobby behind <c>/api/match</c>: one per app. Every message is handled under one lock;
    /// each socket has its own queue of outgoing messages.
    /// </summary>
    public sealed class Lobby
    {
        /// <summary>The practice opponent's name in <c>matchFound</c> and in the views.</summary>
        public const string UebungsName = "Übungsgegner";

        private readonly object _sperre = new object();
        private readonly Spieldaten _daten;
        private readonly TimeSpan _deckFrist;
        /// <summary>The seed of every match (setting <c>Lobby:Seed</c>), else a random one each.</summary>
        private int? _seed;
        private readonly List<Gast> _gaeste = new List<Gast>();
        private readonly List<Gast> _schlange = new List<Gast>();
        /// <summary>Open tables by their plain code.</summary>
        private readonly Dictionary<string, Gast> _tische = new Dictionary<string, Gast>();

        private Lobby(Spieldaten daten, TimeSpan deckFrist)
        {
            _daten = daten;
            _deckFrist = deckFrist;
        }

        /// <summary>
        /// Maps <c>/api/match</c>. The time to choose decks is 60 s; the setting <c>Lobby:Seed</c>
        /// fixes the matches' seed.
        /// </summary>
        public static void Verbinde(WebApplication app)
        {
            var lobby = new Lobby(app.Services.GetRequiredService<Spieldaten>(), TimeSpan.FromSeconds(60));
            if (int.TryParse(app.Configuration["Lobby:Seed"], out int seed))
                lobby._seed = seed;
            lobby._daten.Melde = (kontoId, typ) =>
            {
                lock (lobby._sperre)
                {
                    foreach (var g in lobby._gaeste.Where(g => g.Konto.Id == kontoId))
                        Sende(g, new ServerMessage { Type = typ });
                }
            };
            app.Map("/api/match", lobby.Bediene);
        }

        private async Task Bediene(HttpContext kontext)
        {
            if (!kontext.WebSockets.IsWebSocketRequest)
            {
                kontext.Response.StatusCode = 400;
                return;
            }
            using var sockel = await kontext.WebSockets.AcceptWebSocketAsync();
            var gast = new Gast { Sockel = sockel };
            var schreiber = Task.Run(() => Schreibe(gast));
            bool drin = false;
            try
            {
                var erste = await Lies(sockel);
                gast.Konto = erste?.Type == "auth" ? _daten.KontoZuToken(erste.Token) : null;
                if (gast.Konto == null)
                {
                    Sende(gast, new ServerMessage { Type = "error", Error = "error.session.invalid" });
                    return;
                }
                lock (_sperre)
                {
                    _gaeste.Add(gast);
                    drin = true;
                    lock (_daten.Sperre)
                        _daten.OffeneSockel[gast.Konto.Id] = _daten.OffeneSockel.GetValueOrDefault(gast.Konto.Id) + 1;
                    Sende(gast, new ServerMessage { Type = "authenticated" });
                }
                for (var nachricht = await Lies(sockel); nachricht != null; nachricht = await Lies(sockel))
                {
                    lock (_sperre)
                        Behandle(gast, nachricht);
                }
            }
            catch (WebSocketException)
            {
            }
            finally
            {
                if (drin)
                {
                    lock (_sperre)
                        Verlasse(gast);
                }
                gast.Ausgang.Writer.TryComplete();
                await schreiber;
                if (sockel.State == WebSocketState.Open || sockel.State == WebSocketState.CloseReceived)
                {
                    try { await sockel.CloseAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None); }
                    catch (WebSocketException) { }
                }
            }
        }

        private void Behandle(Gast gast, ClientMessage m)
        {
            var p = gast.Paarung;
            switch (m.Type)
            {
                case "queue":
                    if (Beschaeftigt(gast))
                        return;
                    Sende(gast, new ServerMessage { Type = "queued" });
                    if (m.Practice == true)
                    {
                        Paare(gast, null, false);
                        return;
                    }
                    StelleAn(gast);
                    return;

                case "leaveQueue":
                    _schlange.Remove(gast);
                    if (p != null && p.Partie == null)
                        Loese(p, "error.match.opponentLeft", gast);
                    Sende(gast, new ServerMessage { Type = "queueLeft" });
                    return;

                case "selectDeck":
                    WaehleDeck(gast, p, m.DeckId ?? 0);
                    return;

                case "createTable":
                    if (!Beschaeftigt(gast))
                        OeffneTisch(gast);
                    return;

                case "joinTable":
                {
                    if (!_tische.TryGetValue(Spieldaten.Bereinige(m.Code), out var wirt))
                        Fehler(gast, "error.table.unknownCode");
                    else if (wirt.Konto.Id == gast.Konto.Id)
                        Fehler(gast, "error.table.own");
                    else if (!Beschaeftigt(gast))
                        Paare(wirt, gast, false);
                    return;
                }

                case "closeTable":
                    SchliesseTische(gast);
                    Sende(gast, new ServerMessage { Type = "tableClosed" });
                    return;

                case "invite":
                {
                    var eingeladen = _gaeste.Where(g => g.Konto.Id == m.AccountId).ToList();
                    if (eingeladen.Count == 0)
                    {
                        Fehler(gast, "error.table.offline");
                        return;
                    }
                    if (Beschaeftigt(gast))
                        return;
                    string code = OeffneTisch(gast);
                    foreach (var g in eingeladen)
                        Sende(g, new ServerMessage { Type = "invited", OpponentName = gast.Konto.Anzeigename, Code = code });
                    return;
                }

                case "action":
                {
                    if (p?.Partie == null)
                    {
                        Fehler(gast, "error.match.notPlaying");
                        return;
                    }
                    string abweisung = p.Partie.Fuehre(Array.IndexOf(p.Seiten, gast), m.Action);
                    if (abweisung != null)
                    {
                        Sende(gast, new ServerMessage { Type = "actionRejected", Error = abweisung });
                        return;
                    }
                    SendeStand(p);
                    if (p.Partie.Vorbei)
                        Beende(p);
                    return;
                }
            }
        }

        /// <summary>Refuses with an error when the guest is queued, paired or playing.</summary>
        private bool Beschaeftigt(Gast gast)
        {
            if (gast.Paarung?.Partie != null)
                Fehler(gast, "error.match.alreadyPlaying");
            else if (gast.Paarung != null || _schlange.Contains(gast))
                Fehler(gast, "error.match.alreadyQueued");
            else
                return false;
            return true;
        }

        /// <summary>Pairs the guest with the first other one in the queue, or queues it.</summary>
        private void StelleAn(Gast gast)
        {
            var anderer = _schlange.FirstOrDefault(g => g.Konto.Id != gast.Konto.Id);
            if (anderer == null)
            {
                _schlange.Add(gast);
                return;
            }
            _schlange.Remove(anderer);
            Paare(anderer, gast, true);
        }

        /// <summary>Pairs two guests (the second null for practice) and starts the deck timeout.</summary>
        private void Paare(Gast a, Gast b, bool gewertet)
        {
            var p = new Paarung { Seiten = new[] { a, b }, Gewertet = gewertet };
            foreach (var g in p.Seiten.Where(g => g != null))
            {
                SchliesseTische(g);
                g.Paarung = p;
            }
            Sende(a, new ServerMessage { Type = "matchFound", OpponentName = b?.Konto.Anzeigename ?? UebungsName });
            if (b != null)
                Sende(b, new ServerMessage { Type = "matchFound", OpponentName = a.Konto.Anzeigename });
            Task.Delay(_deckFrist, p.Frist.Token).ContinueWith(t =>
            {
                lock (_sperre)
                {
                    if (!t.IsCanceled && p.Partie == null && a.Paarung == p)
                        Loese(p, "error.match.deckTimeout", null);
                }
            });
        }

        /// <summary>
        /// Dissolves a pairing before its match; the other sides get matchCancelled. When the
        /// opponent of a quick match left, the other side goes back into the queue ("still searching").
        /// </summary>
        private void Loese(Paarung p, string grund, Gast ausser)
        {
            p.Frist.Cancel();
            foreach (var g in p.Seiten.Where(g => g != null))
            {
                g.Paarung = null;
                if (g == ausser)
                    continue;
                Sende(g, new ServerMessage { Type = "matchCancelled", Error = grund });
                if (p.Gewertet && ausser != null)
                    StelleAn(g);
            }
        }

        private void WaehleDeck(Gast gast, Paarung p, long deckId)
        {
            if (p == null || p.Partie != null)
            {
                Fehler(gast, "error.match.notPairing");
                return;
            }
            GespeichertesDeck deck;
            bool fehlt;
            lock (_daten.Sperre)
            {
                deck = _daten.DeckVon(gast.Konto.Id, deckId);
                fehlt = deck != null && deck.KartenIds.GroupBy(id => id)
                    .Any(g => gast.Konto.Sammlung.GetValueOrDefault(g.Key) < g.Count());
            }
            if (deck == null)
                Fehler(gast, "error.deck.notFound");
            else if (!DeckValidator.Validate(new DeckList(deck.Name, deck.MeisterId, deck.KartenIds), BundledCards.Database).IsValid)
                Fehler(gast, "error.deck.invalid");
            else if (fehlt)
                Fehler(gast, "error.deck.cardsMissing");
            else
            {
                int seite = Array.IndexOf(p.Seiten, gast);
                p.Decks[seite] = deck;
                // The practice opponent plays a copy of the player's deck.
                if (p.Seiten[1] == null)
                    p.Decks[1] = deck;
                Sende(gast, new ServerMessage { Type = "deckAccepted" });
                if (p.Decks.All(d => d != null))
                    Starte(p);
            }
        }

        private void Starte(Paarung p)
        {
            p.Frist.Cancel();
            var namen = p.Seiten.Select(g => g?.Konto.Anzeigename ?? UebungsName).ToArray();
            p.Partie = new Partie(namen, p.Decks.Select(d => d.MeisterId).ToArray(),
                p.Decks.Select(d => (IList<string>)d.KartenIds.ToList()).ToArray(), _seed ?? Random.Shared.Next(), p.Seiten[1] == null);
            // In practice the player sees the view after each of its own and the opponent's steps.
            p.Partie.VorUebungsschritt = () => SendeStand(p);
            lock (_daten.Sperre)
            {
                foreach (var g in p.Seiten.Where(g => g != null))
                    _daten.ImSpiel.Add(g.Konto.Id);
            }
            SendeStand(p);
        }

        private static void SendeStand(Paarung p)
        {
            for (int i = 0; i < 2; i++)
            {
                if (p.Seiten[i] != null)
                    Sende(p.Seiten[i], new ServerMessage { Type = "state", View = p.Partie.Ansicht(i) });
            }
        }

        /// <summary>matchEnded to both sides; a quick match moves the ratings by 15.</summary>
        private void Beende(Paarung p)
        {
            int sieger = p.Partie.Sieger ?? 0;
            var vorher = p.Seiten.Select(g => g?.Konto.Wertung).ToArray();
            if (p.Gewertet)
                _daten.WerteAus(p.Seiten[sieger].Konto.Id, p.Seiten[1 - sieger].Konto.Id);
            for (int i = 0; i < 2; i++)
            {
                var g = p.Seiten[i];
                if (g == null)
                    continue;
                Sende(g, new ServerMessage
                {
                    Type = "matchEnded",
                    WinnerIndex = sieger,
                    RatingBefore = p.Gewertet ? vorher[i] : null,
                    RatingAfter = p.Gewertet ? g.Konto.Wertung : (int?)null
                });
                Trenne(g);
            }
        }

        /// <summary>Takes a guest out of its pairing and the in-match presence.</summary>
        private void Trenne(Gast g)
        {
            g.Paarung = null;
            lock (_daten.Sperre)
                _daten.ImSpiel.Remove(g.Konto.Id);
        }

        private string OeffneTisch(Gast gast)
        {
            SchliesseTische(gast);
            string code = Spieldaten.NeuerCode();
            _tische[code] = gast;
            string formatiert = Spieldaten.Formatiere(code);
            Sende(gast, new ServerMessage { Type = "tableCreated", Code = formatiert });
            return formatiert;
        }

        private void SchliesseTische(Gast gast)
        {
            foreach (var code in _tische.Where(t => t.Value == gast).Select(t => t.Key).ToList())
                _tische.Remove(code);
        }

        /// <summary>A closed socket leaves queue and tables; its pairing is cancelled, its match left.</summary>
        private void Verlasse(Gast gast)
        {
            _gaeste.Remove(gast);
            _schlange.Remove(gast);
            SchliesseTische(gast);
            var p = gast.Paarung;
            if (p != null && p.Partie == null)
                Loese(p, "error.match.opponentLeft", gast);
            else if (p != null)
            {
                foreach (var g in p.Seiten.Where(g => g != null))
                {
                    if (g != gast)
                        Sende(g, new ServerMessage { Type = "opponentLeft" });
                    Trenne(g);
                }
            }
            lock (_daten.Sperre)
                _daten.OffeneSockel[gast.Konto.Id] = _daten.OffeneSockel.GetValueOrDefault(gast.Konto.Id) - 1;
        }

        private static void Fehler(Gast gast, string schluessel) =>
            Sende(gast, new ServerMessage { Type = "error", Error = schluessel });

        private static void Sende(Gast gast, ServerMessage nachricht) =>
            gast.Ausgang.Writer.TryWrite(JsonConvert.SerializeObject(nachricht));

        private static async Task Schreibe(Gast gast)
        {
            try
            {
                await foreach (var text in gast.Ausgang.Reader.ReadAllAsync())
                    await gast.Sockel.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None);
            }
            catch (WebSocketException)
            {
            }
        }

        /// <summary>The next text message, or null when the socket closes.</summary>
        private static async Task<ClientMessage> Lies(WebSocket sockel)
        {
            var puffer = new byte[8192];
            using var text = new MemoryStream();
            while (true)
            {
                var teil = await sockel.ReceiveAsync(puffer, CancellationToken.None);
                if (teil.MessageType == WebSocketMessageType.Close)
                    return null;
                text.Write(puffer, 0, teil.Count);
                if (teil.EndOfMessage)
                    break;
            }
            try
            {
                return JsonConvert.DeserializeObject<ClientMessage>(Encoding.UTF8.GetString(text.ToArray())) ?? new ClientMessage();
            }
            catch (JsonException)
            {
                return new ClientMessage();
            }
        }

        private sealed class Gast
        {
            public WebSocket Sockel;
            public Konto Konto;
            public Paarung Paarung;
            public readonly Channel<string> Ausgang = Channel.CreateUnbounded<string>();
        }

        private sealed class Paarung
        {
            /// <summary>The two guests; the second is null in practice.</summary>
            public Gast[] Seiten;
            public readonly GespeichertesDeck[] Decks = new GespeichertesDeck[2];
            /// <summary>A quick match, which moves the ratings.</summary>
            public bool Gewertet;
            public Partie Partie;
            public readonly CancellationTokenSource Frist = new CancellationTokenSource();
        }
    }
}
