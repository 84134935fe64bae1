/*
 * Builds the mail and profile screens of the main menu with UI Toolkit. The mail part has a
 * conversation header, message bubbles, a reply line and a new-message form; the recipient of a
 * new message is looked up on the server before sending. The profile part is an overlay with a
 * header, four stat tiles and footer buttons. Network work runs in coroutines: each one yields a
 * ServerApi call, receives the result through a callback, then updates shared fields and redraws.
 * _postLaeuft blocks a second send while one is running, _postGeprueft, _postEmpfaenger and
 * _postEmpfaengerFehler hold the recipient check, and _profilOffen with _profilWen let a late
 * profile reply be dropped.
 */
using Galsanix.Netzwerk;
using UnityEngine;
using UnityEngine.UIElements;

namespace Galsanix.UI
{
    public sealed partial class Hauptmenue : MonoBehaviour
    {
        /// <summary>
        /// Fills the header of the open conversation from _verlauf: avatar, display name, presence,
        /// and a delete button that asks first and only then deletes the thread with _postPartner.
        /// </summary>
        private void BaueVerlaufKopf(VisualElement fenster)
        {
            // Bild, Name, Zustand — ein Blick, wer hier sitzt.
            VisualElement bild = new VisualElement();
            bild.AddToClassList("freunde-bild");
            bild.pickingMode = PickingMode.Ignore;
            // Resources.Load returns null when no texture exists under that path, so an unknown
            // avatar leaves the image blank instead of failing.
            Texture2D avatar = Resources.Load<Texture2D>($"Brett/Meister/{_verlauf.Avatar}");
            if (avatar != null) bild.style.backgroundImage = new StyleBackground(avatar);
            Setze(bild, 40f, PostKopfOben, 44f, 44f);
            fenster.Add(bild);

            // Name and presence line share the same left offset so they stack under each other
            // beside the avatar.
            fenster.Add(Schrift(_verlauf.Anzeigename, "freunde-name",
                PostInhaltBreite - 864f + 52f, PostKopfOben, 300f, 24f));
            // Zustandszeile takes a FreundAntwort, so one is built here carrying only the
            // conversation partner's state.
            fenster.Add(Zustandszeile(
                new FreundAntwort { Zustand = _verlauf.Zustand }, PostInhaltBreite - 864f + 52f, 124f));

            // The inner lambda reads _postPartner when the confirmation is accepted, not when the
            // header is built.
            fenster.Add(Bauteile.Quadratknopf("deck-muell", () => FrageNach(
                Texte.Hole("ui.mail.deleteThreadAsk", _verlauf.Anzeigename),
                () => LoescheUnterhaltung(_postPartner)), 900f, PostKopfOben, Texte.Hole("ui.delete")));
        }

        /// <summary>
        /// Builds one message as a full-width row holding a bubble; the bubble's class depends on
        /// VonMir, which separates own messages from received ones.
        /// </summary>
        private VisualElement Sprechblase(NachrichtAntwort n)
        {
            VisualElement zeile = new VisualElement();
            zeile.AddToClassList("post-blase-reihe");
            // With a flex shrink of zero the row keeps its content height instead of being
            // squeezed when the list is taller than its container.
            zeile.style.flexShrink = 0f;
            VisualElement blase = new VisualElement();
            blase.AddToClassList("post-blase");
            blase.AddToClassList(n.VonMir ? "post-blase--meine" : "post-blase--fremde");
            // Capping the width keeps a long bubble from spanning the whole row.
            blase.style.maxWidth = PostBlaseBreite;
            zeile.Add(blase);

            // A subject made only of whitespace counts as no subject, so no empty subject label
            // appears.
            if (!string.IsNullOrWhiteSpace(n.Betreff))
            {
                Label betreff = new Label(n.Betreff);
                betreff.AddToClassList("post-betreff");
                blase.Add(betreff);
            }

            Label text = new Label(n.Text);
            text.AddToClassList("post-text");
            blase.Add(text);

            // The time is shown relative to now through Zeitspanne, or as a short date for older
            // messages.
            Label zeit = new Label(Zeitspanne(n.Zeitpunkt));
            zeit.AddToClassList("post-zeit");
            zeit.style.marginTop = 4f;
            blase.Add(zeit);
            return zeile;
        }

