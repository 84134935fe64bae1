using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace Galsanix.Tests.Spielserver
{
    /// <summary>Freunde und Post am Server-Stand-in, zwischen Lena und Finn (Finn und Mara sind befreundet).</summary>
    public class FreundePostRegelnTests
    {
        [Fact]
        public async Task GekreuzteAnfragenMachenFreundeUndFehlerFaelle()
        {
            await using var s = await TestServer.Starte();
            var meldungen = new List<(long, string)>();
            s.Daten.Melde = (konto, typ) => { lock (meldungen) meldungen.Add((konto, typ)); };
            string lena = await s.Anmelden("Lena", "Splitterkrieg1"), finn = await s.Anmelden("Finn", "Shardstorm2024");

            var (_, anfrage) = await s.Rufe("POST", "/api/friends", new { displayName = "finn" }, lena);
            Assert.True((bool)anfrage["fromMe"]);
            long finnId = (long)anfrage["accountId"];
            Assert.Contains((finnId, "friendsChanged"), meldungen);
            Assert.Equal("error.friend.pending", await s.Fehler("POST", "/api/friends", new { displayName = "Finn" }, lena));
            Assert.False((bool)(await s.Rufe("GET", "/api/friends", null, finn)).Rumpf["requests"][0]["fromMe"]);

            Assert.Equal(200, (await s.Rufe("POST", "/api/friends", new { displayName = "Lena" }, finn)).Status);
            Assert.Empty((await s.Rufe("GET", "/api/friends", null, lena)).Rumpf["requests"]);
            Assert.Equal("error.friend.already", await s.Fehler("POST", "/api/friends", new { displayName = "Lena" }, finn));
            Assert.Equal("error.friend.self", await s.Fehler("POST", "/api/friends", new { displayName = "LENA" }, lena));
            Assert.Equal("error.friend.unknownName", await s.Fehler("POST", "/api/friends", new { displayName = "Niemand" }, lena));
            Assert.Equal("error.friend.nameRequired", await s.Fehler("POST", "/api/friends", new { displayName = " " }, lena));
            Assert.Equal("error.friend.noRequest", await s.Fehler("POST", $"/api/friends/{finnId}/accept", null, lena));
            Assert.Equal(200, (await s.Rufe("DELETE", $"/api/friends/{finnId}", null, lena)).Status);
            Assert.Equal("error.friend.notFound", await s.Fehler("DELETE", $"/api/friends/{finnId}", null, lena));
        }

        [Fact]
        public async Task BlockierenBeendetFreundschaftUndVerbietetFragenUndSchreiben()
        {
            await using var s = await TestServer.Starte();
            string mara = await s.Anmelden("Mara", "Runenfeuer2024"), finn = await s.Anmelden("Finn", "Shardstorm2024");
            var freund = (await s.Rufe("GET", "/api/friends", null, mara)).Rumpf["friends"][0];
            long finnId = (long)freund["accountId"];

            Assert.Equal(200, (await s.Rufe("POST", $"/api/friends/{finnId}/block", null, mara)).Status);
            var liste = (await s.Rufe("GET", "/api/friends", null, mara)).Rumpf;
            Assert.Empty(liste["friends"]);
            Assert.Equal(finnId, (long)liste["blocked"][0]["accountId"]);
            Assert.Equal("error.friend.blocked", await s.Fehler("POST", "/api/friends", new { displayName = "Mara" }, finn));
            Assert.Equal("error.message.blocked", await s.Fehler("POST", "/api/messages", new { toDisplayName = "Mara", text = "Hallo" }, finn));

            Assert.Equal(200, (await s.Rufe("DELETE", $"/api/friends/{finnId}/block", null, mara)).Status);
            Assert.Equal(200, (await s.Rufe("POST", "/api/messages", new { toDisplayName = "Mara", text = "Hallo" }, finn)).Status);
        }

        [Fact]
        public async Task UngeleseneZaehlenBisZumLesenUndLoeschenTrifftNurDieEigeneSeite()
        {
            await using var s = await TestServer.Starte();
            var meldungen = new List<(long, string)>();
            s.Daten.Melde = (konto, typ) => { lock (meldungen) meldungen.Add((konto, typ)); };
            string mara = await s.Anmelden("Mara", "Runenfeuer2024"), finn = await s.Anmelden("Finn", "Shardstorm2024"),
                   lena = await s.Anmelden("Lena", "Splitterkrieg1");
            await s.Rufe("POST", "/api/messages", new { toDisplayName = "Lena", subject = "Partie?", text = "Heute Abend?" }, finn);
            await s.Rufe("POST", "/api/messages", new { toDisplayName = "lena", text = "Oder morgen." }, finn);
            await s.Rufe("POST", "/api/messages", new { toDisplayName = "Lena", subject = "Deck", text = "Schau mal." }, mara);
            Assert.Equal(3, meldungen.Count(m => m.Item2 == "messagesChanged"));

            var post = (await s.Rufe("GET", "/api/messages", null, lena)).Rumpf;
            Assert.Equal(3, (int)post["unread"]);
            Assert.Equal(new[] { "Mara", "Finn" }, post["conversations"].Select(u => (string)u["displayName"]));
            var mitFinn = post["conversations"][1];
            Assert.Equal(("Partie?", "Oder morgen.", 2), ((string)mitFinn["subject"], (string)mitFinn["preview"], (int)mitFinn["unread"]));

            var verlauf = (await s.Rufe("GET", $"/api/messages/{mitFinn["accountId"]}", null, lena)).Rumpf;
            Assert.Equal("Heute Abend?", (string)verlauf["messages"][0]["text"]);
            Assert.Equal(1, (int)(await s.Rufe("GET", "/api/messages", null, lena)).Rumpf["unread"]);
            await s.Rufe("POST", "/api/messages/read", null, lena);
            Assert.Equal(0, (int)(await s.Rufe("GET", "/api/messages", null, lena)).Rumpf["unread"]);

            await s.Rufe("DELETE", $"/api/messages/{mitFinn["accountId"]}", null, lena);
            Assert.Single((await s.Rufe("GET", "/api/messages", null, lena)).Rumpf["conversations"]);
            Assert.Single((await s.Rufe("GET", "/api/messages", null, finn)).Rumpf["conversations"]);
            await s.Rufe("DELETE", "/api/messages", null, lena);
            Assert.Empty((await s.Rufe("GET", "/api/messages", null, lena)).Rumpf["conversations"]);

            Assert.Equal("error.message.nameRequired", await s.Fehler("POST", "/api/messages", new { toDisplayName = "", text = "x" }, lena));
            Assert.Equal("error.message.unknownPlayer", await s.Fehler("POST", "/api/messages", new { toDisplayName = "Niemand", text = "x" }, lena));
            Assert.Equal("error.message.self", await s.Fehler("POST", "/api/messages", new { toDisplayName = "Lena", text = "x" }, lena));
            Assert.Equal("error.message.empty", await s.Fehler("POST", "/api/messages", new { toDisplayName = "Finn", text = "  " }, lena));
            Assert.Equal("error.message.tooLong", await s.Fehler("POST", "/api/messages", new { toDisplayName = "Finn", text = new string('x', 2001) }, lena));
        }
    }
}
