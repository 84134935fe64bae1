/*
 * Builds a login screen entirely from code inside the UI Toolkit tree of the attached UIDocument,
 * loading background and logo textures from Resources and filling the account and password fields
 * from the stored session. OnEnable applies the settings and builds the tree, and Update checks
 * twice a second whether the built container is still attached under the document root, rebuilding
 * it if not. Logging in checks the fields, runs the server request as a coroutine guarded by
 * _laeuft, stores the session only on success and then loads the main menu scene. A settings
 * overlay, tracked in _einstellungen, sits on top of the tree and is dropped whenever the tree is
 * rebuilt.
 */
using UnityEngine;
using UnityEngine.UIElements;
using Galsanix.Netzwerk;
using System.Collections;

namespace Galsanix.UI
{
    /// <summary>
    /// Der Anmeldebildschirm. UI-Toolkit, alles aus Skripten aufgebaut.
    /// </summary>
    [RequireComponent(typeof(UIDocument))]
    public sealed class LoginBildschirm : MonoBehaviour
    {
        /// <summary>
        /// Optional style sheet, added to the document root by BaueAuf when it is set.
        /// </summary>
        [SerializeField] private StyleSheet stil;

        /// <summary>
        /// Cached in OnEnable; Update and BaueAuf read its rootVisualElement and treat a null
        /// document like a missing root.
        /// </summary>
        private UIDocument _dokument;
        /// <summary>
        /// Own container under the document root; Update compares its panel and parent against the
        /// current root to detect a lost tree.
        /// </summary>
        private VisualElement _wurzel;
        private TextField _konto;
        private TextField _passwort;
        private Button _anmeldeKnopf;
        private Label _meldung;
        private VisualElement _tafel;
        /// <summary>
        /// Open settings overlay, or null when closed; ZeigeEinstellungen does nothing while it is
        /// set, so the overlay never opens twice.
        /// </summary>
        private VisualElement _einstellungen;
        /// <summary>
        /// True while a login request runs; Anmelden returns at once when it is set, so Enter and
        /// button presses cannot start a second request.
        /// </summary>
        private bool _laeuft;

        private void OnEnable()
        {
            _dokument = GetComponent<UIDocument>();
            Einstellungen.Anwenden();
            BaueAuf();
            TitelMusik.An();
        }

        // Beobachtet, ob die Oberfläche noch da ist. Taucht sie plötzlich ab, wird neu
        // aufgebaut.
        private float _naechstePruefung;

        private void Update()
        {
            // Unscaled time keeps the check running even while Time.timeScale is zero.
            if (Time.unscaledTime < _naechstePruefung)
            {
                return;
            }
            // The next check is due 0.5 seconds later, so the check runs at most twice a second
            // whatever the frame rate.
            _naechstePruefung = Time.unscaledTime + 0.5f;
            var wurzel = _dokument != null ? _dokument.rootVisualElement : null;
            // Rebuilds when the document has no root, nothing was built yet, the container has
            // left its panel, or it is no longer a direct child of the current root element.
            if (wurzel == null || _wurzel == null || _wurzel.panel == null || _wurzel.parent != wurzel)
            {
                Debug.LogWarning("[Login] Die Oberfläche war verschwunden und wird neu aufgebaut.");
                BaueAuf();
            }
        }

        private void BaueAuf()
        {
            var wurzel = _dokument != null ? _dokument.rootVisualElement : null;
            if (wurzel == null)
            {
                return;
            }
            // Clearing removes an earlier build along with everything else under the root, so
            // repeated builds do not stack duplicate screens.
            wurzel.Clear();
            // The cleared tree took an open settings overlay with it.
            _einstellungen = null;
            if (stil != null)
            {
                wurzel.styleSheets.Add(stil);
            }

            _wurzel = new VisualElement();
            _wurzel.AddToClassList("wurzel");
            wurzel.Add(_wurzel);

            // Children draw in the order they are added, so the veil covers the background image
            // and the column and corner button sit above both.
            BaueHintergrund();
            BaueTafel();
            BaueEckeUntenRechts();

            // Nur eine Meldung, wenn die Oberfläche keine Fläche mehr hat — nicht
            // bei jeder Größenänderung.
            _wurzel.RegisterCallback<GeometryChangedEvent>(e =>
            {
                // Logs only when width or height collapses to 1 pixel or less; ordinary resizes
                // pass silently.
                if (e.newRect.width <= 1f || e.newRect.height <= 1f)
                {
                    Debug.LogWarning($"[Login] Die Oberfläche hat keine Fläche: {e.newRect}. "
                        + "Prüfe PanelSettings und die Klasse 'wurzel'.");
                }
            });
        }

