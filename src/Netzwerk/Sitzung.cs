/*
 * Session and login data are stored in Unity PlayerPrefs under fixed keys. Every get reads
 * PlayerPrefs directly, and every set writes and calls Save at once, so there is no cached copy
 * and the values survive a restart. Merke stores a login result in one call. Vergiss drops the
 * token and display name, and VergissAlles also drops the password and last login; avatar,
 * language, account id and server address stay in place. The password is stored XOR-masked with a
 * fixed byte array and then Base64-encoded.
 */
using System;

namespace Galsanix.Netzwerk
{
    /// <summary>
    /// Die Sitzung, als Daten: wer angemeldet ist und welchen Server das Spiel
    /// anspricht — abgelegt in <c>PlayerPrefs</c>.
    /// </summary>
    public static class Sitzung
    {
        /// <summary>
        /// These strings are the storage keys. Renaming one leaves the value stored under the old
        /// key unread.
        /// </summary>
        private const string SchluesselToken = "av_sk_token";
        private const string SchluesselName = "av_sk_name";
        private const string SchluesselLogin = "av_sk_login";
        private const string SchluesselSprache = "av_sk_sprache";
        private const string SchluesselAvatar = "av_sk_avatar";
        private const string SchluesselKontoId = "galsanix.kontoId";
        private const string SchluesselServer = "av_sk_server";

        /// <summary>
        /// Die feste Server-Adresse.
        /// </summary>
        public const string StandardServer =
            "https://game-server.example";
        private const string SchluesselPasswort = "av_sk_pw";

        /// <summary>Sitzungs-Token.</summary>
        public static string Token
        {
            // Returns an empty string when nothing is stored; IstAngemeldet treats empty as logged
            // out.
            get => UnityEngine.PlayerPrefs.GetString(SchluesselToken, string.Empty);
            // The setter is private, so within this class only Merke sets the token.
            private set
            {
                // A null token is stored as an empty string and so reads as logged out.
                UnityEngine.PlayerPrefs.SetString(SchluesselToken, value ?? string.Empty);
                // Save writes to disk at once, so the value is not lost if the game ends before
                // Unity saves on its own.
                UnityEngine.PlayerPrefs.Save();
            }
        }

        /// <summary>Anzeigename.</summary>
        public static string Anzeigename
        {
            get => UnityEngine.PlayerPrefs.GetString(SchluesselName, string.Empty);
            private set
            {
                UnityEngine.PlayerPrefs.SetString(SchluesselName, value ?? string.Empty);
                UnityEngine.PlayerPrefs.Save();
            }
        }

        /// <summary>
        /// Der letzte Login (E-Mail oder Anzeigename).
        /// </summary>
        public static string LetzterLogin
        {
            get => UnityEngine.PlayerPrefs.GetString(SchluesselLogin, string.Empty);
            set
            {
                UnityEngine.PlayerPrefs.SetString(SchluesselLogin, value ?? string.Empty);
                UnityEngine.PlayerPrefs.Save();
            }
        }

        /// <summary>Der gewählte Avatar; standardmäßig <c>der-runenklingen-meister</c>.</summary>
        public static string Avatar
        {
            // The default applies only while the key is absent.
            get => UnityEngine.PlayerPrefs.GetString(
                SchluesselAvatar, "der-runenklingen-meister");
            set
            {
                // A null value stores an empty string; the key then exists, so the getter returns
                // "" and not the default.
                UnityEngine.PlayerPrefs.SetString(SchluesselAvatar, value ?? "");
                UnityEngine.PlayerPrefs.Save();
            }
        }

        /// <summary>
        /// Die Konto-Id, beim Login nachgezogen.
        /// </summary>
        public static long KontoId
        {
            get => UnityEngine.PlayerPrefs.GetInt(SchluesselKontoId, 0);
            set
            {
                // PlayerPrefs stores only ints, so the long is cast to int here and widened back
                // to long by the getter.
                UnityEngine.PlayerPrefs.SetInt(SchluesselKontoId, (int)value);
                UnityEngine.PlayerPrefs.Save();
            }
        }

        /// <summary>Sprache des Kontos.</summary>
        public static string Sprache
        {
            // Falls back to "de" when nothing is stored, and the setter stores "de" for null.
            get => UnityEngine.PlayerPrefs.GetString(SchluesselSprache, "de");
            set
            {
                UnityEngine.PlayerPrefs.SetString(SchluesselSprache, value ?? "de");
                UnityEngine.PlayerPrefs.Save();
            }
        }

