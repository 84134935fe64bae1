/*
 * Builds the deck-editing screens of a UI Toolkit main menu: search rows for adding cards, a
 * rune-master picker modal, a confirm dialog for deleting or discarding, a hover preview of card
 * art, the validation status line and the editor's header pieces. The deck being edited lives in
 * shared fields (_deckKarten as a list of card ids with one entry per copy, _meisterId, _deckName,
 * _deckGitterSeite). Card additions, removals and master choices change those fields and then
 * rebuild the editor with ZeichneDeckbau instead of patching elements. Elements are placed
 * absolutely through Setze on fixed stage coordinates. Saving and deleting run as coroutines that
 * wait on ServerApi, reload the decks with LadeDecks, then return to the deck list.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Galsanix.Cards;
using Galsanix.Cards.Loading;
using Galsanix.Cards.Localization;
using Galsanix.Engine.Decks;
using Galsanix.Netzwerk;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;

namespace Galsanix.UI
{
    public sealed partial class Hauptmenue : MonoBehaviour
    {
        /// <summary>
        /// Builds one search-list row for a card. The counter shows copies in the deck over the
        /// usable limit, min(owned, MaxCopies): with 1 owned, MaxCopies 3 and 1 in the deck it
        /// reads "1/1" and the row gets the full class.
        /// </summary>
        private VisualElement Suchzeile(DeckCardDefinition karte)
        {
            var zeile = new VisualElement();
            zeile.AddToClassList("deck-suchzeile");
            zeile.style.height = SucheZeileHoehe;
            zeile.style.marginBottom = 8f;
            var besitz = Besitz(karte.Id);
            var hoechstens = Mathf.Min(besitz, karte.MaxCopies);
            var im = ImDeck(karte.Id);
            // An unowned card has a limit of 0, so its row is always marked full.
            if (im >= hoechstens)
            {
                zeile.AddToClassList("deck-suchzeile--voll");
            }

            zeile.Add(Kostenzeichen(karte, 8f, 24f));

            var bild = new VisualElement();
            bild.AddToClassList("deck-suchbild");
            Setze(bild, 56f, 2f, SucheBildBreite, SucheBildHoehe);
            var kartenbild = Kartenbilder.Lade(karte.Id);
            if (kartenbild != null)
            {
                bild.style.backgroundImage = new StyleBackground(kartenbild);
            }

            // Only the image, not the whole row, opens the art preview on hover.
            bild.RegisterCallback<MouseEnterEvent>(_ => ZeigeKartenVorschau(bild, karte));
            bild.RegisterCallback<MouseLeaveEvent>(_ => SchliesseKartenVorschau());
            zeile.Add(bild);
            var name = Schrift(_texte.NameOf(karte), "deck-suchname", 132f, 0f, 174.64285f, SucheZeileHoehe);
            // Only creatures flagged Legendary get the legendary styling; spells and shards never
            // do.
            if (karte is CreatureDefinition { Legendary: true })
            {
                name.AddToClassList("deck-suchname--legendaer");
                zeile.AddToClassList("deck-suchzeile--legendaer");
            }
            zeile.Add(name);
            zeile.Add(Schrift($"{im}/{hoechstens}", "deck-suchanzahl", 300.64285f, 0f, 50f, SucheZeileHoehe));
            // A click anywhere on the row tries to add a copy; FuegeKarteHinzu checks the same
            // limits again, so clicks on a full row do nothing.
            zeile.RegisterCallback<ClickEvent>(_ => FuegeKarteHinzu(karte));
            return zeile;
        }

        /// <summary>
        /// Spells show three costs, Gu/Ardai/Vae, as text. Other cards use the KartenSortierung
        /// value: a painted number texture when Menue/deck-zahl-{value} exists, otherwise a plain
        /// label with that number.
        /// </summary>
        private VisualElement Kostenzeichen(DeckCardDefinition karte, float links, float oben)
        {
            if (karte is SpellDefinition spruch)
            {
                var zauber = new Label($"{spruch.Gu.ManaCost}/{spruch.Ardai.ManaCost}/{spruch.Vae.ManaCost}");
                zauber.AddToClassList("deck-kosten-zauber");
                zauber.tooltip = Texte.Hole("ui.spellCostHint");
                // Position picking lets the spell cost label receive hover so its tooltip can
                // appear, while the fallback label below ignores the pointer.
                zauber.pickingMode = PickingMode.Position;
                Setze(zauber, links, oben + 6f, 40f, 28f);
                return zauber;
            }

            var wert = KartenSortierung(karte);
            if (Resources.Load<Texture2D>($"Menue/deck-zahl-{wert}") != null)
            {
                var ikon = Ikon($"deck-zahl-{wert}", links, oben, SucheMedaillon, SucheMedaillon);
                ikon.AddToClassList("deck-kosten");
                return ikon;
            }

            var bruch = new Label(wert.ToString());
            bruch.AddToClassList("deck-kosten-gemalt");
            bruch.pickingMode = PickingMode.Ignore;
            Setze(bruch, links, oben, SucheMedaillon, SucheMedaillon);
            return bruch;
        }

        /// <summary>
        /// Builds the master picker as a full-stage backdrop holding a centred modal.
        /// </summary>
        private void BaueMeisterwahl()
        {
            var grund = new VisualElement();
            grund.AddToClassList("deck-modal-grund");
            Setze(grund, 0f, 0f, BuehneBreite, BuehneHoehe);
            grund.RegisterCallback<ClickEvent>(e =>
            {
                // Clicks inside the modal bubble up to the backdrop; checking the target means
                // only a click on the bare backdrop closes the picker.
                if (e.target != grund)
                {
                    return;
                }
                SchliesseMeisterwahl();
            });
            _inhalt.Add(grund);

            var wahl = new VisualElement();
            wahl.AddToClassList("deck-modal");
            Setze(wahl, 470f, 190f, 980f, 700f);
            grund.Add(wahl);
            wahl.Add(Schrift(Texte.Hole("ui.chooseRuneMaster"), "deck-frage-titel", 0f, 30f, 980f, 40f));
            var wahlSchließen = new Button(SchliesseMeisterwahl) { text = "✕" };
            wahlSchließen.AddToClassList("fenster-schliessen");
            wahlSchließen.tooltip = Texte.Hole("ui.close");
            Setze(wahlSchließen, 916f, 24f, 40f, 40f);
            wahl.Add(wahlSchließen);
            wahl.Add(DeckLinie("deck-linie-raute", 60f, 78f, 860f));
            var meisterliste = new ScrollView { horizontalScrollerVisibility = ScrollerVisibility.Hidden, verticalScrollerVisibility = ScrollerVisibility.Auto };
            meisterliste.AddToClassList("deck-meisterliste");
            Setze(meisterliste, 30f, 120f, 920f, 500f);
            wahl.Add(meisterliste);
            var reihe = new VisualElement();
            reihe.AddToClassList("deck-meisterreihe");
            meisterliste.Add(reihe);
            // Only masters the player owns are listed; with none owned the row stays empty.
            foreach (var m in _karten.RuneMasters.Where(r => Besitz(r.Id) > 0))
            {
                reihe.Add(Meisterkachel(m, 284.66666f));
            }

            // The button reads cancel while no master is chosen and close otherwise; both run
            // SchliesseMeisterwahl.
            wahl.Add(DeckKnopf(Texte.Hole(string.IsNullOrEmpty(_meisterId) ? "ui.cancel" : "ui.close"), SchliesseMeisterwahl, 370f, 624f, 240f));
        }

        /// <summary>
        /// With no master chosen the editor is left and the deck list is shown; otherwise the
        /// editor is redrawn.
        /// </summary>
        private void SchliesseMeisterwahl()
        {
            _meisterWahlOffen = false;
            if (string.IsNullOrEmpty(_meisterId))
            {
                ZeigeDeckliste();
                return;
            }
            ZeichneDeckbau();
        }

        /// <summary>
        /// The tile of the currently chosen master gets the selected class. A missing portrait
        /// texture leaves the picture blank, and clicking the tile picks that master.
        /// </summary>
        private VisualElement Meisterkachel(RuneMasterDefinition meister, float breite)
        {
            var kachel = new VisualElement();
            kachel.AddToClassList("deck-meisterkachel");
            if (meister.Id == _meisterId)
            {
                kachel.AddToClassList("deck-meisterkachel--gewaehlt");
            }

            kachel.style.width = breite;
            var portraet = new VisualElement();
            portraet.AddToClassList("deck-meisterbild");
            var bild = Resources.Load<Texture2D>($"Brett/Meister/{meister.Id}");
            if (bild != null)
            {
                portraet.style.backgroundImage = new StyleBackground(bild);
            }

            kachel.Add(portraet);
            var name = new Label(_texte.NameOf(meister));
            name.AddToClassList("deck-meistername");
            kachel.Add(name);
            var runen = new VisualElement();
            runen.AddToClassList("deck-meisterrunen");
            runen.Add(DeckRunenzeichenImFluss(meister.FirstRune));
            runen.Add(DeckRunenzeichenImFluss(meister.SecondRune));
            kachel.Add(runen);
            var fluss = new Label(_texte.TextOf(meister));
            fluss.AddToClassList("deck-meistertext");
            kachel.Add(fluss);
            kachel.RegisterCallback<ClickEvent>(_ => WaehleMeister(meister));
            return kachel;
        }

        private static VisualElement DeckRunenzeichenImFluss(Rune rune)
        {
            // Smaller than the header rune from DeckRunenzeichen and sized only, because it sits
            // in the tile's flow layout instead of being placed absolutely.
            var masz = 41.09589f;
            var zeichen = new VisualElement();
            zeichen.AddToClassList("deck-rune-fluss");
            zeichen.style.width = masz;
            zeichen.style.height = masz;
            // The texture path uses the lower-cased enum name of the rune.
            var bild = Resources.Load<Texture2D>($"Brett/Runen/{rune.ToString().ToLowerInvariant()}");
            if (bild != null)
            {
                zeichen.style.backgroundImage = new StyleBackground(bild);
            }
            return zeichen;
        }

        /// <summary>
        /// Null while no master is chosen or when the stored id is not a rune master.
        /// </summary>
        private RuneMasterDefinition Meister => MeisterZu(_meisterId);

        /// <summary>
        /// Picking the current master again only closes the picker. A new master resets the grid
        /// page to 0, because the card list may have shrunk.
        /// </summary>
        private void WaehleMeister(RuneMasterDefinition neuer)
        {
            if (neuer == null)
            {
                return;
            }
            _meisterWahlOffen = false;
            if (neuer.Id == _meisterId)
            {
                ZeichneDeckbau();
                return;
            }
            _meisterId = neuer.Id;
            // Switching masters drops every copy whose rune DeckValidator rejects for the new
            // master; ids that are unknown or not deck cards are kept.
            _deckKarten.RemoveAll(id => _karten.TryGet(id, out var k) && k is DeckCardDefinition dk && !DeckValidator.IsRuneAllowed(dk, neuer));
            _deckGitterSeite = 0;
            ZeichneDeckbau();
        }

        /// <summary>
        /// One dialog serves two questions chosen by _deckbauFrage: confirming deletion or
        /// discarding unsaved changes. The backdrop has no click handler, so only the two buttons
        /// dismiss it.
        /// </summary>
        private void BaueDeckbauFrage()
        {
            var löschen = _deckbauFrage == DeckbauFrage.Loeschen;
            var grund = new VisualElement();
            grund.AddToClassList("deck-modal-grund");
            Setze(grund, 0f, 0f, BuehneBreite, BuehneHoehe);
            _inhalt.Add(grund);
            var frage = new VisualElement();
            frage.AddToClassList("deck-frage");
            Setze(frage, 650f, 390f, 620f, 300f);
            grund.Add(frage);
            frage.Add(Schrift(Texte.Hole(löschen ? "ui.deleteDeckTitle" : "ui.unsavedTitle"), "deck-frage-titel", 0f, 34f, 620f, 40f));
            frage.Add(Schrift(löschen ? Texte.Hole("ui.deleteDeckHint", _deckName) : Texte.Hole("ui.unsavedHint"), "deck-frage-text", 40f, 96f, 540f, 60f));
            // Cancel clears the question and returns to the editor with the deck untouched.
            frage.Add(DeckKnopf(Texte.Hole("ui.cancel"), () =>
            {
                _deckbauFrage = DeckbauFrage.Keine;
                ZeichneDeckbau();
            }, 70f, 190f, 220f));
            // The warning button clears the question, then either starts the delete coroutine or
            // goes to the deck list, leaving the edits unsaved.
            var verwerfen = DeckKnopf(Texte.Hole(löschen ? "ui.delete" : "ui.discard"), () =>
            {
                _deckbauFrage = DeckbauFrage.Keine;
                if (löschen)
                {
                    StartCoroutine(LoescheDeck());
                }
                else
                {
                    ZeigeDeckliste();
                }
            }, 330f, 190f, 220f);
            verwerfen.AddToClassList("deck-knopf--warnung");
            frage.Add(verwerfen);
        }

        /// <summary>
        /// Counts copies by a linear scan of the id list.
        /// </summary>
        private int ImDeck(string kartenId) => _deckKarten.Count(id => id == kartenId);

        /// <summary>
        /// Adds one copy only while the deck holds fewer than 30 cards and the copy limit is not
        /// reached; refusals are silent and skip the redraw.
        /// </summary>
        private void FuegeKarteHinzu(DeckCardDefinition karte)
        {
            if (_deckKarten.Count >= 30)
            {
                return;
            }

            // The limit is the smaller of MaxCopies and the owned count: with MaxCopies 2, 5 owned
            // and 2 already in the deck, the add is refused.
            var hoechstens = Mathf.Min(karte.MaxCopies, Besitz(karte.Id));
            if (ImDeck(karte.Id) >= hoechstens)
            {
                return;
            }
            _deckKarten.Add(karte.Id);
            ZeichneDeckbau();
        }

        private void EntferneKarte(string kartenId)
        {
            // List.Remove takes out only the first matching entry, so each call removes one copy;
            // an id not in the deck changes nothing, but the editor is still redrawn.
            _deckKarten.Remove(kartenId);
            ZeichneDeckbau();
        }

        /// <summary>
        /// Spells are keyed by their Gu cost, and any card kind not listed gets 99.
        /// </summary>
        private static int KartenSortierung(DeckCardDefinition karte)
            => karte switch
            {
                CreatureDefinition lebewesen => lebewesen.ManaCost,
                ShardDefinition scherbe => scherbe.ManaCost,
                SpellDefinition spruch => spruch.Gu.ManaCost,
                _ => 99,
            };

        /// <summary>
        /// Shows an enlarged card image next to the hovered element. Any earlier preview is closed
        /// first, so at most one exists at a time.
        /// </summary>
        private void ZeigeKartenVorschau(VisualElement anker, CardDefinition karte)
        {
            SchliesseKartenVorschau();
            var bild = Kartenbilder.Lade(karte.Id);
            if (bild == null)
            {
                return;
            }

            var buehne = _wurzel.contentRect;
            // Before the first layout pass the root rect can be empty, and placing against it
            // would give nonsense sizes, so nothing is shown.
            if (buehne.width <= 1f || buehne.height <= 1f)
            {
                return;
            }

            // The height is a share of the stage height and the width follows from the card aspect
            // ratio.
            var hoehe = buehne.height * AnteilVorschauHoehe;
            var breite = hoehe * KartenSeitenverhaeltnis;
            _kartenVorschau = new VisualElement();
            _kartenVorschau.AddToClassList("karten-vorschau");
            // Ignoring the pointer keeps the preview from catching mouse events meant for the
            // elements beneath it.
            _kartenVorschau.pickingMode = PickingMode.Ignore;
            _kartenVorschau.style.backgroundImage = new StyleBackground(bild);
            _kartenVorschau.style.width = breite;
            _kartenVorschau.style.height = hoehe;
            var links = anker.worldBound;
            // The preview goes left of the anchor with a 14 px gap when that leaves at least 8 px
            // of margin. Otherwise it goes right of the anchor, capped at stage width minus width
            // minus 8: with a stage 1920 wide, a preview 400 wide and an anchor starting at x 300,
            // the left side gives -114, so left becomes min(anchor right + 14, 1512).
            var neben = links.xMin - breite - 14f;
            _kartenVorschau.style.left = neben >= 8f ? neben : Mathf.Min(links.xMax + 14f, Mathf.Max(8f, buehne.width - breite - 8f));
            // The preview is centred vertically on the anchor and clamped to 8 px margins; the Max
            // keeps the upper bound at least 8 when the preview is taller than the stage.
            _kartenVorschau.style.top = Mathf.Clamp(links.center.y - hoehe / 2f, 8f, Mathf.Max(8f, buehne.height - hoehe - 8f));
            _wurzel.Add(_kartenVorschau);
        }

        private void SchliesseKartenVorschau()
        {
            _kartenVorschau?.RemoveFromHierarchy();
            _kartenVorschau = null;
        }

        /// <summary>
        /// Runs DeckValidator twice. The first call decides the valid message; the second, with the
        /// extra true argument, decides whether saving is allowed. It returns early while the
        /// status label or save button has not been built.
        /// </summary>
        private void AktualisiereStatus()
        {
            if (_deckStatus == null || _speichernKnopf == null)
            {
                return;
            }

            var deck = new DeckList(_deckName, _meisterId, _deckKarten);
            var gesichert = DeckValidator.Validate(deck, _karten);
            var eigenesIst = DeckValidator.Validate(deck, _karten, true);
            // Both state classes are removed first so they don't pile up across calls; the draft
            // state sets neither.
            _deckStatus.RemoveFromClassList("deck-status--fehler");
            _deckStatus.RemoveFromClassList("deck-status--gut");
            _speichernKnopf.SetEnabled(eigenesIst.IsValid);
            if (gesichert.IsValid)
            {
                _deckStatus.text = Texte.Hole("ui.deckValid");
                _deckStatus.AddToClassList("deck-status--gut");
            }
            else if (eigenesIst.IsValid)
            {
                // The draft message gives the cards still missing: 24 cards shows 6.
                _deckStatus.text = Texte.Hole("ui.deckDraft", 30 - _deckKarten.Count);
            }
            else
            {
                // Only the first error is reported; codes without their own text fall back to the
                // validator's message.
                var fehler = eigenesIst.Errors[0];
                _deckStatus.text = fehler.Code switch
                {
                    DeckErrorCode.MasterMissing => Texte.Hole("ui.chooseRuneMaster"),
                    DeckErrorCode.DeckSizeMismatch => Texte.Hole("ui.deckTooManyCards", _deckKarten.Count, 30),
                    DeckErrorCode.RuneNotAllowed => Texte.Hole("ui.deckRuneNotAllowed"),
                    DeckErrorCode.TooManyCopies => Texte.Hole("ui.deckTooManyCopies"),
                    _ => fehler.Message,
                };
                _deckStatus.AddToClassList("deck-status--fehler");
            }
        }

        /// <summary>
        /// Saves through the server, then reloads and selects the saved deck. Disabling the button
        /// first blocks a second save while the request runs.
        /// </summary>
        private IEnumerator SpeichereDeck()
        {
            _speichernKnopf.SetEnabled(false);
            _deckStatus.text = Texte.Hole("ui.saving");
            ApiErgebnis<DeckAntwort> antwort = null;
            // A fresh list copy is sent, so the request never sees later changes to _deckKarten. A
            // null result means the callback never delivered one and counts as failure.
            yield return ServerApi.SpeichereDeck(Sitzung.Token, _bearbeiteteDeckId, _deckName, _meisterId, new List<string>(_deckKarten), e => antwort = e);
            if (antwort == null || !antwort.Erfolg)
            {
                // Shows the server's error key when there is one, else a generic server error, and
                // re-enables saving so the player can retry.
                _deckStatus.text = Texte.Hole(antwort?.FehlerSchluessel ?? "error.network.serverError");
                _deckStatus.AddToClassList("deck-status--fehler");
                _speichernKnopf.SetEnabled(true);
                yield break;
            }

            Klaenge.Spiele(Klaenge.Gespeichert);
            yield return LadeDecks();
            // The saved deck becomes the selection only after the reload, and the list opens on
            // its first page.
            _gewaehltesDeck = antwort.Daten.Id;
            _deckGitterSeite = 0;
            ZeigeDeckliste();
        }

        /// <summary>
        /// Does nothing for a deck that has no server id. The delete result is ignored: decks are
        /// reloaded and the list shown whatever the outcome.
        /// </summary>
        private IEnumerator LoescheDeck()
        {
            if (!_bearbeiteteDeckId.HasValue)
            {
                yield break;
            }

            yield return ServerApi.LoescheDeck(Sitzung.Token, _bearbeiteteDeckId.Value, _ => { });
            yield return LadeDecks();
            _deckGitterSeite = 0;
            ZeigeDeckliste();
        }

        /// <summary>
        /// Every editor frame and header piece is added to the deck surface through this method.
        /// </summary>
        private void AufDeckflaeche(VisualElement element) => _deckFlaeche.Add(element);

        private void BaueDeckAussenrahmen() => AufDeckflaeche(Bauteile.Bild("deck-rahmen-breit", DeckFlaecheLinks, DeckFlaecheOben, DeckFlaecheBreite, DeckFlaecheHoehe));

        /// <summary>
        /// The column frame is drawn with or without the inner box frame.
        /// </summary>
        private void BaueDeckSpalte(float links, bool mitInnenrahmen)
            => AufDeckflaeche(Bauteile.Bild(mitInnenrahmen ? "deck-rahmen-box" : "deck-rahmen-schmal", links, DeckSpalteOben, DeckSpalteBreite, DeckSpalteHoehe));

        /// <summary>
        /// Draws the header portrait, master name and two rune marks for a master id. An empty or
        /// unknown id gives an empty portrait and a "no master" name with the missing class and no
        /// runes; a non-null action makes the portrait clickable.
        /// </summary>
        private void BaueDeckKopfMeister(float bereichLinks, string meisterId, Action tat)
        {
            var portraet = new VisualElement();
            portraet.AddToClassList("deck-kopf-portraet");
            Setze(portraet, bereichLinks + DeckKopfPortraetLinks, DeckKopfPortraetOben, DeckKopfPortraetGroesse, DeckKopfPortraetGroesse);
            // An empty id skips the resource lookup entirely.
            var bild = string.IsNullOrEmpty(meisterId) ? null : Resources.Load<Texture2D>($"Brett/Meister/{meisterId}");
            if (bild != null)
            {
                portraet.style.backgroundImage = new StyleBackground(bild);
            }
            else
            {
                portraet.AddToClassList("deck-kopf-portraet--leer");
            }

            if (tat != null)
            {
                portraet.AddToClassList("deck-kopf-portraet--waehlbar");
                portraet.RegisterCallback<ClickEvent>(_ => tat());
                portraet.tooltip = Texte.Hole("ui.chooseRuneMaster");
            }

            AufDeckflaeche(portraet);
            var meister = MeisterZu(meisterId);
            var name = meister != null ? _texte.NameOf(meister) : Texte.Hole("ui.noRuneMaster");
            AufDeckflaeche(Schrift(name, meister != null ? "deck-kopf-meister" : "deck-kopf-meister deck-kopf-meister--fehlt", bereichLinks + DeckKopfTextLinks, DeckKopfMeisterOben, 420f, 28f));
            if (meister != null)
            {
                AufDeckflaeche(DeckRunenzeichen(meister.FirstRune, bereichLinks + DeckKopfTextLinks, DeckKopfRuneOben));
                AufDeckflaeche(DeckRunenzeichen(meister.SecondRune, bereichLinks + DeckKopfTextLinks + DeckKopfRuneSchritt, DeckKopfRuneOben));
            }
        }

        /// <summary>
        /// Returns null for an empty id, an unknown id, or an id that belongs to another card kind.
        /// </summary>
        private RuneMasterDefinition MeisterZu(string id)
            => !string.IsNullOrEmpty(id) && _karten.TryGet(id, out var uebrig) && uebrig is RuneMasterDefinition eigen ? eigen : null;

        /// <summary>
        /// With a texture, the icon is placed so the ring centre, given as fractions of its size,
        /// lands 17 px right of and below the given point: with a fraction of 0.5 the left edge is
        /// links + 17 - 23.29. Without one, a placeholder box carrying a rune-specific class is
        /// placed at the given corner.
        /// </summary>
        private static VisualElement DeckRunenzeichen(Rune rune, float links, float oben)
        {
            const float masz = 46.57534f;
            var bild = Resources.Load<Texture2D>($"Brett/Runen/{rune.ToString().ToLowerInvariant()}");
            var zeichen = new VisualElement { pickingMode = PickingMode.Ignore };
            if (bild != null)
            {
                zeichen.AddToClassList("deck-rune");
                zeichen.style.backgroundImage = new StyleBackground(bild);
                Setze(zeichen, links + 17f - RuneRingMitteX * masz, oben + 17f - RuneRingMitteY * masz, masz, masz);
            }
            else
            {
                zeichen.AddToClassList("deck-rune--leer");
                zeichen.AddToClassList($"deck-rune--{rune.ToString().ToLowerInvariant()}");
                Setze(zeichen, links, oben, DeckKopfRuneGroesse, DeckKopfRuneGroesse);
            }
            return zeichen;
        }

        /// <summary>
        /// Counts creatures, spells and shards among the deck ids for the counter row. Ids missing
        /// from the catalogue are skipped, and cards of other kinds fall in no category, so the
        /// three counts can sum to less than the total.
        /// </summary>
        private void BaueDeckZaehlerzeile(float bereichLinks, IReadOnlyList<string> kartenIds)
        {
            var lebewesen = 0;
            var zauber = 0;
            var scherben = 0;
            foreach (var id in kartenIds)
            {
                if (!_karten.TryGet(id, out var karte))
                {
                    continue;
                }

                switch (karte)
                {
                    case CreatureDefinition:
                        lebewesen++;
                        break;
                    case SpellDefinition:
                        zauber++;
                        break;
                    case ShardDefinition:
                        scherben++;
                        break;
                }
            }

            // The total uses the raw id count and only exactly 30 avoids the missing style.
            var vollzaehlig = kartenIds.Count == 30;
            var links = bereichLinks + 14f;
            AufDeckflaeche(Schrift(Texte.Hole("ui.cardsLabel"), "deck-zaehler-kopf", links, DeckZaehlerZeileOben, 130f, DeckZaehlerZeileHoehe));
            AufDeckflaeche(Schrift($"{kartenIds.Count}/30", vollzaehlig ? "deck-zaehler-wert" : "deck-zaehler-wert deck-zaehler-wert--fehlt", links + 130f, DeckZaehlerZeileOben, 110f, DeckZaehlerZeileHoehe));
            var arten = new[]
            {
                (Texte.Hole("ui.kind.creatures"), lebewesen),
                (Texte.Hole("ui.kind.spells"), zauber),
                (Texte.Hole("ui.kind.shards"), scherben),
            };
            // The kind columns start 268 px right of the total, are spaced 204 px apart, and each
            // value sits 152 px right of its label.
            var artLinks = links + 268f;
            foreach (var (text, anzahl) in arten)
            {
                AufDeckflaeche(Schrift(text, "deck-zaehler-kopf deck-zaehler-kopf--klein", artLinks, DeckZaehlerZeileOben, 150f, DeckZaehlerZeileHoehe));
                AufDeckflaeche(Schrift(anzahl.ToString(), "deck-zaehler-wert deck-zaehler-wert--klein", artLinks + 152f, DeckZaehlerZeileOben, 40f, DeckZaehlerZeileHoehe));
                artLinks += 204f;
            }
        }
    }
}
