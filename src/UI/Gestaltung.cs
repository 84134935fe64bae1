namespace Galsanix.UI
{
    /// <summary>
    /// Zahlen und Ordnung der festgelegten Oberfläche. Manche Grafiken haben um
    /// ihren sichtbaren Teil einen Saum. Die Saumtabelle unten nennt je Grafik die
    /// verdeckten Anteile und ihr Seitenverhältnis; daraus werden die vergrößerten
    /// Maße der Kästen gerechnet, damit der sichtbare Ausschnitt am Platz liegt.
    /// </summary>
    public static class Gestaltung
    {
        /// <summary>Die Abstände.</summary>
        public const float LuftKlein = 8f;
        /// <summary>
        /// Luft is both the default field indent and the icon inset on buttons.
        /// </summary>
        public const float Luft = 20f;
        public const float LuftGross = 40f;

        /// <summary>Die festgelegten Maße der Knöpfe auf der Vorlage.</summary>
        public const float Knopfhoehe = 44f;
        /// <summary>
        /// Small buttons and selection fields share this height.
        /// </summary>
        public const float KnopfhoeheKlein = 34f;
        public const float Feldhoehe = 44f;
        public const float Quadratknopf = 44f;
        public const float Kartenzeile = 92f;
        public const float Textzeile = 44f;

        /// <summary>Die festgelegten Schriften, größenverbindlich auf der Vorlage.</summary>
        public const float SchriftTitel = 34f;
        public const float SchriftKopf = 26f;
        public const float SchriftWert = 21f;
        public const float SchriftText = 18f;
        public const float SchriftKlein = 15f;

        /// <summary>
        /// Eine Grafik mit ihrem verdeckten Anteil: je Rand der Anteil, der nicht zum
        /// sichtbaren Ausschnitt gehört, und das Seitenverhältnis der Grafik (breite
        /// zu höhe). Die Grafik wird so vergrößert, daß der sichtbare Ausschnitt an
        /// der gewünschten Stelle liegt.
        /// </summary>
        public readonly struct Saum
        {
            public readonly float Links;
            public readonly float Rechts;
            public readonly float Oben;
            public readonly float Unten;
            public readonly float Verhaeltnis;

            public Saum(float links, float rechts, float oben, float unten, float verhaeltnis)
            {
                Links = links;
                Rechts = rechts;
                Oben = oben;
                Unten = unten;
                Verhaeltnis = verhaeltnis;
            }

            /// <summary>Die Breite des Kastens, wenn der Ausschnitt diese Breite hat.</summary>
            public float Kastenbreite(float sichtbareBreite)
            {
                // Links + Rechts must stay below 1, or this divides by zero or turns negative.
                // Example: knopf-leer gives 1-0.0405-0.0391 = 0.9204, so a visible width of 200
                // becomes 217.3.
                return sichtbareBreite / (1f - Links - Rechts);
            }

            /// <summary>Die Höhe des Kastens, wenn der Ausschnitt diese Höhe hat.</summary>
            public float Kastenhoehe(float sichtbareHoehe)
            {
                // The same rule applies to Oben + Unten. Example: knopf-leer gives 0.4392, so a
                // visible height of 44 becomes about 100.2.
                return sichtbareHoehe / (1f - Oben - Unten);
            }

            /// <summary>Die linke Kante des vergrößerten Kastens, wenn der Ausschnitt bei links beginnt.</summary>
            public float KastenLinks(float links, float sichtbareBreite)
            {
                // The box starts left of the visible area by the left saum share of the box width,
                // e.g. 0.0405 * 217.3 ≈ 8.8.
                return links - Links * Kastenbreite(sichtbareBreite);
            }

            /// <summary>Die obere Kante des vergrößerten Kastens, wenn der Ausschnitt bei oben beginnt.</summary>
            public float KastenOben(float oben, float sichtbareHoehe)
            {
                return oben - Oben * Kastenhoehe(sichtbareHoehe);
            }

            /// <summary>Der verdeckte obere Anteil in Bildpunkten, ist das Element sichtbareHoehe hoch.</summary>
            public float PlatteOben(float sichtbareHoehe)
            {
                // This is the offset from the box edge to the visible plate. It is used to place
                // children relative to the box.
                return Oben * Kastenhoehe(sichtbareHoehe);
            }

            /// <summary>Der verdeckte linke Anteil in Bildpunkten, ist das Element sichtbareBreite breit.</summary>
            public float PlatteLinks(float sichtbareBreite)
            {
                return Links * Kastenbreite(sichtbareBreite);
            }

            /// <summary>
            /// Der Fußausgleich in Bildpunkten: das untere Polster, das den Inhalt des
            /// Kastens in die Mitte des sichtbaren Ausschnitts rückt. Liegt diese Mitte
            /// nicht über der Kastenmitte, ist er null.
            /// </summary>
            public float Fussausgleich(float sichtbareHoehe)
            {
                // The centre of the visible part as a share of the box height, e.g. knopf-leer
                // gives 0.2459 + 0.4392/2 = 0.4655.
                float ausschnittsmitte = Oben + (1f - Oben - Unten) / 2f;
                float kastenhoehe = Kastenhoehe(sichtbareHoehe);
                // Padding the bottom moves the content centre up by half the padding, so twice the
                // gap is needed. Example: 2 * 0.0345 * 100.2 ≈ 6.9.
                float ausgleich = 2f * (0.5f - ausschnittsmitte) * kastenhoehe;
                // If the visible centre lies at or below the box centre, the result is 0 rather
                // than negative padding.
                return ausgleich > 0f ? ausgleich : 0f;
            }
        }

        /// <summary>
        /// Je Grafik der verdeckte Anteil auf jeder Seite und das Seitenverhältnis
        /// der Grafik.
        /// </summary>
        public static Saum SaumVon(string grafik)
        {
            // Keys must match the resource file names under Menue exactly, because the same string
            // is used for both.
            switch (grafik)
            {
                case "brief": return new Saum(0.0341f, 0.0341f, 0.0443f, 0.0443f, 1.326f);
                case "deck-box": return new Saum(0.1372f, 0.1372f, 0.1252f, 0.1491f, 1.000f);
                case "deck-dropdown": return new Saum(0.0557f, 0.0557f, 0.2610f, 0.3315f, 6.542f);
                case "deck-knopf": return new Saum(0.0258f, 0.0253f, 0.2445f, 0.3204f, 6.543f);
                case "deck-linie-breit": return new Saum(0.0044f, 0.0039f, 0.0650f, 0.0650f, 19.159f);
                case "deck-linie-duenn": return new Saum(0.0039f, 0.0039f, 0.1633f, 0.1633f, 60.939f);
                case "deck-linie-raute": return new Saum(0.0044f, 0.0044f, 0.0672f, 0.0756f, 19.814f);
                case "deck-lupe": return new Saum(0.0658f, 0.0617f, 0.0569f, 0.0528f, 0.968f);
                case "deck-mehr": return new Saum(0.0506f, 0.0633f, 0.1279f, 0.1977f, 3.621f);
                case "deck-muell": return new Saum(0.0635f, 0.0635f, 0.0553f, 0.0894f, 0.821f);
                case "deck-plus": return new Saum(0.0667f, 0.0619f, 0.0514f, 0.0748f, 0.979f);
                case "deck-rahmen-box": return new Saum(0.1592f, 0.1592f, 0.0013f, 0.0215f, 0.465f);
                case "deck-rahmen-breit": return new Saum(0.0090f, 0.0090f, 0.1004f, 0.1280f, 1.697f);
                case "deck-rahmen-schmal": return new Saum(0.1406f, 0.1396f, 0.0111f, 0.0124f, 0.491f);
                case "deck-raute": return new Saum(0.0578f, 0.0405f, 0.0520f, 0.0694f, 1.026f);
                case "deck-reset": return new Saum(0.0746f, 0.0614f, 0.0519f, 0.0779f, 0.980f);
                case "deck-stern": return new Saum(0.0390f, 0.0346f, 0.0386f, 0.0558f, 1.014f);
                case "deck-suchfeld": return new Saum(0.0364f, 0.0359f, 0.3398f, 0.3950f, 10.495f);
                case "deck-zahl-1": return new Saum(0.0227f, 0.0199f, 0.0194f, 0.0194f, 0.974f);
                case "deck-zahl-2": return new Saum(0.0199f, 0.0199f, 0.0193f, 0.0221f, 0.974f);
                case "deck-zahl-3": return new Saum(0.0198f, 0.0198f, 0.0220f, 0.0220f, 0.977f);
                case "deck-zahl-4": return new Saum(0.0227f, 0.0198f, 0.0220f, 0.0193f, 0.971f);
                case "deck-zahl-5": return new Saum(0.0198f, 0.0227f, 0.0193f, 0.0193f, 0.971f);
                case "deck-zahl-6": return new Saum(0.0226f, 0.0198f, 0.0220f, 0.0193f, 0.974f);
                case "eingabefeld": return new Saum(0.0364f, 0.0359f, 0.1837f, 0.2265f, 4.719f);
                case "fenster-klein": return new Saum(0.0193f, 0.0193f, 0.0276f, 0.0387f, 1.373f);
                case "fensterrahmen": return new Saum(0.0173f, 0.0166f, 0.0138f, 0.0562f, 1.385f);
                case "freunde": return new Saum(0.0359f, 0.0314f, 0.0363f, 0.0363f, 1.162f);
                // The background has no saum, so its box equals the area it is given.
                case "hintergrund": return new Saum(0f, 0f, 0f, 0f, 1.777f);
                case "ikon-sanduhr": return new Saum(0.0174f, 0.0417f, 0.0051f, 0.0236f, 0.938f);
                case "ikon-schwerter": return new Saum(0.0157f, 0.0348f, 0.0034f, 0.0168f, 0.938f);
                case "import": return new Saum(0.0252f, 0.0221f, 0.0233f, 0.0203f, 0.918f);
                case "karte": return new Saum(0.0227f, 0.0227f, 0.0217f, 0.0190f, 0.833f);
                case "karten": return new Saum(0.0210f, 0.0240f, 0.0229f, 0.0200f, 0.949f);
                case "knopf-breit": return new Saum(0.0419f, 0.0414f, 0.2210f, 0.3273f, 6.089f);
                case "knopf-import": return new Saum(0.0364f, 0.0364f, 0.2017f, 0.2486f, 5.060f);
                case "knopf-leer": return new Saum(0.0405f, 0.0391f, 0.2459f, 0.3149f, 6.286f);
                case "knopf-voll": return new Saum(0.0318f, 0.0322f, 0.1920f, 0.2500f, 5.032f);
                case "logo-schriftzug": return new Saum(0.0287f, 0.0333f, 0.1850f, 0.1317f, 3.432f);
                case "logo": return new Saum(0.0797f, 0.0805f, 0.0191f, 0.0702f, 0.922f);
                case "lupe": return new Saum(0.0217f, 0.0217f, 0.0210f, 0.0240f, 0.969f);
                case "navigations-rand": return new Saum(0.2548f, 0.3055f, 0.0085f, 0.0180f, 0.226f);
                case "plus-icon": return new Saum(0.2783f, 0.2823f, 0.2584f, 0.3062f, 1.009f);
                case "plus": return new Saum(0.0317f, 0.0362f, 0.0315f, 0.0315f, 0.990f);
                case "profil": return new Saum(0.0228f, 0.0228f, 0.0229f, 0.0200f, 0.875f);
                case "rahmen-auswahl": return new Saum(0.0737f, 0.0727f, 0.0138f, 0.0594f, 0.691f);
                case "rahmen-portrai": return new Saum(0.0221f, 0.0209f, 0.2285f, 0.3103f, 3.687f);
                case "rahmengross": return new Saum(0.1968f, 0.1961f, 0.0120f, 0.0129f, 0.830f);
                case "raute-code": return new Saum(0.0223f, 0.0195f, 0.0197f, 0.0197f, 1.006f);
                case "raute-freundschaft": return new Saum(0.0199f, 0.0199f, 0.0200f, 0.0200f, 1.003f);
                case "raute-suche": return new Saum(0.0197f, 0.0225f, 0.0227f, 0.0199f, 1.012f);
                case "schwert-icon": return new Saum(0.0965f, 0.0965f, 0.0869f, 0.1196f, 1.017f);
                case "schwerter-klein": return new Saum(0.0570f, 0.0671f, 0.0404f, 0.0625f, 1.070f);
                case "schwerter": return new Saum(0.0229f, 0.0229f, 0.0202f, 0.0202f, 1.003f);
                case "spielkarten": return new Saum(0.1085f, 0.1212f, 0.0383f, 0.0574f, 0.852f);
                case "uebersichtrahmen": return new Saum(0.0200f, 0.0200f, 0.0506f, 0.0764f, 1.466f);
                case "zahnrad": return new Saum(0.0338f, 0.0338f, 0.0333f, 0.0333f, 0.985f);
                case "zierlinie": return new Saum(0.0502f, 0.0506f, 0.4199f, 0.4337f, 18.425f);
                // A graphic not in this table is drawn unenlarged with ratio 1. A typo in a name
                // therefore shifts the picture without any error.
                default: return new Saum(0f, 0f, 0f, 0f, 1f);
            }
        }
    }
}