        /// <summary>
        ///     Die Zeile unter dem Verlauf — schreiben, ohne wieder aufs Postamt hinauszulaufen.
        ///     Die Antwort geht ohne Betreff hinaus.
        /// </summary>
        private void BaueAntwortzeile(VisualElement fenster)
        {
            // The field leaves room for the send button plus a 16 px gap; the button's x below
            // adds the same 16 so it starts right after the gap.
            float feldBreite = PostInhaltBreite - PostSendeBreite - 16f;
            _postAntwort = Bauteile.Feld("eingabefeld", Texte.Hole("ui.mail.write"),
                PostRand, PostEingabeOben, feldBreite, fenster, SucheLuft);
            // Return and keypad Enter send, so the reply can go out without reaching for the
            // button.
            _postAntwort.RegisterCallback<KeyDownEvent>(e =>
            {
                KeyCode k = e.keyCode;
                if (k == KeyCode.Return || k == KeyCode.KeypadEnter) Antworte();
            });
            Button senden = Bauteile.Knopf(Texte.Hole("ui.mail.send"), Antworte,
                PostRand + feldBreite + 16f, PostEingabeOben, PostSendeBreite, Bauteile.Knopfart.Voll);
            // If a send is still running when the line is rebuilt, the button starts disabled.
            senden.SetEnabled(!_postLaeuft);
            fenster.Add(senden);
        }

        /// <summary>
        /// Sends the reply to the open conversation, doing nothing while a send runs, with no
        /// conversation, or when the trimmed text is empty.
        /// </summary>
        private void Antworte()
        {
            if (_postLaeuft || _verlauf == null) return;
            string text = _postAntwort?.value?.Trim();
            if (string.IsNullOrEmpty(text)) return;
            // The flag is set before the coroutine starts, so a quick second Enter is ignored;
            // SchickeAb clears it when the server answers.
            _postLaeuft = true;
            // Replies carry no subject, and imVerlauf true reloads the thread after success
            // instead of leaving it.
            StartCoroutine(SchickeAb(_verlauf.Anzeigename, null, text, true));
        }

        private void BaueNeueNachricht(VisualElement fenster)
        {
            // An — Name, und sofort geprüft: „kann ich den so anschreiben" weiß der Schreibende,
            // bevor er den Text geschrieben hat.
            fenster.Add(Schrift(Texte.Hole("ui.mail.to"), "beitritt-kopf",
                PostRand, 156f, PostInhaltBreite, 24f));
            _postAn = Bauteile.Feld("eingabefeld", Texte.Hole("ui.mail.toPlaceholder"),
                PostRand, PostFeldOben, PostInhaltBreite, fenster, SucheLuft);
            // The lookup runs when the field loses focus and on Return, keypad Enter or Tab, so
            // the result shows before the body is written.
            _postAn.RegisterCallback<FocusOutEvent>(_ => PruefeEmpfaenger());
            _postAn.RegisterCallback<KeyDownEvent>(e =>
            {
                KeyCode k = e.keyCode;
                if (k == KeyCode.Return || k == KeyCode.KeypadEnter || k == KeyCode.Tab) PruefeEmpfaenger();
            });
            // Änderung ungeprüft — eine alte Auskunft gilt nicht für den neuen Namen.
            _postAn.RegisterValueChangedCallback(_ =>
            {
                // Forgetting the last checked name means the next trigger looks up again, even if
                // the text changes back to an earlier spelling.
                _postGeprueft = null;
                // When no result is shown there is nothing to clear, so the redraw is skipped.
                if (_postEmpfaenger == null && _postEmpfaengerFehler == null) return;
                _postEmpfaenger = null;
                _postEmpfaengerFehler = null;
                ZeigeEmpfaengerZeile();
            });

            // Leer von Anfang an: die Zeile wartet auf die Prüfung.
            _postEmpfaengerZeile = Schrift(string.Empty, "post-empfaenger",
                40f, 240f, SeiteRahmenBreiteSichtbar, 22f);
            fenster.Add(_postEmpfaengerZeile);
            // Draws the line from the current check fields; with both empty it stays blank.
            ZeigeEmpfaengerZeile();

            // Betreff — optional.
            fenster.Add(Schrift(Texte.Hole("ui.mail.subject"), "beitritt-kopf",
                PostRand, DeckRahmenOben, PostInhaltBreite, 24f));
            _postBetreff = Bauteile.Feld("eingabefeld", Texte.Hole("ui.mail.subjectPlaceholder"),
                PostRand, PostBetreffOben, PostInhaltBreite, fenster, SucheLuft);

            // Text — vielzeilig: mehrere Zeilen gehören in eine Nachricht.
            fenster.Add(Schrift(Texte.Hole("ui.mail.body"), "beitritt-kopf",
                PostRand, 348f, PostInhaltBreite, 24f));
            // The body is built directly instead of through Bauteile.Feld because it has to be
            // multiline.
            _postText = new TextField { multiline = true, value = string.Empty };
            _postText.AddToClassList("post-textfeld");
            Setze(_postText, PostRand, PostTextOben, PostInhaltBreite, PostTextHoehe);
            _postText.textEdition.placeholder = Texte.Hole("ui.mail.bodyPlaceholder");
            // The placeholder stays visible while the empty field has focus.
            _postText.textEdition.hidePlaceholderOnFocus = false;
            fenster.Add(_postText);

            fenster.Add(Bauteile.Bild("zierlinie", 40f, 612f,
                SeiteRahmenBreiteSichtbar, 4f));
            fenster.Add(Bauteile.Knopf(Texte.Hole("ui.cancel"), ZurueckZurPost,
                PostRand, PostFussOben, 200f, Bauteile.Knopfart.Leer));
            Button senden = Bauteile.Knopf(Texte.Hole("ui.mail.send"), SchreibeNeue,
                704f, PostFussOben, 240f, Bauteile.Knopfart.Voll);
            senden.SetEnabled(!_postLaeuft);
            fenster.Add(senden);

            // Der Cursor wartet dort, wo geschrieben werden muss: im Namensfeld.
            _postAn.schedule.Execute(() => _postAn.Focus()).StartingIn(50);
        }

