using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Galsanix.Netzwerk;
using Galsanix.Wirt;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

// The engine stand-in is static: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Galsanix.Tests
{
    /// <summary>
    /// Die Umgebung eines Tests, wie der Wirt das Spiel zusammensetzt: der Motor mit der
    /// Szenentabelle des Wirts, eine eigene PlayerPrefs-Datei, die Server-Adresse in der Sitzung,
    /// Elemente nach Text oder Klasse gefunden, Klicks und Tippen als Ereignisse, Bilder bis zum
    /// Ergebnis.
    /// </summary>
    public sealed class Spielumgebung : IDisposable
    {
        /// <summary>Spielzeit eines Bildes.</summary>
        public const float Bildzeit = 1f / 30f;

        /// <summary>Frische PlayerPrefs in einer eigenen Datei, die Server-Adresse gesetzt.</summary>
        public Spielumgebung(string server = "http://127.0.0.1:9")
        {
            PrefsDatei = Path.Combine(Path.GetTempPath(), "galsanix-test-" + Guid.NewGuid().ToString("N") + ".json");
            Motor.PrefsPath = PrefsDatei;
            Sitzung.ServerAdresse = server;
            Motor.OpenedUrls.Clear();
            Motor.PlayedClips.Clear();
            Motor.Errors.Clear();
            Programm.RichteSzenenEin();
        }

        public string PrefsDatei { get; }

        /// <summary>Die laufende Szene.</summary>
        public string Szene => Motor.Scene;

        /// <summary>Die Wurzel der laufenden Szene.</summary>
        public VisualElement Wurzel => Motor.Root;

        /// <summary>Lädt die Szene und lässt ein paar Bilder laufen.</summary>
        public void Lade(string szene)
        {
            Motor.LoadScene(szene);
            Bilder(3);
        }

        /// <summary>Lässt n Bilder laufen.</summary>
        public void Bilder(int n = 1)
        {
            for (int i = 0; i < n; i++) Motor.Frame(Bildzeit);
        }

        /// <summary>Lässt Spielzeit vergehen, ohne zu schlafen.</summary>
        public void Laufe(double sekunden)
        {
            for (double t = 0; t < sekunden; t += Bildzeit) Motor.Frame(Bildzeit);
        }

        /// <summary>Lässt Bilder laufen, bis die Bedingung gilt (true) oder die echte Zeit um ist (false).</summary>
        public bool Warte(Func<bool> bedingung, double sekunden = 5)
        {
            var uhr = Stopwatch.StartNew();
            while (!bedingung())
            {
                if (uhr.Elapsed.TotalSeconds > sekunden) return false;
                Motor.Frame(Bildzeit);
                Thread.Sleep(5);
            }
            return true;
        }

        /// <summary>Lässt Bilder laufen, bis keine Anfrage mehr offen ist und ein paar Bilder danach.</summary>
        public void Beruhige(double sekunden = 5)
        {
            var ruhig = 0;
            Warte(() => (ruhig = Motor.PendingRequests > 0 ? 0 : ruhig + 1) > 5, sekunden);
        }

        /// <summary>Die gezeigten Elemente in Baumreihenfolge (ohne Teilbäume mit display None).</summary>
        public List<VisualElement> Sichtbare()
        {
            var alle = new List<VisualElement>();
            void Sammle(VisualElement e)
            {
                if (e.style.display.value == DisplayStyle.None) return;
                alle.Add(e);
                for (int i = 0; i < e.childCount; i++) Sammle(e[i]);
            }
            if (Motor.Root != null) Sammle(Motor.Root);
            return alle;
        }

        /// <summary>Die Texte eines Elements: Text, Beschriftung, Platzhalter, Tooltip.</summary>
        public static IEnumerable<string> TexteVon(VisualElement e)
        {
            if (e is TextElement t) yield return t.text;
            if (e is TextField f) { yield return f.label; yield return f.textEdition.placeholder; }
            if (e is BaseField<bool> b) yield return b.label;
            if (e is BaseField<float> s) yield return s.label;
            if (e is DropdownField d) yield return d.label;
            yield return e.tooltip;
        }

        /// <summary>Das erste gezeigte Element mit genau diesem Text; null wenn keins.</summary>
        public T Finde<T>(string text) where T : VisualElement =>
            Sichtbare().OfType<T>().FirstOrDefault(e => TexteVon(e).Contains(text));

        public VisualElement Finde(string text) => Finde<VisualElement>(text);

        /// <summary>Ob ein gezeigtes Element diesen Text enthält.</summary>
        public bool Zeigt(string text) =>
            Sichtbare().Any(e => TexteVon(e).Any(x => x != null && x.Contains(text)));

        /// <summary>Das erste gezeigte Element mit der Klasse; null wenn keins.</summary>
        public VisualElement Klasse(string klasse) => Alle(klasse).FirstOrDefault();

        /// <summary>Alle gezeigten Elemente mit der Klasse.</summary>
        public List<VisualElement> Alle(string klasse) => Sichtbare().Where(e => e.ClassListContains(klasse)).ToList();

        /// <summary>Das Element mit dem Text, sonst ein Fehler mit dem Bildschirm.</summary>
        public T Hole<T>(string text) where T : VisualElement =>
            Finde<T>(text) ?? throw new InvalidOperationException($"'{text}' nicht gefunden:\n{Bildschirm()}");

        public void Klicke(string text) => Klicke(Hole<VisualElement>(text));

        /// <summary>Ein Klick wie mit der Maus, dann ein Bild.</summary>
        public void Klicke(VisualElement e)
        {
            Motor.Click(e);
            Bilder();
        }

        /// <summary>Tippt in das Feld mit der Beschriftung oder dem Platzhalter.</summary>
        public void Tippe(string feld, string text) => Tippe(Hole<VisualElement>(feld), text);

        public void Tippe(VisualElement feld, string text)
        {
            Motor.TypeText(feld, text);
            Bilder();
        }

        public void Taste(VisualElement e, KeyCode taste)
        {
            Motor.Key(e, taste);
            Bilder();
        }

        /// <summary>Der Fokus verlässt das Element.</summary>
        public void Verlasse(VisualElement e)
        {
            Motor.FocusOut(e);
            Bilder();
        }

        /// <summary>Die Maus fährt auf das Element.</summary>
        public void Maus(VisualElement e)
        {
            Motor.MouseEnter(e);
            Bilder();
        }

        /// <summary>Der Bildschirm, wie der Wirt ihn druckt (für Fehlermeldungen).</summary>
        public string Bildschirm() => Programm.Bildschirm();

        public void Dispose()
        {
            Motor.Quit();
            File.Delete(PrefsDatei);
        }
    }
}