        private void BaueHintergrund()
        {
            var bild = new VisualElement();
            bild.AddToClassList("hintergrund");
            // Resources.Load returns null when no texture exists at that path, which leaves the
            // element without a background image.
            var vorlage = Resources.Load<Texture2D>("Bilder/login");
            if (vorlage != null)
            {
                bild.style.backgroundImage = new StyleBackground(vorlage);
            }
            else
            {
                Debug.LogWarning("[Login] 'Bilder/login' nicht gefunden — Hintergrund bleibt leer.");
            }
            _wurzel.Add(bild);

            var schleier = new VisualElement();
            schleier.AddToClassList("schleier");
            _wurzel.Add(schleier);
        }

        private void BaueTafel()
        {
            _tafel = new VisualElement();
            _tafel.AddToClassList("saeule");
            _wurzel.Add(_tafel);

            BaueLogo(_tafel);

            _konto = new TextField(Texte.Hole("ui.account"));
            // The account field starts with the last successful login name from the session.
            _konto.value = Sitzung.LetzterLogin;
            _konto.AddToClassList("feld");
            _konto.labelElement.style.display = DisplayStyle.Flex;
            _tafel.Add(_konto);

            _passwort = new TextField(Texte.Hole("ui.password"));
            _passwort.isPasswordField = true;
            _passwort.maskChar = '•';
            // Prefilled from Sitzung.Passwort, which AnmeldeVorgang writes after a successful
            // login and clears after rejected credentials.
            _passwort.value = Sitzung.Passwort;
            _passwort.AddToClassList("feld");
            _tafel.Add(_passwort);

            _meldung = new Label(string.Empty);
            _meldung.AddToClassList("meldung");
            _tafel.Add(_meldung);

            _anmeldeKnopf = new Button(Anmelden) { text = Texte.Hole("ui.login") };
            _anmeldeKnopf.AddToClassList("zierknopf");
            _tafel.Add(_anmeldeKnopf);

            var verweis = new Label(Texte.Hole("ui.registerHint"));
            verweis.AddToClassList("hinweis");
            verweis.AddToClassList("verweis");
            verweis.RegisterCallback<ClickEvent>(_ => Application.OpenURL(Sitzung.ServerAdresse));
            _tafel.Add(verweis);

            // Die Version des Spiels steht von Anfang an da und wird ergänzt,
            // sobald die Gesundheitsprüfung des Servers antwortet.
            var version = new Label(Texte.Hole("ui.version", Bauversion.Nummer));
            version.AddToClassList("version");
            _tafel.Add(version);
            // A new request starts with every build; HoleServerVersion checks the label's panel
            // before writing, so a label dropped by a rebuild is left alone.
            StartCoroutine(HoleServerVersion(version));

            // Enter meldet aus beiden Feldern an; Tabulator klappt von Haus aus,
            // weil die Felder in der Reihenfolge im Baum stehen.
            _konto.RegisterCallback<KeyDownEvent>(BeiTaste);
            _passwort.RegisterCallback<KeyDownEvent>(BeiTaste);

            // Focus goes to the first thing still missing: empty account gives the account field,
            // account filled but password empty gives the password field, and both filled gives
            // the login button.
            VisualElement zielFeld = string.IsNullOrEmpty(_konto.value)
                ? _konto
                : string.IsNullOrEmpty(_passwort.value)
                    ? _passwort
                    : _anmeldeKnopf;
            // Focus is deferred 50 milliseconds through the element's scheduler instead of being
            // set during construction.
            zielFeld.schedule.Execute(() => zielFeld.Focus()).StartingIn(50);
        }

        private void BeiTaste(KeyDownEvent e)
        {
            // Both the main Return key and the keypad Enter key trigger a login.
            if (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter)
            {
                Anmelden();
            }
        }