        /// <summary>
        ///     Schlägt den eingetippten Namen nach und sagt unter dem Feld, ob es ein Mensch ist,
        ///     an den geschrieben wird.
        /// </summary>
        private void PruefeEmpfaenger()
        {
            // Checks the trimmed name; an empty field resets all three check fields and blanks the
            // result line.
            string name = _postAn?.value?.Trim();
            if (string.IsNullOrEmpty(name))
            {
                _postGeprueft = null;
                _postEmpfaenger = null;
                _postEmpfaengerFehler = null;
                ZeigeEmpfaengerZeile();
                return;
            }

            // The same name as the last checked one, ignoring case, starts no new request; for
            // example Enter followed by focus loss on unchanged text checks only once.
            if (string.Equals(name, _postGeprueft, System.StringComparison.OrdinalIgnoreCase)) return;
            // Recorded before the request, so triggers that fire during the lookup do not start a
            // second one.
            _postGeprueft = name;

            StartCoroutine(SchlagNach(name));
        }

        /// <summary>
        /// Asks the server about the name and stores either the found player or an error key for
        /// ZeigeEmpfaengerZeile and SchreibeNeue.
        /// </summary>
        private System.Collections.IEnumerator SchlagNach(string name)
        {
            ApiErgebnis<SpielerAntwort> antwort = null;
            yield return ServerApi.SchlagSpielerNach(Sitzung.Token, name, e => antwort = e);

            // If the field changed while waiting, the answer belongs to an old name and is
            // dropped; for example a reply for "Bo" is ignored once the field reads "Bob".
            if (!string.Equals(_postAn?.value?.Trim(), name, System.StringComparison.OrdinalIgnoreCase)) yield break;

            if (antwort != null && antwort.Erfolg && antwort.Daten != null)
            {
                _postEmpfaenger = antwort.Daten;
                // Finding oneself still stores the player but sets an error key, which blocks
                // sending in SchreibeNeue.
                _postEmpfaengerFehler = antwort.Daten.IchSelbst ? "error.message.self" : null;
            }
            else
            {
                _postEmpfaenger = null;
                // Any failure without a server key, including no result at all, falls back to the
                // unknown-player key.
                _postEmpfaengerFehler = antwort?.FehlerSchluessel ?? "error.message.unknownPlayer";
            }
            ZeigeEmpfaengerZeile();
        }

