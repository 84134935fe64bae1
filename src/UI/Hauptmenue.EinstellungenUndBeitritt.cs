/*
 * Builds two overlays of the main menu and the deck column of its play page. The settings overlay
 * writes each control's change straight into Sitzung, Einstellungen or Screen. The join overlay
 * opens when ZeigeBeitritt reports a found opponent and preselects a deck. It is rebuilt whole by
 * ZeichneBeitritt whenever its state changes, while TickeBeitritt only rewrites the countdown
 * label between rebuilds. MeldeDeck, BrichBeitrittAb and BeitrittAbgesagt end it through the flags
 * _gegnerGefunden and _deckGemeldet, which the rest of the class reads to redraw the header and
 * page.
 */
using System.Collections.Generic;
using System.Linq;
using Galsanix.Cards;
using Galsanix.Netzwerk;
using UnityEngine;
using UnityEngine.UIElements;

namespace Galsanix.UI
{
    public sealed partial class Hauptmenue : MonoBehaviour
    {
        private void ZeigeEinstellungen()
        {
            // Every control below is built from the current stored values each time this runs, so
            // reopening the panel always shows the live state.
            OeffneUeberlagerung();
            VisualElement fenster = new VisualElement();
            fenster.AddToClassList("einstellungen");
            _inhalt.Add(fenster);

            Label titel = new Label(Texte.Hole("ui.settings"));
            titel.AddToClassList("einstellungen-titel");
            fenster.Add(titel);

            // Sprache: lädt die Texte neu und zeichnet alles neu.
            DropdownField sprache = new DropdownField(Texte.Hole("ui.language"), new List<string> { "Deutsch", "English" },
                Sitzung.Sprache == "en" ? 1 : 0);
            sprache.AddToClassList("zeile");
            sprache.RegisterValueChangedCallback((e) =>
            {
                // After the text catalog is reloaded, the overlay is torn down, the whole menu is
                // redrawn in the new language, and this panel is reopened so the user stays in
                // settings.
                Sitzung.Sprache = e.newValue == "English" ? "en" : "de";
                _texte = BundledCards.Catalog(Sitzung.Sprache);
                SchliesseUeberlagerung();
                ZeichneAlles();
                ZeigeEinstellungen();
            });
            fenster.Add(sprache);

            // Lautstärke von Musik und Effekten.
            Slider musik = new Slider(Texte.Hole("ui.musicVolume"), 0f, 1f);
            musik.value = Einstellungen.MusikLautstaerke;
            musik.showInputField = true;
            musik.AddToClassList("zeile");
            musik.RegisterValueChangedCallback((e) => Einstellungen.MusikLautstaerke = e.newValue);
            fenster.Add(musik);

            Slider effekte = new Slider(Texte.Hole("ui.effectsVolume"), 0f, 1f);
            effekte.value = Einstellungen.EffektLautstaerke;
            effekte.showInputField = true;
            effekte.AddToClassList("zeile");
            effekte.RegisterValueChangedCallback((e) => Einstellungen.EffektLautstaerke = e.newValue);
            fenster.Add(effekte);

            // Läuft weiter, wenn das Fenster nicht im Vordergrund ist.
            Toggle hinter = new Toggle(Texte.Hole("ui.runInBackground"));
            hinter.value = Einstellungen.ImHintergrundWeiterlaufen;
            hinter.AddToClassList("zeile");
            hinter.RegisterValueChangedCallback((e) => Einstellungen.ImHintergrundWeiterlaufen = e.newValue);
            fenster.Add(hinter);

            Toggle vollbild = new Toggle(Texte.Hole("ui.fullscreen"));
            // Reads the live fullscreen state from Screen rather than a stored setting, so the
            // toggle matches the window even if it was changed elsewhere.
            vollbild.value = Screen.fullScreen;
            vollbild.AddToClassList("zeile");
            vollbild.RegisterValueChangedCallback((e) => Screen.fullScreen = e.newValue);
            fenster.Add(vollbild);

            // Schalter für die Hinweise am Bildschirm.
            Toggle schimmer = new Toggle(Texte.Hole("ui.glowHints"));
            schimmer.value = Einstellungen.SchimmerAn;
            schimmer.AddToClassList("zeile");
            schimmer.RegisterValueChangedCallback((e) => Einstellungen.SchimmerAn = e.newValue);
            fenster.Add(schimmer);

            Toggle ticker = new Toggle(Texte.Hole("ui.historyTicker"));
            ticker.value = Einstellungen.TickerAn;
            ticker.AddToClassList("zeile");
            ticker.RegisterValueChangedCallback((e) => Einstellungen.TickerAn = e.newValue);
            fenster.Add(ticker);

            Toggle banner = new Toggle(Texte.Hole("ui.turnBanner"));
            banner.value = Einstellungen.ZugBannerAn;
            banner.AddToClassList("zeile");
            banner.RegisterValueChangedCallback((e) => Einstellungen.ZugBannerAn = e.newValue);
            fenster.Add(banner);

            // Server-Adresse: zur Laufzeit umstellbar.
            TextField server = new TextField(Texte.Hole("ui.server"));
            server.value = Sitzung.ServerAdresse;
            server.AddToClassList("zeile");
            // The address is stored only when the field loses focus, not on each keystroke, so a
            // half-typed address is never written to the session while the user is still typing.
            server.RegisterCallback<FocusOutEvent>((_) => Sitzung.ServerAdresse = server.value);
            fenster.Add(server);

            // Closing only removes the overlay; every setting above was already applied as it
            // changed, so there is nothing left to save here.
            Button schliessen = new Button(SchliesseUeberlagerung) { text = Texte.Hole("ui.close") };
            schliessen.AddToClassList("zierknopf");
            fenster.Add(schliessen);
        }

