/*
 * Checks that main-menu settings take effect at once: two volume sliders, three display toggles,
 * the server address and the language. A second class checks that loading the main menu with a
 * session already ended on the server sends the client back to the login scene.
 */
using System.Linq;
using System.Threading.Tasks;
using Galsanix.Netzwerk;
using Galsanix.Tests.Spielserver;
using Galsanix.UI;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

namespace Galsanix.Tests
{
    /// <summary>Die Einstellungen im Hauptmenü: jede Änderung gilt sofort.</summary>
    public class MenueEinstellungenTests
    {
        [Fact]
        public async Task EinstellungenSetzenLautstaerkenSchalterServerUndSprache()
        {
            await using var server = await TestServer.Starte();
            using var u = new Spielumgebung(server.App.Urls.First());
            u.MeldeAn("Mara", "Runenfeuer2024");
            // The third footer icon opens the settings, after mail and friends.
            u.Klicke(u.Alle("nav-fussikon")[2]);   // Post, Freunde, Einstellungen

            u.Tippe(u.Hole<Slider>(Texte.Hole("ui.musicVolume")), "0.2");
            u.Tippe(u.Hole<Slider>(Texte.Hole("ui.effectsVolume")), "0.3");
            // Compares to three decimal places, since slider values are floats.
            Assert.Equal(0.2f, Einstellungen.MusikLautstaerke, 3);
            foreach (var schalter in new[] { "ui.glowHints", "ui.historyTicker", "ui.turnBanner" })
                u.Klicke(u.Hole<Toggle>(Texte.Hole(schalter)));
            // Each toggle is expected to start on; one click turns each of them off.
            Assert.False(Einstellungen.SchimmerAn || Einstellungen.TickerAn || Einstellungen.ZugBannerAn);
            var adresse = u.Hole<TextField>(Texte.Hole("ui.server"));
            u.Tippe(adresse, "http://127.0.0.1:9");
            // The address is applied when the field loses focus, not while typing.
            u.Verlasse(adresse);
            Assert.Equal("http://127.0.0.1:9", Sitzung.ServerAdresse);

            // Englisch: das Menü und das Fenster stehen neu in der anderen Sprache.
            u.Tippe(u.Hole<DropdownField>(Texte.Hole("ui.language")), "English");
            Assert.Equal("en", Sitzung.Sprache);
            // Switching to English rebuilds both the menu and the open window, so no German
            // navigation text remains.
            Assert.True(u.Zeigt("Play") && u.Zeigt("Settings"), u.Bildschirm());
            Assert.False(u.Zeigt("Spielen"), u.Bildschirm());
            u.Klicke(u.Hole<Button>("Close"));
            // The click on Close plays the button sound at the effects volume set above, 0.3.
            Assert.Equal(("ui-button-click", 0.3f), Motor.PlayedClips.Last());
        }
    }

    /// <summary>Ein Menü, dessen Sitzung beim Laden nicht mehr gilt.</summary>
    public class SitzungAbgelaufenTests
    {
        [Fact]
        public async Task AbgelaufeneSitzungBeimLadenFuehrtZumLogin()
        {
            await using var server = await TestServer.Starte();
            using var u = new Spielumgebung(server.App.Urls.First());
            u.MeldeAn("Finn", "Shardstorm2024");
            // Ends the session on the server with the client's own token, leaving the client still
            // holding it.
            await server.Rufe("POST", "/api/auth/logout", token: Sitzung.Token);
            // Reloading the menu checks the session again and should redirect to login.
            u.Lade("Hauptmenue");   // wie nach einer Partie
            Assert.True(u.Warte(() => u.Szene == "Login"), u.Bildschirm());
        }
    }
}
