using System.Linq;
using System.Threading.Tasks;
using Galsanix.UI;
using UnityEngine.UIElements;
using Xunit;
using static Galsanix.Tests.KampfTests;

namespace Galsanix.Tests
{
    /// <summary>Eine abgewiesene Aktion und das Abwerfen aufs Handlimit, auf dem Brett einer Übungspartie.</summary>
    public class HandTests
    {
        [Fact]
        public async Task AbweisungZeigtIhrenTextUndHandlimitWirftAb()
        {
            await using var s = await BrettUmgebung.Starte(Seed.Value);
            using var u = new Spielumgebung(s.App.Urls.First());
            Eroeffne(u, s);

            // The Glutwolf costs 2 in the first turn's 1 mana: the server's rejection shows as text.
            u.Klicke(Karte(u, "handkarte", "glutwolf"));
            u.Klicke(Texte.Hole("ui.playCard"));
            Warte(u, () => ((Label)u.Klasse("abweisung")).text == Texte.Hole("error.notEnoughMana"));

            // Nothing played for three turns: 8 cards at the end of the third, one to discard.
            Passe(u);
            Passe(u);
            Passe(u, () => u.Zeigt(Texte.Hole("prompt.handLimitDiscard")));
            Assert.False(u.Hole<Button>(Texte.Hole("ui.confirm")).enabledInHierarchy);
            u.Klicke(u.Klasse("handkarte"));
            Assert.True(u.Hole<Button>(Texte.Hole("ui.confirm")).enabledInHierarchy);
            u.Klicke(Texte.Hole("ui.confirm"));
            Warte(u, () => Kreis(u) == Texte.Hole("ui.stateToCombat"));
            // 7 kept, one drawn.
            Assert.Equal(8, u.Alle("handkarte").Count);
        }
    }
}
