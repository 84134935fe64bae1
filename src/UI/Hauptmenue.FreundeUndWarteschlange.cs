/*
 * Builds the main menu's friends overlay and its queue header, and manages the game connection
 * that queueing, tables and invitations depend on. The friends window is rebuilt from scratch by
 * ZeichneFreunde on every tab switch or row click. The rows come from AktuelleEintraege, read from
 * _freundeDaten, and the list and the detail panel are matched through _freundGewaehlt, which
 * holds an account id. Server actions run as coroutines that share the _freundeLaeuft guard and
 * then reload the list through HoleFreundeNach. StelleVerbindungSicher stores one pending action,
 * which FuehreAus runs once and then clears. The queue header is redrawn by ZeichneKopf, and
 * TickeUhr keeps its clock current.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Galsanix.Cards;
using Galsanix.Engine;
using Galsanix.Netzwerk;
using Galsanix.Protocol.Messages;
using UnityEngine;
using UnityEngine.UIElements;

namespace Galsanix.UI
{
    public sealed partial class Hauptmenue : MonoBehaviour
    {
        /// <summary>Alle Anzeige-Zeilen der Freundesliste, die der gewählte Reiter zeigt:
        /// erst eingehende Anfragen, dann eigene Anfragen, dann Freunde; im zweiten Reiter
        /// nur die Blockierten.</summary>
        List<(FreundAntwort Eintrag, Freundesart Art)> AktuelleEintraege()
        {
            // Returns an empty list while no data is loaded; BaueFreundeListe checks _freundeDaten
            // separately so it can tell a loading state from an empty one.
            var ergebnis = new List<(FreundAntwort, Freundesart)>();
            if (_freundeDaten == null) return ergebnis;

            // Tab 1 is the blocked tab; any other tab value shows requests and friends.
            if (_freundeReiter == 1)
            {
                // A null list counts as empty here and in the other branches, so missing server
                // lists never throw.
                foreach (var kontakt in _freundeDaten.Blockierte ?? new List<FreundAntwort>())
                    ergebnis.Add((kontakt, Freundesart.Blockiert));
                return ergebnis;
            }

            // The order matters: incoming requests, then own requests, then friends.
            // BaueFreundeListe inserts each section heading at the first row of its kind. For
            // example, 2 incoming, 1 own and 3 friends give 6 rows in that order.
            var anfragen = _freundeDaten.Anfragen ?? new List<FreundAntwort>();
            foreach (var anfrage in anfragen.Where(a => !a.VonMir))
                ergebnis.Add((anfrage, Freundesart.Anfrage));
            foreach (var anfrage in anfragen.Where(a => a.VonMir))
                ergebnis.Add((anfrage, Freundesart.EigeneAnfrage));
            foreach (var kontakt in _freundeDaten.Freunde ?? new List<FreundAntwort>())
                ergebnis.Add((kontakt, Freundesart.Freund));
            return ergebnis;
        }

        void ZeichneFreunde()
        {
            // The live list's scroll offset is saved before the window is rebuilt, because
            // BaueFreundeListe replaces _freundeListe and then restores this offset on the new
            // one.
            if (_freundeListe != null) _freundeStand = _freundeListe.scrollOffset;
            OeffneUeberlagerung();
            _freundeOffen = true;

            var fläche = new VisualElement { pickingMode = PickingMode.Ignore };
            Setze(fläche, 0, 0, BuehneBreite, BuehneHoehe);
            _inhalt.Add(fläche);
            fläche.Add(Bauteile.Bild("fensterrahmen", FreundeLinks, FreundeOben, FreundeBreite, FreundeHoehe));

            var fenster = new VisualElement();
            fenster.AddToClassList("codefenster");
            Setze(fenster, FreundeLinks, FreundeOben, FreundeBreite, FreundeHoehe);
            _inhalt.Add(fenster);
            // The title spans the full window width at a height of 44, so its style class can
            // center it.
            fenster.Add(Schrift(Texte.Hole("ui.friends"), "beitritt-titel", 0, FreundeTitelOben, FreundeBreite, 44));

            // The close button sits at fixed coordinates relative to the window, not to the stage.
            var schliessen = new Button(SchliesseFreunde) { text = "✕" };
            schliessen.AddToClassList("fenster-schliessen");
            Setze(schliessen, 902, 30, 40, 40);
            fenster.Add(schliessen);

            // Each call builds the tabs, divider, list, detail panel and footer anew. Anything a
            // row or tab changes shows only after the next ZeichneFreunde.
            BaueFreundeReiter(fenster);
            fenster.Add(Bauteile.Bild("zierlinie", 40, FreundeLinieOben, SeiteRahmenBreiteSichtbar, 4));
            BaueFreundeListe(fenster);
            BaueFreundeTafel(fenster);
            BaueFreundeFuss(fenster);
        }

        void SchliesseFreunde()
        {
            // The flag is cleared before the overlay closes, so code that checks _freundeOffen
            // sees the window as closed.
            _freundeOffen = false;
            SchliesseUeberlagerung();
        }

        /// <summary>Zwei Reiter oben im Fenster: Freunde (mit der Zahl offener Anfragen)
        /// und Blockierte.</summary>
        void BaueFreundeReiter(VisualElement fenster)
        {
            // Only incoming requests are counted. The count is 0 when the data or the request list
            // is null.
            int anfragen = _freundeDaten?.Anfragen?.Count(a => !a.VonMir) ?? 0;
            string[] beschriftung =
            {
                anfragen > 0 ? $"{Texte.Hole("ui.friendsTab")}  {anfragen}" : Texte.Hole("ui.friendsTab"),
                Texte.Hole("ui.blockedTab"),
            };
            // Tab i starts at x = 36 + i·220 and is drawn 10 units narrower, leaving a gap. Tab 0
            // covers 36 to 246, and tab 1 covers 256 to 466.
            float breite = 220;
            for (int i = 0; i < beschriftung.Length; i++)
            {
                // The loop variable is copied because a lambda in a C# for loop captures the
                // single shared i. Without the copy, every tab would see its final value of 2.
                int nummer = i;
                var reiter = new Button(() =>
                {
                    // Clicking the tab that is already active does nothing.
                    if (_freundeReiter == nummer) return;
                    _freundeReiter = nummer;
                    // Switching tabs clears the selection and resets both the saved offset and the
                    // live list's offset. Resetting only _freundeStand would not work, because
                    // ZeichneFreunde copies the live offset back into it first.
                    _freundGewaehlt = 0;
                    _freundeStand = Vector2.zero;
                    if (_freundeListe != null) _freundeListe.scrollOffset = Vector2.zero;
                    ZeichneFreunde();
                }) { text = beschriftung[i] };
                reiter.AddToClassList("freunde-reiter");
                if (_freundeReiter == i) reiter.AddToClassList("freunde-reiter--an");
                Setze(reiter, 36 + i * breite, FreundeReiterOben, breite - 10, FreundeReiterHoehe);
                fenster.Add(reiter);
            }
        }

        /// <summary>Die Liste links: Zeilen mit Bild, Name und Zustand, gegliedert in
        /// Anfragen und Freunde.</summary>
        void BaueFreundeListe(VisualElement fenster)
        {
            // A new ScrollView replaces the field on every rebuild; earlier references to the old
            // list stop tracking the visible one.
            _freundeListe = new ScrollView
            {
                horizontalScrollerVisibility = ScrollerVisibility.Hidden,
                verticalScrollerVisibility = ScrollerVisibility.Auto,
            };
            _freundeListe.AddToClassList("freunde-liste");
            Setze(_freundeListe, FreundeListeLinks, FreundeListeOben, FreundeListeBreite, 434);
            fenster.Add(_freundeListe);

            var eintraege = AktuelleEintraege();
            // Null data shows a loading hint. An empty result shows a hint chosen by the tab.
            if (_freundeDaten == null)
            {
                _freundeListe.Add(Hinweiszeile(Texte.Hole("ui.loading")));
                return;
            }
            if (eintraege.Count == 0)
            {
                _freundeListe.Add(Hinweiszeile(
                    Texte.Hole(_freundeReiter == 1 ? "ui.noBlocked" : "ui.noFriends")));
                return;
            }

            // Each heading is drawn at most once, before the first row of its kind.
            bool anfragenGezeichnet = false;
            bool freundeGezeichnet = false;
            foreach (var (eintrag, art) in eintraege)
            {
                if (!anfragenGezeichnet && (art == Freundesart.Anfrage || art == Freundesart.EigeneAnfrage))
                {
                    anfragenGezeichnet = true;
                    _freundeListe.Add(Abschnitt(Texte.Hole("ui.requestsTab")));
                }
                // The friends heading appears only after a requests heading. A tab with friends
                // but no requests shows its rows without any heading, and blocked rows never get
                // one.
                if (!freundeGezeichnet && art == Freundesart.Freund && anfragenGezeichnet)
                {
                    freundeGezeichnet = true;
                    _freundeListe.Add(Abschnitt(Texte.Hole("ui.friendsTab")));
                }
                _freundeListe.Add(Freundeszeile(eintrag, art));
            }

            // The offset saved at the start of ZeichneFreunde is applied through the element's
            // scheduler rather than set directly on the freshly built list.
            _freundeListe.schedule.Execute(() => _freundeListe.scrollOffset = _freundeStand);
        }

        static Label Hinweiszeile(string text)
        {
            var zeile = new Label(text);
            zeile.AddToClassList("leerhinweis");
            return zeile;
        }

        static Label Abschnitt(string text)
        {
            var ueberschrift = new Label(text);
            ueberschrift.AddToClassList("freunde-abschnitt");
            return ueberschrift;
        }

        VisualElement Freundeszeile(FreundAntwort eintrag, Freundesart art)
        {
            var zeile = new VisualElement();
            zeile.AddToClassList("freunde-zeile");
            // The row is highlighted when its account id matches _freundGewaehlt.
            if (eintrag.KontoId == _freundGewaehlt) zeile.AddToClassList("freunde-zeile--gewaehlt");
            zeile.style.height = FreundeZeileHoehe;
            zeile.style.marginBottom = 8;
            // A click selects this account and rebuilds the whole window, so the detail panel and
            // the highlight move to it.
            zeile.RegisterCallback<ClickEvent>(_ =>
            {
                _freundGewaehlt = eintrag.KontoId;
                ZeichneFreunde();
            });

            var bild = new VisualElement();
            bild.AddToClassList("freunde-bild");
            // The avatar is loaded by name from Resources. When no texture is found, the element
            // keeps no background image.
            var bildbogen = Resources.Load<Texture2D>("Brett/Meister/" + eintrag.Avatar);
            if (bildbogen != null) bild.style.backgroundImage = new StyleBackground(bildbogen);
            Setze(bild, 8, 8, FreundeBildGroesse, FreundeBildGroesse);
            zeile.Add(bild);

            zeile.Add(Schrift(eintrag.Anzeigename, "freunde-name", 66, 10, 240, 26));
            zeile.Add(Zustandszeile(eintrag, 66, 34));

            BaueZeilenknoepfe(zeile, eintrag, art);
            return zeile;
        }

        VisualElement Zustandszeile(FreundAntwort eintrag, float links, float oben)
        {
            var reihe = new VisualElement { pickingMode = PickingMode.Ignore };
            Setze(reihe, links, oben, 240, 22);
            var punkt = new VisualElement();
            punkt.AddToClassList("freunde-punkt");
            // A null Zustand is treated as "offline" for both the dot class and the text key. For
            // example, "online" gives class freunde-punkt--online and key ui.presence.online.
            punkt.AddToClassList("freunde-punkt--" + (eintrag.Zustand ?? "offline"));
            Setze(punkt, 0, 7, 8, 8);
            reihe.Add(punkt);
            reihe.Add(Schrift(Texte.Hole("ui.presence." + (eintrag.Zustand ?? "offline")),
                "freunde-zustand", 16, 0, 200, 22));
            return reihe;
        }

        /// <summary>Bestätigen/Ablehnen bzw. Rückzug bzw. Entsperren bzw. Entfernen in der
        /// Zeile rechts.</summary>
        void BaueZeilenknoepfe(VisualElement zeile, FreundAntwort eintrag, Freundesart art)
        {
            // Buttons are aligned to a right edge at x = 560 and sit 14 units from the row's top.
            float oben = 14, rechts = 560;
            switch (art)
            {
                case Freundesart.Anfrage:
                    // For an incoming request, accept goes in slot 1 and decline in slot 0
                    // (rightmost), with decline marked as a warning.
                    Knopf("ui.accept", () => Handle(eintrag.KontoId, "accept"), 1, false);
                    Knopf("ui.decline", () => Handle(eintrag.KontoId, "decline"), 0, true);
                    break;
                case Freundesart.EigeneAnfrage:
                    // Withdrawing an own request and removing a friend both send "decline", which
                    // HandleLauf routes to EntferneFreund through its default case.
                    Knopf("ui.withdraw", () => Handle(eintrag.KontoId, "decline"), 0, false);
                    break;
                case Freundesart.Blockiert:
                    Knopf("ui.unblock", () => Handle(eintrag.KontoId, "unblock"), 0, false);
                    break;
                default:
                    Knopf("ui.remove", () => Handle(eintrag.KontoId, "decline"), 0, true);
                    break;
            }

            void Knopf(string schluessel, System.Action tun, int platz, bool warnung)
            {
                // Slot 0 ends at the right edge; each higher slot moves one button width plus a
                // 16-unit gap to the left, e.g. slot 1 ends at 560 - (KnopfBreite + 16).
                var knopf = Bauteile.Knopf(Texte.Hole(schluessel), tun, rechts - KnopfBreite - platz * (KnopfBreite + 16), oben,
                    KnopfBreite, Bauteile.Knopfart.Leer);
                if (warnung) knopf.AddToClassList("deck-knopf--warnung");
                zeile.Add(knopf);
            }
        }

        /// <summary>Rechte Spalte: die angeklickte Zeile groß mit Aktionen.</summary>
        void BaueFreundeTafel(VisualElement fenster)
        {
            // When no row matches, FirstOrDefault on the tuple list gives a default tuple whose
            // Eintrag is null, and the panel shows the pick hint. A tab switch resets the
            // selection to 0, so a selection never carries over between tabs.
            var eintrag = AktuelleEintraege().FirstOrDefault(e => e.Eintrag.KontoId == _freundGewaehlt);
            FreundAntwort gewaehlt = eintrag.Eintrag;

            var karte = new VisualElement();
            karte.AddToClassList("gegnerkasten");
            Setze(karte, FreundeTafelLinks, 176, FreundeTafelBreite, 434);
            fenster.Add(karte);

            if (gewaehlt == null)
            {
                karte.Add(Schrift(Texte.Hole("ui.pickFriend"), "leerhinweis", 16, 150, 256, 60));
                return;
            }

            var bild = new VisualElement();
            bild.AddToClassList("freunde-bild");
            var bildbogen = Resources.Load<Texture2D>("Brett/Meister/" + gewaehlt.Avatar);
            if (bildbogen != null) bild.style.backgroundImage = new StyleBackground(bildbogen);
            Setze(bild, 79, 28, 130, 130);
            karte.Add(bild);

            karte.Add(Schrift(gewaehlt.Anzeigename, "freunde-name freunde-name--gross", 0, 176, FreundeTafelBreite, 32));
            karte.Add(Zustandszeile(gewaehlt, 84, 212));

            // A challenge is possible only for a friend whose Zustand is exactly "online".
            // Otherwise the button gets no action and is also disabled.
            bool herausforderbar = eintrag.Art == Freundesart.Freund && gewaehlt.Zustand == "online";
            var fordern = Bauteile.Knopf(Texte.Hole("ui.challenge"),
                herausforderbar ? () => Fordere(gewaehlt.KontoId) : null, 24, 268, 240);
            if (!herausforderbar) fordern.SetEnabled(false);
            karte.Add(fordern);

            var profil = Bauteile.Knopf(Texte.Hole("ui.viewProfile"),
                () => { _freundeOffen = false; ZeigeProfil(gewaehlt.KontoId); }, 24, 336, 240,
                Bauteile.Knopfart.Leer);
            karte.Add(profil);

            // Blocking is offered only for friends, not for requests or blocked players.
            if (eintrag.Art == Freundesart.Freund)
            {
                var blockieren = Bauteile.Knopf(Texte.Hole("ui.block"), () => Handle(gewaehlt.KontoId, "block"),
                    24, 404, 240, Bauteile.Knopfart.Leer);
                blockieren.AddToClassList("deck-knopf--warnung");
                karte.Add(blockieren);
            }
        }

        void Fordere(long kontoId)
        {
            // The table window opens in its waiting state with no table code.
            // StelleVerbindungSicher then queues the invite with this account id, and FuehreAus
            // runs it.
            _freundeOffen = false;
            _tischschritt = Tischschritt.Wartet;
            _tischCode = null;
            _tischOffen = true;
            ZeichneTischfenster();
            StelleVerbindungSicher(NachAnmeldung.Einladen, null, kontoId);
        }

        void BaueFreundeFuss(VisualElement fenster)
        {
            fenster.Add(Bauteile.Bild("zierlinie", 40, 612, SeiteRahmenBreiteSichtbar, 4));
            _freundeFeld = Bauteile.Feld("eingabefeld", Texte.Hole("ui.friendName"), 36, FreundeFussOben, 380, fenster,
                SucheLuft);
            // Return and keypad Enter submit the name the same way the add button does.
            _freundeFeld.RegisterCallback<KeyDownEvent>(e =>
            {
                var taste = e.keyCode;
                if (taste == KeyCode.Return || taste == KeyCode.KeypadEnter) FrageFreundAn();
            });
            fenster.Add(Bauteile.Knopf(Texte.Hole("ui.addFriend"), FrageFreundAn, 436, FreundeFussOben, 226));
            // This label is shared by loading, error and success messages from both request
            // coroutines.
            _freundeMeldung = Schrift(string.Empty, "seiten-meldung", 36, 678, SeiteRahmenBreiteSichtbar, 24);
            fenster.Add(_freundeMeldung);
        }

        void FrageFreundAn()
        {
            // The name is trimmed first. An empty name, or a request already running, is ignored.
            string name = (_freundeFeld?.value ?? string.Empty).Trim();
            if (name.Length == 0 || _freundeLaeuft) return;
            StartCoroutine(FrageFreundAnLauf(name));
        }

        IEnumerator FrageFreundAnLauf(string name)
        {
            // _freundeLaeuft blocks both FrageFreundAn and Handle for as long as the server call
            // is in flight.
            _freundeLaeuft = true;
            _freundeMeldung.text = Texte.Hole("ui.loading");
            ApiErgebnis<FreundAntwort> antwort = null;
            yield return ServerApi.FrageFreundAn(Sitzung.Token, name, e => antwort = e);
            _freundeLaeuft = false;

            // A null result, where the callback never fired, is handled like a failure. Without an
            // error key from the server, the generic server-error key is shown.
            if (antwort == null || !antwort.Erfolg)
            {
                _freundeMeldung.text = Texte.Hole(antwort?.FehlerSchluessel ?? "error.network.serverError");
                _freundeMeldung.AddToClassList("seiten-meldung--fehler");
                yield break;
            }

            // On success the list is reloaded before the message switches from error styling to
            // the success text.
            yield return HoleFreundeNach(false);
            _freundeMeldung.RemoveFromClassList("seiten-meldung--fehler");
            // The success text uses the display name from the server's reply, not the typed name.
            _freundeMeldung.text = Texte.Hole("ui.requestSent", antwort.Daten.Anzeigename);
        }

        void Handle(long kontoId, string was)
        {
            // Only one friend action runs at a time; clicks during a running call are dropped.
            if (_freundeLaeuft) return;
            StartCoroutine(HandleLauf(kontoId, was));
        }

        IEnumerator HandleLauf(long kontoId, string was)
        {
            _freundeLaeuft = true;
            ApiErgebnis<string> antwort = null;
            // "accept", "block" and "unblock" map to their own calls. Any other value, which here
            // means "decline", removes the friend or request.
            switch (was)
            {
                case "accept":
                    yield return ServerApi.NimmFreundAn(Sitzung.Token, kontoId, e => antwort = e);
                    break;
                case "block":
                    yield return ServerApi.BlockiereSpieler(Sitzung.Token, kontoId, e => antwort = e);
                    break;
                case "unblock":
                    yield return ServerApi.EntsperreSpieler(Sitzung.Token, kontoId, e => antwort = e);
                    break;
                default:
                    yield return ServerApi.EntferneFreund(Sitzung.Token, kontoId, e => antwort = e);
                    break;
            }
            _freundeLaeuft = false;

            // The error is written only while the footer's message label exists.
            if (antwort == null || !antwort.Erfolg)
            {
                if (_freundeMeldung != null)
                {
                    _freundeMeldung.text = Texte.Hole(antwort?.FehlerSchluessel
                        ?? "error.network.serverError");
                    _freundeMeldung.AddToClassList("seiten-meldung--fehler");
                }
            }
            // Whether the call succeeded or failed, a selection on the affected account is cleared
            // and the list is reloaded.
            if (_freundGewaehlt == kontoId) _freundGewaehlt = 0;
            yield return HoleFreundeNach(false);
        }

        /// <summary>
        /// Maps an x coordinate from the panel artwork's 1672-wide space onto the header panel. For
        /// example, 836 gives TafelLinks + TafelBreite / 2.
        /// </summary>
        static float TafelX(float imBild) => TafelLinks + imBild / 1672f * TafelBreite;
        /// <summary>
        /// Does the same for y, using a 941-high image space.
        /// </summary>
        static float TafelY(float imBild) => TafelOben + imBild / 941f * TafelHoehe;

        // ── Verbindung ──────────────────────────

        void StelleVerbindungSicher(NachAnmeldung dann = NachAnmeldung.Nichts, string code = null, long kontoId = 0)
        {
            // The pending action is stored before any connection work, so FuehreAus finds it
            // whether it runs now or later.
            _dannTun = dann;
            _dannCode = code;
            _dannKonto = kontoId;

            // With an open connection the stored action runs at once; otherwise a new connection
            // is built and the action presumably waits for login, since only FuehreAus consumes
            // it. One still connecting or dropped is unhooked and closed first.
            if (_verbindung is { Offen: true }) { FuehreAus(); return; }
            if (_verbindung != null)
            {
                _verbindung.Nachricht -= BeiNachricht;
                _verbindung.Getrennt -= BeiTrennung;
                _verbindung.Dispose();
            }

            _uebergeben = false;
            _verbindung = new PartieVerbindung();
            // Handlers are attached before Verbinde, so no message or disconnect from the new
            // connection is missed.
            _verbindung.Nachricht += BeiNachricht;
            _verbindung.Getrennt += BeiTrennung;
            _verbindung.Verbinde(Sitzung.ServerAdresse, Sitzung.Token);
        }

        void FuehreAus()
        {
            // The pending action is copied and cleared before dispatch, so each stored action runs
            // at most once.
            var tun = _dannTun; var code = _dannCode; long kontoId = _dannKonto;
            _dannTun = NachAnmeldung.Nichts; _dannCode = null; _dannKonto = 0;
            switch (tun)
            {
                // Queueing reads _warteGegenKi when it runs, not when it was requested.
                case NachAnmeldung.Anstellen: _verbindung?.StelleAn(_warteGegenKi); break;
                case NachAnmeldung.TischAufmachen: _verbindung?.ErstelleTisch(); break;
                case NachAnmeldung.TischBeitreten:
                    // A join with a null or empty code is dropped, and so is an invite with
                    // account id 0.
                    if (!string.IsNullOrEmpty(code)) _verbindung?.TritteTischBei(code); break;
                case NachAnmeldung.Einladen:
                    if (kontoId != 0) _verbindung?.LadeEin(kontoId);
                    break;
            }
        }

        void BaueKopf()
        {
            // The header spans the full stage width at a height of 240 and ignores picking itself.
            _kopf = new VisualElement();
            Setze(_kopf, 0, 0, BuehneBreite, 240);
            _kopf.pickingMode = PickingMode.Ignore;
            _buehne.Add(_kopf);
        }

        /// <summary>Oben links das Logo mit Schriftzug, daneben die Tafel der Warteschlange.</summary>
        void ZeichneKopf()
        {
            // The header is cleared first, so repeated redraws do not stack elements.
            _kopf.Clear();
            _kopf.Add(Zierbild("logo", LogoLinks, LogoOben, LogoGroesse, LogoGroesse));
            _kopf.Add(Zierbild("logo-schriftzug", SchriftzugLinks, SchriftzugOben,
                SchriftzugBreite, SchriftzugHoehe));
            ZeichneWarteschlange();
            // KopfZeigen hides the header on the Decks page and shows it everywhere else.
            KopfZeigen();
        }

        void KopfZeigen()
        {
            if (_kopf == null) return;
            _kopf.style.display = _seite == Seite.Decks ? DisplayStyle.None : DisplayStyle.Flex;
        }

        void ZeichneWarteschlange()
        {
            _kopf.Add(Zierbild("rahmen-portrai", TafelLinks, TafelOben,
                TafelBreite, TafelHoehe));
            _kopf.Add(Ikon("schwert-icon",
                RingMitteX - 51.96786f, RingMitteY - 50.150803f,
                TafelIkonKasten, TafelIkonKasten));

            _kopf.Add(Schrift(Texte.Hole("ui.queue.title"), "tafel-titel",
                TafelTextLinks, TafelTitelOben, 340, 22));
            // The practice label appears only while actually waiting against the AI. In any other
            // state the general mode label is shown and passed to KommtNoch.
            var art = Schrift(
                _warteGegenKi && _wartet ? Texte.Hole("ui.queue.practice") : Texte.Hole("ui.queue.mode"),
                "tafel-zeile", TafelTextLinks, TafelZeileOben, 360, 32);
            if (!_warteGegenKi || !_wartet) KommtNoch(art, "ui.soon.queueMode");
            _kopf.Add(art);

            // The clock label is kept in _uhr so TickeUhr can update its text without a redraw.
            _uhr = Schrift(UhrText(), "tafel-uhr",
                TafelUhrLinks, TafelPlatteOben + 2, TafelUhrBreite,
                TafelPlatteHoehe - 6);
            _kopf.Add(_uhr);
            var mittel = Schrift(Texte.Hole("ui.queue.average", "00:45"), "tafel-mittel",
                TafelMittelLinks, TafelPlatteOben + 4, 180, TafelPlatteHoehe - 10);
            KommtNoch(mittel, "ui.soon.avgWait");
            _kopf.Add(mittel);

            var knopf = new Button(BrichSucheAb) { text = Texte.Hole("ui.cancel") };
            knopf.AddToClassList("plattenknopf");
            knopf.AddToClassList("tafel-knopf");
            Setze(knopf, TafelKnopfLinks, TafelPlatteOben, TafelKnopfBreite, TafelKnopfHoehe);
            // The cancel button is enabled only while _wartet is set. StarteSuche redraws the
            // header after setting it.
            knopf.SetEnabled(_wartet);
            _kopf.Add(knopf);

            var region = Schrift(Texte.Hole("ui.region"), "tafel-region",
                TafelRegionLinks, TafelPlatteOben, TafelRegionBreite, TafelKnopfHoehe);
            KommtNoch(region, "ui.soon.region");
            _kopf.Add(region);

            // The message spans the artwork's x range from 100 to 1594, converted to header
            // coordinates.
            _wartemeldung = Schrift(string.Empty, "tafel-meldung",
                TafelX(100), 226, TafelX(1594) - TafelX(100), 24);
            _kopf.Add(_wartemeldung);
        }

        /// <summary>Sekunden in der Warteschlange; -1, solange niemand auf eine Partie wartet.</summary>
        int Wartesekunden => SucheLaeuft
            ? Mathf.Max(0, Mathf.FloorToInt(Time.realtimeSinceStartup - _warteBeginn))
            : -1;

        string UhrText()
        {
            int sekunden = Wartesekunden;
            // Shows minutes and seconds padded to two digits; for example, 125 seconds gives
            // "02:05". A negative value shows the dash placeholder.
            return sekunden < 0 ? "—:—" : $"{sekunden / 60:00}:{sekunden % 60:00}";
        }

        void TickeUhr()
        {
            int sekunden = Wartesekunden;
            // Labels change only when the whole-second value changes, so repeated calls within one
            // second do nothing.
            if (sekunden == _gezeigteSekunden) return;
            _gezeigteSekunden = sekunden;
            string text = UhrText();
            if (_uhr != null) _uhr.text = text;
            // The header clock and the banner clock get the same text; either may be missing.
            if (_bannerUhr != null) _bannerUhr.text = text;
        }

        void StarteSuche(bool gegenKi)
        {
            if (_wartet) return;
            // At least one deck must pass IstSpielbar. With no decks at all the message says so,
            // and otherwise it reports that none is playable.
            if (!_decks.Any(IstSpielbar))
            {
                MeldeSuche(_decks.Count == 0 ? "ui.noDecksYet" : "ui.notPlayable");
                return;
            }

            _warteGegenKi = gegenKi;
            // The start time is taken from realtimeSinceStartup before connecting, so connection
            // time counts toward the clock once queueing is confirmed.
            _warteBeginn = Time.realtimeSinceStartup;
            _uebergeben = false;
            _wartet = true;
            // The queue request is placed as the pending action. The header and page are then
            // redrawn so they reflect _wartet.
            StelleVerbindungSicher(NachAnmeldung.Anstellen);
            ZeichneKopf();
            ZeichneSeite();
        }

        /// <summary>
        /// The clock runs only while all three hold. While _wartet is set but _inWarteschlange is
        /// not yet, or after an opponent is found, the clock shows the placeholder.
        /// </summary>
        bool SucheLaeuft => _wartet && _inWarteschlange && !_gegnerGefunden;
    }
}
