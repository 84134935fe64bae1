/*
 * Handles server messages for matchmaking, draws the left navigation rail, and runs the mailbox
 * overlay of the main menu. Each message from the connection goes through BeiNachricht, which sets
 * the waiting and queue flags and opens or redraws the join window. A "state" message hands the
 * live connection to the board scene before "Spielbrett" is loaded. The navigation and the mailbox
 * are both thrown away and rebuilt from fields on each redraw. The mailbox moves between the steps
 * of _postschritt, and its coroutines fetch data first and redraw only if the user is still on the
 * matching step.
 */
using System.Collections;
using Galsanix.Cards;
using Galsanix.Netzwerk;
using Galsanix.Protocol;
using Galsanix.Protocol.Messages;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;

namespace Galsanix.UI
{
    public sealed partial class Hauptmenue : MonoBehaviour
    {
        /// <summary>
        /// Acts only while a search is pending. It tells the server to leave the queue, clears both
        /// waiting flags and redraws header and page so the search view goes away. The connection
        /// itself stays open.
        /// </summary>
        private void BrichSucheAb()
        {
            if (!_wartet)
            {
                return;
            }

            // Without a connection there is nobody to tell, but the local flags below are reset
            // anyway.
            _verbindung?.VerlasseWarteschlange();
            LassWarteschlangeLos();
            ZeichneKopf();
            ZeichneSeite();
        }

        /// <summary>
        /// Dispatches on the message's Type string. A type not listed here matches no case and is
        /// ignored.
        /// </summary>
        private void BeiNachricht(ServerMessage nachricht)
        {
            switch (nachricht.Type)
            {
                case "authenticated":
                    FuehreAus();
                    break;
                case "queued":
                    _inWarteschlange = true;
                    // realtimeSinceStartup is not affected by Time.timeScale, so the start of the
                    // queue wait is kept in real seconds.
                    _warteBeginn = Time.realtimeSinceStartup;
                    ZeichneKopf();
                    break;
                case "matchFound":
                    Klaenge.Spiele(Klaenge.GegnerGefunden);
                    // Ein eben noch angezeigter Tisch steht nicht zugleich mehr zur Wahl.
                    _tischOffen = false;
                    _tischCode = null;
                    ZeigeBeitritt(nachricht.OpponentName);
                    ZeichneKopf();
                    break;
                case "deckAccepted":
                    // Left already (e.g. "edit deck"): the late answer does not bring the window back.
                    if (_gegnerGefunden) ZeichneBeitritt();
                    break;
                case "matchCancelled":
                    _inWarteschlange = false;
                    // When the server sends no error key, the fallback key
                    // "error.match.opponentLeft" is shown.
                    BeitrittAbgesagt(nachricht.Error ?? "error.match.opponentLeft");
                    break;
                case "state":
                    // The first game state means the match has begun; the message itself travels
                    // on to the board, see GehZumBrett.
                    GehZumBrett(nachricht);
                    break;
                case "tableCreated":
                    TischSteht(nachricht.Code);
                    break;
                case "tableClosed":
                    TischWeg(nachricht.Error);
                    break;
                case "invited":
                    ZeigeEinladung(nachricht.OpponentName, nachricht.Code);
                    break;
                case "friendsChanged":
                    FreundeHabenSichGeaendert();
                    break;
                case "messagesChanged":
                    PostHatSichGeaendert();
                    break;
                case "queueLeft":
                    _inWarteschlange = false;
                    LassWarteschlangeLos();
                    SchliesseBeitritt();
                    break;
                case "error":
                    // TischFehler gets the error first. Only when it returns false does the join
                    // window or the search handle it.
                    if (!TischFehler(nachricht.Error))
                    {
                        if (_gegnerGefunden)
                        {
                            // Der Gegner ist angenommen, der Server lehnt das Deck ab:
                            // die Meldung steht im Beitrittsfenster.
                            _deckGemeldet = false;
                            // The flag is reset before the redraw, so the window is built as if no
                            // deck had been reported yet.
                            ZeichneBeitritt();
                            // The label exists only if the join window created it, so the text is
                            // set only then.
                            if (_beitrittsMeldung != null)
                            {
                                _beitrittsMeldung.text = Texte.Hole(nachricht.Error ?? "error.network.serverError");
                            }
                        }
                        else
                        {
                            // With no opponent found yet, the error ends the search: flags
                            // cleared, menu redrawn, and the key shown in the waiting line.
                            LassWarteschlangeLos();
                            ZeichneKopf();
                            ZeichneSeite();
                            MeldeSuche(nachricht.Error ?? "error.network.serverError");
                        }
                    }

                    break;
            }
        }