        // ---------- Spielersuche ----------

        /// <summary>Wie viele Sekunden zum Einsteigen bleiben; -1, solange kein Gegner gefunden ist.</summary>
        private int Beitrittssekunden => _gegnerGefunden
            ? Mathf.Max(0, Mathf.CeilToInt(BeitrittsFrist - (Time.realtimeSinceStartup - _beitrittBeginn)))
            : -1;

        /// <summary>Lässt die Zeit ablaufen und legt die Ziffer nur aus, wenn sie sich
        /// geändert hat — sonst geht sie in jedem Bild durch den Layout-Lauf.</summary>
        private void TickeBeitritt()
        {
            // Called repeatedly while the overlay is open; comparing with the last shown value
            // limits text writes to once per whole-second change.
            int sekunden = Beitrittssekunden;
            if (sekunden == _gezeigteRestzeit)
            {
                return;
            }
            // The value is cached before the null and negative check, so a -1 while no opponent is
            // found is remembered and not rechecked until a real count appears.
            _gezeigteRestzeit = sekunden;
            if (_beitrittsUhr == null || sekunden < 0)
            {
                return;
            }
            _beitrittsUhr.text = Texte.Hole("ui.joinCountdown", sekunden);
            // The urgent style switches on at 10 seconds or fewer and off again if a rebuild shows
            // a larger value.
            _beitrittsUhr.EnableInClassList("gegner-klein--eilig", sekunden <= 10);
        }

        /// <summary>Sobald ein Gegner gefunden ist, erscheint die Möglichkeit, einzusteigen.</summary>
        private void ZeigeBeitritt(string gegner)
        {
            // Starts the join deadline from now and clears any earlier deck report, so each found
            // opponent gets a fresh window.
            _gegnerGefunden = true;
            // A null or empty opponent name falls back to the generic localized label.
            _gegnerName = string.IsNullOrEmpty(gegner) ? Texte.Hole("ui.opponent") : gegner;
            _deckGemeldet = false;
            _beitrittBeginn = Time.realtimeSinceStartup;
            // Resetting the cache to -1 makes the next tick write the countdown even if the
            // seconds match what an earlier match showed.
            _gezeigteRestzeit = -1;

            // Vorausgewählt wird das zuletzt gewählte Deck — sonst ein spielbares.
            List<DeckAntwort> spielbar = _decks.Where(IstSpielbar).ToList();
            // Preselection order: the last chosen deck if it is still playable, otherwise the
            // first playable deck, otherwise null, which leaves the join button disabled.
            _beitrittsDeck = spielbar.Any(d => d.Id == _gewaehltesDeck)
                ? _gewaehltesDeck
                : spielbar.FirstOrDefault()?.Id;
            ZeichneBeitritt();
        }

        /// <summary>Räumt die Möglichkeit zum Einsteigen weg.</summary>
        private void SchliesseBeitritt()
        {
            // Clears both flags before redrawing, so the header and page see that no join is
            // pending.
            _gegnerGefunden = false;
            _deckGemeldet = false;
            SchliesseUeberlagerung();
            ZeichneKopf();
            ZeichneSeite();
        }

