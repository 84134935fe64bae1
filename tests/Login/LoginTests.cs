/*
 * Drives the login scene through a Spielumgebung against a freshly started TestServer, a bare web
 * app or no server at all, and checks both what the screen shows and the static Sitzung and
 * Einstellungen values the UI writes. Several tests first log in with MeldeAn to fill the stored
 * session, then reload the Login scene to see how saved values come back into the fields. Checks
 * that depend on a server reply go through Warte, while purely local reactions are asserted right
 * after the click or key. Bildschirm supplies a screen dump as the failure message.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Galsanix.Netzwerk;
using Galsanix.Tests.Spielserver;
using Galsanix.UI;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

namespace Galsanix.Tests
{
    /// <summary>Der Anmeldebildschirm: Anmelden, seine Fehler, die Versionszeile, die Einstellungen, Credits und der Hinweis.</summary>
    public class LoginTests
    {
        [Fact]
        public async Task AnmeldenMerktDieSitzungUndOeffnetDasMenue()
        {
            // Each test starts its own server and disposes it with await using when the test ends.
            await using var server = await TestServer.Starte();
            using var u = new Spielumgebung(server.App.Urls.First());
            u.MeldeAn("mara@galsanix.test", "Runenfeuer2024");

            // The token the client kept in Sitzung must be a key in the server's token table,
            // which ties the client session to that server account.
            Assert.Equal("Mara", server.Daten.Tokens[Sitzung.Token].Anzeigename);
            // Logging in with the e-mail still puts the display name into Sitzung, while
            // LetzterLogin keeps exactly what was typed into the account field.
            Assert.Equal(("Mara", "mara@galsanix.test", "de", 1L), (Sitzung.Anzeigename, Sitzung.LetzterLogin, Sitzung.Sprache, Sitzung.KontoId));
            Assert.Equal(server.Daten.Konten.First(k => k.Anzeigename == "Mara").Avatar, Sitzung.Avatar);
            // Das Passwort bleibt für den nächsten Start, aber nicht im Klartext.
            Assert.Equal("Runenfeuer2024", Sitzung.Passwort);
            // The password can be read back through Sitzung, but its plain text must not appear
            // anywhere in the prefs file.
            Assert.DoesNotContain("Runenfeuer2024", File.ReadAllText(u.PrefsDatei));

            // Beim nächsten Start stehen die Felder schon da; Enter meldet an.
            u.Lade("Login");
            // Fields are found by their localized label text, so these lookups depend on the
            // current language.
            var passwort = u.Hole<TextField>(Texte.Hole("ui.password"));
            Assert.Equal("Runenfeuer2024", passwort.value);
            // Return in the password field logs in just like the button; Warte is needed because
            // the scene only changes after the server answers.
            u.Taste(passwort, KeyCode.Return);
            Assert.True(u.Warte(() => u.Szene == "Hauptmenue"), u.Bildschirm());
        }

        [Fact]
        public async Task FehlerZeigenIhrenText()
        {
            await using var server = await TestServer.Starte();
            using var u = new Spielumgebung(server.App.Urls.First());
            u.MeldeAn("Mara", "Runenfeuer2024");
            u.Lade("Login");
            var konto = u.Hole<TextField>(Texte.Hole("ui.account"));
            var passwort = u.Hole<TextField>(Texte.Hole("ui.password"));

            // A lone space counts as an empty account, so the required-field error appears without
            // a server round trip and no waiting is needed.
            u.Tippe(konto, " ");
            u.Klicke(Texte.Hole("ui.login"));
            Assert.True(u.Zeigt(Texte.Hole("error.email.required")), u.Bildschirm());

            u.Tippe(konto, "Mara");
            u.Tippe(passwort, "");
            u.Klicke(Texte.Hole("ui.login"));
            Assert.True(u.Zeigt(Texte.Hole("error.password.required")), u.Bildschirm());

            // Ein falsches Passwort leert das Feld und vergisst das gemerkte.
            u.Tippe(passwort, "Falsch-Falsch");
            u.Klicke(Texte.Hole("ui.login"));
            // Wrong credentials are only known after the server replies, hence the wait here,
            // unlike the two local checks above.
            Assert.True(u.Warte(() => u.Zeigt(Texte.Hole("error.login.invalidCredentials"))), u.Bildschirm());
            Assert.Equal("", passwort.value);
            Assert.Equal("", Sitzung.Passwort);
            Assert.Equal("Login", u.Szene);

            // Kein Server unter der Adresse.
            Sitzung.ServerAdresse = "http://127.0.0.1:9";
            // The password is typed again because the failed login emptied the field.
            u.Tippe(passwort, "Runenfeuer2024");
            u.Klicke(Texte.Hole("ui.login"));
            // With nothing answering at that address, the network error shows and the scene stays
            // on Login.
            Assert.True(u.Warte(() => u.Zeigt(Texte.Hole("error.network.unreachable"))), u.Bildschirm());
            Assert.Equal("Login", u.Szene);
        }

        [Fact]
        public async Task VersionszeileZeigtSpielUndServer()
        {
            // Kein Server: die Grundzeile bleibt.
            using (var u = new Spielumgebung())
            {
                u.Lade("Login");
                u.Beruhige();
                // The pattern match yields null instead of throwing when the version element is
                // missing or is not a Label.
                Assert.Equal("Version 0.53.0", u.Klasse("version") is Label l ? l.text : null);
            }

            await using (var server = await TestServer.Starte())
            using (var u = new Spielumgebung(server.App.Urls.First()))
            {
                u.Lade("Login");
                u.Beruhige();
                var zeile = (Label)u.Klasse("version");
                // The server's version is appended after a middle dot; when both versions match,
                // the marker class stays off.
                Assert.Equal("Version 0.53.0 · Server 0.53.0", zeile.text);
                Assert.False(zeile.ClassListContains("version--abweichend"));
            }

            // Ein Server mit anderer Version: die Zeile wird als abweichend markiert.
            await using var anderer = WebApplication.Create(new[] { "--urls", "http://127.0.0.1:0" });
            // This second web app answers only the health endpoint, and that reply alone is enough
            // for the login screen to build its version line.
            anderer.MapGet("/api/health", () => Results.Json(new { version = "0.54.1" }));
            await anderer.StartAsync();
            using (var u = new Spielumgebung(anderer.Urls.First()))
            {
                u.Lade("Login");
                u.Beruhige();
                var zeile = (Label)u.Klasse("version");
                Assert.Equal("Version 0.53.0 · Server 0.54.1", zeile.text);
                // A differing server version adds the version--abweichend class to the line.
                Assert.True(zeile.ClassListContains("version--abweichend"));
            }
        }

        [Fact]
        public void EinstellungenWirkenSofortUndBleiben()
        {
            using var u = new Spielumgebung();
            // Starting windowed means the fullscreen click further down has to switch fullscreen
            // on.
            Screen.fullScreen = false;
            u.Lade("Login");
            u.Klicke(Texte.Hole("ui.settings"));

            // Die Sprache baut den Bildschirm auf Englisch neu, die Einstellungen bleiben offen.
            u.Tippe(Texte.Hole("ui.language"), "English");
            // Choosing English updates Sitzung.Sprache and Texte at once, so every later lookup in
            // this test returns English text.
            Assert.Equal("en", Sitzung.Sprache);
            Assert.Equal("Log in", Texte.Hole("ui.login"));
            Assert.NotNull(u.Finde<Button>(Texte.Hole("ui.login")));
            Assert.NotNull(u.Finde<Button>(Texte.Hole("ui.close")));

            // Lautstärken: gespeichert, die Musik hört sofort die neue.
            u.Tippe(Texte.Hole("ui.musicVolume"), "0.2");
            u.Tippe(Texte.Hole("ui.effectsVolume"), "0.3");
            Assert.Equal((0.2f, 0.3f), (Einstellungen.MusikLautstaerke, Einstellungen.EffektLautstaerke));
            // The music source is a private static field of TitelMusik read by reflection, to
            // prove that the new volume reached the playing source and not only the setting.
            var musik = (AudioSource)typeof(TitelMusik).GetField("_quelle", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            Assert.Equal(0.2f, musik.volume);

            // Running in the background starts switched on, and one click turns it off in
            // Application and in Einstellungen alike.
            Assert.True(Application.runInBackground);
            u.Klicke(Texte.Hole("ui.runInBackground"));
            Assert.False(Application.runInBackground);
            Assert.False(Einstellungen.ImHintergrundWeiterlaufen);

            u.Klicke(Texte.Hole("ui.fullscreen"));
            Assert.True(Screen.fullScreen);

            // Die Server-Adresse gilt erst, wenn das Feld den Fokus verliert.
            var feld = u.Hole<TextField>(Texte.Hole("ui.server"));
            u.Tippe(feld, " http://127.0.0.1:5999 ");
            // Typing alone leaves the old address in place; only Verlasse, the loss of focus,
            // trims the spaces and stores the value.
            Assert.Equal("http://127.0.0.1:9", Sitzung.ServerAdresse);
            u.Verlasse(feld);
            Assert.Equal("http://127.0.0.1:5999", Sitzung.ServerAdresse);

            // Alles steht in der Datei: ein neuer Start liest es zurück.
            Motor.PrefsPath = u.PrefsDatei;
            // Language, music volume, background flag and address are compared as one tuple once
            // the prefs path points at this environment's file.
            Assert.Equal(("en", 0.2f, false, "http://127.0.0.1:5999"),
                (Sitzung.Sprache, Einstellungen.MusikLautstaerke, Einstellungen.ImHintergrundWeiterlaufen, Sitzung.ServerAdresse));
            // Back to windowed mode so that the fullscreen state does not carry over into later
            // tests.
            Screen.fullScreen = false;
        }

        [Fact]
        public async Task ZugangsdatenVergessenLeertFelderUndSitzung()
        {
            await using var server = await TestServer.Starte();
            using var u = new Spielumgebung(server.App.Urls.First());
            u.MeldeAn("Mara", "Runenfeuer2024");
            u.Lade("Login");
            u.Klicke(Texte.Hole("ui.settings"));
            // The forget action sits in the settings panel, which closes afterwards, as the
            // missing close button shows.
            u.Klicke(Texte.Hole("ui.forgetCredentials"));

            Assert.Equal("", u.Hole<TextField>(Texte.Hole("ui.account")).value);
            Assert.Equal("", u.Hole<TextField>(Texte.Hole("ui.password")).value);
            Assert.True(u.Zeigt(Texte.Hole("ui.credentialsForgotten")));
            Assert.Null(u.Finde<Button>(Texte.Hole("ui.close")));
            // Account, password and display name are all emptied, and IstAngemeldet turns false.
            Assert.Equal(("", "", "", false), (Sitzung.LetzterLogin, Sitzung.Passwort, Sitzung.Anzeigename, Sitzung.IstAngemeldet));
        }

        [Fact]
        public void CreditsUndZurueckSowieDerRegistrierHinweis()
        {
            // No server runs at this address; it only serves as the target that the register hint
            // opens.
            using var u = new Spielumgebung("http://127.0.0.1:5998");
            u.Lade("Login");
            u.Klicke(Texte.Hole("ui.settings"));
            u.Klicke(Texte.Hole("ui.credits"));
            Assert.True(u.Zeigt(Texte.Hole("ui.credits.fonts")), u.Bildschirm());
            // While the credits are shown, the settings controls such as the language choice are
            // hidden.
            Assert.Null(u.Finde(Texte.Hole("ui.language")));
            // Clicking a credit link opens it through Motor, and OpenedUrls lets the test read the
            // last URL opened.
            u.Klicke("https://uppbeat.io/t/jonas-feldmann/amma");
            Assert.Equal("https://uppbeat.io/t/jonas-feldmann/amma", Motor.OpenedUrls.Last());

            // Back leaves the credits and returns to the settings panel.
            u.Klicke(Texte.Hole("ui.back"));
            Assert.NotNull(u.Finde(Texte.Hole("ui.language")));
            Assert.False(u.Zeigt(Texte.Hole("ui.credits.fonts")));

            u.Klicke(Texte.Hole("ui.close"));
            // The register hint opens the configured server address itself.
            u.Klicke(Texte.Hole("ui.registerHint"));
            Assert.Equal("http://127.0.0.1:5998", Motor.OpenedUrls.Last());
        }
    }
}