        /// <summary>
        /// Handler for the connection's Getrennt event. The key is looked up in the text sheet and
        /// shown only after the connection is released and any join window is closed.
        /// </summary>
        private void BeiTrennung(string schluessel)
        {
            TrenneVerbindung();
            SchliesseBeitritt();
            MeldeSuche(schluessel);
        }

        private void GehZumBrett(ServerMessage ersterZustand)
        {
            // _uebergeben is set so that a later TrenneVerbindung returns early instead of
            // disposing a connection the board now owns.
            _wartet = false;
            _uebergeben = true;
            // Die Verbindung übersteht den Szenenwechsel: das Brett bekommt sie
            // samt dem ersten Zustand.
            _verbindung.Pausiert = true;
            _verbindung.LegeZurueck(ersterZustand);
            // The handlers are removed so the menu, which the scene load destroys, no longer
            // receives this connection's events.
            _verbindung.Nachricht -= BeiNachricht;
            _verbindung.Getrennt -= BeiTrennung;
            PartieVerbindung.Uebergeben = _verbindung;
            _verbindung = null;
            // Deck and AI choice from the search are passed across the scene change through static
            // fields of Spielbrett.
            Spielbrett.GewaehltesDeck = _warteDeck;
            Spielbrett.GegenKi = _warteGegenKi;
            SceneManager.LoadScene("Spielbrett");
        }

        /// <summary>
        /// Clears both flags together: _wartet for a search started here, and _inWarteschlange,
        /// which is set by the server's "queued".
        /// </summary>
        private void LassWarteschlangeLos()
        {
            _wartet = false;
            _inWarteschlange = false;
        }

        private void TrenneVerbindung()
        {
            LassWarteschlangeLos();
            // After a handover the board owns the connection, and a null connection has nothing to
            // release. The queue flags are cleared in both cases.
            if (_uebergeben || _verbindung == null)
            {
                return;
            }

            _verbindung.Nachricht -= BeiNachricht;
            _verbindung.Getrennt -= BeiTrennung;
            _verbindung.Dispose();
            // Nulling the field makes a second call return early.
            _verbindung = null;
        }

        // Die eigentliche Nachricht steht im Textblatt unter dem Schlüssel.
        private void MeldeSuche(string schluessel)
        {
            // If the waiting-message label has not been built, the message is dropped without any
            // error.
            if (_wartemeldung == null)
            {
                return;
            }

            _wartemeldung.text = Texte.Hole(schluessel);
        }

        // --- Die Navigation ----------------------------------------------------

        private void BaueNavigation()
        {
            // The rail spans from x 0 to 20 past NavKoerperRechts and the full stage height.
            // Ignore makes the empty container pass clicks through, while its children still
            // receive their own.
            _navigation = new VisualElement();
            Setze(_navigation, 0f, 0f, NavKoerperRechts + 20f, BuehneHoehe);
            _navigation.pickingMode = PickingMode.Ignore;
            _buehne.Add(_navigation);
        }

        private void ZeichneNavigation()
        {
            // Children are drawn in the order they are added: frame image, cover over the printed
            // marker, moving marker, points, then the footer on top.
            _navigation.Clear();
            _navigation.Add(Zierbild("navigations-rand", NavBildLinks, 0f, NavBildBreite, NavBildHoehe));
            DeckeAufgedruckteMarkeZu();
            SetzeMarkeAuf(_seite);
            for (var i = 0; i < NavPunkte.Length; i++)
            {
                _navigation.Add(NavPunkt(NavPunkte[i], i));
            }

            BaueNavigationsFuss();
        }

        // Die von der Vorlage mitgelieferte Menümarke sitzt fest auf dem Bild und
        // bewegt sich nie. Dieser Körper überdeckt sie.
        private void DeckeAufgedruckteMarkeZu()
        {
            var deckel = new VisualElement();
            deckel.AddToClassList("nav-deckel");
            deckel.pickingMode = PickingMode.Ignore;
            Setze(deckel, 0f, NavMarkeOben, NavKoerperRechts, NavMarkeHoehe);
            _navigation.Add(deckel);
        }