        /// <summary>Wählen, mit welchem Deck es losgeht.</summary>
        private void ZeichneBeitritt()
        {
            // Each call rebuilds the whole overlay from current fields; it is used again after a
            // row click and after MeldeDeck, so the selection highlight, the locked rows and the
            // button states always reflect the latest state.
            OeffneUeberlagerung();

            // Eine eigene Buehne für den Rahmen.
            VisualElement buehne = new VisualElement();
            // The stage spans the full stage size, so it must ignore picking or it would swallow
            // clicks meant for the window added after it.
            buehne.pickingMode = PickingMode.Ignore;
            Setze(buehne, 0f, 0f, BuehneBreite, BuehneHoehe);
            _inhalt.Add(buehne);

            // Die Bühne selbst fängt keine Klicks ab.
            buehne.Add(Zierbild("fensterrahmen", 504.9231f, 181.00354f, RahmenBreite, RahmenHoehe));

            VisualElement fenster = new VisualElement();
            fenster.AddToClassList("beitritt");
            Setze(fenster, FensterLinks, FensterOben, FensterBreite, FensterHoehe);

            // The window is added to _inhalt after the stage, so it draws above the frame image.
            _inhalt.Add(fenster);

            fenster.Add(Schrift(Texte.Hole("ui.joinTitle"), "beitritt-titel", 0f, BeiTitelOben, FensterBreite, 44f));
            fenster.Add(Schrift(Texte.Hole("ui.joinHint"), "beitritt-unter", 0f, BeiUntertitelOben, FensterBreite, 26f));

            fenster.Add(Zierbild("zierlinie", 60f, BeiLinieOben, 760f, BeiLinieHoehe));

            // The list, opponent box and footer are built in this order; the footer reads
            // _beitrittsDeck, which row clicks update before rebuilding.
            BaueBeitrittsliste(fenster);
            BaueGegnerkasten(fenster);
            BaueBeitrittsfuss(fenster);
        }

        private void BaueBeitrittsliste(VisualElement fenster)
        {
            fenster.Add(Schrift(Texte.Hole("ui.yourDecks"), "beitritt-kopf", 40f,
                BeiKopfOben, BeiListeBreite, 22f));

            ScrollView liste = new ScrollView
            {
                horizontalScrollerVisibility = ScrollerVisibility.Hidden,
                verticalScrollerVisibility = ScrollerVisibility.Auto
            };
            liste.AddToClassList("deckliste");
            Setze(liste, BeiListeLinks, BeiSpalteOben, BeiListeBreite, BeiSpalteHoehe);
            fenster.Add(liste);

            // Only playable decks are offered here, unlike the deck column, which lists all decks.
            List<DeckAntwort> spielbar = _decks.Where(IstSpielbar).ToList();
            if (spielbar.Count == 0)
            {
                // Unterschieden: gar keine Decks, oder keines davon spielbar.
                Label leer = new Label(Texte.Hole(_decks.Count == 0 ? "ui.noDecksYet" : "ui.notPlayable"));
                leer.AddToClassList("leerhinweis");
                liste.Add(leer);
                return;
            }
            foreach (DeckAntwort deck in spielbar)
            {
                liste.Add(BeitrittsZeile(deck));
            }
        }

