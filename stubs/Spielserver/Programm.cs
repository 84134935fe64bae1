// Stand-in of the game server: the program and its HTTP API (the calls of ServerApi.cs), in memory,
// on the framework's own web server. The match socket lives in Lobby*.cs / Partie*.cs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Galsanix.Cards;
using Galsanix.Engine.Decks;
using Galsanix.Netzwerk;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Galsanix.Spielserver
{
    /// <summary>Baut und startet den Server.</summary>
    public static class Programm
    {
        private const int HoechstDecks = 20;

        public static void Main(string[] args) => Baue(args).Run();

        /// <summary>Die App mit allen Wegen, noch nicht gestartet.</summary>
        public static WebApplication Baue(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            builder.Services.AddSingleton<Spieldaten>();
            var app = builder.Build();
            app.UseWebSockets();
            var daten = app.Services.GetRequiredService<Spieldaten>();

            app.MapGet("/api/health", () => Json(new GesundheitsAntwort { Version = "0.53.0" }));
            Frei(app, daten, "POST", "/api/auth/login", Anmelden);
            Frei(app, daten, "POST", "/api/auth/register", Registrieren);
            Frei(app, daten, "GET", "/api/leaderboard/{name}", Rangplatz);

            Weg(app, daten, "GET", "/api/auth/me", (d, a) => Json(KontoDaten(a.Konto)));
            Weg(app, daten, "POST", "/api/auth/logout", (d, a) =>
            {
                d.Tokens.Remove(a.Token);
                return Leer();
            });
            Weg(app, daten, "GET", "/api/collection", (d, a) => Json(new SammlungsAntwort
            {
                Karten = a.Konto.Sammlung.Select(p => new SammlungsEintrag { KartenId = p.Key, Besitz = p.Value }).ToList(),
            }));
            MappeDecks(app, daten);
            MappeProfil(app, daten);
            MappeFreunde(app, daten);
            MappePost(app, daten);
            Lobby.Verbinde(app);
            return app;
        }

        // ── Auth ─────────────────────────────────────────────────────────────

        private static IResult Anmelden(Spieldaten d, Anfrage a)
        {
            string login = a.Text("login").Trim();
            var k = d.Konten.FirstOrDefault(o =>
                string.Equals(o.Email, login, StringComparison.OrdinalIgnoreCase)
                || string.Equals(o.Anzeigename, login, StringComparison.OrdinalIgnoreCase));
            if (k == null || k.Passwort != a.Text("passwort"))
                return Fehler("error.login.invalidCredentials", 401);
            return Json(NeueSitzung(d, k));
        }

        private static IResult Registrieren(Spieldaten d, Anfrage a)
        {
            string email = a.Text("email").Trim(), name = a.Text("anzeigename").Trim(), passwort = a.Text("passwort");
            if (email.Length == 0) return Fehler("error.email.required");
            if (name.Length == 0) return Fehler("error.friend.nameRequired");
            if (passwort.Length == 0) return Fehler("error.password.required");
            if (passwort.Length < 10) return Fehler("error.password.tooShort");
            if (d.KontoMitName(name) != null
                || d.Konten.Any(o => string.Equals(o.Email, email, StringComparison.OrdinalIgnoreCase)))
                return Fehler("error.login.invalidCredentials", 409);
            string sprache = a.Text("accountLang") == "en" ? "en" : "de";
            var k = d.NeuesKonto(email, name, passwort, sprache, BundledCards.Database.RuneMasters.First().Id);
            return Json(NeueSitzung(d, k));
        }

        private static AnmeldeAntwort NeueSitzung(Spieldaten d, Konto k)
        {
            string token = Guid.NewGuid().ToString("N");
            d.Tokens[token] = k;
            return new AnmeldeAntwort { Token = token, Konto = KontoDaten(k) };
        }

        private static KontoAntwort KontoDaten(Konto k) =>
            new KontoAntwort { Id = k.Id, Anzeigename = k.Anzeigename, Sprache = k.Sprache, Avatar = k.Avatar };

        // ── Decks ────────────────────────────────────────────────────────────

        private static void MappeDecks(WebApplication app, Spieldaten daten)
        {
            Weg(app, daten, "GET", "/api/decks", (d, a) =>
                Json(d.Decks.Where(x => x.KontoId == a.Konto.Id).Select(DeckDaten).ToList()));

            // Neu (ohne id) oder ein eigenes ändern; gespeichert wird, was als Entwurf die Regeln hält.
            Weg(app, daten, "POST", "/api/decks", (d, a) =>
            {
                var karten = a.Rumpf["cardIds"]?.ToObject<List<string>>() ?? new List<string>();
                string name = a.Text("name"), meister = a.Text("masterId");
                long? id = a.Rumpf["id"]?.Type == JTokenType.Integer ? (long)a.Rumpf["id"] : (long?)null;
                GespeichertesDeck deck = id.HasValue ? d.DeckVon(a.Konto.Id, id.Value) : null;
                if (id.HasValue && deck == null) return Fehler("error.deck.notFound", 404);
                if (!DeckValidator.Validate(new DeckList(name, meister, karten), BundledCards.Database, true).IsValid)
                    return Fehler("error.deck.invalid");
                if (deck == null)
                {
                    if (d.Decks.Count(x => x.KontoId == a.Konto.Id) >= HoechstDecks) return Fehler("error.deck.tooMany");
                    deck = d.NeuesDeck(a.Konto.Id, name, meister, karten);
                }
                (deck.Name, deck.MeisterId, deck.KartenIds) = (name, meister, karten);
                return Json(DeckDaten(deck));
            });

            Weg(app, daten, "DELETE", "/api/decks/{id:long}", (d, a) =>
            {
                var deck = d.DeckVon(a.Konto.Id, a.Id);
                if (deck == null) return Fehler("error.deck.notFound", 404);
                d.Decks.Remove(deck);
                return Leer();
            });

            Weg(app, daten, "POST", "/api/decks/{id:long}/share", (d, a) =>
            {
                var deck = d.DeckVon(a.Konto.Id, a.Id);
                if (deck == null) return Fehler("error.deck.notFound", 404);
                while (deck.TeilCode == null)
                {
                    string code = Spieldaten.NeuerCode();
                    if (d.Decks.All(x => x.TeilCode != code)) deck.TeilCode = code;
                }
                return Json(new TeilCodeAntwort { Formatiert = Spieldaten.Formatiere(deck.TeilCode) });
            });

            Weg(app, daten, "GET", "/api/decks/shared/{code}", (d, a) =>
            {
                var deck = Geteilt(d, a.Wert("code"));
                if (deck == null) return Fehler("error.deck.shareCodeUnknown", 404);
                return Json(new GeteiltesDeck
                {
                    Name = deck.Name, MeisterId = deck.MeisterId, KartenIds = deck.KartenIds.ToList(),
                    GeteiltVon = d.KontoMitId(deck.KontoId).Anzeigename,
                });
            });

            Weg(app, daten, "POST", "/api/decks/import", (d, a) =>
            {
                var deck = Geteilt(d, a.Text("code"));
                if (deck == null) return Fehler("error.deck.shareCodeUnknown", 404);
                if (d.Decks.Count(x => x.KontoId == a.Konto.Id) >= HoechstDecks) return Fehler("error.deck.tooMany");
                string name = a.Text("name").Trim();
                var kopie = d.NeuesDeck(a.Konto.Id, name.Length > 0 ? name : deck.Name, deck.MeisterId, deck.KartenIds.ToList());
                return Json(DeckDaten(kopie));
            });
        }

        private static GespeichertesDeck Geteilt(Spieldaten d, string code)
        {
            string sauber = Spieldaten.Bereinige(code);
            return sauber.Length == 0 ? null : d.Decks.FirstOrDefault(x => x.TeilCode == sauber);
        }

        private static DeckAntwort DeckDaten(GespeichertesDeck x) => new DeckAntwort
        {
            Id = x.Id, Name = x.Name, MeisterId = x.MeisterId, KartenIds = x.KartenIds.ToList(),
        };

        // ── Profil und Rangliste ─────────────────────────────────────────────

        private static IResult Rangplatz(Spieldaten d, Anfrage a)
        {
            var k = d.KontoMitName(a.Name);
            int? platz = k == null ? null : d.Platz(k);
            if (platz == null) return Fehler("error.message.unknownPlayer", 404);
            return Json(new RanglistenEintrag
            {
                Anzeigename = k.Anzeigename, Platz = platz.Value, Wertung = k.Wertung, Siege = k.Siege, Niederlagen = k.Niederlagen,
            });
        }

        private static void MappeProfil(WebApplication app, Spieldaten daten)
        {
            Weg(app, daten, "POST", "/api/profile/avatar", (d, a) =>
            {
                string avatar = a.Text("avatar");
                if (!BundledCards.Database.RuneMasters.Any(m => m.Id == avatar)) return Fehler("error.avatar.unknown");
                a.Konto.Avatar = avatar;
                return Json(new AvatarAntwort { Avatar = avatar });
            });

            Weg(app, daten, "GET", "/api/profile/{id:long}", (d, a) =>
            {
                var k = d.KontoMitId(a.Id);
                if (k == null) return Fehler("error.message.unknownPlayer", 404);
                return Json(new ProfilAntwort
                {
                    KontoId = k.Id, Anzeigename = k.Anzeigename, Avatar = k.Avatar, Zustand = d.Zustand(k.Id),
                    IchSelbst = k == a.Konto, Beitritt = Zeit(k.Beitritt), Platz = d.Platz(k), Wertung = k.Wertung,
                    Partien = k.Partien, Siege = k.Siege, Niederlagen = k.Niederlagen,
                });
            });

            Weg(app, daten, "GET", "/api/profile/lookup/{name}", (d, a) =>
            {
                var k = d.KontoMitName(a.Name);
                if (k == null) return Fehler("error.message.unknownPlayer", 404);
                return Json(new SpielerAntwort { Anzeigename = k.Anzeigename, Zustand = d.Zustand(k.Id), IchSelbst = k == a.Konto });
            });
        }

        // ── Freunde ──────────────────────────────────────────────────────────

        private static (long, long) Paar(long a, long b) => a < b ? (a, b) : (b, a);

        private static bool Gesperrt(Spieldaten d, long a, long b) =>
            d.Blockiert.Contains((a, b)) || d.Blockiert.Contains((b, a));

        private static FreundAntwort Eintrag(Spieldaten d, Konto k, bool vonMir = false) => new FreundAntwort
        {
            KontoId = k.Id, Anzeigename = k.Anzeigename, Avatar = k.Avatar, Zustand = d.Zustand(k.Id), VonMir = vonMir,
        };

        private static void MappeFreunde(WebApplication app, Spieldaten daten)
        {
            Weg(app, daten, "GET", "/api/friends", (d, a) =>
            {
                long ich = a.Konto.Id;
                return Json(new FreundeAntwort
                {
                    Freunde = d.Freunde.Where(p => p.Item1 == ich || p.Item2 == ich)
                        .Select(p => Eintrag(d, d.KontoMitId(p.Item1 == ich ? p.Item2 : p.Item1))).ToList(),
                    Anfragen = d.Anfragen.Where(p => p.Item1 == ich || p.Item2 == ich)
                        .Select(p => p.Item1 == ich ? Eintrag(d, d.KontoMitId(p.Item2), true) : Eintrag(d, d.KontoMitId(p.Item1))).ToList(),
                    Blockierte = d.Blockiert.Where(p => p.Item1 == ich).Select(p => Eintrag(d, d.KontoMitId(p.Item2))).ToList(),
                });
            });

            // Eine Anfrage an jemanden, der selbst schon gefragt hat, macht beide zu Freunden.
            Weg(app, daten, "POST", "/api/friends", (d, a) =>
            {
                string name = a.Text("displayName").Trim();
                if (name.Length == 0) return Fehler("error.friend.nameRequired");
                var k = d.KontoMitName(name);
                long ich = a.Konto.Id;
                if (k == null) return Fehler("error.friend.unknownName", 404);
                if (k.Id == ich) return Fehler("error.friend.self");
                if (Gesperrt(d, ich, k.Id)) return Fehler("error.friend.blocked", 403);
                if (d.Freunde.Contains(Paar(ich, k.Id))) return Fehler("error.friend.already", 409);
                if (d.Anfragen.Contains((ich, k.Id))) return Fehler("error.friend.pending", 409);
                d.Merke(k.Id, "friendsChanged");
                if (d.Anfragen.Remove((k.Id, ich)))
                {
                    d.Freunde.Add(Paar(ich, k.Id));
                    return Json(Eintrag(d, k));
                }
                d.Anfragen.Add((ich, k.Id));
                return Json(Eintrag(d, k, true));
            });

            Weg(app, daten, "POST", "/api/friends/{id:long}/accept", (d, a) =>
            {
                if (!d.Anfragen.Remove((a.Id, a.Konto.Id))) return Fehler("error.friend.noRequest", 404);
                d.Freunde.Add(Paar(a.Id, a.Konto.Id));
                d.Merke(a.Id, "friendsChanged");
                return Leer();
            });

            // Ablehnen, zurückziehen oder entfernen.
            Weg(app, daten, "DELETE", "/api/friends/{id:long}", (d, a) =>
            {
                long ich = a.Konto.Id;
                bool weg = d.Anfragen.Remove((a.Id, ich)) | d.Anfragen.Remove((ich, a.Id)) | d.Freunde.Remove(Paar(ich, a.Id));
                if (!weg) return Fehler("error.friend.notFound", 404);
                d.Merke(a.Id, "friendsChanged");
                return Leer();
            });

            // Blockieren beendet Freundschaft und Anfragen zwischen beiden.
            Weg(app, daten, "POST", "/api/friends/{id:long}/block", (d, a) =>
            {
                long ich = a.Konto.Id;
                if (d.KontoMitId(a.Id) == null) return Fehler("error.friend.notFound", 404);
                if (a.Id == ich) return Fehler("error.friend.self");
                d.Anfragen.Remove((a.Id, ich));
                d.Anfragen.Remove((ich, a.Id));
                d.Freunde.Remove(Paar(ich, a.Id));
                d.Blockiert.Add((ich, a.Id));
                d.Merke(a.Id, "friendsChanged");
                return Leer();
            });

            Weg(app, daten, "DELETE", "/api/friends/{id:long}/block", (d, a) =>
            {
                if (!d.Blockiert.Remove((a.Konto.Id, a.Id))) return Fehler("error.friend.notFound", 404);
                d.Merke(a.Id, "friendsChanged");
                return Leer();
            });
        }

        // ── Post ─────────────────────────────────────────────────────────────

        private static bool Sichtbar(Postnachricht n, long ich) =>
            n.Von == ich ? !n.WegBeimAbsender : n.An == ich && !n.WegBeimEmpfaenger;

        private static void MappePost(WebApplication app, Spieldaten daten)
        {
            // Je Partner eine Unterhaltung, die mit der jüngsten Nachricht zuerst.
            Weg(app, daten, "GET", "/api/messages", (d, a) =>
            {
                long ich = a.Konto.Id;
                var meine = d.Nachrichten.Where(n => Sichtbar(n, ich)).ToList();
                var gespraeche = meine.GroupBy(n => n.Von == ich ? n.An : n.Von)
                    .OrderByDescending(g => meine.LastIndexOf(g.Last()))
                    .Select(g =>
                    {
                        var k = d.KontoMitId(g.Key);
                        var letzte = g.Last();
                        return new UnterhaltungAntwort
                        {
                            KontoId = k.Id, Anzeigename = k.Anzeigename, Avatar = k.Avatar,
                            Betreff = g.LastOrDefault(n => !string.IsNullOrEmpty(n.Betreff))?.Betreff ?? "",
                            Vorschau = letzte.Text.Length > 60 ? letzte.Text.Substring(0, 60) + "…" : letzte.Text,
                            Zeitpunkt = Zeit(letzte.Zeit), VonMir = letzte.Von == ich,
                            Ungelesen = g.Count(n => n.An == ich && !n.Gelesen),
                        };
                    }).ToList();
                return Json(new PostfachAntwort { Ungelesen = gespraeche.Sum(g => g.Ungelesen), Unterhaltungen = gespraeche });
            });

            // Der Verlauf, älteste zuerst; danach ist er gelesen.
            Weg(app, daten, "GET", "/api/messages/{id:long}", (d, a) =>
            {
                long ich = a.Konto.Id;
                var k = d.KontoMitId(a.Id);
                if (k == null) return Fehler("error.message.unknownPlayer", 404);
                var verlauf = d.Nachrichten.Where(n => Sichtbar(n, ich) && (n.Von == k.Id || n.An == k.Id)).ToList();
                var antwort = new VerlaufAntwort
                {
                    Anzeigename = k.Anzeigename, Avatar = k.Avatar, Zustand = d.Zustand(k.Id),
                    Nachrichten = verlauf.Select(n => new NachrichtAntwort
                    {
                        VonMir = n.Von == ich, Betreff = n.Betreff ?? "", Text = n.Text, Zeitpunkt = Zeit(n.Zeit),
                    }).ToList(),
                };
                foreach (var n in verlauf.Where(n => n.An == ich)) n.Gelesen = true;
                return Json(antwort);
            });

            Weg(app, daten, "POST", "/api/messages", (d, a) =>
            {
                string name = a.Text("toDisplayName").Trim(), text = a.Text("text").Trim();
                if (name.Length == 0) return Fehler("error.message.nameRequired");
                var k = d.KontoMitName(name);
                if (k == null) return Fehler("error.message.unknownPlayer", 404);
                if (k == a.Konto) return Fehler("error.message.self");
                if (text.Length == 0) return Fehler("error.message.empty");
                if (text.Length > 2000) return Fehler("error.message.tooLong");
                if (Gesperrt(d, a.Konto.Id, k.Id)) return Fehler("error.message.blocked", 403);
                d.Nachrichten.Add(new Postnachricht
                {
                    Von = a.Konto.Id, An = k.Id, Betreff = a.Text("subject").Trim(), Text = text, Zeit = DateTime.UtcNow,
                });
                d.Merke(k.Id, "messagesChanged");
                return Leer();
            });

            Weg(app, daten, "POST", "/api/messages/read", (d, a) =>
            {
                foreach (var n in d.Nachrichten.Where(n => n.An == a.Konto.Id)) n.Gelesen = true;
                return Leer();
            });

            Weg(app, daten, "DELETE", "/api/messages/{id:long}", (d, a) => LoeschePost(d, a.Konto.Id, a.Id));
            Weg(app, daten, "DELETE", "/api/messages", (d, a) => LoeschePost(d, a.Konto.Id, null));
        }

        // Nur die Seite des Aufrufers; ohne Partner alle.
        private static IResult LoeschePost(Spieldaten d, long ich, long? partner)
        {
            foreach (var n in d.Nachrichten)
            {
                if (n.Von == ich && (partner == null || n.An == partner)) n.WegBeimAbsender = true;
                if (n.An == ich && (partner == null || n.Von == partner)) n.WegBeimEmpfaenger = true;
            }
            return Leer();
        }

        // ── Gerüst ───────────────────────────────────────────────────────────

        /// <summary>Was ein Aufruf mitbringt: Konto und Token (bei Wegen mit Sitzung), Rumpf, Wegwerte.</summary>
        private sealed class Anfrage
        {
            public Konto Konto;
            public string Token;
            public JObject Rumpf;
            public HttpContext Kontext;

            public string Text(string feld) => Rumpf[feld]?.Type == JTokenType.String ? (string)Rumpf[feld] : "";
            public string Wert(string name) => Kontext.Request.RouteValues[name]?.ToString() ?? "";
            public long Id => long.Parse(Wert("id"));
            // EscapeURL schreibt Leerzeichen als '+'.
            public string Name => Wert("name").Replace('+', ' ');
        }

        /// <summary>Ein Weg, der eine gültige Sitzung braucht.</summary>
        private static void Weg(WebApplication app, Spieldaten d, string methode, string muster,
                                Func<Spieldaten, Anfrage, IResult> tun) => Binde(app, d, methode, muster, true, tun);

        /// <summary>Ein Weg ohne Sitzung.</summary>
        private static void Frei(WebApplication app, Spieldaten d, string methode, string muster,
                                 Func<Spieldaten, Anfrage, IResult> tun) => Binde(app, d, methode, muster, false, tun);

        private static void Binde(WebApplication app, Spieldaten d, string methode, string muster, bool mitSitzung,
                                  Func<Spieldaten, Anfrage, IResult> tun)
        {
            app.MapMethods(muster, new[] { methode }, async (HttpContext c) =>
            {
                var a = new Anfrage { Kontext = c, Rumpf = await LiesRumpf(c) };
                string kopf = c.Request.Headers.Authorization.ToString();
                a.Token = kopf.StartsWith("Bearer ") ? kopf.Substring(7).Trim() : null;
                IResult ergebnis;
                lock (d.Sperre)
                {
                    a.Konto = d.KontoZuToken(a.Token);
                    ergebnis = mitSitzung && a.Konto == null ? Fehler("error.session.invalid", 401) : tun(d, a);
                }
                d.SendeMeldungen();
                return ergebnis;
            });
        }

        private static async Task<JObject> LiesRumpf(HttpContext c)
        {
            string text = await new StreamReader(c.Request.Body, Encoding.UTF8).ReadToEndAsync();
            try
            {
                return JToken.Parse(text) as JObject ?? new JObject();
            }
            catch (JsonException)
            {
                return new JObject();
            }
        }

        private static string Zeit(DateTime t) => t.ToString("yyyy-MM-ddTHH:mm:ssZ");

        private static IResult Json(object wert, int status = 200) =>
            Results.Text(JsonConvert.SerializeObject(wert), "application/json", Encoding.UTF8, status);

        private static IResult Fehler(string schluessel, int status = 400) => Json(new { error = schluessel }, status);

        private static IResult Leer() => Json(new { });
    }
}
