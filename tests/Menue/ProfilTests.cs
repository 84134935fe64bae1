/*
 * Walks the profile page: rank and collection size, the profile window's stats, choosing and
 * saving a new avatar image, opening settings from the window, logging out, and the unranked view
 * of a second account. To let an avatar image load, the test points the resource folder at a
 * temporary directory holding an empty PNG named after a rune master. It deletes that directory
 * and restores the folder in finally, even when an assertion fails.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Galsanix.Cards;
using Galsanix.Netzwerk;
using Galsanix.Tests.Spielserver;
using Galsanix.UI;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

namespace Galsanix.Tests
{
    /// <summary>Die Profilseite des Hauptmenüs: Name, Rang, Sammlung, Profilfenster, Bild, Abmelden.</summary>
    public class ProfilTests
    {
        /// <summary>
        /// Index into the navigation items; the profile item is the sixth.
        /// </summary>
        private const int Profil = 5;   // der letzte Navigationspunkt

        [Fact]
        public async Task ProfilZeigtRangFensterBildwahlEinstellungenUndAbmelden()
        {
            await using var server = await TestServer.Starte();
            using var u = new Spielumgebung(server.App.Urls.First());
            // Ein Bild für den neuen Avatar, damit Navigation und Profil es zeigen können.
            var neu = BundledCards.Database.RuneMasters.ElementAt(4);
            string vorher = Motor.ResourcesFolder;
            // The folder is a global setting, so it is saved first and restored in finally.
            Motor.ResourcesFolder = Directory.CreateTempSubdirectory("galsanix-bilder").FullName;
            Directory.CreateDirectory(Path.Combine(Motor.ResourcesFolder, "Brett", "Meister"));
            // The test expects the loaded texture to be named after the card id; the file only has
            // to exist.
            File.WriteAllBytes(Path.Combine(Motor.ResourcesFolder, "Brett", "Meister", neu.Id + ".png"), new byte[0]);
            try
            {
                u.MeldeAn("Mara", "Runenfeuer2024");
                u.Klicke(u.Alle("nav-punkt")[Profil]);
                var mara = server.Daten.KontoMitName("Mara");
                // The rank text takes place 1, rating 1045, 7 wins and 4 losses.
                Assert.True(u.Zeigt(Texte.Hole("ui.rank", 1, 1045, 7, 4)), u.Bildschirm());
                Assert.True(u.Zeigt(Texte.Hole("ui.collectionSize", mara.Sammlung.Count, BundledCards.Database.All.Count())), u.Bildschirm());
                Assert.Equal("Mara", ((Label)u.Klasse("profil-name")).text);

                // Das Profilfenster: Rang, Wertung, Partien, Siege, Niederlagen.
                u.Klicke(u.Hole<Button>(Texte.Hole("ui.profile.show")));
                Assert.True(u.Warte(() => u.Zeigt(Texte.Hole("ui.profile.ranked", 1))), u.Bildschirm());
                // Values in order: rating, games (7 + 4 = 11), wins, losses.
                Assert.Equal(new[] { "1045", "11", "7", "4" }, u.Alle("profil-wert").Select(w => ((Label)w).text));

                // Ein anderes Bild wählen und speichern: Server, Navigation und Profil zeigen es.
                u.Klicke(u.Hole<Button>(Texte.Hole("ui.chooseAvatar")));
                u.Klicke(BundledCards.Catalog("de").NameOf(neu));
                u.Klicke(u.Hole<Button>(Texte.Hole("ui.save")));
                // Saving goes to the server; the test waits until pending work settles before
                // checking the account.
                u.Beruhige();
                Assert.Equal(neu.Id, mara.Avatar);
                Assert.Equal(neu.Id, u.Klasse("nav-avatar").style.backgroundImage.value.texture?.name);
                u.Klicke(u.Hole<Button>(Texte.Hole("ui.profile.show")));
                u.Beruhige();
                var bilder = u.Alle("profil-bild--eigen");
                // The own avatar appears twice, once on the page and once in the reopened window,
                // and both must show the new image.
                Assert.Equal(2, bilder.Count);   // Seite und Fenster
                Assert.All(bilder, b => Assert.Equal(neu.Id, b.style.backgroundImage.value.texture?.name));
                u.Klicke(u.Hole<Button>(Texte.Hole("ui.settings")));
                Assert.NotNull(u.Finde<DropdownField>(Texte.Hole("ui.language")));
                u.Klicke(u.Hole<Button>(Texte.Hole("ui.close")));

                // Abmelden: zurück zum Login, das Token gilt nicht mehr.
                string token = Sitzung.Token;
                u.Klicke(u.Hole<Button>(Texte.Hole("ui.logout")));
                // Logout returns to login and invalidates the old token on the server; both are
                // awaited together.
                Assert.True(u.Warte(() => u.Szene == "Login" && server.Daten.KontoZuToken(token) == null), u.Bildschirm());

                // Lena hat noch keine gewertete Partie.
                u.MeldeAn("Lena", "Splitterkrieg1");
                u.Klicke(u.Alle("nav-punkt")[Profil]);
                // An account without a ranked match shows the no-rank text instead of a place.
                Assert.True(u.Zeigt(Texte.Hole("ui.noRankYet")), u.Bildschirm());
                u.Klicke(u.Hole<Button>(Texte.Hole("ui.profile.show")));
                Assert.True(u.Warte(() => u.Zeigt(Texte.Hole("ui.profile.unranked"))), u.Bildschirm());
            }
            finally
            {
                // Deletes the temporary folder with its contents before restoring the previous
                // path.
                Directory.Delete(Motor.ResourcesFolder, true);
                Motor.ResourcesFolder = vorher;
            }
        }
    }
}
