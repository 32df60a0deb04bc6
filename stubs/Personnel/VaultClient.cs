// Stand-in for Personnel's NPC Vault client: HTTP to the vault whose address is in
// UserData/Personnel/Vault.json (made at first use, pointing at this machine), with this game's
// token kept beside it. Answers run on the main thread, from Personnel's OnUpdate.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MelonLoader.Utils;
using Newtonsoft.Json.Linq;

namespace Personnel.Cards
{
    public static class VaultClient
    {
        private const string DefaultUrl = "http://127.0.0.1:5077";
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        private static readonly Lazy<JObject> Settings = new Lazy<JObject>(LoadSettings);
        internal static readonly ConcurrentQueue<Action> MainThread = new ConcurrentQueue<Action>();
        [ThreadStatic] private static string _caller;
        private static Timer _poll;
        private static int _polling;

        private static string SettingsPath => Path.Combine(MelonEnvironment.UserDataDirectory, "Personnel", "Vault.json");

        public static bool IsConnected => !string.IsNullOrEmpty(Token);

        internal static string BaseUrl
        {
            get { lock (Settings.Value) return ((string)Settings.Value["baseUrl"]).TrimEnd('/'); }
        }

        internal static string Token
        {
            get { lock (Settings.Value) return (string)Settings.Value["token"]; }
            set
            {
                lock (Settings.Value)
                {
                    Settings.Value["token"] = value;
                    File.WriteAllText(SettingsPath, Settings.Value.ToString());
                }
            }
        }

        private static JObject LoadSettings()
        {
            if (!File.Exists(SettingsPath))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath));
                File.WriteAllText(SettingsPath, new JObject { ["baseUrl"] = DefaultUrl, ["token"] = null }.ToString());
            }
            return JObject.Parse(File.ReadAllText(SettingsPath));
        }

        /// <summary>While it is open, the requests that start on this thread carry the caller's name.</summary>
        internal sealed class CallerScope : IDisposable
        {
            private readonly string _outer = _caller;

            internal CallerScope(string name) { _caller = name; }

            public void Dispose() => _caller = _outer;
        }

        /// <summary>One request, off the main thread; done gets the HTTP status, or 0 and the error's text.</summary>
        internal static void Send(HttpMethod method, string path, byte[] body, Action<int, byte[]> done)
        {
            var caller = _caller;
            Task.Run(async () =>
            {
                var (status, answer) = await Request(method, path, body, caller);
                MainThread.Enqueue(() => done(status, answer));
            });
        }

        private static async Task<(int, byte[])> Request(HttpMethod method, string path, byte[] body, string caller)
        {
            try
            {
                using var request = new HttpRequestMessage(method, BaseUrl + path);
                if (caller != null) request.Headers.Add("X-Caller", caller);
                if (IsConnected) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Token);
                if (body != null) request.Content = new ByteArrayContent(body);
                using var response = await Http.SendAsync(request);
                return ((int)response.StatusCode, await response.Content.ReadAsByteArrayAsync());
            }
            catch (Exception e)
            {
                return (0, Encoding.UTF8.GetBytes($"NPC Vault at {BaseUrl} could not be reached ({e.GetBaseException().Message})."));
            }
        }

        internal static void StartPolling() => _poll = new Timer(_ => Poll(), null, 2000, 2000);

        // While connected, the cards sent to this game from the website are installed here, off the main thread.
        private static void Poll()
        {
            if (!IsConnected || Interlocked.Exchange(ref _polling, 1) == 1) return;
            try
            {
                var (status, body) = Request(HttpMethod.Get, "/api/v1/inbox", null, "Personnel").Result;
                if (status != 200) return;
                foreach (var code in JObject.Parse(Encoding.UTF8.GetString(body))["cards"].Values<string>().Where(CardLibrary.IsValidCode))
                {
                    var (got, png) = Request(HttpMethod.Get, "/c/" + code + "/card.png", null, "Personnel").Result;
                    var r = got == 200 ? CardLibrary.Install(png, code, "inbox " + code) : CardFile.Fail("download", "HTTP " + got);
                    PersonnelMod.Log.Msg($"[inbox] {code}: {r.ToString(Newtonsoft.Json.Formatting.None)}");
                }
            }
            catch (Exception e) { PersonnelMod.Log.Error("[inbox] polling NPC Vault failed: " + e.Message); }
            finally { _polling = 0; }
        }
    }
}
