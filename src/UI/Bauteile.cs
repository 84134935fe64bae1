using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace Galsanix.UI
{
    /// <summary>
    /// Gebaute Bestandteile der Oberfläche: Knöpfe, Felder und Bilder, die aus
    /// Grafiken der Vorlagen entstehen, und Schrift aus den festgelegten Größen.
    /// Jeder Bestandteil wird so groß gezeichnet, wie seine Grafik es verlangt,
    /// rechnet aber mit der Größe, in der er zu sehen ist. Alle Längen sind
    /// Bildpunkte auf der Vorlage.
    /// </summary>
    public static class Bauteile
    {
        /// <summary>Drei Knopfarten hat die Sammlung: voll, leer und die flache vom Deck.</summary>
        public enum Knopfart
        {
            /// <summary>
            /// The order of these values is arbitrary; GrafikVon maps each one to its own graphic,
            /// and any value without its own case falls back to the empty button graphic.
            /// </summary>
            Voll,
            Leer,
            Deck
        }

        /// <summary>Die Grafik einer Knopfart.</summary>
        private static string GrafikVon(Knopfart art)
        {
            // Leer and any value not listed fall through to the default case, so a new Knopfart
            // with no case of its own silently gets the empty button graphic.
            switch (art)
            {
                case Knopfart.Voll: return "knopf-voll";
                case Knopfart.Deck: return "deck-knopf";
                default: return "knopf-leer";
            }
        }

        /// <summary>
        /// Die sichtbare Höhe einer Knopfart, wenn der Knopf die breite hat: leere
        /// und volle Knöpfe haben eine festgelegte Höhe, die Deckknöpfe ergeben sich
        /// aus ihrem Seitenverhältnis.
        /// </summary>
        public static float Knopfhoehe(Knopfart art, float breite, bool klein = false)
        {
            // A deck button's height follows from its width, e.g. width 300 / 6.543 ≈ 45.9. The
            // klein flag is ignored for this art.
            if (art == Knopfart.Deck)
            {
                // The ratio comes from the saum table. If "deck-knopf" were missing there, the
                // default ratio 1 would make the button as tall as it is wide.
                return breite / Gestaltung.SaumVon("deck-knopf").Verhaeltnis;
            }
            return klein ? Gestaltung.KnopfhoeheKlein : Gestaltung.Knopfhoehe;
        }

        /// <summary>
        /// Setzt ein Bauteil absolut, von der linken oberen Ecke aus gemessen,
        /// mit seiner Breite und Höhe.
        /// </summary>
        public static void Setze(VisualElement element, float links, float oben, float breite, float hoehe)
        {
            // All parts are placed absolutely on the template, so the parent's flex layout never
            // moves them. The values must already include any saum enlargement.
            element.style.position = Position.Absolute;
            element.style.left = links;
            element.style.top = oben;
            element.style.width = breite;
            element.style.height = hoehe;
        }

        /// <summary>
        /// Ein rein dekoratives Bild: die volle Grafik dahinter, so vergrößert, dass
        /// sie sichtbar wieder am Platz liegt. Klicks läßt das Bild durch.
        /// </summary>
        public static VisualElement Bild(string grafik, float links, float oben, float breite, float hoehe)
        {
            Gestaltung.Saum saum = Gestaltung.SaumVon(grafik);
            VisualElement element = new VisualElement();
            element.AddToClassList("bild");
            // Ignore lets clicks pass through, so a picture or an icon placed inside a button
            // never swallows that button's clicks.
            element.pickingMode = PickingMode.Ignore;
            Texture2D textur = Resources.Load<Texture2D>("Menue/" + grafik);
            // A missing texture leaves the element without a background, but it is still sized and
            // placed. Nothing reports the missing file.
            if (textur != null)
            {
                element.style.backgroundImage = new StyleBackground(textur);
            }
            // The box is made larger than the requested area so that only the visible part of the
            // graphic lands on links/oben/breite/hoehe. The saum part hangs outside that area.
            Setze(element, saum.KastenLinks(links, breite), saum.KastenOben(oben, hoehe),
                saum.Kastenbreite(breite), saum.Kastenhoehe(hoehe));
            return element;
        }

        /// <summary>
        /// Ein Symbol: gesetzt wie ein Bild, aber mit der Klasse der Symbole.
        /// </summary>
        public static VisualElement Ikon(string grafik, float links, float oben, float breite, float hoehe)
        {
            // This goes through Bild, so it inherits the pass-through picking and the saum
            // enlargement from the table entry for this graphic.
            VisualElement element = Bild(grafik, links, oben, breite, hoehe);
            element.RemoveFromClassList("bild");
            element.AddToClassList("ikon");
            return element;
        }

        /// <summary>
        /// Ein Knopf mit der Grafik seiner Art als Grund. Der Kasten wird um den
        /// verdeckten Saum der Grafik vergrößert und der Fuß ausgeglichen; ein
        /// Symbol steht, wenn es angegeben ist, links auf der sichtbaren Platte.
        /// </summary>
        public static Button Knopf(string beschriftung, Action tat, float links, float oben, float breite,
            Knopfart art = Knopfart.Leer, bool klein = false, string symbol = null, float hoehe = 0f)
        {
            string grafik = GrafikVon(art);
            // A height of 0 or less means "use the standard height of this art". It is not read as
            // an actual zero height.
            if (hoehe <= 0f)
            {
                hoehe = Knopfhoehe(art, breite, klein);
            }
            Gestaltung.Saum saum = Gestaltung.SaumVon(grafik);
            Button knopf = new Button(tat) { text = beschriftung };
            knopf.AddToClassList("knopf");
            if (klein)
            {
                knopf.AddToClassList("knopf--klein");
            }
            Texture2D textur = Resources.Load<Texture2D>("Menue/" + grafik);
            if (textur != null)
            {
                knopf.style.backgroundImage = new StyleBackground(textur);
            }
            // Example for knopf-leer at width 200 and height 44: the box is 200/0.9204 ≈ 217.3
            // wide and 44/0.4392 ≈ 100.2 high. It starts about 8.8 to the left and about 24.6
            // above links/oben.
            float kastenbreite = saum.Kastenbreite(breite);
            float kastenhoehe = saum.Kastenhoehe(hoehe);
            Setze(knopf, saum.KastenLinks(links, breite), saum.KastenOben(oben, hoehe), kastenbreite, kastenhoehe);
            // Der Fußausgleich rückt die Beschriftung in die Mitte der sichtbaren Platte.
            knopf.style.paddingBottom = saum.Fussausgleich(hoehe);
            // The icon is a child of the button, so its coordinates are relative to the box. The
            // plate offsets move it back onto the visible plate.
            if (symbol != null)
            {
                // The 26-unit icon is centred vertically on the plate: at height 44 it sits
                // (44-26)/2 = 9 below the plate top.
                knopf.Add(Ikon(symbol, saum.PlatteLinks(breite) + Gestaltung.Luft,
                    saum.PlatteOben(hoehe) + (hoehe - 26f) / 2f,
                    26f, 26f));
            }
            return knopf;
        }

        /// <summary>Ein quadratischer Knopf mit Symbol.</summary>
        public static Button Quadratknopf(string symbol, Action tat, float links, float oben, string tooltip = null,
            float groesse = 0f)
        {
            // A size of 0 or less falls back to the standard square button of 44.
            if (groesse <= 0f)
            {
                groesse = Gestaltung.Quadratknopf;
            }
            // Every square button uses the "deck-box" frame, whatever symbol it shows.
            Gestaltung.Saum saum = Gestaltung.SaumVon("deck-box");
            Button knopf = new Button(tat) { tooltip = tooltip };
            knopf.AddToClassList("quadratknopf");
            Texture2D textur = Resources.Load<Texture2D>("Menue/deck-box");
            if (textur != null)
            {
                knopf.style.backgroundImage = new StyleBackground(textur);
            }
            Setze(knopf, saum.KastenLinks(links, groesse), saum.KastenOben(oben, groesse),
                saum.Kastenbreite(groesse), saum.Kastenhoehe(groesse));
            // The symbol takes half the visible edge and is centred: at 44 it is 22 wide, with an
            // inset of 11 on each side of the plate.
            float symbolgroesse = groesse * 0.5f;
            knopf.Add(Ikon(symbol, saum.PlatteLinks(groesse) + (groesse - symbolgroesse) / 2f,
                saum.PlatteOben(groesse) + (groesse - symbolgroesse) / 2f, symbolgroesse, symbolgroesse));
            return knopf;
        }

        /// <summary>
        /// Ein Eingabefeld auf einem Rahmenbild: die Grafik liegt in Feldhöhe
        /// darunter, das Feld ist eingerückt, und ein Platzhalter bleibt auch im
        /// Fokus sichtbar.
        /// </summary>
        public static TextField Feld(string grafik, string platzhalter, float links, float oben, float breite,
            VisualElement flaeche, float einzug = Gestaltung.Luft)
        {
            // The frame is added before the field, so the field is drawn on top of it. Swapping
            // these adds would hide the text under the frame.
            flaeche.Add(Bild(grafik, links, oben, breite, Gestaltung.Feldhoehe));
            TextField feld = new TextField { value = string.Empty };
            feld.AddToClassList("eingabe");
            // The field is indented on the left by einzug and on the right by a fixed Luft. With
            // the defaults, width 200 leaves 200-20-20 = 160.
            Setze(feld, links + einzug, oben, breite - einzug - Gestaltung.Luft, Gestaltung.Feldhoehe);
            // With null, no placeholder is set. The placeholder stays visible while focused, so
            // the hint does not vanish when the user clicks in.
            if (platzhalter != null)
            {
                feld.textEdition.placeholder = platzhalter;
                feld.textEdition.hidePlaceholderOnFocus = false;
            }
            flaeche.Add(feld);
            return feld;
        }

        /// <summary>
        /// Ein Auswahlfeld: die Grafik mit dem Feldpfeil zur Rechten als Grund; der
        /// Wert steht links des Pfeils.
        /// </summary>
        public static Button Auswahlfeld(string wert, Action tat, float links, float oben, float breite)
        {
            // Selection fields always use the small button height, whatever width is given.
            float hoehe = Gestaltung.KnopfhoeheKlein;
            Gestaltung.Saum saum = Gestaltung.SaumVon("deck-dropdown");
            Button knopf = new Button(tat) { text = wert };
            knopf.AddToClassList("auswahlfeld");
            Texture2D textur = Resources.Load<Texture2D>("Menue/deck-dropdown");
            if (textur != null)
            {
                knopf.style.backgroundImage = new StyleBackground(textur);
            }
            Setze(knopf, saum.KastenLinks(links, breite), saum.KastenOben(oben, hoehe),
                saum.Kastenbreite(breite), saum.Kastenhoehe(hoehe));
            // Links wie in den anderen Eingaben; rechts Luft für den gezeichneten
            // Pfeil; der Fuß der Lippe ausgeglichen, wie beim Knopf.
            knopf.style.paddingLeft = saum.PlatteLinks(breite) + Gestaltung.Luft;
            // The right padding adds LuftGross on top of the saum, so the value text stops before
            // the arrow drawn into the graphic.
            knopf.style.paddingRight = saum.PlatteLinks(breite) + Gestaltung.LuftGross;
            knopf.style.paddingBottom = saum.Fussausgleich(hoehe);
            return knopf;
        }

        /// <summary>Eine Überschrift.</summary>
        public static Label Titel(string text, float links, float oben, float breite)
        {
            // Every label box is 1.35 times its font size, leaving room for ascenders and
            // descenders, e.g. text size 18 gives a height of 24.3.
            return Schrift(text, "t-titel", links, oben, breite, Gestaltung.SchriftTitel * 1.35f);
        }

        public static Label Kopf(string text, float links, float oben, float breite)
        {
            return Schrift(text, "t-kopf", links, oben, breite, Gestaltung.SchriftKopf * 1.35f);
        }

        public static Label Wert(string text, float links, float oben, float breite)
        {
            return Schrift(text, "t-wert", links, oben, breite, Gestaltung.SchriftWert * 1.35f);
        }

        public static Label Text(string text, float links, float oben, float breite)
        {
            return Schrift(text, "t-text", links, oben, breite, Gestaltung.SchriftText * 1.35f);
        }

        public static Label Klein(string text, float links, float oben, float breite)
        {
            return Schrift(text, "t-klein", links, oben, breite, Gestaltung.SchriftKlein * 1.35f);
        }

        /// <summary>
        /// Eine Schrift mit Klassen, Lage und Größe; so groß wie ihr Feld. Klicks
        /// läßt sie durch.
        /// </summary>
        public static Label Schrift(string text, string klassen, float links, float oben, float breite, float hoehe)
        {
            Label label = new Label(text);
            // Several classes are separated by spaces. The empty pieces produced by double or edge
            // spaces are skipped, because AddToClassList should not receive an empty name.
            foreach (string klasse in klassen.Split(' '))
            {
                if (klasse.Length > 0)
                {
                    label.AddToClassList(klasse);
                }
            }
            // Labels let clicks pass through to whatever lies beneath them.
            label.pickingMode = PickingMode.Ignore;
            Setze(label, links, oben, breite, hoehe);
            return label;
        }
    }
}