        private void ZeigeEmpfaengerZeile()
        {
            if (_postEmpfaengerZeile == null) return;
            // Both state classes are removed first so at most one remains after the redraw.
            _postEmpfaengerZeile.RemoveFromClassList("post-empfaenger--gut");
            _postEmpfaengerZeile.RemoveFromClassList("post-empfaenger--schlecht");

            // An error takes priority over a found player, which is how the self case shows as a
            // rejection.
            if (_postEmpfaengerFehler != null)
            {
                _postEmpfaengerZeile.text = "✕  " + Texte.Hole(_postEmpfaengerFehler);
                _postEmpfaengerZeile.AddToClassList("post-empfaenger--schlecht");
            }
            else if (_postEmpfaenger != null)
            {
                _postEmpfaengerZeile.text = "✓  " + Texte.Hole("ui.mail.recipientFound",
                    _postEmpfaenger.Anzeigename, Texte.Hole($"ui.presence.{_postEmpfaenger.Zustand ?? "offline"}"));
                _postEmpfaengerZeile.AddToClassList("post-empfaenger--gut");
            }
            else _postEmpfaengerZeile.text = string.Empty;
        }

        /// <summary>
        /// Validates in order: name present, body present, no recipient error, then sends. If no
        /// lookup has finished, the typed name goes out as entered.
        /// </summary>
        private void SchreibeNeue()
        {
            if (_postLaeuft) return;
            string an = _postAn?.value?.Trim();
            string text = _postText?.value?.Trim();
            if (string.IsNullOrEmpty(an)) { Poste("error.message.nameRequired"); return; }
            if (string.IsNullOrEmpty(text)) { Poste("error.message.empty"); return; }

            // Die Prüfung hat den Namen abgelehnt — nicht senden.
            if (_postEmpfaengerFehler != null) { Poste(_postEmpfaengerFehler); return; }

            // Die geprüfte Schreibweise gewinnt: der Name zählt ohne Groß-/Kleinschreibung.
            if (_postEmpfaenger != null) an = _postEmpfaenger.Anzeigename;

            _postLaeuft = true;
            // The subject is passed untrimmed and may be empty; imVerlauf false returns to the
            // post office after success.
            StartCoroutine(SchickeAb(an, _postBetreff?.value, text, false));
        }

        /// <summary>
        /// Sends one message and then either reloads the open thread or returns to the post office.
        /// </summary>
        private System.Collections.IEnumerator SchickeAb(string an, string betreff, string text, bool imVerlauf)
        {
            ApiErgebnis<string> antwort = null;
            yield return ServerApi.SchreibeNachricht(Sitzung.Token, an, betreff, text, e => antwort = e);
            // Cleared as soon as the server answers, before the success check, so sending works
            // again after both failure and success.
            _postLaeuft = false;

            if (antwort == null || !antwort.Erfolg)
            {
                // A missing result or one without an error key shows the generic server error.
                Poste(antwort?.FehlerSchluessel ?? "error.network.serverError");
                yield break;
            }

            Klaenge.Spiele(Klaenge.Gespeichert);
            // Waits for the thread reload so the new message appears in the list.
            if (imVerlauf) yield return LadeVerlauf(_postPartner);
            else ZurueckZurPost();
        }

        private void AllesGelesen()
        {
            // No follow-up is passed, so on success RufUndHolNach refreshes the post office
            // through HolePostNach.
            StartCoroutine(RufUndHolNach(f =>
                ServerApi.MarkiereAllesGelesen(Sitzung.Token, f)));
        }

        private void AllesLoeschen()
        {
            StartCoroutine(RufUndHolNach(f =>
                ServerApi.LoescheAllePost(Sitzung.Token, f)));
        }

        /// <summary>Die Unterhaltung ist weg — danach zurück aufs Postamt.</summary>
        private void LoescheUnterhaltung(long kontoId)
        {
            // The follow-up is ZurueckZurPost, so this path leaves the thread instead of
            // refreshing the list.
            StartCoroutine(RufUndHolNach(f =>
                ServerApi.LoescheUnterhaltung(Sitzung.Token, kontoId, f), ZurueckZurPost));
        }

        /// <summary>Sendet; im Erfolg folgt danach, sonst wird das Postamt nachgeholt.</summary>
        private System.Collections.IEnumerator RufUndHolNach(
            System.Func<System.Action<ApiErgebnis<string>>, System.Collections.IEnumerator> aufruf,
            System.Action danach = null)
        {
            ApiErgebnis<string> antwort = null;
            yield return aufruf(e => antwort = e);
            if (antwort == null || !antwort.Erfolg)
            {
                Poste(antwort?.FehlerSchluessel ?? "error.network.serverError");
                yield break;
            }
            if (danach != null) danach();
            else yield return HolePostNach(false);
        }

