using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Galsanix.Tests.Spielserver
{
    /// <summary>Decks, Teilen und Übernehmen, Avatar am Server-Stand-in.</summary>
    public class DeckRegelnTests
    {
        [Fact]
        public async Task HoechstensZwanzigDecksUndNurEigeneIds()
        {
            await using var s = await TestServer.Starte();
            string mara = await s.Anmelden("Mara", "Runenfeuer2024"), finn = await s.Anmelden("Finn", "Shardstorm2024");
            var deck = (JObject)(await s.Rufe("GET", "/api/decks", null, mara)).Rumpf[0];
            long finnsDeck = (long)(await s.Rufe("GET", "/api/decks", null, finn)).Rumpf[0]["id"];
            object Neu(long? id) => new { id, name = "Kopie", masterId = deck["masterId"], cardIds = deck["cardIds"] };

            for (int i = 1; i < 20; i++) Assert.Equal(200, (await s.Rufe("POST", "/api/decks", Neu(null), mara)).Status);
            Assert.Equal("error.deck.tooMany", await s.Fehler("POST", "/api/decks", Neu(null), mara));
            Assert.Equal(20, (await s.Rufe("GET", "/api/decks", null, mara)).Rumpf.Count());

            var (status, geaendert) = await s.Rufe("POST", "/api/decks", Neu((long)deck["id"]), mara);
            Assert.Equal((200, "Kopie"), (status, (string)geaendert["name"]));
            Assert.Equal("error.deck.notFound", await s.Fehler("POST", "/api/decks", Neu(finnsDeck), mara));
            Assert.Equal("error.deck.notFound", await s.Fehler("DELETE", $"/api/decks/{finnsDeck}", null, mara));
            Assert.Equal("error.deck.invalid", await s.Fehler("POST", "/api/decks",
                new { id = (long)deck["id"], name = "x", masterId = "", cardIds = deck["cardIds"] }, mara));
            Assert.Equal(200, (await s.Rufe("DELETE", $"/api/decks/{deck["id"]}", null, mara)).Status);
            Assert.Equal(19, (await s.Rufe("GET", "/api/decks", null, mara)).Rumpf.Count());
        }

        [Fact]
        public async Task TeilcodeBleibtUndUebernehmenIgnoriertSchreibweise()
        {
            await using var s = await TestServer.Starte();
            string mara = await s.Anmelden("Mara", "Runenfeuer2024"), lena = await s.Anmelden("Lena", "Splitterkrieg1");
            var deck = (await s.Rufe("GET", "/api/decks", null, mara)).Rumpf[0];
            string code = (string)(await s.Rufe("POST", $"/api/decks/{deck["id"]}/share", new { }, mara)).Rumpf["formatted"];
            Assert.Matches(new Regex("^[A-Z0-9]{4}-[A-Z0-9]{4}-[A-Z0-9]{4}$"), code);
            Assert.Equal(code, (string)(await s.Rufe("POST", $"/api/decks/{deck["id"]}/share", new { }, mara)).Rumpf["formatted"]);

            string lose = " " + code.Replace("-", " ").ToLowerInvariant();
            var geteilt = (await s.Rufe("GET", "/api/decks/shared/" + code.Replace("-", "").ToLowerInvariant(), null, lena)).Rumpf;
            Assert.Equal(("Mara", (string)deck["name"]), ((string)geteilt["sharedBy"], (string)geteilt["name"]));

            var ohneName = (await s.Rufe("POST", "/api/decks/import", new { code = lose, name = (string)null }, lena)).Rumpf;
            var mitName = (await s.Rufe("POST", "/api/decks/import", new { code, name = "Meins" }, lena)).Rumpf;
            Assert.Equal(((string)deck["name"], "Meins"), ((string)ohneName["name"], (string)mitName["name"]));
            Assert.True(JToken.DeepEquals(deck["cardIds"], ohneName["cardIds"]));
            Assert.Equal(2, (await s.Rufe("GET", "/api/decks", null, lena)).Rumpf.Count());
            Assert.Equal("error.deck.shareCodeUnknown", await s.Fehler("POST", "/api/decks/import", new { code = "AAAA-AAAA-AAAA" }, lena));
            Assert.Equal("error.deck.shareCodeUnknown", await s.Fehler("GET", "/api/decks/shared/AAAAAAAAAAAA", null, lena));
        }

        [Fact]
        public async Task AvatarNurEinRunenmeister()
        {
            await using var s = await TestServer.Starte();
            string lena = await s.Anmelden("Lena", "Splitterkrieg1");
            string meister = (string)(await s.Rufe("GET", "/api/decks", null, await s.Anmelden("Mara", "Runenfeuer2024"))).Rumpf[0]["masterId"];
            Assert.Equal(meister, (string)(await s.Rufe("POST", "/api/profile/avatar", new { avatar = meister }, lena)).Rumpf["avatar"]);
            Assert.Equal("error.avatar.unknown", await s.Fehler("POST", "/api/profile/avatar", new { avatar = "gibt-es-nicht" }, lena));
            Assert.Equal(meister, (string)(await s.Rufe("GET", "/api/auth/me", null, lena)).Rumpf["avatar"]);
        }

        [Fact]
        public async Task RanglisteNurMitGewerteterPartieUndProfilZeigtAnwesenheit()
        {
            await using var s = await TestServer.Starte();
            string lena = await s.Anmelden("Lena", "Splitterkrieg1");
            var (_, finn) = await s.Rufe("GET", "/api/leaderboard/finn");
            Assert.Equal(2, (int)finn["rank"]);
            Assert.Equal(404, (await s.Rufe("GET", "/api/leaderboard/Lena")).Status);

            long maraId = (long)(await s.Rufe("GET", "/api/friends", null, await s.Anmelden("Finn", "Shardstorm2024"))).Rumpf["friends"][0]["accountId"];
            Assert.Equal("offline", (string)(await s.Rufe("GET", $"/api/profile/{maraId}", null, lena)).Rumpf["presence"]);
            s.Daten.OffeneSockel[maraId] = 1;
            var profil = (await s.Rufe("GET", $"/api/profile/{maraId}", null, lena)).Rumpf;
            Assert.Equal(("online", 1, false), ((string)profil["presence"], (int)profil["rank"], (bool)profil["isMe"]));
            Assert.True((bool)(await s.Rufe("GET", "/api/profile/lookup/LENA", null, lena)).Rumpf["isMe"]);
        }
    }
}
