// Stand-in for the engine's player program: the scene table, the frame loop (about 30 frames a
// second), the live screen as text on stdout and typed commands on stdin.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using Galsanix.Netzwerk;
using UnityEngine;
using UnityEngine.UIElements;

namespace Galsanix.Wirt
{
    /// <summary>
    /// Der Wirt: lädt den Anmeldebildschirm, lässt die Bilder laufen, zeigt die Oberfläche als
    /// Text und nimmt Befehle an: zeige, klick N, tippe N TEXT, taste N enter|tab, verlasse N,
    /// maus N, warte S, ende.
    /// </summary>
    public static class Programm
    {
        static readonly Stopwatch Uhr = Stopwatch.StartNew();
        static double _letztesBild;
        static List<VisualElement> _nummern = new List<VisualElement>();
        static int _urls, _klaenge;

        /// <summary>Die Szenen: Name → Typ ihres Verhaltens, null solange er nicht gebaut wird.</summary>
        public static Dictionary<string, Type> Szenen => new Dictionary<string, Type>
        {
            ["Login"] = Typ("Galsanix.UI.LoginBildschirm"),
            ["Hauptmenue"] = Typ("Galsanix.UI.Hauptmenue"),
            ["Spielbrett"] = Typ("Galsanix.UI.Spielbrett"),
        };

        static Type Typ(string name) => typeof(Sitzung).Assembly.GetType(name);

        /// <summary>Trägt die Szenen beim Motor ein.</summary>
        public static void RichteSzenenEin()
        {
            foreach (var (name, typ) in Szenen) Motor.Scenes[name] = typ;
        }

        public static void Main(string[] args)
        {
            for (int i = 0; i + 1 < args.Length; i++)
            {
                if (args[i] == "--prefs") Motor.PrefsPath = args[++i];
            }
            for (int i = 0; i + 1 < args.Length; i++)
            {
                if (args[i] == "--server") Sitzung.ServerAdresse = args[++i];
            }
            RichteSzenenEin();
            Motor.LoadScene("Login");

            var eingaben = new BlockingCollection<string>();
            new Thread(() =>
            {
                string zeile;
                while ((zeile = Console.ReadLine()) != null) eingaben.Add(zeile);
                eingaben.CompleteAdding();
            }) { IsBackground = true }.Start();

            Beruhige();
            Zeige();
            while (!eingaben.IsCompleted)
            {
                if (eingaben.TryTake(out var zeile, 10))
                {
                    if (!Befehl(zeile.Trim())) break;
                    Beruhige();
                    Zeige();
                }
                Bild();
            }
            Motor.Quit();
        }

