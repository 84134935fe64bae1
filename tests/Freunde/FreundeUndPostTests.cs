/*
 * Drives the main-menu friends window and mailbox for one logged-in account through Spielumgebung,
 * while other accounts act over HTTP with tokens from Anmelden or over a socket opened with
 * Sockel.Melde. The tests assert shown texts, sound clips recorded in Motor.PlayedClips, and
 * server state read back through the API. Oeffne waits until the server reports the account online
 * before opening a window, so updates pushed by the server reach the menu. Beruhige follows clicks
 * so the UI has settled before the next read.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Galsanix.Tests.Spielserver;
using Galsanix.UI;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

namespace Galsanix.Tests
{
    /// <summary>
    /// Freundesfenster und Briefkasten im Hauptmenü (Hauptmenue.4–7): eine Spielumgebung spielt
    /// ein Konto, die andere Seite handelt über HTTP oder einen eigenen Partie-Sockel.
    /// </summary>
    public class FreundeUndPostTests
    {
        const string MaraPw = "Runenfeuer2024", FinnPw = "Shardstorm2024", LenaPw = "Splitterkrieg1";

        static string T(string schluessel, params object[] werte) => Texte.Hole(schluessel, werte);

        /// <summary>
        /// Looks up the account id by display name; presence checks and the message-history URL
        /// need it.
        /// </summary>
        static long Id(TestServer s, string name) => s.Daten.KontoMitName(name).Id;

        /// <summary>Meldet an, wartet auf den Partie-Sockel des Menüs und öffnet Freunde oder Post.</summary>
        static Spielumgebung Oeffne(TestServer s, string name, string pw, string fenster)
        {
            var u = new Spielumgebung(s.App.Urls.First());
            u.MeldeAn(name, pw);
            // Presence is read while holding s.Daten.Sperre. Waiting for "online" makes sure the
            // menu's socket is registered before anything is sent to it.
            Assert.True(u.Warte(() => { lock (s.Daten.Sperre) return s.Daten.Zustand(Id(s, name)) == "online"; }));
            u.Klicke(T(fenster));
            u.Beruhige();
            return u;
        }

        /// <summary>Klickt den Knopf in der Zeile dieses Namens.</summary>
        static void KlickeInZeile(Spielumgebung u, string name, string schluessel)
        {
            // The row is the parent of the label with the name. Only its direct children are
            // searched, and First throws if the row has no such button.
            var zeile = u.Hole<Label>(name).parent;
            var knopf = Enumerable.Range(0, zeile.childCount).Select(i => zeile[i])
                .OfType<Button>().First(b => b.text == T(schluessel));
            u.Klicke(knopf);
            u.Beruhige();
        }

        /// <summary>
        /// Returns the display names in one list of the friends response, such as "friends" or
        /// "requests".
        /// </summary>
        static async Task<string[]> Namen(TestServer s, string token, string liste) =>
            (await s.Rufe("GET", "/api/friends", null, token)).Rumpf[liste].Select(e => (string)e["displayName"]).ToArray();

        /// <summary>
        /// Waits for the text and prints the screen if it never appears.
        /// </summary>
        static void Zeigt(Spielumgebung u, string text) => Assert.True(u.Warte(() => u.Zeigt(text)), u.Bildschirm());

        [Fact]
        public async Task FreundNachNamenFragenOderFehler()
        {
            await using var s = await TestServer.Starte();
            using var u = Oeffne(s, "Lena", LenaPw, "ui.friends");

            void Frage(string name, string erwartet)
            {
                u.Tippe(T("ui.friendName"), name);
                u.Klicke(T("ui.addFriend"));
                u.Beruhige();
                Zeigt(u, erwartet);
            }
            // An unknown name shows the error text in the window.
            Frage("Niemand", T("error.friend.unknownName"));
            // Lower-case "finn" is accepted, and the confirmation shows the stored spelling
            // "Finn".
            Frage("finn", T("ui.requestSent", "Finn"));
            Assert.NotNull(u.Finde<Button>(T("ui.withdraw")));
        }

        [Fact]
        public async Task AnfrageKommtAnUndWirdAngenommenAbgelehntZurueckgezogenEntfernt()
        {
            await using var s = await TestServer.Starte();
            string mara = await s.Anmelden("Mara", MaraPw), finn = await s.Anmelden("Finn", FinnPw);
            using var u = Oeffne(s, "Lena", LenaPw, "ui.friends");

            await s.Rufe("POST", "/api/friends", new { displayName = "Lena" }, finn);
            // Each incoming request raises the tab's count, shown after two spaces, and plays the
            // add-freund clip.
            Zeigt(u, T("ui.friendsTab") + "  1");
            Assert.Contains(Motor.PlayedClips, c => c.Clip == "add-freund");
            await s.Rufe("POST", "/api/friends", new { displayName = "Lena" }, mara);
            Zeigt(u, T("ui.friendsTab") + "  2");

            KlickeInZeile(u, "Finn", "ui.accept");
            // Accepting shows on the other side: her name appears in his friends list.
            Assert.Contains("Lena", await Namen(s, finn, "friends"));
            KlickeInZeile(u, "Mara", "ui.decline");
            Assert.Empty(await Namen(s, mara, "requests"));

            // Sending a request and then withdrawing it leaves nothing pending for the other
            // account.
            u.Tippe(T("ui.friendName"), "Mara");
            u.Klicke(T("ui.addFriend"));
            u.Beruhige();
            KlickeInZeile(u, "Mara", "ui.withdraw");
            Assert.Empty(await Namen(s, mara, "requests"));
            KlickeInZeile(u, "Finn", "ui.remove");
            Zeigt(u, T("ui.noFriends"));
            Assert.DoesNotContain("Lena", await Namen(s, finn, "friends"));

            // A click beside the window closes it for good: the next request rings, the window stays shut.
            u.Klicke(u.Klasse("inhalt"));
            // Counts the clip before the new request, so the wait below detects this ring and not
            // an earlier one.
            int klaenge = Motor.PlayedClips.Count(c => c.Clip == "add-freund");
            await s.Rufe("POST", "/api/friends", new { displayName = "Lena" }, mara);
            Assert.True(u.Warte(() => Motor.PlayedClips.Count(c => c.Clip == "add-freund") > klaenge));
            // The window stays shut, so its tab count is not shown.
            Assert.False(u.Zeigt(T("ui.friendsTab") + "  1"), u.Bildschirm());
        }

        [Fact]
        public async Task BlockierenUndFreigebenImZweitenReiter()
        {
            await using var s = await TestServer.Starte();
            using var u = Oeffne(s, "Mara", MaraPw, "ui.friends");

            // Blocking a friend removes the friendship, and unblocking him in the second tab does
            // not bring it back.
            u.Klicke("Finn");
            u.Klicke(T("ui.block"));
            u.Beruhige();
            Zeigt(u, T("ui.noFriends"));
            u.Klicke(T("ui.blockedTab"));
            KlickeInZeile(u, "Finn", "ui.unblock");
            Zeigt(u, T("ui.noBlocked"));
            u.Klicke(T("ui.friendsTab"));
            Assert.True(u.Zeigt(T("ui.noFriends")), u.Bildschirm());
        }

        [Fact]
        public async Task TafelMitZustandFordernNurOnlineUndProfilMitNachricht()
        {
            await using var s = await TestServer.Starte();
            using var u = Oeffne(s, "Mara", MaraPw, "ui.friends");
            u.Klicke("Finn");
            // While the friend is offline, the challenge button is disabled, and exactly two
            // visible labels show the offline state.
            Assert.False(u.Hole<Button>(T("ui.challenge")).enabledInHierarchy);
            Assert.Equal(2, u.Sichtbare().OfType<Label>().Count(l => l.text == T("ui.presence.offline")));

            await using var finn = await Sockel.Melde(s, "Finn", FinnPw);
            Assert.True(u.Warte(() => { lock (s.Daten.Sperre) return s.Daten.Zustand(Id(s, "Finn")) == "online"; }));
            // Closing and reopening the window refreshes the panel, so it shows the new online
            // state.
            u.Klicke("✕");
            u.Klicke(T("ui.friends"));
            u.Beruhige();
            u.Klicke("Finn");
            Assert.True(u.Hole<Button>(T("ui.challenge")).enabledInHierarchy, u.Bildschirm());

            u.Klicke(T("ui.viewProfile"));
            u.Beruhige();
            // The profile view enables the challenge as well.
            Assert.True(u.Hole<Button>(T("ui.challenge")).enabledInHierarchy, u.Bildschirm());
            u.Klicke(T("ui.profile.message"));
            u.Beruhige();
            // Messaging from the profile fills in the recipient and shows it as found and online.
            Assert.Equal("Finn", u.Hole<TextField>(T("ui.mail.toPlaceholder")).value);
            Zeigt(u, "✓  " + T("ui.mail.recipientFound", "Finn", T("ui.presence.online")));

            u.Klicke("✕");
            u.Klicke(T("ui.friends"));
            u.Beruhige();
            u.Klicke("Finn");
            u.Klicke(T("ui.challenge"));
            // A challenge to an online friend opens a table.
            Zeigt(u, T("ui.table.open"));
        }

        [Fact]
        public async Task NeueNachrichtMitEmpfaengerpruefungSenden()
        {
            await using var s = await TestServer.Starte();
            using var u = Oeffne(s, "Mara", MaraPw, "ui.mail");
            u.Klicke(T("ui.mail.new"));
            var an = u.Hole<TextField>(T("ui.mail.toPlaceholder"));

            u.Tippe(an, "Niemand");
            // The recipient is checked when the field is left, on Return and on Tab. "mara" is her
            // own name in another case, so it shows the self error.
            u.Verlasse(an);
            Zeigt(u, "✕  " + T("error.message.unknownPlayer"));
            u.Tippe(an, "mara");
            u.Taste(an, KeyCode.Return);
            Zeigt(u, "✕  " + T("error.message.self"));
            u.Tippe(an, "lena");
            u.Taste(an, KeyCode.Tab);
            Zeigt(u, "✓  " + T("ui.mail.recipientFound", "Lena", T("ui.presence.offline")));

            u.Tippe(T("ui.mail.subjectPlaceholder"), "Partie?");
            u.Tippe(T("ui.mail.bodyPlaceholder"), "Heute Abend?");
            u.Klicke(T("ui.mail.send"));
            // A sent message shows as her own and plays the deck-save clip; the recipient has one
            // unread message on the server.
            Zeigt(u, T("ui.mail.fromMe", "Partie?"));
            Assert.Contains(Motor.PlayedClips, c => c.Clip == "deck-save");
            string lena = await s.Anmelden("Lena", LenaPw);
            Assert.Equal(1, (int)(await s.Rufe("GET", "/api/messages", null, lena)).Rumpf["unread"]);
        }

        [Fact]
        public async Task NeuePostMitMarkeUebersichtVerlaufUndAntwort()
        {
            await using var s = await TestServer.Starte();
            string finn = await s.Anmelden("Finn", FinnPw);
            using var u = Oeffne(s, "Mara", MaraPw, "ui.mail");
            u.Klicke("✕");

            await s.Rufe("POST", "/api/messages", new { toDisplayName = "Mara", text = "Lust auf eine Runde?" }, finn);
            // With the mailbox closed, an incoming message still raises the menu's badge to 1 and
            // plays a sound.
            Assert.True(u.Warte(() => u.Klasse("nav-postmarke") is Label { text: "1" }), u.Bildschirm());
            Assert.Contains(Motor.PlayedClips, c => c.Clip == "add-freund");

            u.Klicke(T("ui.mail"));
            u.Beruhige();
            Assert.True(u.Zeigt("Lust auf eine Runde?") && u.Zeigt(T("ui.mail.badge")), u.Bildschirm());
            u.Klicke("Finn");
            u.Beruhige();
            // Opening the thread clears the badge.
            Assert.Null(u.Klasse("nav-postmarke"));
            var antwort = u.Hole<TextField>(T("ui.mail.write"));
            u.Tippe(antwort, "Gern!");
            // Return in the reply field sends the reply, and the thread then shows two bubbles.
            u.Taste(antwort, KeyCode.Return);
            u.Beruhige();
            Assert.Equal(2, u.Alle("post-blase").Count);

            var verlauf = (await s.Rufe("GET", $"/api/messages/{Id(s, "Mara")}", null, finn)).Rumpf["messages"];
            // In the sender's history with her, the reply is the second entry and is marked as not
            // from him.
            Assert.Equal(("Gern!", false), ((string)verlauf[1]["text"], (bool)verlauf[1]["fromMe"]));
        }

        [Fact]
        public async Task AllesGelesenUnterhaltungUndAllesLoeschenMitFrage()
        {
            await using var s = await TestServer.Starte();
            // Two messages sent before she logs in give two unread marks when the mailbox opens.
            await s.Rufe("POST", "/api/messages", new { toDisplayName = "Mara", text = "Hallo" }, await s.Anmelden("Finn", FinnPw));
            await s.Rufe("POST", "/api/messages", new { toDisplayName = "Mara", text = "Servus" }, await s.Anmelden("Lena", LenaPw));
            using var u = Oeffne(s, "Mara", MaraPw, "ui.mail");
            Assert.Equal(2, u.Alle("post-marke").Count);

            u.Klicke(T("ui.mail.markAllRead"));
            u.Beruhige();
            Assert.Empty(u.Alle("post-marke"));

            u.Klicke("Lena");
            u.Beruhige();
            u.Klicke(T("ui.delete"));
            Zeigt(u, T("ui.mail.deleteThreadAsk", "Lena"));
            u.Klicke(T("ui.yes"));
            u.Beruhige();
            // Deleting asks first and names the partner. Only that thread goes; the other
            // partner's thread remains.
            Assert.True(u.Zeigt("Finn") && !u.Zeigt("Servus"), u.Bildschirm());

            u.Klicke(T("ui.mail.deleteAll"));
            Zeigt(u, T("ui.mail.deleteAllAsk"));
            // The confirmation dialog's cancel button is taken as the last visible one with that
            // text; cancelling keeps the messages.
            u.Klicke(u.Sichtbare().OfType<Button>().Last(b => b.text == T("ui.cancel")));
            Assert.True(u.Zeigt("Hallo"), u.Bildschirm());
            u.Klicke(T("ui.mail.deleteAll"));
            u.Klicke(T("ui.yes"));
            Zeigt(u, T("ui.mail.empty"));

            // A click beside the mailbox closes it for good: the next letter only marks the menu.
            u.Klicke(u.Klasse("inhalt"));
            await s.Rufe("POST", "/api/messages", new { toDisplayName = "Mara", text = "Noch da?" }, await s.Anmelden("Lena", LenaPw));
            // With the mailbox closed, the new letter raises only the menu badge, and its text is
            // not shown.
            Assert.True(u.Warte(() => u.Klasse("nav-postmarke") is Label { text: "1" }), u.Bildschirm());
            Assert.False(u.Zeigt("Noch da?"), u.Bildschirm());
        }
    }
}
