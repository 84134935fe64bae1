using System;
using System.Collections.Generic;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Galsanix.Protocol.Messages;
using Newtonsoft.Json;

namespace Galsanix.Netzwerk
{
    /// <summary>
    /// Die Verbindung zur Partie: ein WebSocket zum Server unter <c>/api/match</c>, für die
    /// Suche nach Gegnern, die Tische und die Züge. Nachrichten kommen im Hintergrund an und
    /// warten, bis <see cref="Verarbeite"/> sie im Hauptfaden weiterreicht.
    /// </summary>
    public sealed class PartieVerbindung : IDisposable
    {
        private readonly ClientWebSocket _sockel = new ClientWebSocket();
        private readonly CancellationTokenSource _ende = new CancellationTokenSource();
        private readonly LinkedList<ServerMessage> _eingang = new LinkedList<ServerMessage>();
        private Task _verbunden = Task.CompletedTask;
        /// <summary>Die letzte Sendung: jede folgt der vorigen, so bleibt die Reihenfolge.</summary>
        private Task _gesendet = Task.CompletedTask;
        private string _trennung;
        private bool _getrenntGemeldet;
        private volatile bool _offen;

        /// <summary>Eine Verbindung, die das Menü dem Brett übergibt.</summary>
        public static PartieVerbindung Uebergeben { get; set; }

        /// <summary>Nimmt die übergebene Verbindung (oder null) und gibt sie wieder frei.</summary>
        public static PartieVerbindung NimmUebergabe()
        {
            var verbindung = Uebergeben;
            Uebergeben = null;
            if (verbindung != null) verbindung.Pausiert = false;
            return verbindung;
        }

        /// <summary>Angemeldet: der Server hat <c>authenticated</c> geschickt.</summary>
        public bool Offen => _offen;

        /// <summary>Solange gesetzt, bleiben eingehende Nachrichten liegen.</summary>
        public bool Pausiert { get; set; }

        public event Action<ServerMessage> Nachricht;

        /// <summary>Einmal, wenn die Verbindung abbricht; mit dem Texte-Schlüssel des Grunds.</summary>
        public event Action<string> Getrennt;

        public void Verbinde(string serverAdresse, string token)
        {
            var basis = serverAdresse.TrimEnd('/');
            if (basis.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) basis = "wss://" + basis.Substring(8);
            else if (basis.StartsWith("http://", StringComparison.OrdinalIgnoreCase)) basis = "ws://" + basis.Substring(7);
            var adresse = new Uri(basis + "/api/match");
            _verbunden = _sockel.ConnectAsync(adresse, _ende.Token);
            Sende(new ClientMessage { Type = "auth", Token = token });
            Task.Run(Empfange);
        }

        public void StelleAn(bool gegenKi) => Sende(new ClientMessage { Type = "queue", Practice = gegenKi });
        public void VerlasseWarteschlange() => Sende(new ClientMessage { Type = "leaveQueue" });
        public void WaehleDeck(long deckId) => Sende(new ClientMessage { Type = "selectDeck", DeckId = deckId });
        public void ErstelleTisch() => Sende(new ClientMessage { Type = "createTable" });
        public void TritteTischBei(string code) => Sende(new ClientMessage { Type = "joinTable", Code = code });
        public void SchliesseTisch() => Sende(new ClientMessage { Type = "closeTable" });
        public void LadeEin(long kontoId) => Sende(new ClientMessage { Type = "invite", AccountId = kontoId });
        public void SendeAktion(ActionMessage aktion) => Sende(new ClientMessage { Type = "action", Action = aktion });

        /// <summary>Gibt die laufende Partie auf.</summary>
        public void GibAuf() => SendeAktion(new ActionMessage { Kind = "concede" });

        /// <summary>Legt eine Nachricht vorn in den Eingang zurück.</summary>
        public void LegeZurueck(ServerMessage nachricht)
        {
            lock (_eingang) _eingang.AddFirst(nachricht);
        }

        /// <summary>Reicht die wartenden Nachrichten weiter; einmal je Bild aufgerufen.</summary>
        public void Verarbeite()
        {
            while (!Pausiert)
            {
                ServerMessage nachricht;
                lock (_eingang)
                {
                    if (_eingang.Count == 0) break;
                    nachricht = _eingang.First.Value;
                    _eingang.RemoveFirst();
                }
                Nachricht?.Invoke(nachricht);
            }

            string grund;
            lock (_eingang)
            {
                if (Pausiert || _eingang.Count > 0 || _trennung == null || _getrenntGemeldet) return;
                _getrenntGemeldet = true;
                grund = _trennung;
            }
            Getrennt?.Invoke(grund);
        }

        public void Dispose()
        {
            lock (_eingang) _getrenntGemeldet = true;
            _ende.Cancel();
            _sockel.Abort();
            _sockel.Dispose();
        }

        private void Sende(ClientMessage nachricht)
        {
            var daten = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(nachricht));
            lock (_eingang) _gesendet = _gesendet.ContinueWith(_ => SendeJetzt(daten)).Unwrap();
        }

        private async Task SendeJetzt(byte[] daten)
        {
            try
            {
                await _verbunden;
                await _sockel.SendAsync(daten, WebSocketMessageType.Text, true, _ende.Token);
            }
            catch (Exception) when (_ende.IsCancellationRequested || _sockel.State != WebSocketState.Open)
            {
                // The receiving side reports the break.
            }
        }

        private async Task Empfange()
        {
            var puffer = new byte[64 * 1024];
            var text = new StringBuilder();
            try
            {
                await _verbunden;
                while (true)
                {
                    var teil = await _sockel.ReceiveAsync(puffer, _ende.Token);
                    if (teil.MessageType == WebSocketMessageType.Close) break;
                    text.Append(Encoding.UTF8.GetString(puffer, 0, teil.Count));
                    if (!teil.EndOfMessage) continue;
                    var nachricht = JsonConvert.DeserializeObject<ServerMessage>(text.ToString());
                    text.Clear();
                    if (nachricht?.Type == "authenticated") _offen = true;
                    lock (_eingang) _eingang.AddLast(nachricht);
                }
            }
            catch (Exception)
            {
                // A failed or broken socket counts as closed.
            }
            _offen = false;
            lock (_eingang) _trennung = "error.network.unreachable";
        }
    }
}