        /// <summary>Führt einen Befehl aus; false bei <c>ende</c>.</summary>
        static bool Befehl(string zeile)
        {
            var teile = zeile.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
            if (teile.Length == 0 || teile[0] == "zeige") return true;
            if (teile[0] == "ende") return false;
            if (teile[0] == "warte" && teile.Length > 1
                && double.TryParse(teile[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var s))
            {
                var bis = Uhr.Elapsed.TotalSeconds + s;
                while (Uhr.Elapsed.TotalSeconds < bis) Bild();
                return true;
            }
            VisualElement el = null;
            if (teile.Length > 1 && int.TryParse(teile[1], out var n) && n >= 1 && n <= _nummern.Count) el = _nummern[n - 1];
            switch (el == null ? "" : teile[0])
            {
                case "klick": Motor.Click(el); break;
                case "tippe": Motor.TypeText(el, teile.Length > 2 ? teile[2] : string.Empty); break;
                case "taste" when teile.Length > 2 && (teile[2] == "enter" || teile[2] == "tab"):
                    Motor.Key(el, teile[2] == "enter" ? KeyCode.Return : KeyCode.Tab); break;
                case "verlasse": Motor.FocusOut(el); break;
                case "maus": Motor.MouseEnter(el); break;
                default:
                    Console.WriteLine("? Befehle: zeige | klick N | tippe N TEXT | taste N enter|tab | verlasse N | maus N | warte S | ende");
                    break;
            }
            return true;
        }

        /// <summary>Ein Bild, höchstens 30 in der Sekunde.</summary>
        static void Bild()
        {
            var warten = _letztesBild + 1.0 / 30 - Uhr.Elapsed.TotalSeconds;
            if (warten > 0) Thread.Sleep(TimeSpan.FromSeconds(warten));
            var jetzt = Uhr.Elapsed.TotalSeconds;
            Motor.Frame((float)Math.Min(jetzt - _letztesBild, 0.25));
            _letztesBild = jetzt;
        }

        /// <summary>Lässt Bilder laufen, bis keine Anfrage mehr offen ist (mindestens 0,2 s, höchstens 3 s).</summary>
        static void Beruhige()
        {
            var start = Uhr.Elapsed.TotalSeconds;
            var ruhigSeit = -1.0;
            while (Uhr.Elapsed.TotalSeconds - start < 3)
            {
                Bild();
                var jetzt = Uhr.Elapsed.TotalSeconds;
                if (Motor.PendingRequests > 0) ruhigSeit = -1;
                else if (ruhigSeit < 0) ruhigSeit = jetzt;
                if (ruhigSeit >= 0 && jetzt - ruhigSeit >= 0.2) break;
            }
        }

        /// <summary>Druckt den Bildschirm, dazu geöffnete Adressen und gespielte Klänge.</summary>
        static void Zeige()
        {
            Console.Write(Bildschirm());
            foreach (var url in Motor.OpenedUrls.Skip(_urls)) Console.WriteLine($"→ öffnet {url}");
            foreach (var (klang, laut) in Motor.PlayedClips.Skip(_klaenge))
                Console.WriteLine($"♪ {klang} (Lautstärke {laut.ToString("0.00", CultureInfo.InvariantCulture)})");
            _urls = Motor.OpenedUrls.Count;
            _klaenge = Motor.PlayedClips.Count;
            Console.Out.Flush();
        }

        /// <summary>Die sichtbaren Elemente der Szene als Text, die bedienbaren nummeriert.</summary>
        public static string Bildschirm()
        {
            _nummern = new List<VisualElement>();
            var text = new StringBuilder($"──── {Motor.Scene} ────\n");
            if (Motor.SceneBehaviour == null) text.AppendLine($"[Szene {Motor.Scene} ist noch nicht da]");
            else if (Motor.Root != null) Schreibe(Motor.Root, text);
            return text.ToString();
        }

        static void Schreibe(VisualElement el, StringBuilder ausgabe)
        {
            if (el.style.display.value == DisplayStyle.None) return;
            var text = Beschreibe(el);
            var prefix = "    ";
            if (Motor.Clickable(el))
            {
                _nummern.Add(el);
                prefix = $"[{_nummern.Count}]".PadRight(4);
                if (string.IsNullOrEmpty(text)) text = el.tooltip ?? "(" + el.classes.FirstOrDefault() + ")";
            }
            if (!string.IsNullOrEmpty(text))
                ausgabe.AppendLine(prefix + " " + text + (el.enabledInHierarchy ? "" : "  (gesperrt)"));
            for (int i = 0; i < el.childCount; i++) Schreibe(el[i], ausgabe);
        }

        /// <summary>Eine Zeile für das Element: Text, Feld mit Wert, Schalter, Regler, Auswahl.</summary>
        public static string Beschreibe(VisualElement el)
        {
            string Mit(string label, string wert) => string.IsNullOrEmpty(label) ? wert : label + ": " + wert;
            switch (el)
            {
                case TextField t:
                    var wert = t.isPasswordField ? new string(t.maskChar, t.value?.Length ?? 0) : t.value;
                    return Mit(t.label, !string.IsNullOrEmpty(wert) ? $"[{wert}]" : t.textEdition.placeholder is string p ? $"[‹{p}›]" : "[ ]");
                case Toggle t: return Mit(t.label, t.value ? "[x]" : "[ ]");
                case Slider s: return Mit(s.label, s.value.ToString("0.00", CultureInfo.InvariantCulture));
                case DropdownField d: return Mit(d.label, $"{d.value} ▾ ({string.Join(" | ", d.choices)})");
                case Button b: return string.IsNullOrEmpty(b.text) ? null : $"<{b.text}>";
                case TextElement t: return t.text;
                default: return null;
            }
        }
    }
}
