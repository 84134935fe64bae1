using System;
using System.Collections.Generic;
using System.Linq;
using Galsanix.Tests.Spielserver;
using Galsanix.UI;
using Xunit;

namespace Galsanix.Tests
{
    /// <summary>
    /// Bringt einen Test auf das Brett einer gelenkten Partie: ein Deck aus gewählten Karten für
    /// das Konto, ein Seed (Server-Option <c>--Lobby:Seed</c>) mit bekannter Mischung, dann Anmelden
    /// und das Spielbrett laden, bis es die erste Ansicht zeigt.
    /// </summary>
    public static class BrettUmgebung
    {
        /// <summary>Das Brett hat eine Ansicht gezeichnet (die Hand steht).</summary>
        public static bool HatAnsicht(Spielumgebung u) => u.Alle("hand").Count > 0;

        /// <summary>Startet den Server mit festem Seed.</summary>
        public static System.Threading.Tasks.Task<TestServer> Starte(int seed) =>
            TestServer.Starte("--Lobby:Seed=" + seed);

        /// <summary>Speichert dem Konto ein Deck (die Karten gehören ihm dann) und gibt seine Id.</summary>
        public static long GibDeck(TestServer server, string name, string meister, IList<string> karten)
        {
            lock (server.Daten.Sperre)
            {
                var konto = server.Daten.KontoMitName(name);
                foreach (var g in karten.Append(meister).GroupBy(k => k))
                    konto.Sammlung[g.Key] = Math.Max(konto.Sammlung.GetValueOrDefault(g.Key), g.Count());
                return server.Daten.NeuesDeck(konto.Id, "Testdeck", meister, karten.ToList()).Id;
            }
        }

        /// <summary>
        /// Die Mischung der Partie mit diesem Seed, wie Partie sie macht: das Deck der Seite 0 (die
        /// ersten 5 sind die Hand, danach die Züge), das der Seite 1 (gleiche Karten) und wer beginnt.
        /// </summary>
        public static (List<string> Eigen, List<string> Fremd, int Erster) Mischung(IList<string> karten, int seed)
        {
            var zufall = new Random(seed);
            List<string> Mische()
            {
                var d = karten.ToList();
                for (int i = d.Count - 1; i > 0; i--)
                {
                    int j = zufall.Next(i + 1);
                    (d[i], d[j]) = (d[j], d[i]);
                }
                return d;
            }
            var eigen = Mische();
            var fremd = Mische();
            return (eigen, fremd, zufall.Next(2));
        }

        /// <summary>Der erste Seed, dessen Mischung passt.</summary>
        public static int FindeSeed(IList<string> karten, Func<List<string>, int, bool> passt) =>
            Enumerable.Range(1, 1000000).First(s =>
            {
                var m = Mischung(karten, s);
                return passt(m.Eigen, m.Erster);
            });

        /// <summary>Meldet sich an und lädt das Brett mit dem Deck, bis es die erste Ansicht zeigt.</summary>
        public static void Betrete(Spielumgebung u, string login, string passwort, long deck, bool gegenKi = true)
        {
            u.MeldeAn(login, passwort);
            Spielbrett.GewaehltesDeck = deck;
            Spielbrett.GegenKi = gegenKi;
            u.Lade("Spielbrett");
            Assert.True(u.Warte(() => HatAnsicht(u)), u.Bildschirm());
        }
    }
}
