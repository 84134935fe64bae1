/*
 * Each server endpoint is wrapped as a Unity coroutine that builds a path, an optional
 * anonymous-object body and an optional bearer token, then yields into the shared Sende<T> helper.
 * Sende<T> sends the request to the address held in Sitzung and reports through the fertig
 * callback: either a success value or an error key. A connection error gives
 * error.network.unreachable, a status of 400 or more gives the server's error text or a fallback
 * from LiesFehler, and an unreadable body gives error.network.badResponse. Nothing is sent until
 * the caller runs the returned IEnumerator, for example with StartCoroutine. The token is a
 * parameter on each call and is not read from Sitzung.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Networking;

namespace Galsanix.Netzwerk
{
    /// <summary>
    /// Die Stelle zwischen dem Spiel und dem Server: Auth, Rangliste, Sammlung,
    /// Decks, Profil, Freunde und Nachrichten.
    /// </summary>
    public static class ServerApi
    {
        /// <summary>
        /// Assigned to UnityWebRequest.timeout, which counts in seconds; a request still running
        /// after this is aborted by Unity and ends as an error instead of hanging the coroutine.
        /// </summary>
        private const int ZeitlimitS = 15;

        /// <summary>
        /// Read anew for every request, so a changed server address takes effect on the next call.
        /// The trailing slash is trimmed because every path starts with '/'; for example "…/" plus
        /// "/api/health" becomes "…/api/health" rather than "…//api/health".
        /// </summary>
        private static string Basis => Sitzung.ServerAdresse.TrimEnd('/');

        // ── Auth ─────────────────────────────────────────────────────────────

        public static IEnumerator Registrieren(
            string email, string anzeigename, string passwort, string sprache,
            Action<ApiErgebnis<AnmeldeAntwort>> fertig)
        {
            // Anonymous-object member names become the JSON keys. Only the language is renamed, to
            // accountLang; the keys email, anzeigename and passwort keep the parameter names.
            object rumpf = new { email, anzeigename, passwort, accountLang = sprache };
            // No token is passed because registering comes before any session exists.
            yield return Sende<AnmeldeAntwort>("/api/auth/register", "POST", rumpf, null, fertig);
        }

        public static IEnumerator Anmelden(
            string login, string passwort, Action<ApiErgebnis<AnmeldeAntwort>> fertig)
        {
            object rumpf = new { login, passwort };
            // Also sent without a token; the session token is expected in the AnmeldeAntwort
            // result.
            yield return Sende<AnmeldeAntwort>("/api/auth/login", "POST", rumpf, null, fertig);
        }

        /// <summary>Prüft, ob die gespeicherte Sitzung noch gilt.</summary>
        public static IEnumerator PruefeSitzung(
            string token, Action<ApiErgebnis<KontoAntwort>> fertig)
        {
            // A GET with the token and no body, so the request carries an Authorization header but
            // no Content-Type header.
            yield return Sende<KontoAntwort>("/api/auth/me", "GET", null, token, fertig);
        }

        public static IEnumerator Abmelden(string token, Action<ApiErgebnis<string>> fertig)
        {
            // With T = string the raw response body is returned without JSON parsing. This call
            // does not clear the values stored in Sitzung.
            yield return Sende<string>("/api/auth/logout", "POST", null, token, fertig);
        }

        // ── Rangliste ────────────────────────────────────────────────────────

        /// <summary>
        /// Der eigene Rangplatz — ohne die ganze Rangliste herunterzuladen.
        /// </summary>
        public static IEnumerator MeinPlatz(
            string anzeigename, Action<ApiErgebnis<RanglistenEintrag>> fertig)
        {
            // Escaping keeps characters such as '/', '?' or '#' in a display name from changing
            // the path or starting a query.
            string adr = "/api/leaderboard/" + UnityWebRequest.EscapeURL(anzeigename);
            // Sent without a token, so this entry is requested with no Authorization header.
            yield return Sende<RanglistenEintrag>(adr, "GET", null, null, fertig);
        }

        /// <summary>
        /// Die Serverversion. Braucht keine Sitzung, darf also vor der Anmeldung
        /// aufgerufen werden.
        /// </summary>
        public static IEnumerator HoleServerVersion(
            Action<ApiErgebnis<GesundheitsAntwort>> fertig)
        {
            yield return Sende<GesundheitsAntwort>("/api/health", "GET", null, null, fertig);
        }

        // ── Sammlung ─────────────────────────────────────────────────────────

        public static IEnumerator HoleSammlung(
            string token, Action<ApiErgebnis<SammlungsAntwort>> fertig)
        {
            yield return Sende<SammlungsAntwort>("/api/collection", "GET", null, token, fertig);
        }

        // ── Decks ────────────────────────────────────────────────────────────

        public static IEnumerator HoleDecks(
            string token, Action<ApiErgebnis<List<DeckAntwort>>> fertig)
        {
            // The server response is a JSON array, which is deserialized straight into the list.
            yield return Sende<List<DeckAntwort>>(
                "/api/decks", "GET", null, token, fertig);
        }

        /// <summary>Neues Deck (deckId fehlt) oder Bearbeitung (deckId gesetzt).</summary>
        public static IEnumerator SpeichereDeck(
            string token, long? deckId, string name, string meisterId,
            List<string> kartenIds, Action<ApiErgebnis<DeckAntwort>> fertig)
        {
            // With Newtonsoft's default settings a null deckId is still written, as "id": null, so
            // the server receives the key either way.
            object rumpf = new { id = deckId, name, masterId = meisterId, cardIds = kartenIds };
            yield return Sende<DeckAntwort>(
                "/api/decks", "POST", rumpf, token, fertig);
        }

        public static IEnumerator LoescheDeck(
            string token, long deckId, Action<ApiErgebnis<string>> fertig)
        {
            // The id is a number, so it can go into the path without escaping.
            yield return Sende<string>(
                $"/api/decks/{deckId}", "DELETE", null, token, fertig);
        }

        // ── Profil: Avatar ───────────────────────────────────────────────────

        public static IEnumerator SetzeAvatar(
            string token, string avatar, Action<ApiErgebnis<AvatarAntwort>> fertig)
        {
            object rumpf = new { avatar };
            yield return Sende<AvatarAntwort>(
                "/api/profile/avatar", "POST", rumpf, token, fertig);
        }

        // ── Freunde ──────────────────────────────────────────────────────────

        public static IEnumerator HoleFreunde(
            string token, Action<ApiErgebnis<FreundeAntwort>> fertig)
        {
            yield return Sende<FreundeAntwort>("/api/friends", "GET", null, token, fertig);
        }

        public static IEnumerator FrageFreundAn(
            string token, string anzeigename, Action<ApiErgebnis<FreundAntwort>> fertig)
        {
            // The friend request names the player by display name, while accepting, removing and
            // blocking below use the numeric account id in the path.
            object rumpf = new { displayName = anzeigename };
            yield return Sende<FreundAntwort>(
                "/api/friends", "POST", rumpf, token, fertig);
        }

        public static IEnumerator NimmFreundAn(
            string token, long kontoId, Action<ApiErgebnis<string>> fertig)
        {
            yield return Sende<string>(
                $"/api/friends/{kontoId}/accept", "POST", null, token, fertig);
        }

        public static IEnumerator EntferneFreund(
            string token, long kontoId, Action<ApiErgebnis<string>> fertig)
        {
            yield return Sende<string>(
                $"/api/friends/{kontoId}", "DELETE", null, token, fertig);
        }

        public static IEnumerator BlockiereSpieler(
            string token, long kontoId, Action<ApiErgebnis<string>> fertig)
        {
            // Blocking and unblocking share this path and differ only by POST versus DELETE.
            yield return Sende<string>(
                $"/api/friends/{kontoId}/block", "POST", null, token, fertig);
        }

        public static IEnumerator EntsperreSpieler(
            string token, long kontoId, Action<ApiErgebnis<string>> fertig)
        {
            yield return Sende<string>(
                $"/api/friends/{kontoId}/block", "DELETE", null, token, fertig);
        }

        // ── Spielersuche & Profil ────────────────────────────────────────────

        /// <summary>
        /// Spieler nach Anzeigename suchen — die Suche läuft am Server.
        /// </summary>
        public static IEnumerator SchlagSpielerNach(
            string token, string anzeigename, Action<ApiErgebnis<SpielerAntwort>> fertig)
        {
            string adr = "/api/profile/lookup/" + UnityWebRequest.EscapeURL(anzeigename);
            yield return Sende<SpielerAntwort>(adr, "GET", null, token, fertig);
        }

        /// <summary>
        /// Öffentliches Profil eines Spielers.
        /// </summary>
        public static IEnumerator HoleProfil(
            string token, long kontoId, Action<ApiErgebnis<ProfilAntwort>> fertig)
        {
            yield return Sende<ProfilAntwort>(
                $"/api/profile/{kontoId}", "GET", null, token, fertig);
        }

        // ── Postfach ─────────────────────────────────────────────────────────

        /// <summary>
        /// Die Unterhaltungen.
        /// </summary>
        public static IEnumerator HolePostfach(
            string token, Action<ApiErgebnis<PostfachAntwort>> fertig)
        {
            yield return Sende<PostfachAntwort>(
                "/api/messages", "GET", null, token, fertig);
        }

        public static IEnumerator HoleVerlauf(
            string token, long kontoId, Action<ApiErgebnis<VerlaufAntwort>> fertig)
        {
            // The same path serves two calls: GET here returns the history, and DELETE in
            // LoescheUnterhaltung removes the conversation.
            yield return Sende<VerlaufAntwort>(
                $"/api/messages/{kontoId}", "GET", null, token, fertig);
        }

        public static IEnumerator SchreibeNachricht(
            string token, string anzeigename, string betreff, string text,
            Action<ApiErgebnis<string>> fertig)
        {
            // The recipient is given by display name, not by account id.
            object rumpf = new { toDisplayName = anzeigename, subject = betreff, text };
            yield return Sende<string>(
                "/api/messages", "POST", rumpf, token, fertig);
        }

        public static IEnumerator MarkiereAllesGelesen(
            string token, Action<ApiErgebnis<string>> fertig)
        {
            // A POST without a body: no upload handler and no Content-Type header are attached.
            yield return Sende<string>("/api/messages/read", "POST", null, token, fertig);
        }

        public static IEnumerator LoescheUnterhaltung(
            string token, long kontoId, Action<ApiErgebnis<string>> fertig)
        {
            yield return Sende<string>(
                $"/api/messages/{kontoId}", "DELETE", null, token, fertig);
        }

        public static IEnumerator LoescheAllePost(
            string token, Action<ApiErgebnis<string>> fertig)
        {
            // DELETE on the collection path clears every conversation, whereas
            // /api/messages/{kontoId} clears only one.
            yield return Sende<string>("/api/messages", "DELETE", null, token, fertig);
        }

        // ── Geteilte Decks ───────────────────────────────────────────────────

        /// <summary>Das eigene Deck teilen.</summary>
        public static IEnumerator TeileDeck(
            string token, long deckId, Action<ApiErgebnis<TeilCodeAntwort>> fertig)
        {
            // new { } serializes to "{}", so unlike the other bodiless POSTs this one sends an
            // empty JSON object with a Content-Type header.
            yield return Sende<TeilCodeAntwort>(
                $"/api/decks/{deckId}/share", "POST", new { }, token, fertig);
        }

        public static IEnumerator SiehGeteiltesDeck(
            string token, string code, Action<ApiErgebnis<GeteiltesDeck>> fertig)
        {
            // The share code is escaped just like display names, so any character it contains
            // stays inside one path segment.
            string adr = "/api/decks/shared/" + UnityWebRequest.EscapeURL(code);
            yield return Sende<GeteiltesDeck>(adr, "GET", null, token, fertig);
        }

        /// <summary>Ein geteiltes Deck per Code unter eigenem Namen übernehmen.</summary>
        public static IEnumerator UebernimmDeck(
            string token, string code, string name,
            Action<ApiErgebnis<DeckAntwort>> fertig)
        {
            yield return Sende<DeckAntwort>(
                "/api/decks/import", "POST", new { code, name }, token, fertig);
        }

        private static IEnumerator Sende<T>(
            string pfad, string methode, object rumpf, string token,
            Action<ApiErgebnis<T>> fertig)
        {
            // The using block disposes the request at every yield break as well as at the normal
            // end of the coroutine.
            using (var s = new UnityWebRequest(Basis + pfad, methode))
            {
                // This constructor attaches no handlers, so without a download buffer the response
                // body could not be read further down.
                s.downloadHandler = new DownloadHandlerBuffer();
                s.timeout = ZeitlimitS;

                if (rumpf != null)
                {
                    string json = JsonConvert.SerializeObject(rumpf);
                    s.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(json));
                    s.SetRequestHeader("Content-Type", "application/json");
                }

                // A null or empty token sends no Authorization header; this is how the public
                // endpoints above go out.
                if (!string.IsNullOrEmpty(token))
                {
                    s.SetRequestHeader("Authorization", "Bearer " + token);
                }

                // Suspends the coroutine until Unity has finished the request.
                yield return s.SendWebRequest();

                // Only connection failures are caught here; HTTP error statuses arrive as a
                // different result and are handled by the status check below.
                if (s.result == UnityWebRequest.Result.ConnectionError)
                {
                    Debug.LogWarning($"[Api] Keine Verbindung zu {Basis}: {s.error}");
                    fertig?.Invoke(
                        ApiErgebnis<T>.Fehler("error.network.unreachable"));
                    yield break;
                }

                string antwort = s.downloadHandler?.text ?? string.Empty;

                // For example, a 404 whose body is {"error":"x"} reports "x", and a 429 with a
                // non-JSON body reports error.network.tooManyRequests.
                if (s.responseCode >= 400)
                {
                    fertig?.Invoke(
                        ApiErgebnis<T>.Fehler(LiesFehler(antwort, s.responseCode)));
                    yield break;
                }

                // A string result skips JSON: the raw body, possibly empty, is passed on. The
                // double cast is needed because T cannot be converted to string directly.
                if (typeof(T) == typeof(string))
                {
                    fertig?.Invoke(ApiErgebnis<T>.Ok((T)(object)antwort));
                    yield break;
                }

                // Only a JsonException leads to badResponse. The log line contains the path but
                // not the base address.
                try
                {
                    fertig?.Invoke(
                        ApiErgebnis<T>.Ok(JsonConvert.DeserializeObject<T>(antwort)));
                }
                catch (JsonException e)
                {
                    Debug.LogError($"[Api] Antwort von {pfad} nicht lesbar: {e.Message}");
                    fertig?.Invoke(
                        ApiErgebnis<T>.Fehler("error.network.badResponse"));
                }
            }
        }

        /// <summary>
        /// Turns an error response into a message key. A JSON body with a non-empty "error" field
        /// returns that text. Non-JSON text, a missing field or an empty body fall through to the
        /// fallback: status 429 gives tooManyRequests, any other status gives serverError.
        /// </summary>
        private static string LiesFehler(string antwort, long status)
        {
            try
            {
                var rumpf = JsonConvert.DeserializeObject<FehlerRumpf>(antwort);
                if (!string.IsNullOrEmpty(rumpf?.Error))
                {
                    return rumpf.Error;
                }
            }
            catch (JsonException)
            {
                // kein JSON
            }

            return status == 429
                ? "error.network.tooManyRequests"
                : "error.network.serverError";
        }

        /// <summary>
        /// Maps only the "error" key of an error body; other keys in the body are ignored.
        /// </summary>
        private sealed class FehlerRumpf
        {
            [JsonProperty("error")]
            public string Error;
        }
    }
}
