/*
 * Calls two server API methods directly, registration and share-code lookup, without any screen.
 * The Rufe helper runs each call as a coroutine on the loaded scene's behaviour and waits for its
 * callback, so each test loads the login scene before calling.
 */
using System;
using System.Collections;
using System.Linq;
using System.Threading.Tasks;
using Galsanix.Netzwerk;
using Galsanix.Tests.Spielserver;
using UnityEngine;
using Xunit;

namespace Galsanix.Tests
{
    /// <summary>Die zwei Aufrufe von ServerApi, die kein Bildschirm nutzt, gegen den Server-Stand-in.</summary>
    public class ServerApiTests
    {
        /// <summary>Lässt den Aufruf als Coroutine der laufenden Szene laufen, bis sein Ergebnis da ist.</summary>
        static ApiErgebnis<T> Rufe<T>(Spielumgebung u, Func<Action<ApiErgebnis<T>>, IEnumerator> aufruf)
        {
            // Stays null until the callback fires; a non-null result ends the wait.
            ApiErgebnis<T> ergebnis = null;
            // The coroutine needs a running scene behaviour, which is why each test loads a scene
            // first.
            Motor.SceneBehaviour.StartCoroutine(aufruf(e => ergebnis = e));
            // Fails the test if the callback never comes.
            Assert.True(u.Warte(() => ergebnis != null));
            return ergebnis;
        }

        [Fact]
        public async Task RegistrierenGibtEinKontoMitTokenDasSichAnmeldenKann()
        {
            await using var server = await TestServer.Starte();
            using var u = new Spielumgebung(server.App.Urls.First());
            u.Lade("Login");

            // A nine-character password is refused with the too-short key, while a longer one
            // registers.
            var kurz = Rufe<AnmeldeAntwort>(u, f => ServerApi.Registrieren("neu@x.test", "Neu", "123456789", "en", f));
            Assert.Equal("error.password.tooShort", kurz.FehlerSchluessel);
            var neu = Rufe<AnmeldeAntwort>(u, f => ServerApi.Registrieren("neu@x.test", "Neu", "langes-passwort", "en", f));
            Assert.Equal(("Neu", "en"), (neu.Daten.Konto.Anzeigename, neu.Daten.Konto.Sprache));
            // The returned token is valid right away: the session check resolves it to the new
            // display name.
            Assert.Equal("Neu", Rufe<KontoAntwort>(u, f => ServerApi.PruefeSitzung(neu.Daten.Token, f)).Daten.Anzeigename);
            Assert.True(Rufe<AnmeldeAntwort>(u, f => ServerApi.Anmelden("neu@x.test", "langes-passwort", f)).Erfolg);
        }

        [Fact]
        public async Task GeteiltesDeckPerCodeInJederSchreibweise()
        {
            await using var server = await TestServer.Starte();
            using var u = new Spielumgebung(server.App.Urls.First());
            u.Lade("Login");
            string token = await server.Anmelden("Mara", "Runenfeuer2024");
            var deck = server.Daten.Decks.Single(d => d.KontoId == server.Daten.KontoMitName("Mara").Id);

            // Sharing returns the code in its formatted, hyphenated form.
            string code = Rufe<TeilCodeAntwort>(u, f => ServerApi.TeileDeck(token, deck.Id, f)).Daten.Formatiert;
            // Rewrites the code with a leading space, lower case and spaces for hyphens; the
            // lookup must still resolve it.
            string geschrieben = " " + code.ToLowerInvariant().Replace("-", " ");
            var geteilt = Rufe<GeteiltesDeck>(u, f => ServerApi.SiehGeteiltesDeck(token, geschrieben, f)).Daten;
            Assert.Equal((deck.Name, deck.MeisterId), (geteilt.Name, geteilt.MeisterId));
            Assert.Equal(deck.KartenIds, geteilt.KartenIds);
            // A code that matches no deck yields the unknown-code error key rather than data.
            Assert.Equal("error.deck.shareCodeUnknown",
                Rufe<GeteiltesDeck>(u, f => ServerApi.SiehGeteiltesDeck(token, "ZZZZ-ZZZZ-ZZZZ", f)).FehlerSchluessel);
        }
    }
}
