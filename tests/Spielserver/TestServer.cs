/*
 * Starts the game server in-process on a loopback port and lets tests call it over HTTP. Starte
 * builds and starts the app, then takes the bound address and the registered Spieldaten. Rufe
 * sends one request and returns the status and the parsed JSON. Anmelden uses Rufe to get a bearer
 * token for later calls.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Galsanix.Spielserver;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Galsanix.Tests.Spielserver
{
    /// <summary>Der Server-Stand-in, gestartet auf 127.0.0.1 mit freiem Port, und Aufrufe über HTTP.</summary>
    public sealed class TestServer : IAsyncDisposable
    {
        public WebApplication App;
        public Spieldaten Daten;
        private readonly HttpClient _http = new HttpClient();

        public static async Task<TestServer> Starte(params string[] weitere)
        {
            // Port 0 lets the operating system pick a free port, and any extra arguments follow
            // the fixed --urls pair.
            var s = new TestServer { App = Programm.Baue(new[] { "--urls", "http://127.0.0.1:0" }.Concat(weitere).ToArray()) };
            await s.App.StartAsync();
            s.Daten = s.App.Services.GetRequiredService<Spieldaten>();
            // App.Urls holds the real port only once the app has started, so this must come after
            // StartAsync.
            s._http.BaseAddress = new Uri(s.App.Urls.First());
            return s;
        }

        /// <summary>Status und JSON-Rumpf der Antwort.</summary>
        public async Task<(int Status, JToken Rumpf)> Rufe(string methode, string pfad, object rumpf = null, string token = null)
        {
            var anfrage = new HttpRequestMessage(new HttpMethod(methode), pfad);
            if (rumpf != null)
                anfrage.Content = new StringContent(JsonConvert.SerializeObject(rumpf), Encoding.UTF8, "application/json");
            if (token != null) anfrage.Headers.Add("Authorization", "Bearer " + token);
            var antwort = await _http.SendAsync(anfrage);
            string text = await antwort.Content.ReadAsStringAsync();
            // An empty body gives null instead of a parse error.
            return ((int)antwort.StatusCode, text.Length > 0 ? JToken.Parse(text) : null);
        }

        public async Task<string> Anmelden(string login, string passwort)
        {
            var (_, antwort) = await Rufe("POST", "/api/auth/login", new { login, passwort });
            // If the body was empty, antwort is null and this indexer throws.
            return (string)antwort["token"];
        }

        public async ValueTask DisposeAsync()
        {
            _http.Dispose();
            await App.DisposeAsync();
        }
    }
}