        private void Poste(string schluessel)
        {
            // Does nothing until the message label exists.
            if (_postMeldung != null) _postMeldung.text = Texte.Hole(schluessel);
        }

        /// <summary>Kürzt auf ungefähr eine Zeile, mit Auslassungszeichen.</summary>
        private static string Gekuerzt(string text, int stellen)
        {
            // Null or empty text gives an empty string.
            if (string.IsNullOrEmpty(text)) return string.Empty;
            text = text.Replace('\n', ' ').Trim();
            // Newlines become spaces first. Longer text keeps stellen - 1 characters plus the
            // ellipsis, so the result is exactly stellen long; for example "Hallo Welt" with 6
            // becomes "Hallo…".
            return text.Length <= stellen ? text : text.Substring(0, stellen - 1) + "…";
        }

        /// <summary>„jetzt" fürs Eben, in Minuten, Stunden, Tagen — dann das Datum.</summary>
        private static string Zeitspanne(string iso)
        {
            // Unparsable input gives an empty string rather than an error.
            if (!System.DateTimeOffset.TryParse(iso, null, System.Globalization.DateTimeStyles.RoundtripKind, out System.DateTimeOffset wann))
                return string.Empty;
            // Both times are in UTC, so the difference does not depend on the local time zone.
            System.TimeSpan alter = System.DateTimeOffset.UtcNow - wann.ToUniversalTime();
            if (alter.TotalMinutes < 1) return Texte.Hole("ui.time.now");
            // The casts truncate: 90 minutes gives TotalHours 1.5, which lands in the hours branch
            // as 1, and 3.9 days shows as 3.
            if (alter.TotalHours < 1) return Texte.Hole("ui.time.minutes", (int)alter.TotalMinutes);
            if (alter.TotalDays < 1) return Texte.Hole("ui.time.hours", (int)alter.TotalHours);
            if (alter.TotalDays < 7) return Texte.Hole("ui.time.days", (int)alter.TotalDays);
            // From seven days on, the local day and month are shown without a year.
            return wann.ToLocalTime().ToString("dd.MM.");
        }

        /// <summary>
        /// An id of 0 means the own profile. _profil is cleared first so the immediate draw shows
        /// the loading state, and _profilWen is set before loading so LadeProfil can recognise a
        /// stale reply.
        /// </summary>
        private void ZeigeProfil(long kontoId = 0)
        {
            _profilOffen = true;
            _profil = null;
            _profilWen = kontoId;
            ZeichneProfilfenster();
            StartCoroutine(LadeProfil(kontoId));
        }

        private void SchliesseProfil()
        {
            _profilOffen = false;
            SchliesseUeberlagerung();
        }

        private System.Collections.IEnumerator LadeProfil(long kontoId)
        {
            // Resolves id 0 to the session's account. If the session has no id, it asks the server
            // and caches the answer in Sitzung.KontoId.
            if (kontoId == 0)
            {
                kontoId = Sitzung.KontoId;
                if (kontoId == 0)
                {
                    ApiErgebnis<KontoAntwort> ich = null;
                    yield return ServerApi.PruefeSitzung(Sitzung.Token, e => ich = e);
                    if (ich != null && ich.Erfolg && ich.Daten != null)
                    {
                        kontoId = ich.Daten.Id;
                        Sitzung.KontoId = kontoId;
                    }
                }
                // Without a resolved account no profile request is made; only the error is shown.
                if (kontoId == 0) { MeldeProfil("error.network.serverError"); yield break; }
                // The resolved id replaces zero so the check after loading compares against the
                // real account; a profile opened meanwhile keeps its own id.
                if (_profilWen == 0) _profilWen = kontoId;
            }

            ApiErgebnis<ProfilAntwort> antwort = null;
            yield return ServerApi.HoleProfil(Sitzung.Token, kontoId, e => antwort = e);

            // Drops the reply if the overlay was closed or another profile was opened while
            // waiting.
            if (!_profilOffen || _profilWen != kontoId) yield break;
            if (antwort != null && antwort.Erfolg)
            {
                _profil = antwort.Daten;
                ZeichneProfilfenster();
            }
            else MeldeProfil(antwort?.FehlerSchluessel ?? "error.network.serverError");
        }