        private void SetzeMarkeAuf(Seite seite)
        {
            // nummer stays 0 if the page is not in NavPunkte, so the marker then sits at the first
            // point. If a page appears twice, the later index wins.
            var nummer = 0;
            for (var i=0;i<NavPunkte.Length;i++)
            {
                if (NavPunkte[i].Seite == seite)
                {
                    nummer = i;
                }
            }

            // Example: for the third point (nummer 2) the centre is NavErsterPunktY + 2 *
            // NavPunktSchritt, the same formula NavPunkt uses, so marker and point line up.
            var mitte = NavErsterPunktY + nummer * NavPunktSchritt;

            var marke = new VisualElement();
            marke.AddToClassList("nav-marke");
            marke.pickingMode = PickingMode.Ignore;
            // The marker is centred vertically on the point: its top is mitte minus half of
            // NavMarkeHoehe.
            Setze(marke, NavBildLinks, mitte - NavMarkeHoehe / 2f, NavBildBreite, NavMarkeHoehe);
            _navigation.Add(marke);

            // Shifted up by NavMarkeOben, the frame image shows the same band inside the marker
            // that the cover hides. The printed marker graphic therefore appears at the selected
            // point.
            marke.Add(Zierbild("navigations-rand", 0f, -NavMarkeOben, NavBildBreite, NavBildHoehe));
        }

        /// <summary>
        /// Each point is placed with its top 36 above the computed centre. The click handler
        /// captures the tuple's page and switches to it through Wechsle.
        /// </summary>
        private VisualElement NavPunkt((string Bild, string Schluessel, Seite Seite) punkt, int nummer)
        {
            var mitte = NavErsterPunktY + nummer * NavPunktSchritt;
            var e = new VisualElement();
            e.AddToClassList("nav-punkt");
            if (punkt.Seite == _seite)
            {
                e.AddToClassList("nav-punkt--gewaehlt");
            }

            Setze(e, 0f, mitte - 36f, NavKoerperRechts, NavPunktHoehe);
            e.RegisterCallback<ClickEvent>(_ => Wechsle(punkt.Seite));

            e.Add(Ikon(punkt.Bild, 40f, 14f, NavIkonGroesse, NavIkonGroesse));
            e.Add(Schrift(Texte.Hole(punkt.Schluessel), "nav-text", NavTextLinks, 0f, 117.86246f, NavPunktHoehe));
            return e;
        }

        private void BaueNavigationsFuss()
        {
            _navigation.Add(Trennstrich(NavProfilUnten));
            var avatar = new VisualElement();
            avatar.AddToClassList("nav-avatar");
            // The avatar texture is loaded by name from Resources. If the texture is missing, the
            // element has no background but stays clickable.
            var bild = Resources.Load<Texture2D>("Brett/Meister/" + Sitzung.Avatar);
            if (bild != null)
            {
                avatar.style.backgroundImage = new StyleBackground(bild);
            }

            Setze(avatar, NavAvatarLinks, NavAvatarOben, NavAvatarGroesse, NavAvatarGroesse);
            avatar.tooltip = Texte.Hole("ui.chooseAvatar");
            avatar.RegisterCallback<ClickEvent>(_ => ZeigeAvatarwahl());
            _navigation.Add(avatar);
            _navigation.Add(Schrift(Spielername, "nav-name", NavNameLinks, NavNameOben, 129.86246f, 26f));
            // The level text is always built with the value 1, and both it and the bar get
            // KommtNoch with "ui.soon.level".
            var stufe = Schrift(Texte.Hole("ui.level", 1), "nav-stufe", NavNameLinks, NavStufeOben, 120f, 22f);
            KommtNoch(stufe, "ui.soon.level");
            _navigation.Add(stufe);
            var balken = new VisualElement();
            balken.AddToClassList("nav-balken");
            Setze(balken, NavNameLinks + 2f, NavBalkenOben, NavBalkenBreite, NavBalkenHoehe);
            KommtNoch(balken, "ui.soon.level");
            _navigation.Add(balken);

            var post = FussIkon("brief", 0, "ui.mail", ZeigePost);
            if (UngelesenePost > 0)
            {
                // The badge is capped at two characters: 3 unread shows "3", 12 shows "9+". With 0
                // unread no badge is added.
                var marke = new Label(UngelesenePost > 9 ? "9+" : UngelesenePost.ToString());
                marke.AddToClassList("nav-postmarke");
                marke.pickingMode = PickingMode.Ignore;
                Setze(marke, 18f, -6f, 22f, 20f);
                post.Add(marke);
            }

            _navigation.Add(post);
            _navigation.Add(FussIkon("freunde", 1, "ui.friends", ZeigeFreunde));
            _navigation.Add(FussIkon("zahnrad", 2, "ui.settings", ZeigeEinstellungen));
        }