        private VisualElement BeitrittsZeile(DeckAntwort deck)
        {
            VisualElement zeile = new VisualElement();
            zeile.AddToClassList("deck-karte");
            // The highlight follows the deck chosen for joining, which can differ from the deck
            // selected on the main page.
            if (deck.Id == _beitrittsDeck)
            {
                zeile.AddToClassList("deck-karte--gewaehlt");
            }
            zeile.style.height = BeiZeileHoehe;
            zeile.style.marginBottom = 8f;
            // Once a deck has been reported, rows get no click handler, so the choice is locked
            // for the rest of this join.
            if (!_deckGemeldet)
            {
                zeile.RegisterCallback<ClickEvent>((_) =>
                {
                    _beitrittsDeck = deck.Id;
                    ZeichneBeitritt();
                });
            }

            // Portrait des Meisters links, Titel rechts.
            VisualElement portraet = new VisualElement();
            portraet.AddToClassList("deck-portraet");
            Setze(portraet, 2f, 2f, 112f, NavAvatarGroesse);
            // The portrait is looked up by master id under Resources; when no texture is found the
            // portrait keeps its styled background only.
            Texture2D chipBild = Resources.Load<Texture2D>("Brett/Meister/" + deck.MeisterId);
            if (chipBild != null)
            {
                portraet.style.backgroundImage = new StyleBackground(chipBild);
            }
            zeile.Add(portraet);
            zeile.Add(Schrift(deck.Name, "deck-titel", 126f, 6f, 190f, 28f));

            // With no missing cards the row shows the standard label; otherwise it shows the count
            // and adds the warning style.
            int fehlend = FehlendeKarten(deck.MeisterId, deck.KartenIds);
            zeile.Add(Schrift(fehlend == 0 ? Texte.Hole("ui.standard") : Texte.Hole("ui.missingCards", fehlend),
                fehlend == 0 ? "deck-unter" : "deck-unter deck-unter--warnung", 126f,
                34f, 190f, 24f));

            // Rune dots appear only when the master is found in the card catalog and is a rune
            // master; other masters get a row without dots.
            if (_karten.TryGet(deck.MeisterId, out CardDefinition meister) && meister is RuneMasterDefinition rm)
            {
                zeile.Add(RunenPunkt(rm.FirstRune, 322f, 22f));
                zeile.Add(RunenPunkt(rm.SecondRune, 350f, 22f));
            }
            return zeile;
        }

        private void BaueGegnerkasten(VisualElement fenster)
        {
            fenster.Add(Schrift(Texte.Hole("ui.opponentFound"), "beitritt-kopf beitritt-kopf--mittig",
                BeiGegnerLinks, BeiKopfOben, BeiGegnerBreite, 22f));

            VisualElement kasten = new VisualElement();
            kasten.AddToClassList("gegnerkasten");
            Setze(kasten, BeiGegnerLinks, BeiSpalteOben, BeiGegnerBreite, BeiSpalteHoehe);
            fenster.Add(kasten);

            kasten.Add(Ikon("ikon-schwerter", 123f, 28f, 104f, 104f));
            kasten.Add(Schrift(_gegnerName, "gegner-name", 12f, 148f, 326f,
                38f));
            // The mode line depends on _warteGegenKi, so a practice queue against the AI is
            // labelled differently from the normal mode.
            kasten.Add(Schrift(_warteGegenKi ? Texte.Hole("ui.queue.practice") : Texte.Hole("ui.queue.mode"), "gegner-modus",
                12f, 190f, 326f, 28f));

            // Region und Ping stehen noch fest.
            Label ping = Schrift(Texte.Hole("ui.regionLabel") + " " + Texte.Hole("ui.region") + "   ·   " +
                                 Texte.Hole("ui.ping", 28), "gegner-klein",
                12f, 222f, 326f, 24f);
            // The region and ping line is built with a constant ping of 28 and passed to KommtNoch
            // with a coming-soon key.
            KommtNoch(ping, "ui.soon.region");
            kasten.Add(ping);

            VisualElement zierstrich = new VisualElement();
            zierstrich.AddToClassList("zierstrich");
            zierstrich.pickingMode = PickingMode.Ignore;
            Setze(zierstrich, 30f, 262f, 290f, 1f);
            kasten.Add(zierstrich);

            // After reporting, the status text switches to waiting for the opponent's deck,
            // because the overlay is rebuilt by MeldeDeck.
            kasten.Add(Schrift(_deckGemeldet ? Texte.Hole("ui.waitingForOpponentDeck") : Texte.Hole("ui.matchPreparing"),
                "gegner-klein", 12f, 280f, 326f, 26f));
            kasten.Add(Ikon("ikon-sanduhr", 139f, 314f, 72f, 72f));
            // The label is kept in a field so TickeBeitritt can update it between rebuilds; each
            // rebuild replaces the reference with the new label.
            _beitrittsUhr = Schrift(Texte.Hole("ui.joinCountdown", Beitrittssekunden), "gegner-uhr",
                12f, 394f, 326f, 28f);
            kasten.Add(_beitrittsUhr);
        }