        /// <summary>
        /// Draws the profile overlay, either as the loading state or with the loaded data; it is
        /// called once when opening and again when the data arrive.
        /// </summary>
        private void ZeichneProfilfenster()
        {
            // Returns when the overlay has been closed, so a late reload draws nothing.
            if (!_profilOffen) return;
            OeffneUeberlagerung();

            VisualElement rahmen = new VisualElement { pickingMode = PickingMode.Ignore };
            Setze(rahmen, 0f, 0f, BuehneBreite, BuehneHoehe);
            _inhalt.Add(rahmen);
            rahmen.Add(Bauteile.Bild("fenster-klein", ProfilLinks, ProfilOben, ProfilBreite, ProfilHoehe));

            VisualElement fenster = new VisualElement();
            fenster.AddToClassList("codefenster");
            Setze(fenster, ProfilLinks, ProfilOben, ProfilBreite, ProfilHoehe);
            _inhalt.Add(fenster);

            fenster.Add(Schrift(Texte.Hole("ui.nav.profile"), "beitritt-titel", 0f, ProfilTitelOben, ProfilBreite, 44f));

            // The close target is a plain element with a tooltip and a click handler.
            VisualElement schliessen = new VisualElement();
            schliessen.tooltip = Texte.Hole("ui.close");
            Setze(schliessen, ProfilSchliessenLinks, ProfilSchliessenOben, ProfilSchliessenGroesse, ProfilSchliessenGroesse);
            schliessen.RegisterCallback<ClickEvent>(_ => SchliesseProfil());
            fenster.Add(schliessen);

            fenster.Add(Bauteile.Bild("zierlinie", ProfilLinieLinks, 79f, ProfilLinieBreite, ProfilLinieHoehe));
            fenster.Add(Bauteile.Bild("zierlinie", ProfilLinieLinks, 429f, ProfilLinieBreite, ProfilLinieHoehe));

            // The message label is recreated on every draw, so MeldeProfil always writes into the
            // current one.
            _profilMeldung = Schrift(string.Empty, "seiten-meldung", 40f, 446f, 700f, 26f);
            fenster.Add(_profilMeldung);

            // Until data arrive only the loading text is shown, and the header, tiles and footer
            // are not built.
            if (_profil == null)
            {
                fenster.Add(Schrift(Texte.Hole("ui.loading"), "code-text code-text--mittig",
                    28f, 240f, 724f, 30f));
                return;
            }

            BaueProfilKopf(fenster);
            BaueProfilKacheln(fenster);
            BaueProfilFuss(fenster);
        }

        private void BaueProfilKopf(VisualElement fenster)
        {
            VisualElement bild = new VisualElement();
            bild.AddToClassList("freunde-bild");
            Texture2D avatar = Resources.Load<Texture2D>($"Brett/Meister/{_profil.Avatar}");
            if (avatar != null) bild.style.backgroundImage = new StyleBackground(avatar);
            Setze(bild, ProfilBildLinks, ProfilBildOben, ProfilBildGroesse, ProfilBildGroesse);
            // Only the own avatar is clickable; the click opens the avatar choice.
            if (_profil.IchSelbst)
            {
                bild.AddToClassList("profil-bild--eigen");
                bild.tooltip = Texte.Hole("ui.chooseAvatar");
                // Clearing _profilOffen first makes a still-pending profile reply drop out at the
                // stale check and the redraw guard.
                bild.RegisterCallback<ClickEvent>(_ => { _profilOffen = false; ZeigeAvatarwahl(); });
            }
            else bild.pickingMode = PickingMode.Ignore;
            fenster.Add(bild);

            fenster.Add(Schrift(_profil.Anzeigename, "freunde-name freunde-name--gross",
                ProfilTextLinks, 134f, ProfilTextBreite, 34f));

            // The presence line is shown only for other players.
            if (!_profil.IchSelbst)
                fenster.Add(Zustandszeile(new FreundAntwort { Zustand = _profil.Zustand },
                    246f, 134f + 42f));

            fenster.Add(Schrift(Texte.Hole("ui.profile.joined", Beitrittsdatum(_profil.Beitritt)),
                "code-klein", ProfilTextLinks, 208f, ProfilTextBreite, 24f));
            // A null place shows the unranked text instead of a number.
            fenster.Add(Schrift(_profil.Platz.HasValue
                    ? Texte.Hole("ui.profile.ranked", _profil.Platz.Value)
                    : Texte.Hole("ui.profile.unranked"),
                "code-text", ProfilTextLinks, 238f, ProfilTextBreite, 28f));
        }