        /// <summary>Zum Hauptmenü.</summary>
        private static void InsHauptmenue()
        {
            // Loads the scene by name, replacing the current scene and this screen with it.
            UnityEngine.SceneManagement.SceneManager.LoadScene("Hauptmenue");
        }

        /// <summary>
        /// Bild-Logo als USS-Hintergrund. Steht das Bild nicht unter Resources/ bereit,
        /// erscheint stattdessen der Schriftzug — die Seite ist niemals leer.
        /// </summary>
        private static void BaueLogo(VisualElement ziel)
        {
            var logo = new VisualElement();
            logo.AddToClassList("logo");

            // Either the image logo or the two text labels are added, never both.
            var vorlage = Resources.Load<Texture2D>("Bilder/logo");
            if (vorlage != null)
            {
                logo.style.backgroundImage = new StyleBackground(vorlage);
                ziel.Add(logo);
                return;
            }

            Debug.LogWarning("[Login] 'Bilder/logo' nicht gefunden — Schriftzug statt Logo.");
            var marke = new Label("GALSANIX");
            marke.AddToClassList("angemeldet-name");
            ziel.Add(marke);
            var titel = new Label("SPLITTERKRIEG");
            titel.AddToClassList("spieltitel");
            ziel.Add(titel);
        }

        private void BaueEckeUntenRechts()
        {
            var ecke = new VisualElement();
            ecke.AddToClassList("ecke-unten-rechts");
            _wurzel.Add(ecke);

            var knopf = new Button(ZeigeEinstellungen) { text = Texte.Hole("ui.settings") };
            knopf.AddToClassList("zierknopf");
            knopf.AddToClassList("zierknopf--klein");
            ecke.Add(knopf);
        }

        // Anmelden: Die Zugangsdaten gehen an den Server, die Sitzung wird erst
        // nach Erfolg gemerkt.
        private void Anmelden()
        {
            // Ignores the request while one is still running.
            if (_laeuft)
            {
                return;
            }
            // Only the account is trimmed; a null value becomes empty, so an account of "  " ends
            // up as "" and shows error.email.required, while spaces inside the password are kept.
            var konto = _konto.value?.Trim() ?? string.Empty;
            var passwort = _passwort.value ?? string.Empty;
            if (konto.Length == 0)
            {
                ZeigeFehler("error.email.required");
                return;
            }
            if (passwort.Length == 0)
            {
                ZeigeFehler("error.password.required");
                return;
            }

            StartCoroutine(AnmeldeVorgang(konto, passwort));
        }

        private IEnumerator AnmeldeVorgang(string konto, string passwort)
        {
            // _laeuft becomes true before the first yield and false only after the server call has
            // finished.
            Beschaeftigt(true, "ui.loggingIn");
            ApiErgebnis<AnmeldeAntwort> ergebnis = null;
            // The callback stores the result; if it is never invoked, ergebnis stays null and the
            // generic server error key is shown.
            yield return ServerApi.Anmelden(konto, passwort, r => ergebnis = r);
            Beschaeftigt(false, null);

            if (ergebnis == null || !ergebnis.Erfolg)
            {
                // A failed result without its own key also falls back to the generic server error.
                ZeigeFehler(ergebnis?.FehlerSchluessel ?? "error.network.serverError");
                if (ergebnis?.FehlerSchluessel == "error.login.invalidCredentials")
                {
                    // Ein gespeichertes falsches Passwort würde das Feld bei jedem
                    // Start wieder füllen und denselben Fehler wiederholen.
                    Sitzung.Passwort = string.Empty;
                }
                // The field is cleared after every failure, but the stored password is cleared
                // only for rejected credentials.
                _passwort.value = string.Empty;
                _passwort.Focus();
                yield break;
            }

            // The account stored here is the trimmed input, not a value returned by the server.
            Sitzung.Merke(
                ergebnis.Daten.Token,
                ergebnis.Daten.Konto.Anzeigename,
                konto,
                ergebnis.Daten.Konto.Sprache,
                ergebnis.Daten.Konto.Avatar,
                ergebnis.Daten.Konto.Id);
            // The password is stored only after the server accepted it.
            Sitzung.Passwort = passwort;
            InsHauptmenue();
        }

