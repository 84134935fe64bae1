using Galsanix.UI;
using UnityEngine.UIElements;
using Xunit;

namespace Galsanix.Tests
{
    public class SpielumgebungTests
    {
        [Fact]
        public void LoginSzeneZeigtTitelFelderUndKnoepfe()
        {
            using var umgebung = new Spielumgebung();
            umgebung.Lade("Login");

            Assert.Equal("Login", umgebung.Szene);
            Assert.True(umgebung.Zeigt("GALSANIX"), umgebung.Bildschirm());
            Assert.NotNull(umgebung.Finde<TextField>(Texte.Hole("ui.account")));
            Assert.NotNull(umgebung.Finde<Button>(Texte.Hole("ui.login")));
            umgebung.Klicke(Texte.Hole("ui.settings"));
            Assert.NotNull(umgebung.Finde<Button>(Texte.Hole("ui.close")));
        }
    }
}