        private static VisualElement Trennstrich(float oben)
        {
            var strich = new VisualElement();
            strich.AddToClassList("nav-trenner");
            strich.pickingMode = PickingMode.Ignore;
            Setze(strich, 30f, oben, NavKoerperRechts - 60f, 1f);
            return strich;
        }

        private VisualElement FussIkon(string grafik, int platz, string schluessel, System.Action tat)
        {
            var ikon = new VisualElement();
            ikon.AddToClassList("nav-fussikon");
            ikon.tooltip = Texte.Hole(schluessel);
            // platz indexes NavFussIkonX, so it must be a valid index. The three calls below use
            // 0, 1 and 2.
            Setze(ikon, NavFussIkonX[platz] - 16f, 990.4036f, NavFussIkonGroesse, NavFussIkonGroesse);
            var bild = Resources.Load<Texture2D>("Menue/" + grafik);
            if (bild != null)
            {
                ikon.style.backgroundImage = new StyleBackground(bild);
            }

            // With a null action the icon keeps its tooltip but reacts to no click.
            if (tat != null)
            {
                ikon.RegisterCallback<ClickEvent>(_ => tat());
            }

            return ikon;
        }

        // --- Am Briefkasten ----------------------------------------------------

        private void ZeigePost()
        {
            // Resets to the overview from the top. The old list reference is dropped so
            // ZeichnePost does not carry over a stale scroll offset. Cached mail, or a loading
            // hint, is drawn first, and then a fresh copy is fetched without a sound.
            _postschritt = Postschritt.Uebersicht;
            _postPartner = 0;
            _postStand = Vector2.zero;
            _postListe = null;
            _postOffen = true;
            _postLaeuft = false;
            ZeichnePost();
            StartCoroutine(HolePostNach(klingeln: false));
        }

        private void SchreibeAn(string anzeigename)
        {
            // Opens the compose step directly and clears any pending confirmation and any earlier
            // recipient check.
            _postschritt = Postschritt.Neu;
            _postOffen = true;
            _postLaeuft = false;
            _postRueckfrage = null;
            _postEmpfaenger = null;
            _postEmpfaengerFehler = null;
            _postGeprueft = null;
            ZeichnePost();
            // If the compose step built no recipient field, there is nothing to prefill.
            if (_postAn == null)
            {
                return;
            }

            _postAn.value = anzeigename;
            PruefeEmpfaenger();
            // Focus is deferred by 50 ms through the element's scheduler instead of being set at
            // once.
            _postBetreff?.schedule.Execute(() => _postBetreff.Focus()).StartingIn(50);
        }

        private void SchliessePost()
        {
            _postOffen = false;
            SchliesseUeberlagerung();
            // The navigation is redrawn so the unread badge matches the current cached mailbox.
            ZeichneNavigation();
        }

        /// <summary>
        /// Waits for the ServerApi callback. On a null or failed answer the old _postfach is kept
        /// and nothing is redrawn.
        /// </summary>
        private IEnumerator HolePostNach(bool klingeln)
        {
            ApiErgebnis<PostfachAntwort> antwort = null;
            yield return ServerApi.HolePostfach(Sitzung.Token, a => antwort = a);
            if (antwort == null || !antwort.Erfolg)
            {
                yield break;
            }

            _postfach = antwort.Daten;
            MerkePost(antwort.Daten, klingeln: klingeln);
            ZeichneNavigation();
            // Only the overview is redrawn, so an open thread or a message being written is not
            // replaced by the refresh.
            if (_postOffen && _postschritt == Postschritt.Uebersicht)
            {
                ZeichnePost();
            }
        }

