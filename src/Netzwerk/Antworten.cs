using System.Collections.Generic;
using Newtonsoft.Json;

namespace Galsanix.Netzwerk
{
    /// <summary>
    /// Das Ergebnis eines Serveraufrufs: die Daten, oder der Texte-Schlüssel des Fehlers.
    /// </summary>
    public sealed class ApiErgebnis<T>
    {
        private ApiErgebnis(bool erfolg, T daten, string fehlerSchluessel)
        {
            Erfolg = erfolg;
            Daten = daten;
            FehlerSchluessel = fehlerSchluessel;
        }

        public bool Erfolg { get; }
        public T Daten { get; }
        public string FehlerSchluessel { get; }

        public static ApiErgebnis<T> Ok(T daten) => new ApiErgebnis<T>(true, daten, null);

        public static ApiErgebnis<T> Fehler(string fehlerSchluessel) =>
            new ApiErgebnis<T>(false, default, fehlerSchluessel);
    }

    /// <summary>Antwort auf Anmelden und Registrieren.</summary>
    public sealed class AnmeldeAntwort
    {
        [JsonProperty("token")] public string Token;
        [JsonProperty("account")] public KontoAntwort Konto;
    }

    /// <summary>Das eigene Konto.</summary>
    public sealed class KontoAntwort
    {
        [JsonProperty("id")] public long Id;
        [JsonProperty("displayName")] public string Anzeigename;
        [JsonProperty("accountLang")] public string Sprache;
        [JsonProperty("avatar")] public string Avatar;
    }

    /// <summary>Der Zustand des Servers.</summary>
    public sealed class GesundheitsAntwort
    {
        [JsonProperty("version")] public string Version;
    }

    /// <summary>Die eigene Sammlung: jede besessene Karte mit ihrer Anzahl.</summary>
    public sealed class SammlungsAntwort
    {
        [JsonProperty("cards")] public List<SammlungsEintrag> Karten;
    }

    /// <summary>Eine Karte der Sammlung.</summary>
    public sealed class SammlungsEintrag
    {
        [JsonProperty("cardId")] public string KartenId;
        [JsonProperty("count")] public int Besitz;
    }

    /// <summary>Ein gespeichertes Deck; jede Kopie ist ein Eintrag in KartenIds.</summary>
    public sealed class DeckAntwort
    {
        [JsonProperty("id")] public long Id;
        [JsonProperty("name")] public string Name;
        [JsonProperty("masterId")] public string MeisterId;
        [JsonProperty("cardIds")] public List<string> KartenIds;
    }

    /// <summary>Der Avatar, wie ihn der Server nun führt.</summary>
    public sealed class AvatarAntwort
    {
        [JsonProperty("avatar")] public string Avatar;
    }

    /// <summary>Freunde, offene Anfragen in beide Richtungen und Blockierte.</summary>
    public sealed class FreundeAntwort
    {
        [JsonProperty("friends")] public List<FreundAntwort> Freunde;
        [JsonProperty("requests")] public List<FreundAntwort> Anfragen;
        [JsonProperty("blocked")] public List<FreundAntwort> Blockierte;
    }

    /// <summary>Ein Freund, eine Anfrage oder ein Blockierter.</summary>
    public sealed class FreundAntwort
    {
        [JsonProperty("accountId")] public long KontoId;
        [JsonProperty("displayName")] public string Anzeigename;
        [JsonProperty("avatar")] public string Avatar;
        /// <summary><c>online</c>, <c>inMatch</c> oder <c>offline</c>.</summary>
        [JsonProperty("presence")] public string Zustand { get; set; }
        /// <summary>Bei Anfragen: ich habe sie gestellt.</summary>
        [JsonProperty("fromMe")] public bool VonMir;
    }

    /// <summary>Ein Spieler, nach seinem Namen gesucht.</summary>
    public sealed class SpielerAntwort
    {
        [JsonProperty("displayName")] public string Anzeigename;
        [JsonProperty("presence")] public string Zustand;
        [JsonProperty("isMe")] public bool IchSelbst;
    }

    /// <summary>Das Profil eines Spielers.</summary>
    public sealed class ProfilAntwort
    {
        [JsonProperty("accountId")] public long KontoId;
        [JsonProperty("displayName")] public string Anzeigename;
        [JsonProperty("avatar")] public string Avatar;
        [JsonProperty("presence")] public string Zustand;
        [JsonProperty("isMe")] public bool IchSelbst;
        /// <summary>Beitritt, ISO 8601.</summary>
        [JsonProperty("joined")] public string Beitritt;
        /// <summary>Ranglistenplatz; ohne gewertete Partie keiner.</summary>
        [JsonProperty("rank")] public int? Platz;
        [JsonProperty("rating")] public int Wertung;
        [JsonProperty("matches")] public int Partien;
        [JsonProperty("wins")] public int Siege;
        [JsonProperty("losses")] public int Niederlagen;
    }

    /// <summary>Das Postfach: ungelesene Nachrichten und eine Unterhaltung je Partner.</summary>
    public sealed class PostfachAntwort
    {
        [JsonProperty("unread")] public int Ungelesen;
        [JsonProperty("conversations")] public List<UnterhaltungAntwort> Unterhaltungen;
    }

    /// <summary>Eine Unterhaltung, mit der letzten Nachricht.</summary>
    public sealed class UnterhaltungAntwort
    {
        [JsonProperty("accountId")] public long KontoId;
        [JsonProperty("displayName")] public string Anzeigename;
        [JsonProperty("avatar")] public string Avatar;
        [JsonProperty("subject")] public string Betreff;
        [JsonProperty("preview")] public string Vorschau;
        [JsonProperty("time")] public string Zeitpunkt;
        [JsonProperty("fromMe")] public bool VonMir;
        [JsonProperty("unread")] public int Ungelesen;
    }

    /// <summary>Der Verlauf mit einem Partner, älteste Nachricht zuerst.</summary>
    public sealed class VerlaufAntwort
    {
        [JsonProperty("displayName")] public string Anzeigename;
        [JsonProperty("avatar")] public string Avatar;
        [JsonProperty("presence")] public string Zustand;
        [JsonProperty("messages")] public List<NachrichtAntwort> Nachrichten;
    }

    /// <summary>Eine Nachricht im Verlauf.</summary>
    public sealed class NachrichtAntwort
    {
        [JsonProperty("fromMe")] public bool VonMir;
        [JsonProperty("subject")] public string Betreff;
        [JsonProperty("text")] public string Text;
        [JsonProperty("time")] public string Zeitpunkt;
    }

    /// <summary>Der Teilcode eines Decks, zum Zeigen formatiert.</summary>
    public sealed class TeilCodeAntwort
    {
        [JsonProperty("formatted")] public string Formatiert;
    }

    /// <summary>Ein geteiltes Deck, wie es der Code zeigt.</summary>
    public sealed class GeteiltesDeck
    {
        [JsonProperty("name")] public string Name;
        [JsonProperty("masterId")] public string MeisterId;
        [JsonProperty("cardIds")] public List<string> KartenIds;
        [JsonProperty("sharedBy")] public string GeteiltVon;
    }

    /// <summary>Ein Platz in der Rangliste.</summary>
    public sealed class RanglistenEintrag
    {
        [JsonProperty("displayName")] public string Anzeigename;
        [JsonProperty("rank")] public int Platz;
        [JsonProperty("rating")] public int Wertung;
        [JsonProperty("wins")] public int Siege;
        [JsonProperty("losses")] public int Niederlagen;
    }
}
