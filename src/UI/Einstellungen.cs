using UnityEngine;

namespace Galsanix.UI
{
    /// <summary>
    /// Die Einstellungen des Spiels, gespeichert in den PlayerPrefs. Wo eine
    /// Änderung sofort wirken soll, wird sie nach dem Speichern gleich angewandt.
    /// </summary>
    public static class Einstellungen
    {
        /// <summary>
        /// These keys hold the stored values; renaming one makes players lose that setting and fall
        /// back to its default.
        /// </summary>
        private const string SchluesselMusik = "av_sk_musik";
        private const string SchluesselEffekte = "av_sk_effekte";
        private const string SchluesselHintergrund = "av_sk_hintergrund";
        private const string SchluesselSchimmer = "av_sk_schimmer";
        private const string SchluesselTicker = "av_sk_ticker";
        private const string SchluesselZugBanner = "av_sk_zugbanner";

        /// <summary>An: der Hintergrund schimmert.</summary>
        public static bool SchimmerAn
        {
            // A missing key reads as 1, so every switch starts on. Any stored value other than 1
            // counts as off.
            get { return PlayerPrefs.GetInt(SchluesselSchimmer, 1) == 1; }
            // Saving right after each change writes it out at once instead of waiting until the
            // game exits.
            set { PlayerPrefs.SetInt(SchluesselSchimmer, value ? 1 : 0); PlayerPrefs.Save(); }
        }

        /// <summary>An: der Ticker zeigt die Spielereignisse.</summary>
        public static bool TickerAn
        {
            get { return PlayerPrefs.GetInt(SchluesselTicker, 1) == 1; }
            set { PlayerPrefs.SetInt(SchluesselTicker, value ? 1 : 0); PlayerPrefs.Save(); }
        }

        /// <summary>
        /// An: bei jedem Zugwechsel wird ein Banner gezeigt.
        /// </summary>
        public static bool ZugBannerAn
        {
            get { return PlayerPrefs.GetInt(SchluesselZugBanner, 1) == 1; }
            set { PlayerPrefs.SetInt(SchluesselZugBanner, value ? 1 : 0); PlayerPrefs.Save(); }
        }

        /// <summary>Die Musik: ihr gespeicherter Wert, sofort am Klang hörbar.</summary>
        public static float MusikLautstaerke
        {
            // The default applies only until a value is first stored. Values read back are
            // whatever was saved, which the setter limits to 0..1.
            get { return PlayerPrefs.GetFloat(SchluesselMusik, 0.45f); }
            set
            {
                // Clamp01 limits the stored value to 0..1, e.g. 1.4 is stored as 1 and -0.2 as 0.
                PlayerPrefs.SetFloat(SchluesselMusik, Mathf.Clamp01(value));
                PlayerPrefs.Save();
                // Applied after saving, so the running music takes on the new volume at once.
                TitelMusik.LautstaerkeAngewandt();
            }
        }

        /// <summary>
        /// Die Lautstärke der Effekte.
        /// </summary>
        public static float EffektLautstaerke
        {
            get { return PlayerPrefs.GetFloat(SchluesselEffekte, 0.7f); }
            set { PlayerPrefs.SetFloat(SchluesselEffekte, Mathf.Clamp01(value)); PlayerPrefs.Save(); }
        }

        /// <summary>
        /// An: das Spiel läuft weiter, auch wenn sein Fenster nicht im Vordergrund ist.
        /// Eine Einstellung des Spiels, keine des Rechners.
        /// </summary>
        public static bool ImHintergrundWeiterlaufen
        {
            get { return PlayerPrefs.GetInt(SchluesselHintergrund, 1) == 1; }
            set
            {
                // It must be stored before Anwenden, because Anwenden reads the value back through
                // the getter.
                PlayerPrefs.SetInt(SchluesselHintergrund, value ? 1 : 0);
                PlayerPrefs.Save();
                Anwenden();
            }
        }

        /// <summary>Beim Start: die gemerkten Einstellungen werden wirksam.</summary>
        public static void Anwenden()
        {
            // runInBackground only takes effect when this is called, so it must run at startup and
            // after every change.
            Application.runInBackground = ImHintergrundWeiterlaufen;
        }
    }
}
