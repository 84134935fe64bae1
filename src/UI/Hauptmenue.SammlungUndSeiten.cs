/*
 * Builds the main menu's card collection view and several simple book pages on a stage with fixed
 * coordinates. The collection view is a framed card grid with a search box, a filter popup and
 * page arrows; the other pages cover deck share codes, player search and the profile. Filter and
 * paging state lives in fields that handlers change before redrawing. Handlers redraw either just
 * the grid through ZeichneGitter, or the whole page through ZeichneSeite when the filter popup has
 * to appear or disappear. GefilterteKarten yields the visible card list for both drawing and page
 * clamping, and server calls run as coroutines that write their outcome into labels.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Galsanix.Cards;
using Galsanix.Cards.Localization;
using Galsanix.Engine;
using Galsanix.Netzwerk;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;

namespace Galsanix.UI
{
    public sealed partial class Hauptmenue : MonoBehaviour
    {
        /// <summary>
        /// Lays out the collection relative to the frame rectangle, so most positions are fractions
        /// of its size. The grid is spalten cards plus spalten-1 gaps wide, centred in the inner
        /// width; with 11 columns that is 11*KarteBreite + 10*KarteLuft. It must run before
        /// ZeichneGitter can draw anything, because it creates _gitter and sets the grid geometry
        /// fields.
        /// </summary>
        private void BaueSammlung(float rahmenLinks, float rahmenOben, float rahmenBreite, float rahmenHoehe, int spalten)
        {
            AufBuehne(Zierbild("uebersichtrahmen", rahmenLinks, rahmenOben, rahmenBreite, rahmenHoehe));
            float innenLinks = rahmenLinks + InnenLinks * rahmenBreite;
            float innenBreite = 0.94129837f * rahmenBreite;
            _gitterOben = rahmenOben + InnenOben * rahmenHoehe + GitterLuft;
            // This height is later split by ZeichneGitter into three card rows and two equal gaps.
            _gitterHoehe = 0.67034996f * rahmenHoehe - 16f;
            _gitterSpalten = spalten;
            _gitterBreite = spalten * KarteBreite + (spalten - 1) * KarteLuft;
            _gitterLinks = innenLinks + (innenBreite - _gitterBreite) / 2f;
            AufBuehne(Schrift(Texte.Hole("ui.collection"), "rahmen-titel", rahmenLinks + 0.019f * rahmenBreite + 24f, 286f, 260f, 34f));

            float streifenOben = rahmenOben + DruckStreifenY * rahmenHoehe;
            float streifenHoehe = DruckStreifenHoehe * rahmenHoehe;
            TextField suchBox = new TextField { value = _suchtext };
            suchBox.AddToClassList("suchfeld");
            var platzhalter = new Label(Texte.Hole("ui.searchCards"));
            platzhalter.AddToClassList("suchfeld-platzhalter");
            // Ignoring picking lets clicks on the placeholder fall through to the text field
            // underneath.
            platzhalter.pickingMode = PickingMode.Ignore;
            Setze(suchBox, rahmenLinks + DruckSuchfeldX * rahmenBreite, streifenOben, DruckSuchfeldBreite * rahmenBreite, streifenHoehe);
            // A search change sends the view back to the first page, because the old page index
            // may lie past the end of the new result list. It then redraws only the grid and
            // leaves the search box in place.
            suchBox.RegisterValueChangedCallback(e =>
            {
                _suchtext = e.newValue ?? "";
                _sammlungSeite = 0;
                platzhalter.style.display = string.IsNullOrEmpty(_suchtext) ? DisplayStyle.Flex : DisplayStyle.None;
                ZeichneGitter();
            });
            // The placeholder overlaps the box, shifted 14 px right and 20 px narrower, and is
            // shown only while the search text is empty.
            Setze(platzhalter, rahmenLinks + DruckSuchfeldX * rahmenBreite + 14f, streifenOben,
                DruckSuchfeldBreite * rahmenBreite - 2 * 10f, streifenHoehe);
            // Sets the initial visibility from the restored search text, because the change
            // callback fires only on later edits.
            platzhalter.style.display = string.IsNullOrEmpty(_suchtext) ? DisplayStyle.Flex : DisplayStyle.None;
            AufBuehne(suchBox);
            AufBuehne(platzhalter);

            var filterKnopf = new VisualElement();
            filterKnopf.AddToClassList("druckknopf");
            filterKnopf.tooltip = Texte.Hole("ui.filter");
            Setze(filterKnopf, rahmenLinks + DruckFilterX * rahmenBreite, streifenOben, DruckFilterBreite * rahmenBreite, streifenHoehe);
            // Toggling the flag alone does nothing visible; the page rebuild runs this method
            // again, which adds the filter field only while _filterOffen is set.
            filterKnopf.RegisterCallback<ClickEvent>(_ => { _filterOffen = !_filterOffen; ZeichneSeite(); });
            AufBuehne(filterKnopf);

            var reset = new VisualElement();
            reset.AddToClassList("druckknopf");
            reset.tooltip = Texte.Hole("ui.reset");
            Setze(reset, rahmenLinks + DruckReset * rahmenBreite, streifenOben, DruckResetBreite * rahmenBreite, streifenHoehe);
            // Puts every filter back to its default: empty search, no rune, kind 0 (all), first
            // page, popup closed.
            reset.RegisterCallback<ClickEvent>(_ =>
            {
                _suchtext = "";
                _filterRune = null;
                _filterArt = 0;
                _sammlungSeite = 0;
                _filterOffen = false;
                ZeichneSeite();
            });
            AufBuehne(reset);

            // The grid layer spans the whole stage and ignores picking itself, so the cards inside
            // use absolute stage coordinates. Elements beneath it stay clickable, while the cards
            // added to it still get their own mouse events.
            _gitter = new VisualElement();
            _gitter.pickingMode = PickingMode.Ignore;
            Setze(_gitter, 0f, 0f, BuehneBreite, BuehneHoehe);
            AufBuehne(_gitter);

            // The page label is created here before the final ZeichneGitter call, which writes the
            // page text into it.
            BaueBlaettern(rahmenLinks, rahmenOben, rahmenBreite, rahmenHoehe, innenLinks);
            if (_filterOffen)
            {
                // Anchors the popup just below the filter button's strip, 8 px lower.
                BaueFilterfeld(rahmenLinks + DruckFilterX * rahmenBreite, streifenOben + streifenHoehe + 8f);
            }
            ZeichneGitter();
        }

        private void BaueBlaettern(float rahmenLinks, float rahmenOben, float rahmenBreite, float rahmenHoehe, float innenLinks)
        {
            // Die Pfeile als Druckpunkte auf den Bildpfeilen; die Anzeige im 'Seite 1'-Feld am Buchrand.
            float blaetterOben = rahmenOben + DruckBlaetternY * rahmenHoehe;
            float blaetterHoehe = DruckBlaetternHoehe * rahmenHoehe;
            var zurueck = new VisualElement();
            zurueck.AddToClassList("druckknopf");
            Setze(zurueck, rahmenLinks + DruckZurueckX * rahmenBreite, blaetterOben, DruckPfeilBreite * rahmenBreite, blaetterHoehe);
            zurueck.RegisterCallback<ClickEvent>(_ => Blaettere(-1));
            AufBuehne(zurueck);

            var vor = new VisualElement();
            vor.AddToClassList("druckknopf");
            Setze(vor, rahmenLinks + DruckVorX * rahmenBreite, blaetterOben, DruckPfeilBreite * rahmenBreite, blaetterHoehe);
            vor.RegisterCallback<ClickEvent>(_ => Blaettere(+1));
            AufBuehne(vor);

            _blaetterAnzeige = Schrift(string.Empty, "blaetter-anzeige", innenLinks + 16f, blaetterOben + 4f, 220f, 28f);
            AufBuehne(_blaetterAnzeige);
        }

        /// <summary>
        /// Counts pages as ceil(card count / ProSeite), at least 1, and clamps the new index into
        /// range. Example: 40 cards at 33 per page gives ceil(1.21) = 2 pages, so going forward
        /// from the second page stays there. An empty list still counts as one page, so the index
        /// stays 0.
        /// </summary>
        private void Blaettere(int richtung)
        {
            int seiten = Mathf.Max(1, Mathf.CeilToInt((float)GefilterteKarten().Count / ProSeite));
            _sammlungSeite = Mathf.Clamp(_sammlungSeite + richtung, 0, seiten - 1);
            ZeichneGitter();
        }

        /// <summary>
        /// With the 11 columns used by BaueKartenSeite, one page holds 33 cards.
        /// </summary>
        private int ProSeite => _gitterSpalten * 3;     // drei Reihen

        /// <summary>
        /// Applies the kind filter, then the rune filter, then a case-insensitive substring match
        /// on the localised name. The result is sorted by the rune's numeric value and then by
        /// name. A search text that is empty after trimming matches every card. The list is rebuilt
        /// on every call.
        /// </summary>
        private List<CardDefinition> GefilterteKarten()
        {
            string suche = (_suchtext ?? "").Trim();
            return _karten.All
                .Where(PasstZurArt)
                .Where(karte => !_filterRune.HasValue || RuneVon(karte) == _filterRune.Value)
                .Where(karte => suche.Length == 0 || _texte.NameOf(karte).IndexOf(suche, System.StringComparison.OrdinalIgnoreCase) >= 0)
                .OrderBy(karte => (int)RuneVon(karte))
                .ThenBy(karte => _texte.NameOf(karte))
                .ToList();
        }

        private bool PasstZurArt(CardDefinition karte)
        {
            // The codes 1 to 5 are the indices of the kind buttons in BaueFilterfeld; 0 or any
            // other value lets every card through.
            return _filterArt switch
            {
                1 => karte is CreatureDefinition,
                2 => karte is SpellDefinition,
                3 => karte is ShardDefinition,
                4 => karte is RuneMasterDefinition,
                5 => karte is HighRuneDefinition,
                _ => true,
            };
        }

        private static Rune RuneVon(CardDefinition karte)
        {
            // Rune masters are sorted and filtered by their first rune, and any card that is none
            // of these three types counts as neutral.
            return karte switch
            {
                DeckCardDefinition d => d.Rune,
                RuneMasterDefinition r => r.FirstRune,
                HighRuneDefinition h => h.Rune,
                _ => Rune.Neutral,
            };
        }

        private void ZeichneGitter()
        {
            // Returns early if the grid layer has not been built yet.
            if (_gitter == null)
            {
                return;
            }
            _gitter.Clear();
            var karten = GefilterteKarten();
            int seiten = Mathf.Max(1, Mathf.CeilToInt((float)karten.Count / ProSeite));
            // Clamps the page again here, because a filter change may have shrunk the list below
            // the stored page.
            _sammlungSeite = Mathf.Clamp(_sammlungSeite, 0, seiten - 1);
            if (_blaetterAnzeige != null)
            {
                // An empty list shows the no-cards text rather than a page count.
                _blaetterAnzeige.text = karten.Count == 0 ? Texte.Hole("ui.noCards") : Texte.Hole("ui.page", _sammlungSeite + 1, seiten);
            }
            // Drei Reihen gleichen Abstands, mittig zwischen Streifenunterkante und Blaetterband.
            float schritt = (_gitterHoehe - 3 * KarteHoehe) / 2f + KarteHoehe;
            // Each slot maps to column slot % _gitterSpalten and row slot / _gitterSpalten; with
            // 11 columns, slot 14 lands in column 3, row 1. The loop stops at the first index past
            // the list, so the last page may be partly filled. The row step is KarteHoehe plus
            // half of the height left after three cards, and the column step is AvatarSchritt.
            for (int slot = 0; slot < ProSeite; slot++)
            {
                int index = _sammlungSeite * ProSeite + slot;
                if (index >= karten.Count)
                {
                    break;
                }
                int spalte = slot % _gitterSpalten;
                int zeile = slot / _gitterSpalten;
                _gitter.Add(Sammelkarte(karten[index], _gitterLinks + spalte * AvatarSchritt, _gitterOben + zeile * schritt));
            }
        }

        /// <summary>
        /// Builds one card tile, using the card image as its background, or the empty style when no
        /// image loads. High runes count as not collectible, so they get no count label and are
        /// never marked missing. Other cards show "n×", or "0" together with the missing style.
        /// Hovering opens the preview and leaving closes it.
        /// </summary>
        private VisualElement Sammelkarte(CardDefinition karte, float links, float oben)
        {
            VisualElement kasten = new VisualElement();
            kasten.AddToClassList("sammelkarte");
            Setze(kasten, links, oben, KarteBreite, KarteHoehe);
            var bild = Kartenbilder.Lade(karte.Id);
            if (bild != null)
            {
                kasten.style.backgroundImage = new StyleBackground(bild);
            }
            else
            {
                kasten.AddToClassList("sammelkarte--leer");
            }
            int anzahl = Besitz(karte.Id);
            bool sammelbar = !(karte is HighRuneDefinition);
            if (sammelbar && anzahl == 0)
            {
                kasten.AddToClassList("sammelkarte--fehlt");
            }
            if (sammelbar)
            {
                var anzahlSchild = new Label(anzahl > 0 ? $"{anzahl}×" : "0");
                anzahlSchild.AddToClassList("sammel-anzahl");
                anzahlSchild.pickingMode = PickingMode.Ignore;
                // The count label sits in a 24 px strip 145 px below the top of the tile and
                // ignores picking, so hover events stay on the tile.
                Setze(anzahlSchild, 0f, 145f, KarteBreite, 24f);
                kasten.Add(anzahlSchild);
            }
            kasten.RegisterCallback<MouseEnterEvent>(_ => ZeigeKartenVorschau(kasten, karte));
            kasten.RegisterCallback<MouseLeaveEvent>(_ => SchliesseKartenVorschau());
            return kasten;
        }

        private void BaueFilterfeld(float ankerLinks, float oben)
        {
            VisualElement feld = new VisualElement();
            feld.AddToClassList("filterfeld");
            // Places the 250 px popup so it ends 60 px right of the anchor (left edge = anchor -
            // 190), and never starts further right than 1650.
            Setze(feld, Mathf.Min(ankerLinks - 250f + 60f, 1650f), oben, 250f, 342f);
            AufBuehne(feld);

            feld.Add(Schrift(Texte.Hole("ui.filterRune"), "filter-kopf", 12f, 10f, 226f, 24f));
            // The rune buttons are "all" (null, clearing the filter), every entry of
            // RuneNames.All, and then Neutral added at the end.
            var runenKnoepfe = new List<(string Name, Rune? Wert)> { (Texte.Hole("ui.all"), null) };
            runenKnoepfe.AddRange(RuneNames.All.Select(r => (Texte.Hole("ui.rune." + r), (Rune?)r)));
            runenKnoepfe.Add((Texte.Hole("ui.rune.Neutral"), (Rune?)Rune.Neutral));
            for (int i = 0; i < runenKnoepfe.Count; i++)
            {
                // Each button's lambda captures its own local value and not the shared list entry.
                // Comparing nullable values means "all" is highlighted exactly when no rune filter
                // is set.
                Rune? wert = runenKnoepfe[i].Wert;
                var knopf = new Button(() => { _filterRune = wert; _sammlungSeite = 0; ZeichneSeite(); }) { text = runenKnoepfe[i].Name };
                knopf.AddToClassList("filterknopf");
                if (_filterRune == wert)
                {
                    knopf.AddToClassList("filterknopf--an");
                }
                // Buttons sit two per row, 114 px apart horizontally and 32 px per row, starting
                // 38 px from the top.
                Setze(knopf, 12f + (i % 2) * 114f, 38f + (i / 2) * 32f, 110f, 28f);
                feld.Add(knopf);
            }
            feld.Add(Schrift(Texte.Hole("ui.filterKind"), "filter-kopf", 12f, BeiSpalteOben, 226f, 24f));
            var arten = new[] { Texte.Hole("ui.all"), Texte.Hole("ui.kind.creatures"), Texte.Hole("ui.kind.spells"), Texte.Hole("ui.kind.shards"), Texte.Hole("ui.kind.masters"), Texte.Hole("ui.kind.highRunes") };
            for (int i = 0; i < arten.Length; i++)
            {
                // The button index doubles as the _filterArt code that PasstZurArt reads, so the
                // order of arten must match its switch.
                int wert = i;
                var knopf = new Button(() => { _filterArt = wert; _sammlungSeite = 0; ZeichneSeite(); }) { text = arten[i] };
                knopf.AddToClassList("filterknopf");
                if (_filterArt == i)
                {
                    knopf.AddToClassList("filterknopf--an");
                }
                // The kind buttons start at 200 px and the close button at 302 px, inside the
                // popup's 342 px height.
                Setze(knopf, 12f + (i % 2) * 114f, 200f + (i / 2) * 32f, 110f, 28f);
                feld.Add(knopf);
            }
            var wegKnopf = new Button(() => { _filterOffen = false; ZeichneSeite(); }) { text = Texte.Hole("ui.close") };
            wegKnopf.AddToClassList("filterknopf");
            Setze(wegKnopf, 12f, 302f, 226f, 28f);
            feld.Add(wegKnopf);
        }

        // ------------------------------------------------------------------ Einfache Buchseite

        private void BaueEinfachenRahmen(string titel)
        {
            // Draws the shared frame, title and rule that the simple book pages build on.
            AufBuehne(Zierbild("rahmengross", SeiteRahmenLinks, SeiteRahmenOben, SeiteRahmenBreite, SeiteRahmenHoehe));
            AufBuehne(Schrift(titel, "rahmen-titel", 665f, SeiteTitelOben, 500f, 34f));
            AufBuehne(Strich(665f, SeiteStrichOben, 840f));
        }

        // ------------------------------------------------------------------ Kartenseite (Sammlung / dein Deck)

        private void BaueKartenSeite()
        {
            float rahmenBreite = 1696.465675f;
            float rahmenHoehe = 829.519424f;
            // Shifting the frame left by 0.019 of its width cancels the same offset that
            // BaueSammlung adds for the title. The title therefore lands at InhaltLinks + 24, and
            // the grid gets 11 columns.
            BaueSammlung(InhaltLinks - 0.019f * rahmenBreite, InhaltOben - 0.05f * rahmenHoehe, rahmenBreite, rahmenHoehe, 11);
        }

        // ------------------------------------------------------------------ Deck teilen

        private IEnumerator TeileDeck(DeckAntwort deck)
        {
            ApiErgebnis<TeilCodeAntwort> antwort = null;
            // Waits for the server call; the callback stores the result in antwort.
            yield return ServerApi.TeileDeck(Sitzung.Token, deck.Id, e => antwort = e);
            // The share code is shown only when a result came back and reports success; otherwise
            // nothing is displayed.
            if (antwort != null && antwort.Erfolg)
            {
                ZeigeTeilCode(deck.Name, antwort.Daten.Formatiert);
            }
        }

        private void ZeigeTeilCode(string deckName, string code)
        {
            // Opens the overlay and builds the dialog into _inhalt: deck name, hint, code, then
            // copy, credits and close buttons.
            OeffneUeberlagerung();
            var rahmen = new VisualElement();
            rahmen.AddToClassList("einstellungen");
            _inhalt.Add(rahmen);
            var titel = new Label(deckName);
            titel.AddToClassList("einstellungen-titel");
            rahmen.Add(titel);
            var hinweis = new Label(Texte.Hole("ui.shareHint"));
            hinweis.AddToClassList("hinweis");
            rahmen.Add(hinweis);
            var zahl = new Label(code);
            zahl.AddToClassList("teilcode");
            rahmen.Add(zahl);

            // Writes the code to the system clipboard through Unity's copy buffer.
            var kopieren = new Button(() => GUIUtility.systemCopyBuffer = code) { text = Texte.Hole("ui.copy") };
            kopieren.AddToClassList("zierknopf");
            rahmen.Add(kopieren);

            var credits = new Button(() => ZeigeCredits()) { text = Texte.Hole("ui.credits") };
            credits.AddToClassList("zierknopf");
            credits.AddToClassList("zierknopf--klein");
            rahmen.Add(credits);

            var fertig = new Button(SchliesseUeberlagerung) { text = Texte.Hole("ui.close") };
            fertig.AddToClassList("zierknopf");
            rahmen.Add(fertig);
        }

        private void ZeigeCredits()
        {
            // Replaces the overlay content with the credits and hands ZeigeEinstellungen to
            // Credits.Baue.
            OeffneUeberlagerung();
            Credits.Baue(_inhalt, ZeigeEinstellungen);
        }

        // ------------------------------------------------------------------ Suche

        private void BaueSucheSeite()
        {
            BaueEinfachenRahmen(Texte.Hole("ui.leaderboard"));
            AufBuehne(Schrift(Texte.Hole("ui.searchPlayerHint"), "seiten-text", 665f, SeiteInhaltOben, 840f, 40f));
            // The field starts filled with the player's own display name. Pressing Enter or the
            // search button starts the same lookup.
            var suchfeld = new TextField { value = Sitzung.Anzeigename };
            suchfeld.AddToClassList("seiten-feld");
            Setze(suchfeld, 785f, 416f, 600f, FeldHoehe);
            AufBuehne(suchfeld);
            _sucheErgebnis = Schrift(string.Empty, "seiten-ergebnis", 665f, 550f, 840f, 40f);
            AufBuehne(_sucheErgebnis);

            suchfeld.RegisterCallback<KeyDownEvent>(e =>
            {
                var taste = e.keyCode;
                if (taste == KeyCode.Return || taste == KeyCode.KeypadEnter)
                {
                    StartCoroutine(SucheSpieler(suchfeld.value));
                }
            });
            AufBuehne(Knopf(Texte.Hole("ui.nav.search"), () => StartCoroutine(SucheSpieler(suchfeld.value)), 955f, 486f, 260f, "knopf-import", KnopfHoehe));
        }

        private IEnumerator SucheSpieler(string name)
        {
            // Shows the loading text at once, then replaces it with the result when the request
            // finishes.
            _sucheErgebnis.text = Texte.Hole("ui.loading");
            ApiErgebnis<RanglistenEintrag> antwort = null;
            // A null name is sent as an empty string.
            yield return ServerApi.MeinPlatz(name ?? "", e => antwort = e);
            // Failure, a missing reply and empty data all lead to the same not-found text.
            _sucheErgebnis.text = antwort != null && antwort.Erfolg && antwort.Daten != null
                ? antwort.Daten.Anzeigename + " — " + Texte.Hole("ui.rank", antwort.Daten.Platz, antwort.Daten.Wertung, antwort.Daten.Siege, antwort.Daten.Niederlagen)
                : Texte.Hole("ui.noPlayerFound");
        }

        // ------------------------------------------------------------------ Profil

        private void BaueProfilSeite()
        {
            BaueEinfachenRahmen(Texte.Hole("ui.nav.profile"));

            VisualElement eigen = new VisualElement();
            eigen.AddToClassList("freunde-bild");
            eigen.AddToClassList("profil-bild--eigen");
            eigen.tooltip = Texte.Hole("ui.chooseAvatar");
            // The avatar texture is looked up under Brett/Meister by the session's avatar name; if
            // it is missing, the tile keeps its styled background.
            var bild = Resources.Load<Texture2D>("Brett/Meister/" + Sitzung.Avatar);
            if (bild != null)
            {
                eigen.style.backgroundImage = new StyleBackground(bild);
            }
            Setze(eigen, 675f, SeiteInhaltOben, 130f, 130f);
            eigen.RegisterCallback<ClickEvent>(_ => ZeigeAvatarwahl());
            AufBuehne(eigen);

            AufBuehne(Schrift(Spielername, "profil-name", 835f, 380f, 500f, 44f));
            // Falls back to the no-rank text while _meinPlatz is null.
            AufBuehne(Schrift(_meinPlatz != null
                ? Texte.Hole("ui.rank", _meinPlatz.Platz, _meinPlatz.Wertung, _meinPlatz.Siege, _meinPlatz.Niederlagen)
                : Texte.Hole("ui.noRankYet"), "seiten-text", 835f, 430f, 600f, 30f));
            // Shows the number of owned entries against the total card count.
            AufBuehne(Schrift(Texte.Hole("ui.collectionSize", _besitz.Count, _karten.Count), "seiten-text", 835f, 462f, 600f, 30f));
            // The level always reads 1, and KommtNoch tags the label with the "soon" text key.
            var stufe = Schrift(Texte.Hole("ui.level", 1), "seiten-text", 835f, 494f, 300f, 30f);
            KommtNoch(stufe, "ui.soon.level");
            AufBuehne(stufe);
            AufBuehne(Schrift(Texte.Hole("ui.version", Bauversion.Nummer), "seiten-klein", 675f, 923f, 400f, 26f));

            AufBuehne(Knopf(Texte.Hole("ui.profile.show"), () => ZeigeProfil(0), 675f, 590f, 260f, "knopf-import", KnopfHoehe));
            AufBuehne(Knopf(Texte.Hole("ui.settings"), ZeigeEinstellungen, 955f, 590f, 260f, "knopf-import", KnopfHoehe));
            AufBuehne(Knopf(Texte.Hole("ui.logout"), Abmelden, 1235f, 590f, 260f, "knopf-import", KnopfHoehe));
        }
    }
}