        private void BaueProfilKacheln(VisualElement fenster)
        {
            void Kachel(int platz, string wert, string schluessel)
            {
                VisualElement kachel = new VisualElement();
                kachel.AddToClassList("profil-kachel");
                kachel.pickingMode = PickingMode.Ignore;
                // Tiles sit 184.5 px apart from x = 28, so places 0 to 3 start at 28, 212.5, 397
                // and 581.5.
                Setze(kachel, 28f + platz * 184.5f, ProfilKachelOben, ProfilKachelBreite, ProfilKachelHoehe);
                kachel.Add(Schrift(wert, "profil-wert", 0f, 10f, ProfilKachelBreite, 34f));
                kachel.Add(Schrift(Texte.Hole(schluessel), "profil-etikett", 0f, 46f, ProfilKachelBreite, 22f));
                fenster.Add(kachel);
            }

            Kachel(0, _profil.Wertung.ToString(), "ui.profile.rating");
            Kachel(1, _profil.Partien.ToString(), "ui.profile.games");
            Kachel(2, _profil.Siege.ToString(), "ui.profile.wins");
            Kachel(3, _profil.Niederlagen.ToString(), "ui.profile.losses");
        }

        private void BaueProfilFuss(VisualElement fenster)
        {
            // Own profile: avatar choice, settings and logout. Anyone else's: message and
            // challenge. Each action clears _profilOffen before switching screens.
            if (_profil.IchSelbst)
            {
                fenster.Add(Bauteile.Knopf(Texte.Hole("ui.chooseAvatar"),
                    () => { _profilOffen = false; ZeigeAvatarwahl(); }, 28f, ProfilKnopfOben, 236f, Bauteile.Knopfart.Voll));
                fenster.Add(Bauteile.Knopf(Texte.Hole("ui.settings"),
                    () => { _profilOffen = false; ZeigeEinstellungen(); }, 278f, ProfilKnopfOben, 220f, Bauteile.Knopfart.Leer));
                Button abmelden = Bauteile.Knopf(Texte.Hole("ui.logout"), Abmelden, 532f, ProfilKnopfOben, 220f, Bauteile.Knopfart.Leer);
                abmelden.AddToClassList("deck-knopf--warnung");
                fenster.Add(abmelden);
            }
            else
            {
                fenster.Add(Bauteile.Knopf(Texte.Hole("ui.profile.message"),
                    () => { _profilOffen = false; SchreibeAn(_profil.Anzeigename); }, 28f, ProfilKnopfOben, 260f, Bauteile.Knopfart.Voll));
                // Only the exact state "online" allows a challenge; otherwise the button gets no
                // action and is disabled.
                bool frei = _profil.Zustand == "online";
                Button fordern = Bauteile.Knopf(Texte.Hole("ui.challenge"),
                    frei ? () => { _profilOffen = false; Fordere(_profil.KontoId); } : null,
                    492f, ProfilKnopfOben, 260f, Bauteile.Knopfart.Leer);
                if (!frei) fordern.SetEnabled(false);
                fenster.Add(fordern);
            }
        }

        private void MeldeProfil(string schluessel)
        {
            // Does nothing while the overlay's message label does not exist.
            if (_profilMeldung != null) _profilMeldung.text = Texte.Hole(schluessel);
        }

        /// <summary>Das Beitrittsdatum — ohne Uhrzeit.</summary>
        private static string Beitrittsdatum(string iso)
        {
            // Unparsable input shows a dash; valid input shows the local date without time.
            if (!System.DateTimeOffset.TryParse(iso, null, System.Globalization.DateTimeStyles.RoundtripKind,
                    out System.DateTimeOffset wann)) return "—";
            return wann.ToLocalTime().ToString("dd.MM.yyyy");
        }

        private void BaueSammlungsspalte()
        {
            // Hands the collection frame's layout constants to BaueSammlung.
            BaueSammlung(SammlungRahmenLinks, SammlungRahmenOben,
                SammlungRahmenBreite, SammlungRahmenHoehe, 5);
        }
    }
}