        private void BaueBeitrittsfuss(VisualElement fenster)
        {
            long? id = _beitrittsDeck;
            // Looks the selected id up again in the current deck list, so a deck no longer present
            // yields null.
            DeckAntwort deck = id.HasValue ? _decks.FirstOrDefault(d => d.Id == id.Value) : null;
            bool spielbar = IstSpielbar(deck);

            Button abbrechen = Knopf(Texte.Hole("ui.cancel"), BrichBeitrittAb,
                BeiAbbrechenLinks, BeiKnopfOben, BeiAbbrechenBreite, "knopf-import",
                KnopfHoehe);
            fenster.Add(abbrechen);

            Button gehts = Knopf(Texte.Hole("ui.joinMatch"), MeldeDeck,
                BeiBeitretenLinks, BeiKnopfOben, BeiBeitretenBreite, "knopf-breit",
                KnopfHoehe);
            gehts.AddToClassList("beitreten");
            // Joining needs a playable selection and no earlier report; after MeldeDeck this
            // button stays disabled.
            gehts.SetEnabled(spielbar && !_deckGemeldet);
            fenster.Add(gehts);

            gehts.Add(Ikon("schwerter-klein", 26f, 16f, 30f, 30f));

            Label hinweis = Schrift(spielbar ? string.Empty : Texte.Hole("ui.notPlayable"), "seiten-meldung seiten-meldung--fehler",
                0f, 688f, FensterBreite, 26f);
            // Keeping the hint label in a field lets other code change the message without
            // rebuilding the overlay.
            _beitrittsMeldung = hinweis;
            fenster.Add(hinweis);

            // Dasselbe Deck im Deckbau öffnen — das bricht den Beitritt ab.
            Button zumBau = Knopf(Texte.Hole("ui.editDeck"), () =>
            {
                BrichBeitrittAb();
                if (deck != null)
                {
                    ZeigeDeckbau(deck);
                }
            }, 835f, 904f, BeiBearbeitenBreite, "knopf-import", KnopfHoehe);
            // With no selected deck the edit button is disabled.
            zumBau.SetEnabled(deck != null);

            // This button goes into _inhalt, not the window, so its coordinates count from the
            // content area rather than from the window.
            _inhalt.Add(zumBau);
        }

        /// <summary>Meldet das gewählte Deck an den Server.</summary>
        private void MeldeDeck()
        {
            // Guards against double reports from repeated clicks and against reporting with no
            // selection.
            if (_deckGemeldet || !_beitrittsDeck.HasValue)
            {
                return;
            }
            long deck = _beitrittsDeck.Value;
            _deckGemeldet = true;
            // The deck is stored as the waiting deck and as the main-page selection, so the deck
            // column highlights it after the join ends.
            _warteDeck = deck;
            _gewaehltesDeck = deck;
            // The flag and the rebuild happen even when there is no connection object, because the
            // call is skipped by the null-conditional.
            _verbindung?.WaehleDeck(deck);
            ZeichneBeitritt();
        }

        /// <summary>Steigt aus, bevor das Brett losgeht, und verlässt die Warteschlange.</summary>
        private void BrichBeitrittAb()
        {
            // The server is told first, then the local queue state is released, and only then is
            // the overlay removed and the page redrawn.
            _verbindung?.VerlasseWarteschlange();
            LassWarteschlangeLos();
            SchliesseBeitritt();
        }

        /// <summary>Der Gegner hat abgesagt, bevor das Brett da war.</summary>
        private void BeitrittAbgesagt(string grund)
        {
            // Resets the same state as SchliesseBeitritt without touching the queue, then shows
            // the given reason on the search display.
            _gegnerGefunden = false;
            _deckGemeldet = false;
            SchliesseUeberlagerung();
            ZeichneKopf();
            ZeichneSeite();
            MeldeSuche(grund);
        }

        private void BaueSpielen()
        {
            // Builds the deck column, the collection column and the player search, in that order,
            // onto the stage.
            BaueDeckspalte();
            BaueSammlungsspalte();
            BaueSpielersuche();
        }

