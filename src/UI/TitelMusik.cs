using UnityEngine;

namespace Galsanix.UI
{
    /// <summary>
    /// Die Musik im Hintergrund: am Login und im Menü die Titelmusik, am Brett die
    /// Partiemusik. Die Stücke liegen in Musik/ der Ressourcen; fehlt eines, bleibt es still.
    /// </summary>
    public static class TitelMusik
    {
        const string Titel = "titel";
        const string Brett = "partie";

        static AudioSource _quelle;

        /// <summary>Die Titelmusik; läuft sie schon, spielt sie weiter.</summary>
        public static void An() => Spiele(Titel);

        /// <summary>Die Musik der Partie.</summary>
        public static void AmBrett() => Spiele(Brett);

        /// <summary>Gibt der laufenden Musik sofort die eingestellte Lautstärke.</summary>
        public static void LautstaerkeAngewandt()
        {
            if (_quelle != null) _quelle.volume = Einstellungen.MusikLautstaerke;
        }

        static void Spiele(string stueck)
        {
            var klang = Resources.Load<AudioClip>("Musik/" + stueck);
            if (klang == null) return;
            if (_quelle == null)
            {
                // One source for all tracks, kept across scene changes like the sounds'.
                var traeger = new GameObject("Galsanix-Musik");
                Object.DontDestroyOnLoad(traeger);
                _quelle = traeger.AddComponent<AudioSource>();
                _quelle.playOnAwake = false;
                _quelle.loop = true;
            }
            if (_quelle.clip == klang) return;
            _quelle.clip = klang;
            _quelle.volume = Einstellungen.MusikLautstaerke;
            _quelle.Play();
        }
    }
}
