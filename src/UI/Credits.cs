/*
 * Builds the credits page inside an overlay that the caller passes in and shares with the
 * settings. It clears the overlay, adds a panel with a localized title, then a localized heading
 * and plain text labels for each block, in array order, and ends with a back button that runs the
 * caller's action. Lines that begin with "http" become clickable and open that address.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace Galsanix.UI
{
    /// <summary>
    /// Die Danksagungen auf ihrer eigenen Seite: die Musik, die Schriften mit
    /// ihren Lizenzen und das Spiel. Gebaut in derselben Überlagerung, die die
    /// Einstellungen nutzen, mit einem Knopf zurück.
    /// </summary>
    public static class Credits
    {
        public static void Baue(VisualElement ueberlagerung, Action zurueck)
        {
            // Clearing first makes the credits replace whatever the overlay showed instead of
            // stacking on top of it.
            ueberlagerung.Clear();
            VisualElement tafel = new VisualElement();
            tafel.AddToClassList("einstellungen");
            tafel.AddToClassList("credits");
            ueberlagerung.Add(tafel);
            Label titel = new Label(Texte.Hole("ui.credits"));
            titel.AddToClassList("einstellungen-titel");
            tafel.Add(titel);
            foreach (Block block in Bloecke)
            {
                // Only the heading is a text key resolved through Texte.Hole; the lines are shown
                // exactly as written.
                Label kopf = new Label(Texte.Hole(block.Ueberschrift));
                kopf.AddToClassList("credits-kopf");
                tafel.Add(kopf);
                foreach (string zeile in block.Zeilen)
                {
                    Label eintrag = new Label(zeile);
                    eintrag.AddToClassList("credits-zeile");
                    // The ordinal check makes a line a link only if it starts with these four
                    // lowercase characters; an empty line becomes an empty label, which leaves a
                    // blank gap.
                    if (zeile.StartsWith("http", StringComparison.Ordinal))
                    {
                        // Verweise öffnen ihre Adresse.
                        eintrag.AddToClassList("credits-verweis");
                        // Each loop pass has its own zeile, so every link opens its own address.
                        eintrag.RegisterCallback<ClickEvent>(_ => Application.OpenURL(zeile));
                    }
                    tafel.Add(eintrag);
                }
            }
            // With a null action the button still appears but does nothing.
            Button knopf = new Button(() => zurueck?.Invoke()) { text = Texte.Hole("ui.back") };
            knopf.AddToClassList("zierknopf");
            tafel.Add(knopf);
        }

        /// <summary>Ein Abschnitt der Danksagungen: Überschrift und seine Zeilen.</summary>
        private readonly struct Block
        {
            /// <summary>
            /// With params the lines are listed directly; a block with no lines shows its heading
            /// alone.
            /// </summary>
            public Block(string ueberschrift, params string[] zeilen)
            {
                Ueberschrift = ueberschrift;
                Zeilen = zeilen;
            }

            public string Ueberschrift { get; }
            public string[] Zeilen { get; }
        }

        private static readonly Block[] Bloecke =
        {
            new Block("ui.credits.music",
                "Anmeldung und Menü — „Aeterna Bellum: The Fantasy Chronicles\"",
                "von Lena Hartwig",
                "",
                "Partie — „Amma\" von Jonas Feldmann",
                "Music from #Uppbeat",
                "https://uppbeat.io/t/jonas-feldmann/amma",
                "License code: UPPBEAT_LICENSE_CODE"),
            new Block("ui.credits.fonts",
                "Cinzel und Cinzel Decorative — SIL Open Font License 1.1",
                "Lora — SIL Open Font License 1.1",
                "Die Lizenztexte liegen bei den Schriften im Spielordner."),
            new Block("ui.credits.game",
                "Galsanix: Splitterkrieg — Regeln, Karten und Programm von Lena Hartwig")
        };
    }
}