        // Das Klingeln nur für einen NEUEN Brief.
        private void MerkePost(PostfachAntwort daten, bool klingeln)
        {
            // _bekanntePost below 0 means no count is known yet. With klingeln set: known 2 and
            // now 3 plays the sound, while known 3 and now 3 stays silent. The count is stored
            // either way, so later pushes compare against it.
            var ungelesen = daten != null ? daten.Ungelesen : 0;
            if (klingeln && ungelesen > 0)
            {
                if (_bekanntePost < 0 || ungelesen > _bekanntePost)
                {
                    Klaenge.Spiele("add-freund");
                }
            }

            _bekanntePost = ungelesen;
        }

        private void PostHatSichGeaendert()
        {
            StartCoroutine(HolePostNach(klingeln: true));
        }

        private int UngelesenePost => _postfach?.Ungelesen ?? 0;

        private void ZeichnePost()
        {
            if (!_postOffen)
            {
                return;
            }

            // The whole overlay is rebuilt below, so the list's scroll position is saved first and
            // restored in BaueUebersicht.
            if (_postListe != null)
            {
                _postStand = _postListe.scrollOffset;
            }

            OeffneUeberlagerung();
            var abdunkler = new VisualElement();
            abdunkler.pickingMode = PickingMode.Ignore;
            Setze(abdunkler, 0f, 0f, BuehneBreite, BuehneHoehe);
            _inhalt.Add(abdunkler);
            abdunkler.Add(Bauteile.Bild("fensterrahmen", PostLinks, PostOben, PostBreite, PostHoehe));
            var fenster = new VisualElement();
            fenster.AddToClassList("codefenster");
            Setze(fenster, PostLinks, PostOben, PostBreite, PostHoehe);
            _inhalt.Add(fenster);
            fenster.Add(Schrift(
                Texte.Hole(_postschritt == Postschritt.Neu ? "ui.mail.new" : "ui.mail"), "beitritt-titel", 0f, PostTitelOben,
                PostBreite, 44f));
            var schliessen = new Button(SchliessePost) { text = "✕" };
            schliessen.AddToClassList("fenster-schliessen");
            Setze(schliessen, 902f, 30f, 40f, 40f);
            fenster.Add(schliessen);
            // The back button appears only in the thread and compose steps.
            if (_postschritt != Postschritt.Uebersicht)
            {
                var zurueck = new Button(ZurueckZurPost) { text = "← " + Texte.Hole("ui.back") };
                zurueck.AddToClassList("freunde-knopf");
                Setze(zurueck, PostRand, 30f, 128f, 36f);
                fenster.Add(zurueck);
            }

            fenster.Add(Bauteile.Bild("zierlinie", 40f, PostLinieOben, SeiteRahmenBreiteSichtbar, 4f));
            // The message label is recreated on each draw, so any text it held before is lost on
            // redraw.
            _postMeldung = Schrift(string.Empty, "seiten-meldung", PostRand, 596f, PostInhaltBreite, 24f);
            fenster.Add(_postMeldung);
            switch (_postschritt)
            {
                case Postschritt.Uebersicht:
                    BaueUebersicht(fenster);
                    break;
                case Postschritt.Verlauf:
                    BaueVerlauf(fenster);
                    break;
                case Postschritt.Neu:
                    BaueNeueNachricht(fenster);
                    break;
            }
        }

        private void ZurueckZurPost()
        {
            _postschritt = Postschritt.Uebersicht;
            _postPartner = 0;
            _postStand = Vector2.zero;
            _postListe = null;
            ZeichnePost();
            StartCoroutine(HolePostNach(klingeln: false));
        }

        private void BaueUebersicht(VisualElement fenster)
        {
            // The list shows three states: null mailbox gives a loading hint, an empty list gives
            // an empty hint, otherwise one row per conversation.
            _postListe = new ScrollView
            {
                horizontalScrollerVisibility = ScrollerVisibility.Hidden,
                verticalScrollerVisibility = ScrollerVisibility.Auto,
            };
            _postListe.AddToClassList("freunde-liste");
            Setze(_postListe, PostRand, PostListeOben, PostInhaltBreite, BeiSpalteHoehe);
            fenster.Add(_postListe);
            if (_postfach == null)
            {
                _postListe.Add(Hinweiszeile(Texte.Hole("ui.loading")));
            }
            else if (_postfach.Unterhaltungen == null || _postfach.Unterhaltungen.Count == 0)
            {
                _postListe.Add(Hinweiszeile(Texte.Hole("ui.mail.empty")));
            }
            else
            {
                foreach (var u in _postfach.Unterhaltungen)
                {
                    _postListe.Add(Postzeile(u));
                }

                // The saved offset is applied through the scheduler rather than at once, after the
                // rows were just added.
                _postListe.schedule.Execute(() => _postListe.scrollOffset = _postStand);
            }

            BaueUebersichtFuss(fenster);
        }

