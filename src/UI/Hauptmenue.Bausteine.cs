/*
 * Builds the pieces of the main menu: static helpers create placed elements (an image-framed
 * button, a click-through label, a "coming soon" marker), static readonly values hold layout
 * positions computed from TafelX, TafelY and DeckKnopfHoehe, and instance fields keep the state of
 * deck editing, the card grid, search, opponents and counters. The enums name pages, navigation
 * entries and dialog steps. Klaenge.AnKnoepfeHaengen relies on the "kommt-noch" class added here
 * to keep unfinished elements silent.
 */
using System;
using System.Collections.Generic;
using Galsanix.Engine;
using Galsanix.Netzwerk;
using UnityEngine;
using UnityEngine.UIElements;
using Image = UnityEngine.UIElements.Image;

namespace Galsanix.UI
{
    /// <summary>
    /// Das Hauptmenü mit seinen Seiten: Spielen, Decks, Karten, Import,
    /// Suche und Profil.
    /// </summary>
    public sealed partial class Hauptmenue : MonoBehaviour
    {
        /// <summary>Ein Knopf; Lage und Größe gelten für die Fläche innerhalb des Saums im Knopfbild.</summary>
        static Button Knopf(string beschriftung, Action tat,
                            float links, float oben, float breite,
                            string grafik = "knopf-import", float hoehe = KnopfHoehe)
        {
            var knopf = new Button(tat) { text = beschriftung };
            knopf.AddToClassList("knopf");
            var bild = Resources.Load<Texture2D>("Menue/" + grafik);
            // Without the texture the button keeps its stylesheet background but is still sized
            // and placed the same way.
            if (bild != null)
                knopf.style.backgroundImage = new StyleBackground(bild);
            // The four values are fractions of the whole image. The image is enlarged so that the
            // part inside the border measures exactly breite by hoehe; for breite 200 and side
            // borders of 0.1 each, bildBreite is 250 and the element moves 25 to the left.
            var (randLinks, randRechts, randOben, randUnten) = KnopfSaum(grafik);
            var bildBreite = breite / (1f - randLinks - randRechts);
            var bildHoehe = hoehe / (1f - randOben - randUnten);
            Setze(knopf,
                links - randLinks * bildBreite, oben - randOben * bildHoehe,
                bildBreite, bildHoehe);
            // mitte is the vertical centre of the inner area as a fraction of the image. With top
            // border 0.1 and bottom border 0.3 it is 0.4, so the bottom padding is 0.2 of
            // bildHoehe. Vertically centred text then sits 0.4 down, matching the inner area. When
            // mitte is 0.5 or more, the padding stays 0.
            var mitte = randOben + (1f - randOben - randUnten) / 2f;
            knopf.style.paddingBottom = new StyleLength(
                Mathf.Max(0f, 2f * (0.5f - mitte) * bildHoehe));
            return knopf;
        }

        /// <summary>
        /// Places the header button so its bottom edge lands at 232. The square size below uses the
        /// same height.
        /// </summary>
        static readonly float DeckKopfKnopfOben =
            232f - DeckKnopfHoehe(DeckKopfKnopfBreite);
        static readonly float DeckKopfQuadrat = DeckKnopfHoehe(DeckKopfKnopfBreite);

        static readonly float RingMitteX = TafelX(176);
        static readonly float RingMitteY = TafelY(354.5f);
        static readonly float TafelTextLinks = TafelX(292) + 14f;
        static readonly float TafelPlatteOben = TafelY(519);
        static readonly float TafelPlatteHoehe = TafelY(615) - TafelY(519);
        static readonly float TafelUhrLinks = TafelX(72) + 14f;
        static readonly float TafelMittelLinks = TafelX(72) + 100f;
        static readonly float TafelKnopfLinks = TafelX(865);
        /// <summary>
        /// Widths and heights are differences of two converted coordinates, so they match positions
        /// converted the same way.
        /// </summary>
        static readonly float TafelKnopfBreite = TafelX(1280) - TafelX(865);
        static readonly float TafelKnopfHoehe = TafelY(599) - TafelY(519);
        static readonly float TafelRegionLinks = TafelX(1317);
        static readonly float TafelRegionBreite = TafelX(1552) - TafelX(1317);