        /// <summary>
        /// Trägt die Version des Servers am unteren Tafelrand ein. Antwortet der Server
        /// mit einer anderen Version, wird die Zeile als abweichend markiert.
        /// </summary>
        private IEnumerator HoleServerVersion(Label ziel)
        {
            ApiErgebnis<GesundheitsAntwort> antwort = null;
            yield return ServerApi.HoleServerVersion(r => antwort = r);
            // A null label or one without a panel has been removed by a rebuild or scene change,
            // so nothing is written.
            if (ziel?.panel == null)
            {
                yield break; // das Ziel ist nicht mehr auf der Oberfläche
            }
            // On failure or an empty version the label keeps its initial build-version text.
            if (antwort == null || !antwort.Erfolg || string.IsNullOrEmpty(antwort.Daten?.Version))
            {
                yield break; // keine Verbindung: die Grundzeile steht schon
            }
            // Example: build "1.2" and server "1.3" show both numbers and add the deviation class;
            // equal strings show both numbers without it, since the comparison is an exact string
            // match.
            ziel.text = Texte.Hole("ui.versionBoth", Bauversion.Nummer, antwort.Daten.Version);
            if (antwort.Daten.Version != Bauversion.Nummer)
            {
                ziel.AddToClassList("version--abweichend");
            }
        }

        /// <summary>
        /// A null key leaves the message untouched, so AnmeldeVorgang can end the busy state
        /// without overwriting the error it shows afterwards.
        /// </summary>
        private void Beschaeftigt(bool laeuft, string meldungsSchluessel)
        {
            _laeuft = laeuft;
            if (_anmeldeKnopf != null)
            {
                _anmeldeKnopf.SetEnabled(!laeuft);
                // The button is disabled and relabelled while a request runs.
                _anmeldeKnopf.text = Texte.Hole(laeuft ? "ui.loggingIn" : "ui.login");
            }
            if (meldungsSchluessel != null)
            {
                ZeigeInfo(meldungsSchluessel);
            }
        }

        private void ZeigeFehler(string schluessel) => SetzeMeldung(schluessel, "meldung--fehler");
        private void ZeigeInfo(string schluessel) => SetzeMeldung(schluessel, "meldung--info");

        private void SetzeMeldung(string schluessel, string klasse)
        {
            if (_meldung == null)
            {
                return;
            }
            // All three state classes are removed first, so exactly one remains after the new
            // class is added.
            _meldung.RemoveFromClassList("meldung--fehler");
            _meldung.RemoveFromClassList("meldung--info");
            _meldung.RemoveFromClassList("meldung--gut");
            _meldung.AddToClassList(klasse);
            _meldung.text = Texte.Hole(schluessel);
        }