        private VisualElement Postzeile(UnterhaltungAntwort u)
        {
            var zeile = new VisualElement();
            zeile.AddToClassList("freunde-zeile");
            zeile.AddToClassList("post-zeile");
            if (u.Ungelesen > 0)
            {
                zeile.AddToClassList("post-zeile--neu");
            }

            zeile.style.height = PostZeileHoehe;
            zeile.style.marginBottom = 8f;
            zeile.RegisterCallback<ClickEvent>(_ => OeffneVerlauf(u.KontoId));
            var bild = new VisualElement();
            bild.AddToClassList("freunde-bild");
            bild.pickingMode = PickingMode.Ignore;
            var meisterBild = Resources.Load<Texture2D>("Brett/Meister/" + u.Avatar);
            if (meisterBild != null)
            {
                bild.style.backgroundImage = new StyleBackground(meisterBild);
            }

            Setze(bild, 12f, 11f, PostBildGroesse, PostBildGroesse);
            zeile.Add(bild);
            const float texte = 696f;
            zeile.Add(Schrift(u.Anzeigename, "freunde-name", 72f, 10f, texte, 24f));
            // The subject is preferred and the preview is used when the subject is blank. Own
            // messages are wrapped in "ui.mail.fromMe" before being shortened to 58 through
            // Gekuerzt.
            var vorschau = string.IsNullOrWhiteSpace(u.Betreff) ? u.Vorschau : u.Betreff;
            if (u.VonMir)
            {
                vorschau = Texte.Hole("ui.mail.fromMe", vorschau);
            }

            zeile.Add(Schrift(Gekuerzt(vorschau, 58), "post-vorschau", 72f, 36f,
                texte, 22f));
            zeile.Add(Schrift(Zeitspanne(u.Zeitpunkt), "post-zeit", 776f, 10f, 110f, 22f));
            if (u.Ungelesen > 0)
            {
                var marke = new Label(Texte.Hole("ui.mail.badge"));
                marke.AddToClassList("post-marke");
                marke.pickingMode = PickingMode.Ignore;
                Setze(marke, 834f, 38f, 52f, 22f);
                zeile.Add(marke);
            }

            return zeile;
        }

        private void BaueUebersichtFuss(VisualElement fenster)
        {
            fenster.Add(Bauteile.Bild("zierlinie", 40f, 612f, SeiteRahmenBreiteSichtbar, 4f));
            // A pending confirmation replaces the normal footer buttons completely.
            if (_postRueckfrage is { } rueckfrage)
            {
                BaueRueckfrage(fenster, rueckfrage);
                return;
            }

            // hatPost is true only for a loaded mailbox with at least one conversation. Otherwise
            // both buttons get no action and are disabled.
            var hatPost = _postfach?.Unterhaltungen is { Count: > 0 };
            var gelesen = Bauteile.Knopf(Texte.Hole("ui.mail.markAllRead"),
                                         hatPost ? AllesGelesen : null,
                                         PostRand, PostFussOben, 250f, Bauteile.Knopfart.Leer);
            if (!hatPost)
            {
                gelesen.SetEnabled(false);
            }

            fenster.Add(gelesen);
            var loeschen = Bauteile.Knopf(Texte.Hole("ui.mail.deleteAll"),
                                          hatPost
                                              ? () => FrageNach(Texte.Hole("ui.mail.deleteAllAsk"), AllesLoeschen)
                                              : null,
                                          302f, PostFussOben, 220f, Bauteile.Knopfart.Leer);
            if (!hatPost)
            {
                loeschen.SetEnabled(false);
            }

            loeschen.AddToClassList("deck-knopf--warnung");
            fenster.Add(loeschen);
            fenster.Add(Bauteile.Knopf(Texte.Hole("ui.mail.new"), () =>
            {
                _postschritt = Postschritt.Neu;
                _postEmpfaenger = null;
                _postEmpfaengerFehler = null;
                _postGeprueft = null;
                ZeichnePost();
            }, 704f, PostFussOben, 240f, Bauteile.Knopfart.Voll));
        }