        /// <summary>
        /// Bleibt bis zur Fertigstellung im Programm: gezeigt wird, was es
        /// einmal sein soll, dazu ein Hinweis, dass es noch kommt.
        /// </summary>
        static T KommtNoch<T>(T element, string grundSchluessel) where T : VisualElement
        {
            element.AddToClassList("kommt-noch");
            // Position picking lets the element take pointer hover and show its tooltip, even
            // where its class would otherwise pass clicks through.
            element.pickingMode = PickingMode.Position;
            // The tooltip joins the looked-up reason text and the coming-soon text with a dash.
            element.tooltip = Texte.Hole(grundSchluessel) + " — " + Texte.Hole("ui.comingSoon");
            return element;
        }

        /// <summary>Eine Schrift, durch die hindurch geklickt wird.</summary>
        static Label Schrift(string text, string klassen,
                             float links, float oben, float breite, float hoehe)
        {
            var schrift = new Label(text);
            // Splitting on single spaces yields empty entries for doubled spaces; the check below
            // skips them.
            foreach (var klasse in klassen.Split(' '))
                if (klasse.Length > 0) schrift.AddToClassList(klasse);
            // Ignore lets clicks reach whatever lies beneath the label.
            schrift.pickingMode = PickingMode.Ignore;
            Setze(schrift, links, oben, breite, hoehe);
            return schrift;
        }

        string _deckSuchtext = "";
        string _standName = "";
        string _standMeister = "";
        readonly List<string> _standKarten = new List<string>();
        int _bekannteAnfragen = -1;
        int _gezeigteSekunden = -1;
        int _bekanntePost = -1;

        float _gitterOben = 361f;
        float _gitterHoehe = 540f;
        string _suchtext = "";
        int _gitterSpalten = 5;
        float _gitterLinks = 758f;
        float _gitterBreite = 672f;

        string _gegnerName = "";
        int _gezeigteRestzeit = -1;
        readonly Dictionary<string, int> _besitz = new Dictionary<string, int>();
        List<DeckAntwort> _decks = new List<DeckAntwort>();
        string _deckName = "";
        string _meisterId = "";
        readonly List<string> _deckKarten = new List<string>();

        /// <summary>Die Art eines Eintrags in der Freundesliste.</summary>
        enum Freundesart { Anfrage, EigeneAnfrage, Freund, Blockiert }

        enum DeckbauFrage { Keine, Loeschen, Verwerfen }

        enum Tischschritt { Wahl, Beitreten, Wartet, Einladung }

        enum Postschritt { Uebersicht, Verlauf, Neu }

        /// <summary>Die sechs Seiten in der Reihenfolge der Navigationsknöpfe.</summary>
        static readonly (string Bild, string Schluessel, Seite Seite)[] NavPunkte =
        {
            ("schwerter", "ui.nav.play",    Seite.Spielen),
            ("karten",    "ui.nav.decks",   Seite.Decks),
            ("karte",     "ui.nav.cards",   Seite.Karten),
            ("import",    "ui.nav.import",  Seite.Import),
            ("lupe",      "ui.nav.search",  Seite.Suche),
            ("profil",    "ui.nav.profile", Seite.Profil),
        };

        /// <summary>Die waagerechten Lagen der Ikonen in der Fußleiste der Navigation.</summary>
        static readonly float[] NavFussIkonX = { 47f, 117f, 187f };

        /// <summary>Was nach der Anmeldung zu tun ist.</summary>
        enum NachAnmeldung { Nichts, Anstellen, TischAufmachen, TischBeitreten, Einladen }

        /// <summary>
        /// The member order matches the order of the NavPunkte entries.
        /// </summary>
        enum Seite { Spielen, Decks, Karten, Import, Suche, Profil }
    }
}