        // Einstellungen: Sprache, Lautstärken, Hintergrund, Vollbild, Server.
        private void ZeigeEinstellungen()
        {
            if (_einstellungen != null)
            {
                return;
            }

            _einstellungen = new VisualElement();
            _einstellungen.AddToClassList("ueberlagerung");
            // Added last to the container, so the overlay draws above the column and the corner
            // button.
            _wurzel.Add(_einstellungen);

            var felder = new VisualElement();
            felder.AddToClassList("einstellungen");
            _einstellungen.Add(felder);

            var titel = new Label(Texte.Hole("ui.settings"));
            titel.AddToClassList("einstellungen-titel");
            felder.Add(titel);

            var sprachen = new DropdownField(
                Texte.Hole("ui.language"),
                new System.Collections.Generic.List<string> { "Deutsch", "English" },
                Sitzung.Sprache == "en" ? 1 : 0);
            sprachen.AddToClassList("zeile");
            // A language change closes the overlay, rebuilds the whole screen so every label is
            // created again through Texte.Hole, and reopens settings; closing first matters
            // because ZeigeEinstellungen returns early while _einstellungen is set.
            sprachen.RegisterValueChangedCallback(e =>
            {
                Sitzung.Sprache = e.newValue == "English" ? "en" : "de";
                SchliesseEinstellungen();
                BaueAuf();
                ZeigeEinstellungen();
            });
            felder.Add(sprachen);

            // Both volume sliders range from 0 to 1 and write their value back on every change.
            var musik = new Slider(Texte.Hole("ui.musicVolume"), 0f, 1f)
            {
                value = Einstellungen.MusikLautstaerke,
                showInputField = true,
            };
            musik.AddToClassList("zeile");
            musik.RegisterValueChangedCallback(e => Einstellungen.MusikLautstaerke = e.newValue);
            felder.Add(musik);

            var effekte = new Slider(Texte.Hole("ui.effectsVolume"), 0f, 1f)
            {
                value = Einstellungen.EffektLautstaerke,
                showInputField = true,
            };
            effekte.AddToClassList("zeile");
            effekte.RegisterValueChangedCallback(e => Einstellungen.EffektLautstaerke = e.newValue);
            felder.Add(effekte);

            var wirdKuenftigBenutzt = new Label(Texte.Hole("ui.effectsLater"));
            wirdKuenftigBenutzt.AddToClassList("hinweis");
            felder.Add(wirdKuenftigBenutzt);

            var hintergrund = new Toggle(Texte.Hole("ui.runInBackground"))
            {
                value = Einstellungen.ImHintergrundWeiterlaufen,
            };
            hintergrund.AddToClassList("zeile");
            hintergrund.RegisterValueChangedCallback(e => Einstellungen.ImHintergrundWeiterlaufen = e.newValue);
            felder.Add(hintergrund);
            var hintergrundHinweis = new Label(Texte.Hole("ui.runInBackgroundHint"));
            hintergrundHinweis.AddToClassList("hinweis");
            felder.Add(hintergrundHinweis);

            var vollbild = new Toggle(Texte.Hole("ui.fullscreen")) { value = Screen.fullScreen };
            vollbild.AddToClassList("zeile");
            vollbild.RegisterValueChangedCallback(e => Screen.fullScreen = e.newValue);
            felder.Add(vollbild);

            var server = new TextField(Texte.Hole("ui.server")) { value = Sitzung.ServerAdresse };
            server.AddToClassList("zeile");
            // The server address is written only when the field loses focus, not on each
            // keystroke.
            server.RegisterCallback<FocusOutEvent>(_ => Sitzung.ServerAdresse = server.value);
            felder.Add(server);

            var vergessen = new Button(() =>
            {
                // Clears the stored session and both fields, then closes the overlay and puts
                // focus back on the account field.
                Sitzung.VergissAlles();
                _konto.value = string.Empty;
                _passwort.value = string.Empty;
                ZeigeInfo("ui.credentialsForgotten");
                SchliesseEinstellungen();
                _konto.Focus();
            })
            { text = Texte.Hole("ui.forgetCredentials") };
            vergessen.AddToClassList("zierknopf");
            vergessen.AddToClassList("zierknopf--klein");
            felder.Add(vergessen);

            var credits = new Button(ZeigeCredits) { text = Texte.Hole("ui.credits") };
            credits.AddToClassList("zierknopf");
            credits.AddToClassList("zierknopf--klein");
            felder.Add(credits);

            var knopf = new Button(SchliesseEinstellungen) { text = Texte.Hole("ui.close") };
            knopf.AddToClassList("zierknopf");
            felder.Add(knopf);

            // Closes only when the click lands on the overlay itself; clicks on the settings rows
            // have a child as their target and keep it open.
            _einstellungen.RegisterCallback<ClickEvent>(e =>
            {
                if (e.target == _einstellungen)
                {
                    SchliesseEinstellungen();
                }
            });
        }

        // Credits ersetzt die Einstellungen und kommt zurück auf sie, nicht direkt
        // auf den Schleier.
        private void ZeigeCredits()
        {
            // Credits need the open overlay as their container.
            if (_einstellungen == null)
            {
                return;
            }
            // The callback closes the overlay and opens a new settings overlay, so leaving the
            // credits returns to settings rather than the bare screen.
            Credits.Baue(_einstellungen, () =>
            {
                SchliesseEinstellungen();
                ZeigeEinstellungen();
            });
        }

        private void SchliesseEinstellungen()
        {
            if (_einstellungen == null)
            {
                return;
            }
            // Detaches the overlay and resets the field so ZeigeEinstellungen can open it again.
            _einstellungen.RemoveFromHierarchy();
            _einstellungen = null;
        }
    }
}
