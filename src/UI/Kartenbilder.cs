using UnityEngine;

namespace Galsanix.UI
{
    /// <summary>
    /// Die Kartenbilder, je Sprache in Karten/ der Ressourcen abgelegt;
    /// fehlt eines, gilt das deutsche.
    /// </summary>
    public static class Kartenbilder
    {
        /// <summary>Das Bild der Karte, in der Sprache, die jetzt herrscht.</summary>
        public static Texture2D Lade(string kartenId)
        {
            // Null or empty IDs give no image, without any resource lookup.
            if (string.IsNullOrEmpty(kartenId)) return null;
            var sprache = Galsanix.Netzwerk.Sitzung.Sprache;
            var bild = Resources.Load<Texture2D>("Karten/" + sprache + "/" + kartenId);
            if (bild != null) return bild;
            // The German image is the fallback; for German itself a second lookup would give the
            // same result.
            if (sprache != "de")
                return Resources.Load<Texture2D>("Karten/de/" + kartenId);
            return null;
        }
    }
}
