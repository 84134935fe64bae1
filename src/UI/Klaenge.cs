using UnityEngine;
using UnityEngine.UIElements;

namespace Galsanix.UI
{
    /// <summary>
    /// Die Klänge des Menüs. Sie liegen in Klaenge/ der Ressourcen und richten
    /// ihre Lautstärke nach den Einstellungen.
    /// </summary>
    public static class Klaenge
    {
        public const string Klick = "ui-button-click";
        public const string GegnerGefunden = "spieler-gefunden-match";
        public const string Gespeichert = "deck-save";
        public const string Freundesanfrage = "add-freund";

        static AudioSource _quelle;

        static AudioSource Quelle
        {
            get
            {
                // Created once on first use and kept across scene changes, so all sounds share one
                // source.
                if (_quelle != null) return _quelle;
                var traeger = new GameObject("Galsanix-Klaenge");
                Object.DontDestroyOnLoad(traeger);
                _quelle = traeger.AddComponent<AudioSource>();
                _quelle.playOnAwake = false;
                // 0 plays the sound in plain 2D, independent of the listener's position.
                _quelle.spatialBlend = 0f;   // Fürs Ohr, nicht im Raum sitzend
                return _quelle;
            }
        }

        /// <summary>Spielt einen Klang ab, wenn die Effekte nicht auf Stumm stehen.</summary>
        public static void Spiele(string name)
        {
            var laut = Einstellungen.EffektLautstaerke;
            // Volumes at or near zero count as mute, and no resource is loaded.
            if (laut <= 0.001f) return;
            var klang = Resources.Load<AudioClip>("Klaenge/" + name);
            // A missing clip is skipped silently.
            if (klang == null) return;
            Quelle.PlayOneShot(klang, laut);
        }

        /// <summary>
        /// Hängt den <b>Klick</b>-Klang an alle anklickbaren Elemente unter der Wurzel;
        /// gehorcht wird schon auf dem Weg hinab zum getroffenen Element.
        /// </summary>
        public static void AnKnoepfeHaengen(VisualElement wurzel)
        {
            if (wurzel == null) return;
            // TrickleDown fires on the root before the clicked element handles the click, so a
            // handler that stops the event does not swallow the sound.
            wurzel.RegisterCallback<ClickEvent>(e =>
            {
                var getroffen = e.target as VisualElement;
                if (getroffen == null) return;
                // Disabled elements, or those under a disabled parent, make no sound.
                if (!getroffen.enabledInHierarchy) return;

                /* Klicks auf Hintergrundflächen klingen nicht. */
                foreach (var hinter in Hintergruende)
                    if (getroffen.ClassListContains(hinter)) return;

                /* Was noch nicht fertig ist, klingt nicht. */
                for (var x = getroffen; x != null; x = x.parent)
                    if (x.ClassListContains("kommt-noch")) return;

                Spiele(Klick);
            }, TrickleDown.TrickleDown);
        }

        /// <summary>Die Klassen der Hintergrundflächen.</summary>
        static readonly string[] Hintergruende =
            { "wurzel", "grund", "mitte", "buehne", "inhalt", "menue-hintergrund" };
    }
}