        private void BaueDeckspalte()
        {
            AufBuehne(Zierbild("rahmengross", DeckRahmenLinks, DeckRahmenOben, DeckRahmenBreite, DeckRahmenHoehe));
            AufBuehne(Schrift(Texte.Hole("ui.decks"), "rahmen-titel", DeckLinks, DeckTitelOben, 260f, 34f));

            // Neuer Deckbau: ohne Auswahl öffnet er leer.
            VisualElement plus = new VisualElement();
            plus.AddToClassList("plusknopf");
            // The plus icon and the text button beside it both open an empty deck builder.
            Setze(plus, 649.741f, 263.8059f, 84.388176f, 84.388176f);
            Texture2D plusbild = Resources.Load<Texture2D>("Menue/plus-icon");
            if (plusbild != null)
            {
                plus.style.backgroundImage = new StyleBackground(plusbild);
            }
            plus.RegisterCallback<ClickEvent>((_) => ZeigeDeckbau(null));
            AufBuehne(plus);
            Button neu = new Button(() => ZeigeDeckbau(null)) { text = Texte.Hole("ui.newDeck") };
            neu.AddToClassList("textknopf");
            Setze(neu, 519.9351f, 294f, 140f, 24f);
            AufBuehne(neu);

            ScrollView liste = new ScrollView { horizontalScrollerVisibility = ScrollerVisibility.Hidden, verticalScrollerVisibility = ScrollerVisibility.Auto };
            liste.AddToClassList("deckliste");
            Setze(liste, DeckLinks, DeckListeOben, DeckBreite, DeckListeHoehe);
            AufBuehne(liste);

            if (_decks.Count == 0)
            {
                // An empty list shows a loading hint until _geladen is set, and only then says
                // that no decks exist yet.
                Label leer = new Label(Texte.Hole(_geladen ? "ui.noDecksYet" : "ui.loading"));
                leer.AddToClassList("leerhinweis");
                liste.Add(leer);
            }

            // All decks are listed here, playable or not; playability only matters in the join
            // overlay.
            foreach (DeckAntwort deck in _decks)
            {
                liste.Add(DeckZeile(deck));
            }

            AufBuehne(Strich(309.5877f, DeckFussStrichOben, 380.3474f));
            // The import button opens the code window for pasting a deck code.
            AufBuehne(Knopf(Texte.Hole("ui.importDeck"), ZeigeCodefenster, DeckKnopfLinks, DeckKnopfOben, DeckKnopfBreite, "knopf-import", KnopfHoehe));
        }

        /// <summary>
        /// Eine Deckzeile: Portrait, Name, fehlende Karten und Runen.
        /// Ein Klick wählt das Deck, ein zweiter öffnet es im Deckbau.
        /// </summary>
        private VisualElement DeckZeile(DeckAntwort deck)
        {
            VisualElement zeile = new VisualElement();
            zeile.AddToClassList("deck-karte");
            if (deck.Id == _gewaehltesDeck) zeile.AddToClassList("deck-karte--gewaehlt");
            zeile.style.height = DeckZeileHoehe;
            zeile.style.marginBottom = 15f;
            // Selecting a new deck redraws the page; only a click on the already selected deck
            // opens the builder.
            zeile.RegisterCallback<ClickEvent>((_) =>
            {
                // Ein zweiter Klick auf den gewählten Eintrag öffnet ihn zur Bearbeitung.
                if (_gewaehltesDeck == deck.Id) { ZeigeDeckbau(deck); return; }
                _gewaehltesDeck = deck.Id;
                ZeichneSeite();
            });

            // Portrait des Meisters links, Titel rechts.
            VisualElement portraet = new VisualElement();
            portraet.AddToClassList("deck-portraet");
            Setze(portraet, 2f, 2f, DeckPortraetBreite, DeckPortraetHoehe);
            Texture2D chipBild = Resources.Load<Texture2D>("Brett/Meister/" + deck.MeisterId);
            if (chipBild != null)
            {
                portraet.style.backgroundImage = new StyleBackground(chipBild);
            }
            zeile.Add(portraet);
            zeile.Add(Schrift(deck.Name, "deck-titel", 152f, 8f, 212.34741f, 32f));

            // Missing cards are computed from the master id and card ids the same way as in the
            // join rows.
            int fehlend = FehlendeKarten(deck.MeisterId, deck.KartenIds);
            zeile.Add(Schrift(fehlend == 0 ? Texte.Hole("ui.standard") : Texte.Hole("ui.missingCards", fehlend),
                fehlend == 0 ? "deck-unter" : "deck-unter deck-unter--warnung", 152f, 42f, 160f, 26f));

            if (_karten.TryGet(deck.MeisterId, out CardDefinition meister) && meister is RuneMasterDefinition rm)
            {
                zeile.Add(RunenPunkt(rm.FirstRune, DeckRuneLinks, DeckRuneOben));
                zeile.Add(RunenPunkt(rm.SecondRune, 339f, DeckRuneOben));
            }

            // The star is a constant label passed to KommtNoch with a favourite key.
            Label stern = Schrift("★", "deck-stern", DeckSternLinks, 24f, 32f, 32f);
            KommtNoch(stern, "ui.soon.favourite");
            zeile.Add(stern);

            return zeile;
        }
    }
}