        /// <summary>
        /// Cancel clears the question and redraws. Yes clears _postRueckfrage before running the
        /// action, so a redraw done by the action shows the normal footer again.
        /// </summary>
        private void BaueRueckfrage(VisualElement fenster, (string Frage, System.Action Tat) frage)
        {
            fenster.Add(Schrift(frage.Frage, "beitritt-kopf", PostRand, 636f, 508f, 24f));
            fenster.Add(Bauteile.Knopf(Texte.Hole("ui.cancel"), () => { _postRueckfrage = null; ZeichnePost(); },
                                       544f, PostFussOben, 180f, Bauteile.Knopfart.Leer));
            var ja = Bauteile.Knopf(Texte.Hole("ui.yes"), () =>
            {
                var (_, tat) = frage;
                _postRueckfrage = null;
                tat();
            }, 744f, PostFussOben, 200f, Bauteile.Knopfart.Voll);
            ja.AddToClassList("deck-knopf--warnung");
            fenster.Add(ja);
        }

        // Bevor etwas unwiderruflich passiert, wird gefragt – kein Bestätigungs-
        // kasten, sondern die Zeile tauscht ihren Inhalt.
        private void FrageNach(string frage, System.Action tat)
        {
            // The question is drawn only in the overview footer, so a thread view switches back to
            // the overview to show it.
            _postRueckfrage = (frage, tat);
            if (_postschritt == Postschritt.Verlauf)
            {
                _postschritt = Postschritt.Uebersicht;
            }

            ZeichnePost();
        }

        private void OeffneVerlauf(long kontoId)
        {
            _postPartner = kontoId;
            _postschritt = Postschritt.Verlauf;
            // The thread is cleared so the loading hint shows instead of the previous partner's
            // messages.
            _verlauf = null;
            _postStand = Vector2.zero;
            ZeichnePost();
            StartCoroutine(LadeVerlauf(kontoId));
        }

        private IEnumerator LadeVerlauf(long kontoId)
        {
            ApiErgebnis<VerlaufAntwort> antwort = null;
            yield return ServerApi.HoleVerlauf(Sitzung.Token, kontoId, a => antwort = a);
            // On a failed answer _verlauf keeps its value, which OeffneVerlauf set to null.
            if (antwort != null && antwort.Erfolg)
            {
                _verlauf = antwort.Daten;
            }

            // A late answer for another partner, a closed mailbox or a different step causes no
            // redraw. Otherwise the mailbox is refetched silently after the thread loads.
            if (_postOffen && _postschritt == Postschritt.Verlauf && _postPartner == kontoId)
            {
                ZeichnePost();
                StartCoroutine(HolePostNach(klingeln: false));
            }
        }

        private void BaueVerlauf(VisualElement fenster)
        {
            // The header is built only once thread data is there.
            if (_verlauf != null)
            {
                BaueVerlaufKopf(fenster);
            }

            _postListe = new ScrollView
            {
                horizontalScrollerVisibility = ScrollerVisibility.Hidden,
                verticalScrollerVisibility = ScrollerVisibility.Auto,
            };
            _postListe.AddToClassList("freunde-liste");
            // The thread list is 418 high instead of BeiSpalteHoehe and leaves room below for the
            // reply line.
            Setze(_postListe, PostRand, PostListeOben, PostInhaltBreite, 418f);
            fenster.Add(_postListe);
            if (_verlauf == null)
            {
                _postListe.Add(Hinweiszeile(Texte.Hole("ui.loading")));
                // While loading, the early return also leaves out the reply line.
                return;
            }

            if (_verlauf.Nachrichten == null || _verlauf.Nachrichten.Count == 0)
            {
                _postListe.Add(Hinweiszeile(Texte.Hole("ui.mail.emptyThread")));
            }
            else
            {
                foreach (var n in _verlauf.Nachrichten)
                {
                    _postListe.Add(Sprechblase(n));
                }

                // float.MaxValue as the vertical offset scrolls to the end of the list after the
                // messages are added.
                _postListe.schedule.Execute(() => _postListe.scrollOffset = new Vector2(0f, float.MaxValue));
            }

            BaueAntwortzeile(fenster);
        }
    }
}