        /// <summary>
        /// Die vom Spieler gewählte Server-Adresse; leer →
        /// <see cref="StandardServer"/>.
        /// </summary>
        public static string ServerAdresse
        {
            get => UnityEngine.PlayerPrefs.GetString(SchluesselServer, StandardServer);
            set
            {
                // Blank or whitespace input resets the address to StandardServer; any other value
                // is trimmed, so "  …/ " is stored as "…/". ServerApi.Basis later removes the
                // trailing slash.
                UnityEngine.PlayerPrefs.SetString(
                    SchluesselServer,
                    string.IsNullOrWhiteSpace(value) ? StandardServer : value.Trim());
                UnityEngine.PlayerPrefs.Save();
            }
        }

        /// <summary>Ob ein Sitzungs-Token vorliegt.</summary>
        public static bool IstAngemeldet => !string.IsNullOrEmpty(Token);

        /// <summary>
        /// Das gespeicherte Passwort — nur verschleiert (XOR + base64), nie im Klartext.
        /// </summary>
        public static string Passwort
        {
            // A stored value that is not valid Base64 reads as an empty string rather than
            // throwing.
            get => Entschleiere(UnityEngine.PlayerPrefs.GetString(
                SchluesselPasswort, string.Empty));
            set
            {
                // An empty or null password removes the key instead of storing an empty masked
                // value.
                if (string.IsNullOrEmpty(value))
                {
                    UnityEngine.PlayerPrefs.DeleteKey(SchluesselPasswort);
                }
                else
                {
                    UnityEngine.PlayerPrefs.SetString(
                        SchluesselPasswort, Verschleiere(value));
                }
                UnityEngine.PlayerPrefs.Save();
            }
        }

        /// <summary>
        /// Token, display name and login are always overwritten, and null becomes empty. A kontoId
        /// of 0 keeps the previous id, and a blank language or avatar keeps the previous value.
        /// </summary>
        public static void Merke(
            string token, string anzeigename, string login, string sprache,
            string avatar = null, long kontoId = 0)
        {
            Token = token;
            if (kontoId != 0)
            {
                KontoId = kontoId;
            }
            Anzeigename = anzeigename;
            LetzterLogin = login;
            if (!string.IsNullOrWhiteSpace(sprache))
            {
                Sprache = sprache;
            }

            if (!string.IsNullOrWhiteSpace(avatar))
            {
                Avatar = avatar;
            }
        }

        /// <summary>Token und Anzeigename vergessen.</summary>
        public static void Vergiss()
        {
            // Removing the token makes IstAngemeldet false; the other values stay for the next
            // login.
            UnityEngine.PlayerPrefs.DeleteKey(SchluesselToken);
            UnityEngine.PlayerPrefs.DeleteKey(SchluesselName);
            UnityEngine.PlayerPrefs.Save();
        }

        /// <summary>
        /// Alles vergessen — inkl. Passwort und letztem Login.
        /// </summary>
        public static void VergissAlles()
        {
            // Builds on Vergiss, so both token and name are removed as well.
            Vergiss();
            UnityEngine.PlayerPrefs.DeleteKey(SchluesselPasswort);
            UnityEngine.PlayerPrefs.DeleteKey(SchluesselLogin);
            UnityEngine.PlayerPrefs.Save();
        }

        /// <summary>
        /// Mask bytes applied cyclically to the UTF-8 text. The same array serves both directions,
        /// because XOR with the same byte restores the original.
        /// </summary>
        private static readonly byte[] Streu =
            System.Text.Encoding.UTF8.GetBytes("OBFUSCATION_KEY_PLACEHOLDER");

        private static string Verschleiere(string klar)
        {
            if (string.IsNullOrEmpty(klar))
            {
                return string.Empty;
            }

            var bytes = System.Text.Encoding.UTF8.GetBytes(klar);
            for (int i = 0; i < bytes.Length; i++)
            {
                // The index wraps with i % Streu.Length, so for a mask of n bytes, input byte n is
                // masked with mask byte 0 again.
                bytes[i] = (byte)(bytes[i] ^ Streu[i % Streu.Length]);
            }
            // Base64 turns the masked bytes, which may not be valid text, into a string that
            // PlayerPrefs can store.
            return System.Convert.ToBase64String(bytes);
        }

        private static string Entschleiere(string versteckt)
        {
            if (string.IsNullOrEmpty(versteckt))
            {
                return string.Empty;
            }

            try
            {
                // FromBase64String throws FormatException on input that is not Base64; the catch
                // below turns that into an empty password.
                var bytes = System.Convert.FromBase64String(versteckt);
                for (int i = 0; i < bytes.Length; i++)
                {
                    bytes[i] = (byte)(bytes[i] ^ Streu[i % Streu.Length]);
                }
                return System.Text.Encoding.UTF8.GetString(bytes);
            }
            catch (System.FormatException)
            {
                return string.Empty;
            }
        }
    }
}
