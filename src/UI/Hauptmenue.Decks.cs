using System;
using System.Collections;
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
        /// <summary>
        /// Baut rechts oben die Manakurve. Für jede Kosten von 1 bis 7 steht ein Balken, und
        /// darüber steht die Zahl der Karten. Der Anteil der Zauber ist im Balken abgesetzt. Nur
        /// Deckkarten zählen, und alles, was mehr kostet, fällt in die Sieben.
        /// </summary>
        private void BaueManakurve(float bereichRechts,
                                    IReadOnlyList<string> kartenIds)
        {
            // Both arrays are indexed by cost, so slot 0 stays unused and slots 1 to 7 hold the
            // bars.
            int[] anzahlJeKosten = new int[8];
            int[] zauberJeKosten = new int[8];
            foreach (string id in kartenIds)
            {
                // Card ids that are not found, and cards that are not deck cards, are skipped and
                // never reach the curve.
                if (_karten.TryGet(id, out CardDefinition karte) && karte is DeckCardDefinition deckKarte)
                {
                    // The clamp folds costs into the seven bars. A cost of 0 counts as 1, and a
                    // cost of 9 counts as 7.
                    int kosten = Mathf.Clamp(KartenSortierung(deckKarte), 1, 7);
                    anzahlJeKosten[kosten]++;
                    if (deckKarte is SpellDefinition)
                    {
                        zauberJeKosten[kosten]++;
                    }
                }
            }

            // The floor of 1 keeps the division below defined when no deck card was counted. In
            // that case every bar gets height 0.
            int hoechste = Mathf.Max(1, anzahlJeKosten.Max());
            // The curve is 224 wide and ends 16 to the left of the right edge of the area.
            float links = bereichRechts - DeckKurveRand - DeckKurveBreite;

            VisualElement kurve = new VisualElement();
            kurve.AddToClassList("manakurve");
            kurve.tooltip = Texte.Hole("ui.manaCurveHint");
            Setze(kurve, links, DeckKurveOben, DeckKurveBreite, DeckKurveHoehe);
            AufDeckflaeche(kurve);

            // Seven steps of 32 fill the 224 width exactly. Each bar leaves an 8 gap to the next
            // one.
            float schritt = 32f;
            float balkenBreite = schritt - 8f;
            float volleHoehe = 90f;
            for (int kosten = 1; kosten <= 7; kosten++)
            {
                float x = (kosten - 1) * schritt + 4f;
                // Bars scale against the fullest cost. With a peak of 6 cards, a cost holding 3
                // cards fills half of the full height.
                float anteil = (float)anzahlJeKosten[kosten] / hoechste;
                // A cost that holds at least one card gets a bar at least 4 high, so it stays
                // visible next to a tall peak. An empty cost stays at 0.
                float hoehe = Mathf.Max(anzahlJeKosten[kosten] > 0 ? 4f : 0f, anteil * volleHoehe);

                if (anzahlJeKosten[kosten] > 0)
                {
                    Label zahl = new Label(anzahlJeKosten[kosten].ToString());
                    zahl.AddToClassList("kurve-zahl");
                    zahl.pickingMode = PickingMode.Ignore;
                    // The count label ends exactly where the bar's top begins, so it sits directly
                    // above the bar. It is 8 wider than the bar so that two-digit numbers fit.
                    Setze(zahl, x - 4f, 20f + volleHoehe - hoehe - 20f, balkenBreite + 8f, 20f);
                    kurve.Add(zahl);
                }

                VisualElement balken = new VisualElement();
                balken.AddToClassList("kurve-balken");
                balken.pickingMode = PickingMode.Ignore;
                // Bars grow upward from a common baseline at 20 + volleHoehe.
                Setze(balken, x, 20f + volleHoehe - hoehe, balkenBreite, hoehe);
                kurve.Add(balken);

                // Die Zauber liegen als unterer Teil im Balken.
                if (zauberJeKosten[kosten] > 0)
                {
                    // The spell part takes the same share of the bar's height as spells take of
                    // the cost's cards. For example, a bar 60 high with 2 spells among 4 cards
                    // gets a 30 high spell part.
                    float zauberHoehe = hoehe * zauberJeKosten[kosten] / anzahlJeKosten[kosten];
                    VisualElement zauber = new VisualElement();
                    zauber.AddToClassList("kurve-balken--zauber");
                    zauber.pickingMode = PickingMode.Ignore;
                    // The position is relative to the bar, so the spell part is pinned to the
                    // bar's bottom.
                    Setze(zauber, 0f, hoehe - zauberHoehe, balkenBreite, zauberHoehe);
                    balken.Add(zauber);
                }

                Label achse = new Label(kosten.ToString());
                achse.AddToClassList("kurve-achse");
                achse.pickingMode = PickingMode.Ignore;
                // The axis numbers share one fixed row under all bars, whatever the bar heights
                // are.
                Setze(achse, x - 4f, 110f, balkenBreite + 8f, 22f);
                kurve.Add(achse);
            }
        }

        /// <summary>
        /// Baut oben rechts das Suchbanner. Es zeigt die laufende Zeit der Suche und einen Knopf
        /// zum Abbrechen. Läuft keine Suche, bleibt es weg.
        /// </summary>
        private void BaueSuchbanner(float bereichRechts)
        {
            // The reference is cleared first, so nothing keeps writing the time into a banner from
            // an earlier build when no search runs.
            _bannerUhr = null;
            if (!SucheLaeuft)
            {
                return;
            }

            // Links liegt die laufende Zeit, rechts der Abbruch.
            VisualElement banner = new VisualElement();
            banner.AddToClassList("suchbanner");
            Setze(banner, bereichRechts - SuchbannerBreite, SuchbannerOben, SuchbannerBreite, SuchbannerHoehe);
            AufDeckflaeche(banner);

            banner.Add(Ikon("ikon-sanduhr", 12f, 10f, 26f, 26f));
            // The clock label is kept in a field so that the running time can be refreshed without
            // rebuilding the banner.
            _bannerUhr = Schrift(UhrText(), "suchbanner-uhr", 48f, 0f, 84f, SuchbannerHoehe);
            banner.Add(_bannerUhr);

            Button knopf = new Button(BrichSucheAb) { text = Texte.Hole("ui.cancel") };
            knopf.AddToClassList("plattenknopf");
            knopf.AddToClassList("plattenknopf--klein");
            Setze(knopf, 154f, 6f, 134f, Gestaltung.KnopfhoeheKlein);
            banner.Add(knopf);
        }

        /// <summary>
        /// Gibt die Karten des Decks zurück, mehrfache mit ihrer Zahl. Sie sind nach Kosten und
        /// dann alphabetisch nach Namen geordnet. Kennungen ohne zugehörige Karte fallen dabei
        /// heraus.
        /// </summary>
        /// <param name="kartenIds">die Kennungen der Karten im Deck, mehrfache mehrmals.</param>
        private List<(DeckCardDefinition karte, int anzahl)> DeckNachNamen(IEnumerable<string> kartenIds) =>
            kartenIds.GroupBy(id => id)
                     .Where(g => _karten.TryGet(g.Key, out CardDefinition x) && x is DeckCardDefinition)
                     .Select(g => ((DeckCardDefinition)_karten.Get(g.Key), g.Count()))
                     .OrderBy(x => KartenSortierung(x.Item1))
                     .ThenBy(x => _texte.NameOf(x.Item1), StringComparer.CurrentCulture)
                     .ToList();

        /// <summary>
        /// Baut das Karten-Gitter, in dem die Karten eines Decks angeschaut werden. Es wird
        /// seitenweise umgeblättert. Fährt die Maus über eine Karte, zeigt die Vorschau sie groß.
        /// </summary>
        /// <param name="eintraege">jede Karte des Decks, mehrfache mit ihrer Anzahl.</param>
        /// <param name="entfernen">was eine einzelne Karte herausnimmt; ohne, ist das Gitter nur zum Ansehen.</param>
        /// <param name="bereichLinks">wo der Bereich des Gitters beginnt.</param>
        private void BaueDeckGitter(float bereichLinks, List<(DeckCardDefinition karte, int anzahl)> eintraege,
                                   Action<string> entfernen)
        {
            // An empty deck still counts as one page. For example, 23 entries give 3 pages.
            int seiten = Mathf.Max(1, Mathf.CeilToInt(eintraege.Count / 10f));
            // The stored page is pulled back into range, for example after the deck shrank while a
            // later page was shown.
            _deckGitterSeite = Mathf.Clamp(_deckGitterSeite, 0, seiten - 1);

            float zentrum = bereichLinks + 58f;

            for (int i = 0; i < DeckProSeite; i++)
            {
                // The index runs across pages. On page 1 with ten cards per page, slot 0 shows
                // entry 10.
                int nummer = _deckGitterSeite * DeckProSeite + i;
                if (nummer >= eintraege.Count)
                {
                    break;
                }

                (DeckCardDefinition karte, int anzahl) = eintraege[nummer];
                // Tiles fill rows of five. i % 5 gives the column and i / 5 gives the row.
                VisualElement kachel = DeckKachel(karte, anzahl, zentrum + (i % DeckGitterSpalten) *
                                                                  DeckKarteSchritt,
                                                  DeckGitterOben + (i / DeckGitterSpalten) *
                                                                  DeckGitterZeilenSchritt, entfernen);
                AufDeckflaeche(kachel);
            }

            // An empty deck shows a hint, and the page controls below are still built.
            if (eintraege.Count == 0)
            {
                AufDeckflaeche(Schrift(Texte.Hole("ui.deckEmpty"), "deck-leer", bereichLinks, 452f,
                                       DeckGitterFlaeche, 40f));
            }

            // Paging is built after the tiles, once the page count is known.
            BaueDeckBlaettern(bereichLinks, seiten);
        }

        /// <summary>
        /// Baut eine Karte im Gitter. Ihr Bild liegt auf der Fläche, und mehrfache Karten zeigen
        /// ihre Anzahl. Fehlt dem Spieler eine Kopie, liegt ein Schleier darüber. Fährt die Maus
        /// über die Karte, zeigt die Vorschau sie groß. Das <c>✕</c> nimmt sie aus dem Deck.
        /// </summary>
        /// <param name="anzahl">so viele Kopien hat das Deck.</param>
        /// <param name="entfernen">was die Karte herausnimmt; ohne, ist die Kachel nur zum Ansehen.</param>
        private VisualElement DeckKachel(DeckCardDefinition karte, int anzahl, float links, float oben,
                                         Action<string> entfernen)
        {
            // The tile is a positioned box, and count, cross and shadow are layered on it.
            VisualElement kachel = new VisualElement();
            kachel.AddToClassList("deck-kachel");
            Setze(kachel, links, oben, DeckKarteBreite, DeckKarteHoehe);

            Texture2D bild = Kartenbilder.Lade(karte.Id);
            if (bild != null)
            {
                kachel.style.backgroundImage = new StyleBackground(bild);
            }
            else
            {
                // Without an image, the tile gets a separate class instead of staying blank.
                kachel.AddToClassList("deck-kachel--leer");
            }

            // Was dem Spieler fehlt, liegt im Schatten.
            if (Besitz(karte.Id) < anzahl)
            {
                kachel.AddToClassList("deck-kachel--fehlt");
            }

            // Single copies show no count.
            if (anzahl > 1)
            {
                Label zahl = new Label("×" + anzahl);
                zahl.AddToClassList("deck-kachel-anzahl");
                zahl.pickingMode = PickingMode.Ignore;
                Setze(zahl, 0f, 239f, DeckKarteBreite, 30f);
                kachel.Add(zahl);
            }

            // Fährt die Maus über die Kachel, zeigt die Vorschau die Karte groß. Verlässt sie die
            // Kachel, schließt die Vorschau wieder.
            kachel.RegisterCallback<MouseEnterEvent>(_ => ZeigeKartenVorschau(kachel, karte));
            kachel.RegisterCallback<MouseLeaveEvent>(_ => SchliesseKartenVorschau());

            // Without an action to remove cards, the tile is view-only and gets no cross.
            if (entfernen == null)
            {
                return kachel;
            }

            // Das ✕ am Rand nimmt die Karte aus dem Deck.
            Label weg = new Label("✕");
            weg.AddToClassList("deck-kachel-weg");
            weg.tooltip = Texte.Hole("ui.removeOne");
            Setze(weg, 140f, 8f, 34f, 34f);
            weg.RegisterCallback<ClickEvent>(e =>
            {
                // Stopping the click here keeps it from reaching the tile or the deck row
                // underneath.
                e.StopPropagation();
                entfernen(karte.Id);
            });
            kachel.Add(weg);

            return kachel;
        }

        private void BaueDeckBlaettern(float bereichLinks, int seiten)
        {
            // Both arrows and the row of page dots are centred on this point.
            float mitte = bereichLinks + 553f;

            AufDeckflaeche(DeckQuadratknopf("‹", mitte - 210f, DeckBlaetternOben,
                                             () => BlaettereDeck(-1, seiten), Texte.Hole("ui.previous"),
                                             44f));
            AufDeckflaeche(DeckQuadratknopf("›", mitte + 210f - 44f, DeckBlaetternOben,
                                             () => BlaettereDeck(1, seiten), Texte.Hole("ui.next"),
                                             44f));

            // Darunter stehen die Seitenstriche. Die Raute der aktuellen Seite leuchtet, die
            // anderen sind blass.
            float schritt = 34f;
            // The dots are centred on the middle. For 3 pages the first dot sits 34 + 11 to the
            // left of it. The 11 is half of the dot size used below.
            float anfang = mitte - (seiten - 1) * schritt / 2f - 11f;
            for (int seite = 0; seite < seiten; seite++)
            {
                VisualElement strich = Ikon("deck-raute", anfang + seite * schritt,
                                                961f, 22f, 22f);
                if (seite != _deckGitterSeite)
                {
                    strich.AddToClassList("deck-raute--blass");
                }
                AufDeckflaeche(strich);
            }
        }

        /// <summary>
        /// Blättert die Deckseite in die gegebene Richtung weiter und zeichnet sie neu. Am ersten
        /// und letzten Blatt bleibt sie stehen.
        /// </summary>
        private void BlaettereDeck(int richtung, int seiten)
        {
            // Clamping keeps the page between the first and the last one. At either end the click
            // changes nothing.
            int seite = Mathf.Clamp(_deckGitterSeite + richtung, 0, seiten - 1);
            // Nothing is redrawn when the page did not move, so a click at the end does not
            // rebuild the whole page.
            if (seite == _deckGitterSeite)
            {
                return;
            }
            _deckGitterSeite = seite;
            // The redraw rebuilds the whole page, and the grid reads the new value from the field.
            ZeichneDeckAnsicht();
        }

        /// <summary>
        /// Zeichnet die Deckansicht neu, indem die ganze Seite neu angelegt wird.
        /// </summary>
        private void ZeichneDeckAnsicht()
        {
            ZeichneSeite();
        }

        /// <summary>
        /// Baut einen quadratischen Knopf im Deck-Stil mit Beschriftung.
        /// </summary>
        /// <param name="groesse">ohne Angabe gilt die Größe der Kopfknöpfe.</param>
        private static Button DeckQuadratknopf(string beschriftung, float links, float oben, Action tat,
                                               string tooltip, float groesse = 0f)
        {
            // A size of 0 or less means the size of the head buttons.
            if (groesse <= 0f)
            {
                groesse = DeckKopfQuadrat;
            }

            Button knopf = Bauteile.Quadratknopf(null, tat, links, oben, tooltip, groesse);
            knopf.text = beschriftung;
            // The base class is swapped, so the deck style replaces the generic square look
            // instead of mixing with it.
            knopf.RemoveFromClassList("quadratknopf");
            knopf.AddToClassList("deck-quadrat");
            return knopf;
        }

        /// <summary>
        /// Baut einen quadratischen Deck-Knopf, der statt Text ein Symbol trägt. Das Symbol sitzt
        /// mittig auf der Platte.
        /// </summary>
        /// <param name="symbolgroesse">die Kantenlänge des Symbols.</param>
        private static Button DeckSymbolknopf(string symbol, float links, float oben, Action tat,
                                              string tooltip, float symbolgroesse = 30f)
        {
            float groesse = DeckKopfQuadrat;
            Gestaltung.Saum saum = Gestaltung.SaumVon("deck-box");

            // The button gets an empty label so that the symbol alone fills it.
            Button knopf = DeckQuadratknopf(string.Empty, links, oben, tat, tooltip);
            // The symbol is centred inside the plate inset by the box border. With a 60 button and
            // a 30 symbol, it sits 15 in from the plate's edge on each axis.
            knopf.Add(Bauteile.Ikon(symbol,
                                    saum.PlatteLinks(groesse) + (groesse - symbolgroesse) / 2f,
                                    saum.PlatteOben(groesse) + (groesse - symbolgroesse) / 2f,
                                    symbolgroesse, symbolgroesse));
            return knopf;
        }

        /// <summary>
        /// Gibt die Höhe eines Deck-Knopfes der gegebenen Breite zurück.
        /// </summary>
        private static float DeckKnopfHoehe(float breite) =>
            Bauteile.Knopfhoehe(Bauteile.Knopfart.Deck, breite);

        /// <summary>
        /// Baut einen Textknopf im Deck-Stil, wahlweise mit Symbol.
        /// </summary>
        private static Button DeckKnopf(string beschriftung, Action tat, float links, float oben,
                                        float breite, float hoehe = 0f, string symbol = null,
                                        float symbolGroesse = 26f)
        {
            Button knopf = Bauteile.Knopf(beschriftung, tat, links, oben, breite, Bauteile.Knopfart.Deck,
                false, symbol, hoehe);
            knopf.AddToClassList("deck-knopf");
            return knopf;
        }

        /// <summary>
        /// Baut eine der bemalten Linien im Seitenverhältnis ihres Vorbildes.
        /// </summary>
        private static VisualElement DeckLinie(string art, float links, float oben, float breite)
        {
            // Die Vorbilder liegen waagrecht gestreckt vor. Die gewöhnliche Linie ist gut 41-mal
            // so breit wie hoch, die breite und die Rautenlinie etwa 17-mal.
            float verhaeltnis = art switch
            {
                "deck-linie-breit" => 0.05950653f,
                "deck-linie-raute" => 0.058361944f,
                _ => 0.024173656f,
            };
            // For example, an ordinary line 500 wide comes out about 12 high.
            return Bauteile.Bild(art, links, oben, breite, breite * verhaeltnis);
        }

        /// <summary>
        /// Baut die Seite der Decks. Sie besteht aus dem Rahmen, links der Spalte mit der
        /// Deckliste und rechts der Ansicht des gewählten Decks.
        /// </summary>
        private void BaueDeckSeite()
        {
            // The target area must be set before any building step, because every AufDeckflaeche
            // call below adds to it.
            _deckFlaeche = _seitenflaeche;
            // This marks the page as the plain deck view and not the deck builder.
            _imDeckbau = false;

            BaueDeckAussenrahmen();
            BaueDeckSpalte(DeckSpalteLinksX, false);
            BaueDecklisteSpalte();
            BaueDeckSchau();
        }

        private void BaueDecklisteSpalte()
        {
            float inhaltLinks = 305f;
            AufDeckflaeche(Schrift(Texte.Hole("ui.myDecks"), "deck-spalte-titel", inhaltLinks, DeckListeTitelOben,
                                   300f, 36f));
            // The counter shows the used and the allowed number of decks, for example 7/20.
            AufDeckflaeche(Schrift($"{_decks.Count}/{DeckGrenze}", "deck-spalte-zaehler",
                                   inhaltLinks + DeckSpalteInhaltBreite - 140f,
                                   100f, 140f, 30f));

            // Reaching the limit exactly already counts as full.
            bool voll = _decks.Count >= DeckGrenze;
            // When full, the button gets an action that does nothing and loses its plus symbol, so
            // a click cannot open the builder.
            Button neu = DeckKnopf(Texte.Hole("ui.newDeck"), voll ? () => { } : () => ZeigeDeckbau(null),
                                   inhaltLinks, DeckListeKnopfOben, DeckSpalteInhaltBreite, 0f,
                                   voll ? null : "deck-plus", 26f);
            if (voll)
            {
                // Ist die Grenze erreicht, bleibt der Knopf ausgegraut und nennt den Grund.
                neu.AddToClassList("kommt-noch");
                neu.tooltip = Texte.Hole("ui.deckLimitReached", DeckGrenze);
            }
            AufDeckflaeche(neu);

            // Die Liste rollt senkrecht. Ihre Scrollleiste erscheint nur bei Bedarf.
            ScrollView liste = new ScrollView(ScrollViewMode.Vertical)
            {
                horizontalScrollerVisibility = ScrollerVisibility.Hidden,
                verticalScrollerVisibility = ScrollerVisibility.Auto,
            };
            liste.AddToClassList("deckliste");
            Setze(liste, inhaltLinks, DeckListeZeilenOben, DeckSpalteInhaltBreite, 733f);
            AufDeckflaeche(liste);

            // An empty list shows either a loading hint or a "no decks yet" hint, depending on
            // whether loading has finished.
            if (_decks.Count == 0)
            {
                Label leer = new Label(Texte.Hole(_geladen ? "ui.noDecksYet" : "ui.loading"));
                leer.AddToClassList("leerhinweis");
                liste.Add(leer);
                return;
            }

            foreach (DeckAntwort deck in _decks)
            {
                liste.Add(DecklistenZeile(deck));
            }
        }

        private VisualElement DecklistenZeile(DeckAntwort deck)
        {
            VisualElement zeile = new VisualElement();
            zeile.AddToClassList("deck-zeile");
            // The captured id marks the selection. The click handler compares with deck.Id of the
            // same object.
            long id = deck.Id;
            if (_gewaehltesDeck == id)
            {
                zeile.AddToClassList("deck-zeile--gewaehlt");
            }

            zeile.style.height = DeckListenZeileHoehe;
            zeile.style.marginBottom = 16f;

            zeile.RegisterCallback<ClickEvent>(_ =>
            {
                // Clicking the row that is already selected does not rebuild the page.
                if (_gewaehltesDeck == deck.Id)
                {
                    return;
                }
                _gewaehltesDeck = deck.Id;
                _deckGitterSeite = 0;   // ein anderes Deck beginnt auf seiner ersten Seite
                ZeichneSeite();
            });

            // Links steht das Bild des Meisters. Rechts davon folgen Name, Kartenzahl und die
            // Runen des Meisters, ganz rechts der Favoriten-Stern, der noch kommt.
            VisualElement portraet = new VisualElement();
            portraet.AddToClassList("deck-zeile-portraet");
            Setze(portraet, 8f, 10f, DeckListenPortraet, DeckListenPortraet);
            // A missing portrait leaves the frame without an image and does not fail.
            Texture2D bild = Resources.Load<Texture2D>("Brett/Meister/" + deck.MeisterId);
            if (bild != null)
            {
                portraet.style.backgroundImage = new StyleBackground(bild);
            }
            zeile.Add(portraet);

            zeile.Add(Schrift(deck.Name, "deck-zeile-name", 82f, 12f, 220f, 30f));

            // When no card is missing, the row shows the deck size. Otherwise it shows the missing
            // count with a warning style.
            int fehlend = FehlendeKarten(deck.MeisterId, deck.KartenIds);
            zeile.Add(Schrift(fehlend == 0 ? Texte.Hole("ui.deckSize", deck.KartenIds.Count) : Texte.Hole("ui.missingCards", fehlend),
                              fehlend == 0 ? "deck-zeile-unter" : "deck-zeile-unter deck-zeile-unter--warnung",
                              82f, 44f, 220f, 26f));

            // Rune dots appear only when the master id resolves to a rune master.
            if (_karten.TryGet(deck.MeisterId, out CardDefinition karte)
                && karte is RuneMasterDefinition meister)
            {
                zeile.Add(RunenPunkt(meister.FirstRune, 290f, 31f));
                zeile.Add(RunenPunkt(meister.SecondRune, 318f, 31f));
            }

            VisualElement stern = Ikon("deck-stern", 358f, 12f, 24f, 24f);
            KommtNoch(stern, "ui.soon.favourite");
            zeile.Add(stern);
            return zeile;
        }

        /// <summary>
        /// Baut die Ansicht des gewählten Decks. Oben stehen der Meister mit dem Decknamen und die
        /// Knöpfe, darunter folgen Manakurve, Zählerzeile und das Gitter der Karten.
        /// </summary>
        private void BaueDeckSchau()
        {
            // The selected deck is read once, so all parts below draw the same deck.
            DeckAntwort gewaehlt = GewaehltesDeck;

            // Läuft eine Suche, zeigt oben rechts das Suchbanner die Zeit.
            BaueSuchbanner(DeckFlaecheRechts);

            if (gewaehlt == null)
            {
                AufDeckflaeche(Schrift(Texte.Hole(_geladen ? "ui.noDeckSelected" : "ui.loading"), "deck-leer",
                                       DeckGitterRechtsX, 420f, DeckGitterFlaeche, 40f));
                return;
            }

            BaueDeckKopfMeister(DeckGitterRechtsX, gewaehlt.MeisterId, null);
            AufDeckflaeche(Schrift(gewaehlt.Name, "deck-kopf-name", 873f, DeckKopfNameOben, 520f, DeckKopfNameHoehe));

            BaueDeckSchauKnoepfe(gewaehlt);
            BaueManakurve(DeckFlaecheRechts, gewaehlt.KartenIds);
            BaueDeckZaehlerzeile(DeckGitterRechtsX, gewaehlt.KartenIds);
            // Passing null makes the grid view-only, with no remove cross on the tiles.
            BaueDeckGitter(DeckGitterRechtsX, DeckNachNamen(gewaehlt.KartenIds), null);
        }

        private void BaueDeckSchauKnoepfe(DeckAntwort deck)
        {
            // Die Knöpfe sitzen am rechten Rand der Kopfleiste. Ganz rechts steht Mehr, davor
            // Löschen, dann Bearbeiten.
            float rechts = 1587f;   // rechter Rand der Leiste
            Button mehr = DeckSymbolknopf("deck-mehr", rechts - DeckKopfQuadrat, DeckKopfKnopfOben,
                                          () => ZeigeDeckMenue(deck), Texte.Hole("ui.more"),
                                          30f);
            AufDeckflaeche(mehr);

            // The delete button sits one square plus a 14 gap to the left of the More button.
            Button loeschen = DeckSymbolknopf("deck-muell", rechts - 2f * DeckKopfQuadrat - 14f,
                                              DeckKopfKnopfOben, () => FrageLoeschen(deck), Texte.Hole("ui.delete"),
                                              28f);
            AufDeckflaeche(loeschen);

            // Edit ends 28 to the left of the delete button's left edge, so both gaps are kept
            // apart.
            float bearbeitenRechts = rechts - 2f * DeckKopfQuadrat - 28f;
            AufDeckflaeche(DeckKnopf(Texte.Hole("ui.edit"), () => ZeigeDeckbau(deck),
                                     bearbeitenRechts - DeckKopfKnopfBreite, DeckKopfKnopfOben,
                                     DeckKopfKnopfBreite));
        }

        /// <summary>
        /// Öffnet das Mehr-Menü eines Decks unter seinem Knopf, mit Teilen und Verdoppeln.
        /// Verdoppeln geht nur, solange die Grenze der Decks nicht erreicht ist.
        /// </summary>
        private void ZeigeDeckMenue(DeckAntwort deck)
        {
            // The overlay is opened before the menu is added to the content, so the menu lies on
            // top of it.
            OeffneUeberlagerung();

            VisualElement fenster = new VisualElement();
            fenster.AddToClassList("deck-menue");
            Setze(fenster, 1287f,
                           DeckKopfKnopfOben + DeckKopfQuadrat + 10f,
                           300f, 158f);
            _inhalt.Add(fenster);

            fenster.Add(Schrift(deck.Name, "deck-menue-titel", 16f, 12f,
                                268f, 30f));

            Button teilen = new Button(() =>
            {
                // The overlay closes before the coroutine starts, so the menu is gone while the
                // request runs.
                SchliesseUeberlagerung();
                StartCoroutine(TeileDeck(deck));
            }) { text = Texte.Hole("ui.share") };
            teilen.AddToClassList("deck-menue-eintrag");
            Setze(teilen, 12f, 56f, 276f,
                           46f);
            fenster.Add(teilen);

            Button verdoppeln = new Button(() =>
            {
                SchliesseUeberlagerung();
                StartCoroutine(VerdoppleDeck(deck));
            }) { text = Texte.Hole("ui.duplicate") };
            verdoppeln.AddToClassList("deck-menue-eintrag");
            // At the limit the entry stays visible but disabled, and it explains why.
            if (_decks.Count >= DeckGrenze)
            {
                verdoppeln.SetEnabled(false);
                verdoppeln.tooltip = Texte.Hole("ui.deckLimitReached", DeckGrenze);
            }
            Setze(verdoppeln, 12f, 108f, 276f,
                               46f);
            fenster.Add(verdoppeln);
        }

        /// <summary>
        /// Speichert das Deck unter dem Kopie-Namen als neues Deck und holt danach die Liste neu.
        /// Gelang das Speichern, wird die Kopie gewählt.
        /// </summary>
        private IEnumerator VerdoppleDeck(DeckAntwort deck)
        {
            ApiErgebnis<DeckAntwort> antwort = null;
            // The copy is saved as a new deck under the localized "copy of" name, with the same
            // master and card list.
            yield return ServerApi.SpeichereDeck(Sitzung.Token, null, Texte.Hole("ui.copyOf", deck.Name),
                                                 deck.MeisterId, deck.KartenIds.ToList(), e => antwort = e);
            // The list is reloaded whether the save succeeded or not.
            yield return LadeDecks();
            // Only a successful save moves the selection to the copy. On failure the old selection
            // stays.
            if (antwort != null && antwort.Erfolg)
            {
                _gewaehltesDeck = antwort.Daten.Id;
            }
            // The page is reset either way, because the selected deck may have changed.
            _deckGitterSeite = 0;
            ZeichneSeite();
        }

        /// <summary>
        /// Zeigt vor dem Löschen eine Frage mit dem Namen des Decks. Links steht Abbrechen,
        /// rechts Löschen.
        /// </summary>
        private void FrageLoeschen(DeckAntwort deck)
        {
            OeffneUeberlagerung();

            VisualElement fenster = new VisualElement();
            fenster.AddToClassList("deck-frage");
            Setze(fenster, 650f, 390f, 620f, 300f);
            _inhalt.Add(fenster);

            fenster.Add(Schrift(Texte.Hole("ui.deleteDeckTitle"), "deck-frage-titel", 0f, 34f, 620f, 40f));
            fenster.Add(Schrift(Texte.Hole("ui.deleteDeckHint", deck.Name), "deck-frage-text", 40f, 96f,
                                NavBildBreite, 60f));

            Button nein = DeckKnopf(Texte.Hole("ui.cancel"), SchliesseUeberlagerung, 70f, 190f, 220f);
            fenster.Add(nein);

            Button ja = DeckKnopf(Texte.Hole("ui.delete"), () =>
            {
                SchliesseUeberlagerung();
                // The id is passed and not the deck object, because the list is reloaded
                // afterwards.
                StartCoroutine(LoescheDeckSeite(deck.Id));
            }, 330f, 190f, 220f);
            ja.AddToClassList("deck-knopf--warnung");
            fenster.Add(ja);
        }

        private IEnumerator LoescheDeckSeite(long id)
        {
            // The result of the delete is ignored, and the list is reloaded either way, so the
            // view follows what the server reports.
            yield return ServerApi.LoescheDeck(Sitzung.Token, id, _ => { });
            yield return LadeDecks();
            _deckGitterSeite = 0;
            ZeichneSeite();
        }

        /// <summary>
        /// Öffnet die Freunde-Ansicht von vorn und holt die Liste im Hintergrund nach.
        /// </summary>
        private void ZeigeFreunde()
        {
            // The view always opens on the first tab, with no friend selected and scrolled to the
            // top.
            _freundeReiter = 0;
            _freundGewaehlt = 0;
            _freundeStand = Vector2.zero;
            // Clearing the data first lets the view draw its waiting state instead of stale
            // friends.
            _freundeDaten = null;   // noch unbekannt, bis die Antwort daliegt
            ZeichneFreunde();
            // Opening the view does not ring, even when requests are waiting.
            StartCoroutine(HoleFreundeNach(false));
        }

        /// <summary>
        /// Wartet nach dem Anmelden zehn Sekunden und holt dann einmal Freunde und Post nach.
        /// Neue Anfragen klingeln dabei.
        /// </summary>
        private IEnumerator HorcheAufAnfragen()
        {
            yield return new WaitForSeconds(AnfragenErstePruefung);
            // After the wait the session may already be over, and then nothing is fetched.
            if (!Sitzung.IstAngemeldet)
            {
                yield break;
            }

            yield return HoleFreundeNach(true);
            yield return HolePostNach(true);
        }

        /// <summary>
        /// Holt die Freundesliste nach. Ist klingeln gesetzt, klingelt eine neue Anfrage.
        /// </summary>
        private IEnumerator HoleFreundeNach(bool klingeln)
        {
            ApiErgebnis<FreundeAntwort> antwort = null;
            yield return ServerApi.HoleFreunde(Sitzung.Token, e => antwort = e);

            // A failed or missing answer keeps the previous data and the previous count of
            // requests.
            if (antwort == null || !antwort.Erfolg)
            {
                yield break;
            }

            _freundeDaten = antwort.Daten;
            MerkeAnfragen(antwort.Daten, klingeln);

            // The list is drawn again only while the friends view is open. Otherwise the data
            // waits for the next opening.
            if (_freundeOffen)
            {
                ZeichneFreunde();
            }
        }

        private void MerkeAnfragen(FreundeAntwort daten, bool klingeln)
        {
            // Only incoming requests count. Requests sent by the player do not. Missing data or a
            // missing list counts as 0.
            int anfragen = daten?.Anfragen?.Count(a => !a.VonMir) ?? 0;
            if (klingeln && anfragen > 0)
            {
                // Nur eine neue Anfrage klingelt. Verglichen wird mit dem zuletzt bekannten Stand,
                // damit dieselbe Anfrage nicht nochmal klingelt.
                if (_bekannteAnfragen < 0 || anfragen > _bekannteAnfragen)
                {
                    Klaenge.Spiele(Klaenge.Freundesanfrage);
                }
            }
            // The count is stored even when ringing is off, so a later check compares against the
            // latest state. A drop from 2 to 1 followed by a rise to 2 rings again.
            _bekannteAnfragen = anfragen;
        }

        /// <summary>
        /// Holt die Liste neu, nachdem sich an den Freunden etwas geändert hat.
        /// </summary>
        private void FreundeHabenSichGeaendert() => StartCoroutine(HoleFreundeNach(true));
    }
}
