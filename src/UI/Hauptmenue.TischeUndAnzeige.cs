using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Galsanix.Cards;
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
        /// Draws a rune marker. With a texture for the rune it is placed around the shield centre;
        /// without one it becomes a hollow 18x18 box at the design point, with a class for the
        /// rune.
        /// </summary>
        private static VisualElement RunenPunkt(Rune rune, float links, float oben)
        {
            var punkt = new VisualElement { pickingMode = PickingMode.Ignore };
            // Die Schildmitte liegt 9 Punkte rechts und unterhalb des Gestaltungspunkts.
            float schildLinks = links + 9f;
            float schildOben = oben + 9f;
            // The resource path uses the enum name in lower case, so texture file names must match
            // it.
            var bild = Resources.Load<Texture2D>("Brett/Runen/" + rune.ToString().ToLowerInvariant());
            if (bild != null)
            {
                punkt.AddToClassList("deck-rune");
                punkt.style.backgroundImage = new StyleBackground(bild);
                // Die Kante des Kastens sitzt 12,205480 Punkte links und 11,835616 Punkte
                // oberhalb der Schildmitte.
                Setze(
                    punkt,
                    schildLinks - 12.20548f,
                    schildOben - 11.835616f,
                    DeckRuneKasten,
                    DeckRuneKasten);
                return punkt;
            }
            punkt.AddToClassList("deck-rune--leer");
            punkt.AddToClassList("deck-rune--" + rune.ToString().ToLowerInvariant());
            // The fallback uses the unshifted design point and does not subtract the box offsets
            // above.
            Setze(punkt, links, oben, DeckRuneGroesse, DeckRuneGroesse);
            return punkt;
        }
        // ------------------- Spielen: Suche und freundliche Tische -------------------

        // Vier Suchblöcke auf dem mittleren Sockel, alle gleich breit.
        private void BaueSpielersuche()
        {
            AufBuehne(Zierbild("rahmen-auswahl", SucheRahmenLinks, SucheRahmenOben, SucheRahmenBreite, SucheRahmenHoehe));
            AufBuehne(Schrift(Texte.Hole("ui.playerSearch"), "rahmen-titel", 1494, 286, 340, 34));

            // Der Grund hinter den Suchblöcken.
            var grund = new VisualElement { pickingMode = PickingMode.Ignore };
            grund.AddToClassList("suchblock-grund");
            Setze(grund, SuchGrundLinks, SuchGrundOben, SuchGrundBreite, SuchGrundHoehe);
            AufBuehne(grund);

            BaueSuchblock(0, "raute-suche", "ui.quickMatch", "ui.quickMatchHint", "ui.startSearch",
                () => StarteSuche(false), null);
            BaueSuchblock(1, "raute-freundschaft", "ui.friendlyMatch", "ui.friendlyMatchHint",
                "ui.inviteFriend", ZeigeFreunde, null);
            BaueSuchblock(2, "raute-code", "ui.enterCode", "ui.enterCodeHint", "ui.enterCode",
                ZeigeTischfenster, null);
            BaueSuchblock(3, "schwerter", "ui.practice", "ui.practiceHint", "ui.startPractice",
                () => StarteSuche(true), null);
        }

        private void BaueSuchblock(int platz, string zeichen, string titel, string hinweis,
            string knopfText, Action tat, string? ausgegrautWeil)
        {
            // Blocks are stacked at a fixed step from the first top edge; slot 0 sits at
            // SuchBoxErsteOben.
            float oben = SuchBoxErsteOben + platz * SuchBoxSchritt;
            var block = new VisualElement();
            block.AddToClassList("suchblock");
            Setze(block, SuchBoxLinks, oben, SuchBoxBreite, SuchBoxHoehe);
            AufBuehne(block);

            block.Add(Ikon(zeichen, SuchRauteLinks, 29.5f, SuchRauteGroesse, SuchRauteGroesse));
            block.Add(Schrift(Texte.Hole(titel), "block-titel", SuchTextLinks, SuchTitelOben, SuchTextBreite, 24));
            block.Add(Schrift(Texte.Hole(hinweis), "block-text", SuchTextLinks, SuchErklaerungOben, SuchTextBreite, 24));

            // Was noch nicht geht, ist ausgeschaltet, nicht versteckt.
            var knopf = Knopf(Texte.Hole(knopfText), ausgegrautWeil == null ? tat : null,
                SuchTextLinks, SuchKnopfOben, SuchKnopfBreite, "knopf-import", KnopfHoehe);
            // A reason for greying out wins: the action is not attached at all. Without a reason,
            // the button is only disabled while _wartet is true, and only at build time.
            if (ausgegrautWeil != null) KommtNoch(knopf, ausgegrautWeil);
            else if (_wartet) knopf.SetEnabled(false);
            block.Add(knopf);
        }

        private void AufBuehne(VisualElement element) => _seitenflaeche.Add(element);

        // Ein feiner Zierstrich.
        private static VisualElement Strich(float links, float oben, float breite)
        {
            var strich = new VisualElement { pickingMode = PickingMode.Ignore };
            strich.AddToClassList("zierstrich");
            Setze(strich, links, oben, breite, 1);
            return strich;
        }

        // -------------------------------- das Tischfenster -------------------------------

        // Der freundliche Tisch: einen aufmachen oder mit einem Code beitreten.
        private void ZeigeTischfenster()
        {
            _tischschritt = Tischschritt.Wahl;
            _tischCode = null;
            _tischOffen = true;
            ZeichneTischfenster();
        }

        // Eine Einladung an einen Tisch: von wem und mit welchem Code.
        private void ZeigeEinladung(string von, string code)
        {
            _einladungVon = von;
            _einladungCode = code;
            _tischschritt = Tischschritt.Einladung;
            _tischOffen = true;
            Klaenge.Spiele(Klaenge.GegnerGefunden);
            ZeichneTischfenster();
        }

        // Schließt das Fenster. Ein aufgemachter Tisch, der noch nicht gefüllt ist, geht ein:
        // der Code ist danach nutzlos. Jede andere Lage braucht nichts aufzuräumen.
        private void SchliesseTischfenster()
        {
            // Only a table this client opened and got a code for is closed on the server. While
            // still waiting for the code, or when joining or answering an invitation, nothing is
            // sent.
            if (_tischschritt == Tischschritt.Wartet && _tischCode != null)
            {
                _verbindung?.SchliesseTisch();
            }
            _tischOffen = false;
            // The code is dropped on every close, so the copy button and the waiting view start
            // empty next time.
            _tischCode = null;
            SchliesseUeberlagerung();
        }

        // Eingabefenster wie Kartenkasten und Importfenster: 780x569 mit Rahmenbild und Titel.
        private void ZeichneTischfenster()
        {
            // TischSteht and TischWeg can call this after the window was closed; the guard keeps a
            // closed window from reappearing.
            if (!_tischOffen) return;

            // Clears the overlay before each redraw, so switching steps rebuilds the window
            // instead of stacking elements.
            OeffneUeberlagerung();

            var rahmen = new VisualElement { pickingMode = PickingMode.Ignore };
            Setze(rahmen, 0, 0, BuehneBreite, BuehneHoehe);
            _inhalt.Add(rahmen);
            rahmen.Add(Bauteile.Bild("fenster-klein", TischLinks, TischOben, TischBreite, TischHoehe));

            var fenster = new VisualElement();
            fenster.AddToClassList("codefenster");
            Setze(fenster, TischLinks, TischOben, TischBreite, TischHoehe);
            _inhalt.Add(fenster);

            fenster.Add(Schrift(Texte.Hole(TitelSchluessel()), "beitritt-titel", 0, TischTitelOben, TischBreite, 44));

            var schliessen = new VisualElement { tooltip = Texte.Hole("ui.close") };
            Setze(schliessen, TischSchliessenLinks, TischSchliessenOben, TischSchliessenGroesse, TischSchliessenGroesse);
            schliessen.RegisterCallback<ClickEvent>(_ => SchliesseTischfenster());
            fenster.Add(schliessen);

            // Zwei Zierlinien: unter dem Titel und über dem Fußrand.
            fenster.Add(Bauteile.Bild("zierlinie", TischLinieLinks, 79, TischLinieBreite, TischLinieHoehe));
            fenster.Add(Bauteile.Bild("zierlinie", TischLinieLinks, 429, TischLinieBreite, TischLinieHoehe));

            // Each redraw creates a new message field; Melde writes to the newest one, so messages
            // from the step before are not carried over.
            _tischMeldung = Schrift(string.Empty, "seiten-meldung", 40f, 446f, 700f, 26);
            fenster.Add(_tischMeldung);

            switch (_tischschritt)
            {
                case Tischschritt.Wahl: BaueTischwahl(fenster); break;
                case Tischschritt.Beitreten: BaueTischbeitritt(fenster); break;
                case Tischschritt.Wartet: BaueTischwarten(fenster); break;
                case Tischschritt.Einladung: BaueEinladung(fenster); break;
            }
        }

        private string TitelSchluessel() => _tischschritt switch
        {
            Tischschritt.Beitreten => "ui.table.join",
            Tischschritt.Wartet => "ui.table.open",
            Tischschritt.Einladung => "ui.invite.title",
            _ => "ui.table.title",
        };

        private void BaueTischwahl(VisualElement fenster)
        {
            // Erster Block auf 132, Schritt 148, 118 hoch; das Zeichen misst 76 Punkte.
            BaueTischblock(fenster, 0, "raute-freundschaft", "ui.table.create",
                "ui.table.createHint", "ui.table.create", () =>
                {
                    // The step is set and drawn before connecting, so the waiting view shows "…"
                    // and a disabled copy button until TischSteht delivers the code.
                    _tischschritt = Tischschritt.Wartet;
                    ZeichneTischfenster();
                    StelleVerbindungSicher(NachAnmeldung.TischAufmachen);
                });
            BaueTischblock(fenster, 1, "raute-code", "ui.table.join",
                "ui.table.joinHint", "ui.table.join", () =>
                {
                    _tischschritt = Tischschritt.Beitreten;
                    ZeichneTischfenster();
                });
            fenster.Add(Bauteile.Knopf(Texte.Hole("ui.close"), SchliesseTischfenster, 284f,
                TischKnopfOben, 212f, Bauteile.Knopfart.Leer));
        }

        // Ein Block des Tischfensters (780x118): Zeichen links, Titel und Erklärung daneben, dazu ein Knopf.
        private void BaueTischblock(VisualElement fenster, int platz, string zeichen,
            string titel, string hinweis, string knopfText, Action tat)
        {
            // Slot 0 sits at 132 and slot 1 at 280, each 118 high, which leaves a 30-point gap.
            float oben = TischBlockErsteOben + platz * TischBlockSchritt;
            var block = new VisualElement();
            block.AddToClassList("suchblock");
            Setze(block, 0, oben, TischBreite, TischBlockHoehe);
            fenster.Add(block);

            block.Add(Bauteile.Ikon(zeichen, TischRauteLinks, 21, TischRauteGroesse, TischRauteGroesse));
            block.Add(Schrift(Texte.Hole(titel), "block-titel", TischBlockTextLinks, 22, TischBlockTextBreite, 24));
            block.Add(Schrift(Texte.Hole(hinweis), "block-text", TischBlockTextLinks, 54f,
                TischBlockTextBreite, 44f));
            // Der Knopf ist 212 Punkte breit.
            block.Add(Bauteile.Knopf(Texte.Hole(knopfText), tat, TischBlockKnopfLinks, 37, TischBlockKnopfBreite, Bauteile.Knopfart.Leer));
        }

        // Der Kopf „Tischcode:" steht auf 210, das Eingabefeld darunter auf 246.
        private void BaueTischbeitritt(VisualElement fenster)
        {
            fenster.Add(Schrift(Texte.Hole("ui.table.joinHint"), "code-text code-text--mittig",
                68, 132, 644, 48f));
            fenster.Add(Schrift(Texte.Hole("ui.table.code"), "beitritt-kopf", TischFeldLinks, 210f, TischFeldBreite, 24f));
            _tischFeld = Bauteile.Feld("eingabefeld", Texte.Hole("ui.table.codePlaceholder"), TischFeldLinks, 246f, TischFeldBreite, fenster, SucheLuft);
            _tischFeld.RegisterCallback<KeyDownEvent>(e =>
            {
                // Both Enter keys submit, the same as the join button.
                if (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter) TritteTischBei();
            });
            // Focus is requested after a short delay, so the field is already attached to the
            // panel when it gets focus.
            _tischFeld.schedule.Execute(() => _tischFeld.Focus()).StartingIn(50);
            fenster.Add(Schrift(Texte.Hole("ui.importCodeExample", BeispielCode, ShareCodeLaenge),
                "code-klein", TischFeldLinks, 316f, TischFeldBreite, 24f));
            fenster.Add(Bauteile.Knopf(Texte.Hole("ui.back"), () =>
            {
                _tischschritt = Tischschritt.Wahl;
                ZeichneTischfenster();
            }, CodeAbbrechenLinks, TischKnopfOben, CodeAbbrechenBreite, Bauteile.Knopfart.Leer));
            fenster.Add(Bauteile.Knopf(Texte.Hole("ui.table.join"), TritteTischBei, CodeImportLinks, TischKnopfOben, CodeImportBreite));
        }

        // Formal prüfen, senden, die Antwort (oder die Anzeige über error.table.unknownCode)
        // entscheidet am Gespräch.
        private void TritteTischBei()
        {
            string? code = _tischFeld?.value?.Trim();
            // An empty or blank entry is answered locally with the same message as an unknown
            // code, and nothing is sent.
            if (string.IsNullOrEmpty(code))
            {
                Melde("error.table.unknownCode");
                return;
            }
            StelleVerbindungSicher(NachAnmeldung.TischBeitreten, code);
        }

        // Warten auf den Gegner: Zeichen, Code, Hinweise, Abbrechen und Kopieren.
        private void BaueTischwarten(VisualElement fenster)
        {
            fenster.Add(Bauteile.Ikon("ikon-sanduhr", 348, 124, TischSanduhrGroesse, TischSanduhrGroesse));
            fenster.Add(Schrift(_tischCode ?? "…", "tisch-code", 28f, 232f, 724f, 44));
            fenster.Add(Schrift(Texte.Hole("ui.table.share"), "code-text code-text--mittig", 88, 296, 604, 48f));
            fenster.Add(Schrift(Texte.Hole("ui.table.waiting"), "code-klein code-text--mittig", 28, SuchBoxErsteOben, 724, 24f));
            fenster.Add(Bauteile.Knopf(Texte.Hole("ui.cancel"), SchliesseTischfenster,
                CodeAbbrechenLinks, TischKnopfOben, CodeAbbrechenBreite, Bauteile.Knopfart.Leer));
            // Erst mit der Antwort des Servers steht der Code; vorher ist dieser Knopf noch aus.
            var kopieren = Bauteile.Knopf(Texte.Hole("ui.table.copy"), () =>
            {
                GUIUtility.systemCopyBuffer = _tischCode ?? string.Empty;
                Melde("ui.table.copied");
            }, CodeImportLinks, TischKnopfOben, CodeImportBreite);
            // The button stays disabled until the server has delivered a code; a redraw from
            // TischSteht turns it on.
            kopieren.SetEnabled(_tischCode != null);
            fenster.Add(kopieren);
        }

        // Zeichen, Frage, Hinweis, Entscheiderknöpfe.
        private void BaueEinladung(VisualElement fenster)
        {
            fenster.Add(Bauteile.Ikon("ikon-schwerter", 348, 132, 84, 84));
            fenster.Add(Schrift(Texte.Hole("ui.invite.text", _einladungVon ?? "?"),
                "beitritt-kopf beitritt-kopf--mittig", 28, 248, 724, 32));
            fenster.Add(Schrift(Texte.Hole("ui.invite.hint"), "code-text code-text--mittig",
                88, 300, 604, 48f));
            fenster.Add(Bauteile.Knopf(Texte.Hole("ui.invite.decline"), SchliesseTischfenster,
                CodeAbbrechenLinks, TischKnopfOben, CodeAbbrechenBreite, Bauteile.Knopfart.Leer));
            fenster.Add(Bauteile.Knopf(Texte.Hole("ui.invite.accept"),
                () => StelleVerbindungSicher(NachAnmeldung.TischBeitreten, _einladungCode),
                CodeImportLinks, TischKnopfOben, CodeImportBreite));
        }

        private void TischSteht(string code)
        {
            _tischCode = code;
            // The code is always kept, but the window is redrawn only when it is open and waiting.
            // Otherwise the code appears the next time the waiting step is drawn.
            if (_tischOffen && _tischschritt == Tischschritt.Wartet)
            {
                ZeichneTischfenster();
            }
        }

        // Der Tisch ist weg: Der Server hat ihn freigegeben. Das Fenster fällt zurück.
        private void TischWeg(string? grund)
        {
            // The code is cleared even when the window is closed, so a stale code cannot come back
            // later.
            _tischCode = null;
            if (!_tischOffen) return;
            _tischschritt = Tischschritt.Wahl;
            ZeichneTischfenster();
            // A reason sent by the server is shown as it is; with no reason, a general key is
            // used.
            Melde(grund ?? "error.table.gone");
        }

        // Eine Meldung nimmt das Hinweisfeld am Fußrand des Fensters.
        private void Melde(string schluessel)
        {
            // Before the window has been drawn there is no field, and the message is dropped.
            if (_tischMeldung != null) _tischMeldung.text = Texte.Hole(schluessel);
        }

        // Eine Meldung des Servers, die den Tisch betrifft, ins Fenster statt in die Leiste
        // darunter. Gibt an, ob sie genommen wurde.
        private bool TischFehler(string? schluessel)
        {
            // Returns false when the window is closed or there is no key, so the caller shows the
            // message in the bar instead.
            if (!_tischOffen || schluessel == null) return false;
            // Nur Tisch- und Freundes-Schlüssel wandern ins Tischfenster.
            if (!schluessel.StartsWith("error.table.") && !schluessel.StartsWith("error.friend."))
                return false;
            Melde(schluessel);
            return true;
        }

        // -------------------------------------- Anzeige -------------------------------------

        private void OnEnable()
        {
            _dokument = GetComponent<UIDocument>();
            _karten = BundledCards.Database;
            _texte = BundledCards.Catalog(Sitzung.Sprache);
            Einstellungen.Anwenden();
            TitelMusik.An();
            BaueGeruest();
            ZeichneAlles();
            StartCoroutine(LadeAlles());
            StartCoroutine(HorcheAufAnfragen());
            // The connection is opened at once only for a session that is already signed in; other
            // paths open it on demand through StelleVerbindungSicher.
            if (Sitzung.IstAngemeldet) StelleVerbindungSicher(NachAnmeldung.Nichts);
        }

        /// <summary>
        /// The connection is dropped whenever the component is disabled, including when the scene
        /// changes.
        /// </summary>
        private void OnDisable() => TrenneVerbindung();

        // Das Gespräch und der Countdown laufen im Takt des Bildes.
        private void Update()
        {
            // Network messages are handled on the main thread, once per frame, so handlers may
            // touch the UI directly.
            _verbindung?.Verarbeite();
            TickeUhr();
            TickeBeitritt();
        }

        // Den festen Rahmen einmal aufbauen. Alles Wechselnde, die Kopfzeile und der Seiteninhalt,
        // wird beim Seitenwechsel geleert und neu geschrieben; der feste Teil bleibt stehen.
        private void BaueGeruest()
        {
            var wurzel = _dokument != null ? _dokument.rootVisualElement : null;
            if (wurzel == null) return;
            // Clearing the root first means a repeated OnEnable builds the frame again without
            // duplicates.
            wurzel.Clear();
            _imDeckbau = false;
            _deckbauOffen = false;
            if (grundstil != null) wurzel.styleSheets.Add(grundstil);
            if (stil != null) wurzel.styleSheets.Add(stil);

            _wurzel = new VisualElement();
            _wurzel.AddToClassList("wurzel");
            wurzel.Add(_wurzel);
            Klaenge.AnKnoepfeHaengen(_wurzel);

            var grund = new VisualElement();
            grund.AddToClassList("grund");
            _wurzel.Add(grund);

            var mitte = new VisualElement();
            mitte.AddToClassList("mitte");
            _wurzel.Add(mitte);

            _buehne = new VisualElement();
            _buehne.AddToClassList("buehne");
            _buehne.style.width = BuehneBreite;
            _buehne.style.height = BuehneHoehe;
            mitte.Add(_buehne);

            // Die gemalte Fläche; Kopf, Navigation und Seiteninhalt liegen darüber.
            var hintergrund = new VisualElement();
            hintergrund.AddToClassList("menue-hintergrund");
            var bildFuerSeite = Resources.Load<Texture2D>("Menue/hintergrund");
            if (bildFuerSeite != null) hintergrund.style.backgroundImage = new StyleBackground(bildFuerSeite);
            Setze(hintergrund, 0, 0, BuehneBreite, BuehneHoehe);
            _buehne.Add(hintergrund);

            _seitenflaeche = new VisualElement();
            Setze(_seitenflaeche, 0, 0, BuehneBreite, BuehneHoehe);
            // The page layer ignores the pointer itself, but its children can still be clicked.
            _seitenflaeche.pickingMode = PickingMode.Ignore;
            _buehne.Add(_seitenflaeche);

            BaueNavigation();
            BaueKopf();

            _inhalt = new VisualElement();
            _inhalt.AddToClassList("inhalt");
            _inhalt.pickingMode = PickingMode.Ignore;
            // The overlay starts hidden and ignores the pointer, so the page below can be used
            // until a window opens.
            _inhalt.style.display = DisplayStyle.None;
            // Ein Klick neben ein Fenster schließt es (wie ein Fremdklick die Karte); im geöffneten
            // Deckbau schließt nur das ausdrückliche Schließen.
            _inhalt.RegisterCallback<ClickEvent>(e =>
            {
                // Only a click on the empty overlay itself counts; clicks on child elements have a
                // different target. In the deck builder this close is turned off. A window with
                // state of its own is closed as its close button does, so a late answer or a
                // table left open on the server does not bring it back.
                if (e.target != _inhalt || _imDeckbau) return;
                if (_tischOffen) SchliesseTischfenster();
                else if (_freundeOffen) SchliesseFreunde();
                else if (_postOffen) SchliessePost();
                else if (_profilOffen) SchliesseProfil();
                else SchliesseUeberlagerung();
            });
            _buehne.Add(_inhalt);
        }

        private void ZeichneAlles()
        {
            ZeichneNavigation();
            ZeichneKopf();
            ZeichneSeite();
        }

        // Baut den Seiteninhalt unter der Kopfzeile neu. Wird beim Seitenwechsel aufgerufen: die
        // Kopfzeile mit Knopf und Reglern bleibt stehen und wird NICHT angefasst, damit ihre
        // Regler beim Wechsel nicht zerstört werden.
        private void ZeichneSeite()
        {
            SchliesseKartenVorschau();
            // Only the page layer is cleared; the header and navigation live outside it and keep
            // their state.
            _seitenflaeche.Clear();
            switch (_seite)
            {
                case Seite.Spielen:
                    BaueSpielen();
                    break;
                case Seite.Decks:
                    // Der Deckbau ist ein Fenster als Überlagerung auf der Decks-Seite.
                    if (_deckbauOffen) ZeichneDeckbau();
                    else BaueDeckSeite();
                    break;
                case Seite.Karten:
                    BaueKartenSeite();
                    break;
                case Seite.Import:
                    // The import page draws the play page and opens the code window over it.
                    BaueSpielen();
                    ZeigeCodefenster();
                    break;
                case Seite.Suche:
                    BaueSucheSeite();
                    break;
                case Seite.Profil:
                    BaueProfilSeite();
                    break;
            }
            KopfZeigen();
        }

        private void Wechsle(Seite seite)
        {
            SchliesseUeberlagerung();
            // A page change always closes the deck builder, so coming back to Decks shows the
            // list.
            _deckbauOffen = false;
            _seite = seite;
            ZeichneNavigation();
            ZeichneSeite();
        }

        private IEnumerator LadeAlles()
        {
            ApiErgebnis<SammlungsAntwort>? sammlung = null;
            yield return ServerApi.HoleSammlung(Sitzung.Token, e => sammlung = e);
            if (sammlung != null && sammlung.Erfolg)
            {
                // The old holdings are cleared only on success, so a failed load keeps what was
                // known before.
                _besitz.Clear();
                foreach (var eintrag in sammlung.Daten.Karten)
                    if (eintrag.Besitz > 0) _besitz[eintrag.KartenId] = eintrag.Besitz;
            }
            else if (sammlung?.FehlerSchluessel == "error.session.invalid")
            {
                ZurueckZumLogin();
                yield break;
            }
            // Danach die Decks und der eigene Ranglistenplatz.
            yield return LadeDecks();

            ApiErgebnis<RanglistenEintrag>? platz = null;
            yield return ServerApi.MeinPlatz(Sitzung.Anzeigename, e => platz = e);
            if (platz != null && platz.Erfolg) _meinPlatz = platz.Daten;

            _geladen = true;
            ZeichneAlles();
        }

        private IEnumerator LadeDecks()
        {
            ApiErgebnis<List<DeckAntwort>>? antwort = null;
            yield return ServerApi.HoleDecks(Sitzung.Token, e => antwort = e);
            // On a failed request the previous list stays as it was; only a successful answer
            // replaces it, and a null list becomes empty.
            if (antwort != null && antwort.Erfolg) _decks = antwort.Daten ?? new List<DeckAntwort>();

            // Das gemeinsame Deck. Ein gewähltes Deck, das es nicht mehr gibt, fällt
            // auf das erste zurück.
            if (_gewaehltesDeck is { } gewaehlt && _decks.All(d => d.Id != gewaehlt)) _gewaehltesDeck = null;
            _gewaehltesDeck ??= _decks.FirstOrDefault()?.Id;
        }

        // Das gewählte Deck, oder nichts.
        private DeckAntwort? GewaehltesDeck => _gewaehltesDeck is { } id
            ? _decks.FirstOrDefault(d => d.Id == id)
            : null;

        // Wie viele Karten eines Decks dem Spieler fehlen: je Karte die Kopien über seinem Besitz,
        // dazu der Meister, wenn er ihn nicht hat.
        private int FehlendeKarten(string meisterId, IEnumerable<string> kartenIds)
        {
            var bedarf = new Dictionary<string, int>();
            // Counts how many copies of each id the list asks for. With the list [a, a, b] this
            // gives a=2, b=1.
            foreach (var id in kartenIds) bedarf[id] = bedarf.TryGetValue(id, out var n) ? n + 1 : 1;
            // Counts only the copies beyond what the player owns, floored at zero, so surplus
            // copies of one card never offset a shortage of another. With a=2 needed and 1 owned,
            // plus b=1 needed and 3 owned, this gives 1 + 0 = 1.
            int fehlend = bedarf.Sum(p => Mathf.Max(0, p.Value - Besitz(p.Key)));
            // The master is counted on its own and adds at most one, even when it also appears in
            // the card list.
            if (Besitz(meisterId) == 0) fehlend++;
            return fehlend;
        }

        private int Besitz(string kartenId) => _besitz.TryGetValue(kartenId, out var n) ? n : 0;

        // Spielbar heißt geprüft, nicht versprochen: FehlendeKarten sagt, ob der Besitz reicht,
        // der Validator sagt, ob die Liste die Regeln hält.
        private bool IstSpielbar(DeckAntwort deck)
            => deck != null && FehlendeKarten(deck.MeisterId, deck.KartenIds) == 0
               && DeckValidator.Validate(new DeckList(deck.Name, deck.MeisterId, deck.KartenIds), _karten).IsValid;

        // Deckliste, Import und Deckbau sind Fenster über der Bühne. Der Hintergrund
        // bleibt sichtbar.
        private void OeffneUeberlagerung()
        {
            SchliesseKartenVorschau();
            _imDeckbau = false;
            _inhalt.Clear();
            _inhalt.pickingMode = PickingMode.Position;
            _inhalt.style.display = DisplayStyle.Flex;
        }

        private void SchliesseUeberlagerung()
        {
            SchliesseKartenVorschau();
            _imDeckbau = false;
            _inhalt.Clear();
            _inhalt.pickingMode = PickingMode.Ignore;
            _inhalt.style.display = DisplayStyle.None;
        }

        // Im Vorschaumodus steht ein fester Platzhaltername, sonst der Anzeigename der Sitzung.
        private string Spielername => _vorschau ? "Averrune" : Sitzung.Anzeigename;

        // Zurück zur Deckliste auf der Decks-Seite.
        private void ZeigeDeckliste()
        {
            SchliesseUeberlagerung();
            _deckbauOffen = false;
            _seite = Seite.Decks;
            ZeichneNavigation();
            ZeichneSeite();
        }

        private void Abmelden()
        {
            // The live connection is closed first, so no more messages arrive while the scene
            // changes.
            TrenneVerbindung();
            // The token is saved before Vergiss clears the session, so the sign-out request can
            // still carry it. Its result is ignored, and the scene changes without waiting for it.
            var token = Sitzung.Token;
            Sitzung.Vergiss();
            StartCoroutine(ServerApi.Abmelden(token, _ => { }));
            ZurueckZumLogin();
        }

        private static void ZurueckZumLogin() => SceneManager.LoadScene("Login");

        // ------------------------------------ Bausteine ------------------------------------

        private static void Setze(VisualElement element, float links, float oben, float breite, float hoehe)
        {
            // Every element is placed absolutely in stage coordinates, on the 1080-high stage.
            element.style.position = Position.Absolute;
            element.style.left = links;
            element.style.top = oben;
            element.style.width = breite;
            element.style.height = hoehe;
        }

        // Ein Entwurfsbild als eigenständiges Element an abgenommener Position; fehlt es, bleibt
        // der Platzhalter hohl. Die Malmaße muss der Aufrufer mitgeben.
        private static VisualElement Zierbild(string name, float links, float oben, float breite, float hoehe)
        {
            var element = new VisualElement();
            element.AddToClassList("bild");
            element.pickingMode = PickingMode.Ignore;
            var bild = Resources.Load<Texture2D>("Menue/" + name);
            if (bild != null) element.style.backgroundImage = new StyleBackground(bild);
            Setze(element, links, oben, breite, hoehe);
            return element;
        }

        // Ein Zeichen steht im festen Kasten, wie ein Zierbild, aber mit der Klasse „ikon".
        private static VisualElement Ikon(string name, float links, float oben, float breite, float hoehe)
        {
            var element = Zierbild(name, links, oben, breite, hoehe);
            // Swaps the class so "ikon" styles apply instead of "bild"; the texture and position
            // stay the same.
            element.RemoveFromClassList("bild");
            element.AddToClassList("ikon");
            return element;
        }

        /// <summary>
        /// The four values are fractions of the button graphic. Unknown names fall back to the last
        /// entry.
        /// </summary>
        private static (float, float, float, float) KnopfSaum(string grafik) => grafik switch
        {
            "knopf-breit" => (0.0414f, 0.0401f, 0.2182f, 0.3232f),
            "knopf-voll" => (0.0308f, 0.0308f, 0.1906f, 0.2486f),
            "knopf-leer" => (0.0396f, 0.0387f, 0.2431f, 0.3135f),
            _ => (0.0355f, CodeFeldSaumSeite, 0.1989f, 0.2459f),
        };
    }
}
