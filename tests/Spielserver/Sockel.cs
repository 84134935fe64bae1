/*
 * Acts as one match client on the server's WebSocket. Melde opens the socket, starts a background
 * loop that reads each whole text message into an unbounded channel, authenticates, and checks the
 * first reply. Tests then send with Sende or Handle and read in arrival order through Naechste,
 * Erwarte or Fehler. When the server closes or the socket fails, the loop completes the channel,
 * so pending and later reads return null instead of hanging.
 */
using System;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Galsanix.Protocol.Messages;
using Newtonsoft.Json;
using Xunit;

namespace Galsanix.Tests.Spielserver
{
    /// <summary>One client socket; incoming messages are queued in order.</summary>
    internal sealed class Sockel : IAsyncDisposable
    {
        private readonly ClientWebSocket _ws = new ClientWebSocket();
        /// <summary>
        /// The only state shared between the reader loop and test reads; unbounded, so writes never
        /// wait.
        /// </summary>
        private readonly Channel<ServerMessage> _ein = Channel.CreateUnbounded<ServerMessage>();

        /// <summary>Signs in over HTTP, opens the match socket and waits until it is authenticated.</summary>
        public static async Task<Sockel> Melde(TestServer s, string login, string passwort)
        {
            var k = new Sockel();
            // Reuses the HTTP base address with the ws scheme and the match path.
            await k._ws.ConnectAsync(new Uri(s.App.Urls.First().Replace("http://", "ws://") + "/api/match"), CancellationToken.None);
            // The reader starts before auth is sent, so the server's reply is already queued when
            // Naechste reads.
            _ = Task.Run(k.Lies);
            await k.Sende(new ClientMessage { Type = "auth", Token = await s.Anmelden(login, passwort) });
            // The first message after auth must confirm it, or the client is not usable.
            Assert.Equal("authenticated", (await k.Naechste()).Type);
            return k;
        }

        /// <summary>
        /// Each message is one complete UTF-8 JSON text frame.
        /// </summary>
        public Task Sende(ClientMessage m) =>
            _ws.SendAsync(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(m)), WebSocketMessageType.Text, true, CancellationToken.None);

        public Task Handle(ActionMessage a) => Sende(new ClientMessage { Type = "action", Action = a });

        /// <summary>The next message; null when the server closed the socket.</summary>
        public async Task<ServerMessage> Naechste(int fristMs = 5000)
        {
            // Times out after fristMs, 5000 by default; the cancellation is not caught, so a
            // silent server fails the test instead of returning null.
            using var frist = new CancellationTokenSource(fristMs);
            try { return await _ein.Reader.ReadAsync(frist.Token); }
            catch (ChannelClosedException) { return null; }
        }

        /// <summary>Skips messages up to the next one of the type.</summary>
        public async Task<ServerMessage> Erwarte(string typ)
        {
            // A null message means the socket closed before the type arrived, which fails the
            // test.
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
            // 65,536 bytes per receive; longer messages arrive in several parts.
            var puffer = new byte[1 << 16];
            try
            {
                while (true)
                {
                    var text = new StringBuilder();
                    WebSocketReceiveResult teil;
                    // Appends parts until the end-of-message flag is set, then decodes the whole
                    // text.
                    do
                    {
                        teil = await _ws.ReceiveAsync(puffer, CancellationToken.None);
                        text.Append(Encoding.UTF8.GetString(puffer, 0, teil.Count));
                    } while (!teil.EndOfMessage);
                    // A close frame ends the loop without queuing anything.
                    if (teil.MessageType == WebSocketMessageType.Close)
                        break;
                    _ein.Writer.TryWrite(JsonConvert.DeserializeObject<ServerMessage>(text.ToString()));
                }
            }
            catch (WebSocketException)
            {
            }
            // Completes the channel on either exit so readers get null rather than wait out their
            // timeout.
            _ein.Writer.TryComplete();
        }

        public async ValueTask DisposeAsync()
        {
            // A server that is already gone must not hide the test's own failure.
            try
            {
                // Only an open socket is closed; a socket in any other state is just disposed.
                if (_ws.State == WebSocketState.Open)
                    await _ws.CloseAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
            }
            catch (WebSocketException)
            {
            }
            _ws.Dispose();
        }
    }
}
