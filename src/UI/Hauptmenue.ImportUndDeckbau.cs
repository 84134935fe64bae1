/*
 * Drives three parts of the main menu: saving a chosen avatar, importing a deck from a share code,
 * and the deck builder with its card search. Each server call runs as a coroutine behind a running
 * flag (_avatarLaeuft, _codeLaeuft). The flag is set before the request and cleared once the
 * callback result arrives, so repeated clicks cannot start a second request. The deck builder is
 * rebuilt as a whole by ZeichneDeckbau after most changes, reading filter, dropdown, dialog and
 * master state from fields. DeckGeaendert compares the current deck against a snapshot taken in
 * ZeigeDeckbau to decide whether leaving must ask before discarding.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using Galsanix.Cards;
using Galsanix.Engine.Decks;
using Galsanix.Netzwerk;

namespace Galsanix.UI
{
    public sealed partial class Hauptmenue : MonoBehaviour
    {
        /// <summary>
        /// Returns at once while a save is running or no avatar is chosen. On failure the overlay
        /// stays open with an error message; on success the session avatar is replaced, the overlay
        /// closes, and navigation and page are redrawn so the new avatar shows.
        /// </summary>
        private IEnumerator SpeichereAvatar()
        {
            if (_avatarLaeuft || string.IsNullOrEmpty(_avatarWahl)) { yield break; }
            _avatarLaeuft = true;
            _avatarMeldung.text = Texte.Hole("ui.saving");
            // Stays null if the callback never delivers a result; the check below treats null like
            // a failed request.
            ApiErgebnis<AvatarAntwort> antwort = null;
            yield return ServerApi.SetzeAvatar(Sitzung.Token, _avatarWahl, e => antwort = e);
            // Cleared before the result is checked, so both failure and success allow another
            // attempt.
            _avatarLaeuft = false;
            if (antwort == null || !antwort.Erfolg)
            {
                // Uses the server's error key when there is one, otherwise the generic server
                // error text.
                _avatarMeldung.text = Texte.Hole(antwort?.FehlerSchluessel ?? "error.network.serverError");
                _avatarMeldung.AddToClassList("seiten-meldung--fehler");
                yield break;
            }
            Sitzung.Avatar = antwort.Daten.Avatar;
            Klaenge.Spiele(Klaenge.Gespeichert);
            SchliesseUeberlagerung();
            ZeichneNavigation();
            ZeichneSeite();
        }

        // ===================================================
        // Deckcode
        // ===================================================

        /// <summary>
        /// Zeigt das Fenster zum Uebernehmen eines Deckcodes.
        /// </summary>

        private void ZeigeCodefenster()
        {
            // The overlay opens first. The decoration root spans the whole stage but ignores
            // picking, so it does not swallow clicks meant for elements beneath it.
            OeffneUeberlagerung();
            var wurzel = new VisualElement();
            wurzel.pickingMode = PickingMode.Ignore;
            Setze(wurzel, 0, 0, BuehneBreite, BuehneHoehe);
            _inhalt.Add(wurzel);
            wurzel.Add(Zierbild("fenster-klein",
                555.43567f, 239.83945f, CodeRahmenBreite, CodeRahmenHoehe));
            var fenster = new VisualElement();
            fenster.AddToClassList("codefenster");
            Setze(fenster, CodeLinks, CodeOben,
                CodeBreite, CodeHoehe);
            // Added to _inhalt after the decoration root, so the window is drawn above the frame
            // picture.
            _inhalt.Add(fenster);

            // Kopf
            fenster.Add(Schrift(Texte.Hole("ui.importDeck"), "beitritt-titel",
                0f, CodeTitelOben, CodeBreite, 44f));
            // The close area has no content of its own: it is only a clickable rectangle with a
            // tooltip.
            var schliessen = new VisualElement();
            schliessen.tooltip = Texte.Hole("ui.close");
            Setze(schliessen, CodeSchliessenLinks, CodeSchliessenOben, CodeSchliessenGroesse, CodeSchliessenGroesse);
            schliessen.RegisterCallback<ClickEvent>(_ => SchliesseCodefenster());
            fenster.Add(schliessen);
            fenster.Add(Zierbild("zierlinie", CodeLinieLinks, 79f,
                CodeLinieBreite, CodeLinieHoehe));

            // Symbol und Erklaerung
            fenster.Add(Zierbild("spielkarten",
                52.481766f,
                125.20861f, KartenKasten, KartenKasten));
            fenster.Add(Schrift(Texte.Hole("ui.importHint"), "code-text",
                CodeTextLinks, CodeErklaerungOben,
                CodeTextBreite, 80f));

            // Eingabefeld: der Rahmen bleibt als Bildflaeche stehen
            fenster.Add(Schrift(Texte.Hole("ui.importCode"), "beitritt-kopf",
                CodeTextLinks, CodeLabelOben, CodeTextBreite, 24f));
            // The input field and the footer are built in separate methods; both add to the same
            // window element.
            BaueCodefeld(fenster);

            BaueCodefuss(fenster);
        }

        /// <summary>
        /// Eingabefeld: der Rahmen bleibt als Bildflaeche stehen.
        /// </summary>
        private void BaueCodefeld(VisualElement fenster)
        {
            // The frame picture is shifted left and up by the fractions CodeFeldSaumSeite and
            // CodeFeldSaumOben of its own size, so the text field placed at
            // CodeTextLinks/CodeFeldOben sits inside the drawn border.
            const float RahmenB = 331.82504f;
            const float RahmenH = 116.161606f;
            fenster.Add(Zierbild("eingabefeld",
                CodeTextLinks - CodeFeldSaumSeite * RahmenB,
                CodeFeldOben - CodeFeldSaumOben * RahmenH, RahmenB, RahmenH));
            // A new field is created each time the window opens; UebernimmCode reads the value
            // from whichever field is current.
            _codeFeld = new TextField { value = string.Empty };
            _codeFeld.AddToClassList("codefeld");
            Setze(_codeFeld, CodeTextLinks,
                CodeFeldOben, CodeFeldBreite, CodeFeldHoehe);
            fenster.Add(_codeFeld);
            _codeFeld.textEdition.placeholder = Texte.Hole("ui.importCodePlaceholder");
            _codeFeld.textEdition.hidePlaceholderOnFocus = false;
            // Return and keypad Enter both start the import, like the button; the guard in
            // UebernimmCode ignores repeated presses while a request runs.
            _codeFeld.RegisterCallback<KeyDownEvent>(e =>
            {
                KeyCode taste = e.keyCode;
                if (taste == KeyCode.Return || taste == KeyCode.KeypadEnter) { UebernimmCode(); }
            });
            // Focus is scheduled 50 ms later instead of being set directly, after the field has
            // been added to the window.
            _codeFeld.schedule.Execute(() => _codeFeld.Focus()).StartingIn(50);
            var hilfe = new Label("?");
            hilfe.AddToClassList("codehilfe");
            hilfe.tooltip = Texte.Hole("ui.importCodeHelp");
            Setze(hilfe, CodeHilfeLinks,
                301.5f, CodeHilfeGroesse, CodeHilfeGroesse);
            fenster.Add(hilfe);
            // The example line receives BeispielCode and ShareCodeLaenge as arguments for the text
            // pattern.
            fenster.Add(Schrift(Texte.Hole("ui.importCodeExample", BeispielCode, ShareCodeLaenge),
                "code-klein", CodeTextLinks, CodeBeispielOben,
                CodeTextBreite, 24f));
        }

        /// <summary>
        /// Fussleiste.
        /// </summary>
        private void BaueCodefuss(VisualElement fenster)
        {
            // Fuss: Linie, Meldung, Knopfzeile
            fenster.Add(Zierbild("zierlinie", CodeLinieLinks, 429f,
                CodeLinieBreite, CodeLinieHoehe));
            // Kept in a field so the import coroutine can write its loading and error text into
            // it.
            _codeMeldung = Schrift(string.Empty, "seiten-meldung",
                40f, 446f, 700f,
                26f);
            fenster.Add(_codeMeldung);
            var abbrechen = Knopf(Texte.Hole("ui.cancel"), SchliesseCodefenster,
                CodeAbbrechenLinks, CodeKnopfOben,
                CodeAbbrechenBreite, "knopf-leer", KnopfHoehe);
            fenster.Add(abbrechen);
            var uebernehmen = Knopf(Texte.Hole("ui.import"), UebernimmCode,
                CodeImportLinks, CodeKnopfOben,
                CodeImportBreite,
                "knopf-voll", KnopfHoehe);
            // If an import started in an earlier window is still running, the new window's import
            // button starts disabled, because closing does not clear _codeLaeuft.
            uebernehmen.SetEnabled(!_codeLaeuft);
            fenster.Add(uebernehmen);
        }

        private void SchliesseCodefenster()
        {
            // Closing leaves the running flag to the request, so a window reopened meanwhile
            // cannot start the same import again.
            SchliesseUeberlagerung();
        }

        /// <summary>
        /// Reached from both the button and the Enter key.
        /// </summary>
        private void UebernimmCode()
        {
            // Ignores the call while an import is running or when no code field has been built
            // yet.
            if (_codeLaeuft || _codeFeld == null) { return; }
            _codeLaeuft = true;
            // The field's value is read once here, so edits made during the request do not change
            // what is sent.
            StartCoroutine(UebernimmCodeLauf(_codeFeld.value));
        }

        private IEnumerator UebernimmCodeLauf(string code)
        {
            // Drops the error style from a previous attempt before showing the loading text.
            _codeMeldung.RemoveFromClassList("seiten-meldung--fehler");
            _codeMeldung.text = Texte.Hole("ui.loading");
            ApiErgebnis<DeckAntwort> antwort = null;
            // A null code is sent as an empty string.
            yield return ServerApi.UebernimmDeck(Sitzung.Token, code ?? "", null,
                e => antwort = e);
            _codeLaeuft = false;
            if (antwort == null || !antwort.Erfolg)
            {
                _codeMeldung.text = Texte.Hole(antwort?.FehlerSchluessel ?? "error.network.serverError");
                _codeMeldung.AddToClassList("seiten-meldung--fehler");
                yield break;
            }
            Klaenge.Spiele(Klaenge.Gespeichert);
            // LadeDecks is awaited before the new deck's id is selected and the page is switched
            // to Spielen, so the redraw works on the reloaded list.
            yield return LadeDecks();
            _gewaehltesDeck = antwort.Daten.Id;
            // Only the success path closes the window; on failure it stays open with the message.
            SchliesseCodefenster();
            _seite = Seite.Spielen;
            ZeichneAlles();
        }

        /// <summary>
        /// Compares name, master, card count, then both card lists sorted, so order does not matter
        /// but the number of copies does. Example: snapshot [a, b, b] and deck [b, a, b] sort
        /// equal, so unchanged; [a, b] against [a, b, b] already differs on count.
        /// </summary>
        private bool DeckGeaendert =>
            _deckName != _standName
            || _meisterId != _standMeister
            || _deckKarten.Count != _standKarten.Count
            || !_deckKarten.OrderBy(x => x).SequenceEqual(_standKarten.OrderBy(x => x));

        /// <summary>
        /// A null argument starts a new deck: no id, the default name, an empty master and no
        /// cards. All filters, the open dropdown, pending dialog and grid page are reset.
        /// </summary>
        private void ZeigeDeckbau(DeckAntwort vorhanden)
        {
            _bearbeiteteDeckId = vorhanden?.Id;
            _deckName = vorhanden?.Name ?? Texte.Hole("ui.newDeckName");
            _meisterId = vorhanden?.MeisterId ?? string.Empty;
            _deckKarten.Clear();
            if (vorhanden != null) { _deckKarten.AddRange(vorhanden.KartenIds); }
            // The snapshot is taken after loading, so a freshly opened deck counts as unchanged
            // until edited.
            _standName = _deckName;
            _standMeister = _meisterId;
            _standKarten.Clear();
            // The snapshot is a separate list holding the same ids, so later edits to _deckKarten
            // leave it unchanged.
            _standKarten.AddRange(_deckKarten);
            _deckSuchtext = "";
            _deckFilterRune = null;
            _deckFilterArt = 0;
            _deckFilterKosten = 0;
            _offenesWahlfeld = 0;
            _deckbauFrage = DeckbauFrage.Keine;
            _deckGitterSeite = 0;
            // Without a master the master picker opens straight away, since the card search needs
            // a master.
            _meisterWahlOffen = string.IsNullOrEmpty(_meisterId);
            _seite = Seite.Decks;
            _deckbauOffen = true;
            ZeichneNavigation();
            ZeichneDeckbau();
        }

        /// <summary>
        /// Baut den geoeffneten Deckbau neu auf. Die Seitenflaeche wird geleert und alle Zeiger
        /// auf entfernte Bildteile werden zuerst geloest.
        /// </summary>
        private void ZeichneDeckbau()
        {
            // Overlay and card preview are closed first because their elements are removed
            // together with the page content.
            SchliesseUeberlagerung();
            SchliesseKartenVorschau();
            _seitenflaeche.Clear();
            _deckFlaeche = _seitenflaeche;
            // The search list's scroll position is saved before the list is dropped, so
            // BaueSuchliste can restore it after the rebuild.
            if (_suchliste != null) { _suchlisteStand = _suchliste.scrollOffset; }
            // BaueDeckbauKopf calls AktualisiereStatus before BaueDeckbauStatus creates the new
            // status label, so these fields must not still point at removed elements.
            _deckStatus = null;
            _speichernKnopf = null;
            _suchliste = null;
            BaueDeckAussenrahmen();
            BaueDeckSpalte(DeckSpalteRechtsX, true);
            BaueDeckbauKopf();
            BaueManakurve(1385f, _deckKarten);
            BaueSuchbanner(1385f);
            BaueDeckZaehlerzeile(DeckGitterLinksX, _deckKarten);
            BaueDeckGitter(DeckGitterLinksX, DeckNachNamen(_deckKarten),
                EntferneKarte);
            BaueDeckbauStatus();
            BaueKartensuche();
            // Master picker and confirmation dialog are built last, on an overlay, so they lie
            // above the page; both can be open together.
            if (_meisterWahlOffen || _deckbauFrage != DeckbauFrage.Keine)
            {
                OeffneUeberlagerung();
                _imDeckbau = true;
                if (_meisterWahlOffen) { BaueMeisterwahl(); }
                if (_deckbauFrage != DeckbauFrage.Keine) { BaueDeckbauFrage(); }
            }
            KopfZeigen();
        }

        /// <summary>
        /// Verlassen fragt zuerst nach Ungespeichertem.
        /// </summary>
        private void VerlasseDeckbau()
        {
            // With unsaved changes the discard question is shown through a redraw; otherwise the
            // deck list is shown straight away.
            if (DeckGeaendert)
            {
                _deckbauFrage = DeckbauFrage.Verwerfen;
                ZeichneDeckbau();
            }
            else
            {
                ZeigeDeckliste();
            }
        }

        private void BaueDeckbauKopf()
        {
            // Clicking the master head reopens the master picker through a full redraw.
            BaueDeckKopfMeister(DeckGitterLinksX, _meisterId,
                () => { _meisterWahlOffen = true; ZeichneDeckbau(); });
            var namensfeld = new TextField { value = _deckName };
            namensfeld.AddToClassList("deck-namensfeld");
            Setze(namensfeld, 411f, DeckKopfNameOben, BeiListeBreite, DeckKopfNameHoehe);
            // Name edits update the field and status only, without a full redraw that would
            // rebuild the field being typed in.
            namensfeld.RegisterValueChangedCallback(e => { _deckName = e.newValue; AktualisiereStatus(); });
            _deckFlaeche.Add(namensfeld);
            // Buttons are placed from x 1085 leftwards. Only an existing deck gets the delete
            // button, which shifts the rest left by DeckKopfQuadrat plus a 14 gap.
            float rechts = 1085f;
            if (_bearbeiteteDeckId != null)
            {
                AufDeckflaeche(DeckSymbolknopf("deck-muell",
                    rechts - DeckKopfQuadrat, DeckKopfKnopfOben,
                    () => { _deckbauFrage = DeckbauFrage.Loeschen; ZeichneDeckbau(); },
                    Texte.Hole("ui.delete"), 28f));
                rechts -= DeckKopfQuadrat + 14f;
            }
            _speichernKnopf = DeckKnopf(Texte.Hole("ui.save"),
                () => StartCoroutine(SpeichereDeck()),
                rechts - DeckKopfKnopfBreite, DeckKopfKnopfOben,
                DeckKopfKnopfBreite);
            AufDeckflaeche(_speichernKnopf);
            // The back button sits a fixed 480 plus 14 left of the current right edge, not derived
            // from the save button's width.
            AufDeckflaeche(DeckKnopf(Texte.Hole("ui.back"), VerlasseDeckbau,
                rechts - 480f - 14f,
                DeckKopfKnopfOben, DeckKopfKnopfBreite));
            AktualisiereStatus();
        }

        /// <summary>
        /// Statuszeile im Kopf.
        /// </summary>
        private void BaueDeckbauStatus()
        {
            // Created after the head, so the status update in BaueDeckbauKopf finds no label and
            // the call here fills it.
            _deckStatus = Schrift(string.Empty, "deck-status", 293f, DeckStatusOben, 1078f, DeckStatusHoehe);
            AufDeckflaeche(_deckStatus);
            AktualisiereStatus();
        }

        /// <summary>
        /// Kartensuche ganz rechts im Deckbau.
        /// </summary>
        private void BaueKartensuche()
        {
            float x = 1435f;
            AufDeckflaeche(Schrift(Texte.Hole("ui.cardSearch"), "deck-spalte-titel",
                x, SucheTitelOben, TischBlockTextBreite, 34f));
            BaueSuchfeld(x);
            // Numbers 1 to 3 identify the dropdowns; _offenesWahlfeld and the switch in
            // BaueWahlliste use the same numbers.
            BaueWahlfeld(1, Texte.Hole("ui.filterRune"), RunenName(_deckFilterRune),
                x, SucheKopfEinsOben, SucheFeldEinsOben, SucheWahlBreite);
            BaueWahlfeld(2, Texte.Hole("ui.filterKind"), ArtName(_deckFilterArt),
                x + SucheWahlBreite + 18f, SucheKopfEinsOben, SucheFeldEinsOben, SucheWahlBreite);
            BaueWahlfeld(3, Texte.Hole("ui.filterCost"),
                _deckFilterKosten == 0 ? Texte.Hole("ui.all") : _deckFilterKosten.ToString(),
                x, SucheKopfZweiOben, SucheFeldZweiOben, SucheWahlBreite);
            // Clears search text and all three filters, closes any dropdown and scrolls the list
            // to the top before redrawing.
            AufDeckflaeche(DeckKnopf(Texte.Hole("ui.reset"),
                () => { _deckSuchtext = ""; _deckFilterRune = null; _deckFilterArt = 0;
                    _deckFilterKosten = 0; _offenesWahlfeld = 0; ZurueckAnDenAnfang(); ZeichneDeckbau(); },
                x + SucheWahlBreite + 18f, SucheFeldZweiOben,
                SucheWahlBreite, SucheWahlHoehe));
            BaueSuchliste(x);
            // The open dropdown's list is built after the fields so it is drawn above them.
            if (_offenesWahlfeld != 0) { BaueWahlliste(x); }
        }

        private void BaueSuchfeld(float links)
        {
            AufDeckflaeche(Bauteile.Bild("deck-suchfeld", links, SucheFeldOben, SucheBreite, SucheFeldHoehe));
            var feld = new TextField { value = _deckSuchtext };
            feld.AddToClassList("deck-suchtext");
            Setze(feld, links + SucheFeldTextLinks, SucheFeldOben,
                316.64285f, SucheFeldHoehe);
            _deckFlaeche.Add(feld);
            feld.textEdition.placeholder = Texte.Hole("ui.searchCards");
            feld.textEdition.hidePlaceholderOnFocus = false;
            // Typing redraws only the search list, not the whole builder, and jumps back to the
            // top of the results.
            feld.RegisterValueChangedCallback(e =>
            { _deckSuchtext = e.newValue ?? ""; ZurueckAnDenAnfang(); ZeichneSuchliste(); });
        }

        private void BaueWahlfeld(int nummer, string beschriftung, string wert,
            float links, float kopfOben, float feldOben, float breite)
        {
            AufDeckflaeche(Schrift(beschriftung, "deck-wahl-kopf", links, kopfOben, breite, 24f));
            AufDeckflaeche(Bauteile.Bild("deck-dropdown", links, feldOben,
                breite, SucheWahlHoehe));
            var feld = new Button(() =>
            {
                // Clicking the open field closes it; clicking another opens that one instead.
                // Example: with 2 open, a click on 1 gives 1, another click on 1 gives 0.
                _offenesWahlfeld = _offenesWahlfeld == nummer ? 0 : nummer;
                ZeichneDeckbau();
            });
            feld.text = wert;
            feld.AddToClassList("deck-wahl");
            if (_offenesWahlfeld == nummer) { feld.AddToClassList("deck-wahl--offen"); }
            Setze(feld, links, feldOben, breite, SucheWahlHoehe);
            AufDeckflaeche(feld);
        }

        private string RunenName(Rune? rune) =>
            rune == null ? Texte.Hole("ui.all") : Texte.Hole("ui.rune." + rune.Value);

        /// <summary>
        /// Kind 0 and any other unlisted value show the "all" text.
        /// </summary>
        private string ArtName(int art) => art switch
        {
            1 => Texte.Hole("ui.kind.creatures"),
            2 => Texte.Hole("ui.kind.spells"),
            3 => Texte.Hole("ui.kind.shards"),
            _ => Texte.Hole("ui.all"),
        };

        private void BaueWahlliste(float links)
        {
            List<(string Text, Action Tat)> eintraege;
            // Any value other than 1 or 2 takes the cost branch, which sits under the cost field
            // on the second row.
            float x, y, breite;
            (eintraege, x, y, breite) = _offenesWahlfeld switch
            {
                1 => (RunenEintraege(), links, SucheFeldEinsOben, SucheWahlBreite),
                2 => (ArtEintraege(), links + SucheWahlBreite + 18f,
                    SucheFeldEinsOben, SucheWahlBreite),
                _ => (KostenEintraege(), links, SucheFeldZweiOben, SucheWahlBreite),
            };
            var liste = new VisualElement();
            liste.AddToClassList("deck-wahlliste");
            // Height is 34 per entry plus 8 of padding; the eight cost entries give 8 × 34 + 8 =
            // 280.
            Setze(liste, x, y + SucheWahlHoehe + 4f, breite, eintraege.Count * 34f + 8f);
            _deckFlaeche.Add(liste);
            for (int i = 0; i < eintraege.Count; i++)
            {
                (string text, Action tat) = eintraege[i];
                // Runs the entry's action, then closes the list, scrolls the results to the top
                // and redraws with the new filter.
                var zeile = new Button(() => { tat(); _offenesWahlfeld = 0; ZurueckAnDenAnfang(); ZeichneDeckbau(); });
                zeile.text = text;
                zeile.AddToClassList("deck-wahlliste-zeile");
                Setze(zeile, 4f, 4f + i * 34f, breite - 8f, 34f);
                liste.Add(zeile);
            }
        }

        /// <summary>
        /// Starts with "all" (no filter), then one entry per rune from RuneNames.All, then a
        /// Neutral entry.
        /// </summary>
        private List<(string Text, Action Tat)> RunenEintraege()
        {
            var liste = new List<(string, Action)>
            {
                (Texte.Hole("ui.all"), () => _deckFilterRune = null),
            };
            foreach (Rune rune in RuneNames.All)
            {
                Rune wert = rune;
                liste.Add((Texte.Hole("ui.rune." + rune), () => _deckFilterRune = wert));
            }
            liste.Add((Texte.Hole("ui.rune.Neutral"), () => _deckFilterRune = Rune.Neutral));
            return liste;
        }

        /// <summary>
        /// Kinds 0 to 3 take their labels from ArtName, so the list matches the text shown in the
        /// field.
        /// </summary>
        private List<(string Text, Action Tat)> ArtEintraege() =>
            Enumerable.Range(0, 4).Select(i =>
                (ArtName(i), (Action)(() => _deckFilterArt = i))).ToList();

        /// <summary>
        /// Offers "all" plus costs 1 to 7; a card whose KartenSortierung lies outside 1 to 7 shows
        /// only under "all".
        /// </summary>
        private List<(string Text, Action Tat)> KostenEintraege()
        {
            var liste = new List<(string, Action)>
            {
                (Texte.Hole("ui.all"), () => _deckFilterKosten = 0),
            };
            for (int k = 1; k <= 7; k++)
            {
                int wert = k;
                liste.Add((k.ToString(), () => _deckFilterKosten = wert));
            }
            return liste;
        }

        /// <summary>
        /// Zeroes both the live offset and the saved one, since ZeichneDeckbau copies the live
        /// offset into _suchlisteStand before a rebuild.
        /// </summary>
        private void ZurueckAnDenAnfang()
        {
            if (_suchliste != null) { _suchliste.scrollOffset = Vector2.zero; }
            _suchlisteStand = Vector2.zero;
        }

        /// <summary>
        /// Suchliste.
        /// </summary>
        private void BaueSuchliste(float links)
        {
            // A new scroll view is built on every redraw; only the horizontal scroller is always
            // hidden.
            _suchliste = new ScrollView { horizontalScrollerVisibility = ScrollerVisibility.Hidden,
                verticalScrollerVisibility = ScrollerVisibility.Auto };
            _suchliste.AddToClassList("deck-suchliste");
            Setze(_suchliste, links, SucheListeOben, SucheBreite, SucheListeHoehe);
            _deckFlaeche.Add(_suchliste);
            ZeichneSuchliste();
            // The saved offset is applied on a scheduled call rather than right after the list is
            // filled.
            _suchliste.schedule.Execute(() => _suchliste.scrollOffset = _suchlisteStand);
        }

        private void ZeichneSuchliste()
        {
            // Does nothing before a search list exists.
            if (_suchliste == null) { return; }
            // The preview is closed because the rows it may belong to are about to be removed.
            SchliesseKartenVorschau();
            _suchliste.Clear();
            RuneMasterDefinition meister = Meister;
            // Without a master no card list is shown, since the rune check below needs one.
            if (meister == null)
            {
                var hinweis = new Label(Texte.Hole("ui.chooseMasterFirst"));
                hinweis.AddToClassList("leerhinweis");
                _suchliste.Add(hinweis);
                return;
            }
            var ergebnis = SuchErgebnis(meister);
            if (ergebnis.Count == 0)
            {
                var leer = new Label(Texte.Hole("ui.noCards"));
                leer.AddToClassList("leerhinweis");
                _suchliste.Add(leer);
                return;
            }
            foreach (DeckCardDefinition karte in ergebnis)
            {
                _suchliste.Add(Suchzeile(karte));
            }
        }

        /// <summary>
        /// Suchtreffer.
        /// </summary>
        private List<DeckCardDefinition> SuchErgebnis(RuneMasterDefinition meister)
        {
            // The text is trimmed; an empty result turns off the name filter.
            string suche = (_deckSuchtext ?? "").Trim();
            // Keeps only cards owned at least once and allowed by the master's runes, then applies
            // the rune, kind and cost filters and a case-insensitive name substring. Results are
            // sorted by KartenSortierung, then by name in the current culture.
            return _karten.DeckCards
                .Where(k => Besitz(k.Id) > 0)
                .Where(k => DeckValidator.IsRuneAllowed(k, meister))
                .Where(k => _deckFilterRune == null || k.Rune == _deckFilterRune.Value)
                .Where(PasstZurDeckArt)
                .Where(k => _deckFilterKosten == 0 || KartenSortierung(k) == _deckFilterKosten)
                .Where(k => suche.Length == 0
                    || _texte.NameOf(k).IndexOf(suche, StringComparison.OrdinalIgnoreCase) >= 0)
                .OrderBy(KartenSortierung)
                .ThenBy(k => _texte.NameOf(k), StringComparer.CurrentCulture)
                .ToList();
        }

        /// <summary>
        /// Kind 0 and any unlisted value accept every card.
        /// </summary>
        private bool PasstZurDeckArt(DeckCardDefinition karte) => _deckFilterArt switch
        {
            1 => karte is CreatureDefinition,
            2 => karte is SpellDefinition,
            3 => karte is ShardDefinition,
            _ => true,
        };
    }
}
