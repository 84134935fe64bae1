using System.Threading.Tasks;
using Xunit;

namespace Galsanix.Tests.Spielserver
{
    /// <summary>Anmelden, Registrieren und Sitzung am Server-Stand-in.</summary>
    public class KontoRegelnTests
    {
        [Fact]
        public async Task AnmeldenPerNameOderEmailInJederSchreibweiseSonstUngueltig()
        {
            await using var s = await TestServer.Starte();
            var (status, antwort) = await s.Rufe("POST", "/api/auth/login", new { login = "mARA", passwort = "Runenfeuer2024" });
            Assert.Equal(200, status);
            Assert.Equal("Mara", (string)antwort["account"]["displayName"]);
            Assert.NotNull(await s.Anmelden("FINN@galsanix.test", "Shardstorm2024"));
            Assert.Equal("error.login.invalidCredentials",
                await s.Fehler("POST", "/api/auth/login", new { login = "Mara", passwort = "runenfeuer2024" }));
        }

        [Fact]
        public async Task RegistrierenPrueftEmailPasswortUndVergebeneNamen()
        {
            await using var s = await TestServer.Starte();
            object Rumpf(string email, string name, string pw) => new { email, anzeigename = name, passwort = pw, accountLang = "en" };
            Assert.Equal("error.email.required", await s.Fehler("POST", "/api/auth/register", Rumpf(" ", "Neu", "langes-passwort")));
            Assert.Equal("error.password.required", await s.Fehler("POST", "/api/auth/register", Rumpf("neu@x.test", "Neu", "")));
            Assert.Equal("error.password.tooShort", await s.Fehler("POST", "/api/auth/register", Rumpf("neu@x.test", "Neu", "123456789")));
            Assert.Equal(409, (await s.Rufe("POST", "/api/auth/register", Rumpf("MARA@galsanix.test", "Neu", "langes-passwort"))).Status);
            Assert.Equal(409, (await s.Rufe("POST", "/api/auth/register", Rumpf("neu@x.test", "lena", "langes-passwort"))).Status);

            var (status, neu) = await s.Rufe("POST", "/api/auth/register", Rumpf("neu@x.test", "Neu", "langes-passwort"));
            Assert.Equal(200, status);
            Assert.Equal("en", (string)neu["account"]["accountLang"]);
            Assert.Equal("Neu", (string)(await s.Rufe("GET", "/api/auth/me", null, (string)neu["token"])).Rumpf["displayName"]);
        }

        [Fact]
        public async Task NachAbmeldenUndOhneTokenIstDieSitzungUngueltig()
        {
            await using var s = await TestServer.Starte();
            string token = await s.Anmelden("Lena", "Splitterkrieg1");
            Assert.Equal(200, (await s.Rufe("GET", "/api/collection", null, token)).Status);
            Assert.Equal(200, (await s.Rufe("POST", "/api/auth/logout", null, token)).Status);
            Assert.Equal("error.session.invalid", await s.Fehler("GET", "/api/auth/me", null, token));
            Assert.Equal("error.session.invalid", await s.Fehler("GET", "/api/decks"));
        }
    }
}
