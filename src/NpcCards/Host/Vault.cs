using System;
using System.Net.Http;
using WelteNia;
using MelonLoader;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Personnel.Cards;
using UnityEngine;

namespace NpcCards.Host
{
    /// <summary>
    /// The NPC Vault, through Personnel.
    /// </summary>
    internal static class Vault
    {
        /// <summary>
        /// The /api/v1/ path the page asked for. The answer comes back as "vault.reply" with the JSON the vault sent.
        /// The path is refused unless it is under API v1.
        /// </summary>
        internal static JObject Get(string id, string path)
        {
            // Ordinal, so the prefix has to match exactly, case included. A null or empty path is
            // refused before any call is made.
            if (string.IsNullOrEmpty(path) || !path.StartsWith("/api/v1/", StringComparison.Ordinal))
            {
                Core.Log.Warning("[vault] path '" + path + "' refused: not under /api/v1/.");
                return Calls.Fail("Something went wrong. See the log.");
            }

            Core.Log.Msg("[vault] GET " + path);

            // The using scope tags the Personnel call with this mod's name and version. The
            // callback may run after the scope has closed.
            using (CardsApi.Caller(Caller))
                CardsApi.VaultGet(path, delegate (bool ok, string body)
                {
                    // When the call fails, body holds Personnel's error text rather than JSON. It
                    // is passed on to the page as it stands.
                    if (!ok)
                    {
                        Core.Log.Error("[vault] GET " + path + " failed: " + body);
                        Reply(id, false, body);
                        return;
                    }

                    // Peek at the outside only: how many cards came back and what the next page is, for the log.
                    JToken parsed;

                    try
                    {
                        parsed = JToken.Parse(body);
                    }
                    catch (JsonException ex)
                    {
                        Core.Log.Error("[vault] GET " + path + " answered something that is not JSON (" + ex.Message + ").");
                        Reply(id, false, "The vault answered something unreadable.");
                        return;
                    }

                    // A count of -1 means the answer has no "cards" array, for example a single
                    // card. Such answers are logged only as "ok".
                    int count = (parsed["cards"] as JArray)?.Count ?? -1;

                    Core.Log.Msg("[vault] GET " + path + ": "
                        + (count < 0 ? "ok" : count + " card(s), next " + ((string)parsed["next"] ?? "none")) + ".");

                    // The parsed token is sent on unchanged. The page gets the whole answer, not
                    // only the parts read for the log.
                    Reply(id, true, parsed);
                });

            // The page's call returns at once. The real answer arrives later under the same id.
            return Pending();
        }

        /// <summary>
        /// Installs a vault card, through Personnel. The answer comes back as "vault.reply".
        /// </summary>
        internal static JObject Install(string id, string code)
        {
            // The code is checked before it is used in a log line or sent to Personnel.
            if (!CardLibrary.IsValidCode(code))
            {
                Core.Log.Warning("[vault] install refused: '" + code + "' is not a card code.");
                return Calls.Fail("Not a card code.");
            }

            Core.Log.Msg("[vault] installing card " + code + ".");

            using (CardsApi.Caller(Caller))
                CardsApi.VaultInstall(code, delegate (string json)
                {
                    // Parse never throws. When the answer is empty or unreadable it yields
                    // ok=false with a message, so the else branch logs it.
                    JObject result = Parse(json, "install " + code);

                    if ((bool?)result["ok"] == true)
                    {
                        Core.Log.Msg("[vault] card " + code + " installed as '" + (string)result["name"]
                            + "'" + ((bool?)result["alreadyInstalled"] == true ? " (already installed)" : "") + ".");

                        // Runs for a fresh install and for one that was already installed, since
                        // both report ok.
                        Library.AfterInstall(result);
                    }
                    else
                    {
                        Core.Log.Error("[vault] installing card " + code + " failed: " + (string)result["error"] + " " + (string)result["message"]);
                    }

                    // The outer ok is always true, because the call itself was made. Whether the
                    // install worked is carried inside result["ok"].
                    Reply(id, true, result);
                });

            return Pending();
        }

        /// <summary>
        /// Connects this game to the vault, through Personnel. Each step is sent to the page as "vault.connect".
        /// </summary>
        internal static JObject Connect()
        {
            Core.Log.Msg("[vault] connect started.");

            using (CardsApi.Caller(Caller))
                CardsApi.VaultConnect(delegate (string json)
                {
                    JObject answer = Parse(json, "connect");
                    string state = (string)answer["state"];
                    string message = (string)answer["message"];

                    Core.Log.Msg("[vault] connect: " + state + (!string.IsNullOrEmpty(message) ? " - " + message : "") + ".");

                    Pages.Emit("vault.connect", answer);

                    // Once connected, the page also gets the full state, so it does not have to
                    // ask again.
                    if (state == "connected")
                        Pages.Emit("vault.state", Vault.State());
                });

            return Pending();
        }

        /// <summary>
        /// Drops this game's connection to the vault. Returns the state at once; the new state is sent as
        /// "vault.state" once Personnel is done.
        /// </summary>
        internal static JObject Disconnect()
        {
            Core.Log.Msg("[vault] disconnect asked.");

            using (CardsApi.Caller(Caller))
                CardsApi.VaultDisconnect(delegate (bool ok)
                {
                    Core.Log.Msg("[vault] disconnected; token revoked on the vault: " + ok + ".");
                    Pages.Emit("vault.state", Vault.State());
                });

            // This is still the old state, read before Personnel has finished disconnecting.
            return State();
        }

        /// <summary>
        /// Uploads one of this game's card files to the vault, through Personnel. Only while connected.
        /// The answer comes back as "vault.reply" like install.
        /// </summary>
        internal static JObject Upload(string id, string file)
        {
            string path = Library.UploadPath(file);

            // The file name is checked first, so an unknown file gets "not found" even while
            // disconnected.
            if (path == null)
                return Calls.Fail("File not found.");

            if (!VaultClient.IsConnected)
            {
                Core.Log.Warning("[vault] upload of " + file + " refused: not connected.");
                return Calls.Fail("Connect this game to NPC Vault first.");
            }

            byte[] content;

            try
            {
                // The whole file is read into memory at once.
                content = System.IO.File.ReadAllBytes(path);
            }
            catch (Exception ex)
            {
                Core.Log.Error("[vault] reading " + path + " for the upload failed: " + ex.Message);
                return Calls.Fail("The file could not be read.");
            }

            // Integer division: a 1500-byte file logs as 1 KB, and anything under 1024 bytes logs
            // as 0 KB.
            Core.Log.Msg("[vault] uploading " + System.IO.Path.GetFileName(path) + " (" + content.Length / 1024 + " KB).");

            using (CardsApi.Caller(Caller))
                CardsApi.VaultUpload(content, delegate (string json)
                {
                    JObject result = Parse(json, "upload " + file);

                    // A duplicate is logged as information rather than an error. The page still
                    // receives the full result either way.
                    if ((bool?)result["ok"] == true)
                        Core.Log.Msg("[vault] " + file + " published as " + (string)result["code"] + " (" + (string)result["url"] + ").");
                    else if ((bool?)result["duplicate"] == true)
                        Core.Log.Msg("[vault] " + file + " is already on the vault as " + (string)result["code"] + ".");
                    else
                        Core.Log.Error("[vault] upload of " + file + " failed: " + (string)result["message"]);

                    Reply(id, true, result);
                });

            return Pending();
        }

        /// <summary>
        /// One shared client for every thumbnail download, with the mod's name as the User-Agent.
        /// </summary>
        private static readonly HttpClient Http = MakeClient();

        private static HttpClient MakeClient()
        {
            // A download that takes longer than 20 seconds fails. It is then reported as a failed
            // picture.
            HttpClient client = new HttpClient() { Timeout = TimeSpan.FromSeconds(20) };
            client.DefaultRequestHeaders.UserAgent.ParseAdd(Caller);
            return client;
        }

        // One picture per card at a time, so a page that asks twice does not start two downloads.
        private static readonly System.Collections.Generic.HashSet<string> Loading = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);

        internal static string BaseUrl
        {
            get
            {
                try
                {
                    // Asks Personnel every time it is read, so a change of vault address is picked
                    // up without a restart.
                    return (string)JObject.Parse(CardsApi.VaultState())["baseUrl"];
                }
                catch (Exception ex)
                {
                    Core.Log.Error("[vault] reading the vault address from Personnel failed: " + ex.Message);
                    // The fallback address is used whenever the state cannot be read or parsed.
                    return "https://cards-vault.example";
                }
            }
        }

        internal static string Caller { get { return "NPCCards/" + ModVersion.Current; } }

        /// <summary>
        /// This game's connection to the vault, as Personnel reports it.
        /// </summary>
        internal static JObject State()
        {
            // Unlike BaseUrl, a parse failure here is not caught.
            JObject state = JObject.Parse(CardsApi.VaultState());
            state["ok"] = true;
            return state;
        }

        /// <summary>The answer comes back later as its own message.</summary>
        private static JObject Pending() { return new JObject { ["ok"] = true, ["pending"] = true }; }

        /// <summary>
        /// Every deferred answer goes out as "vault.reply", matched to its call by id.
        /// </summary>
        private static void Reply(string id, bool ok, JToken body)
        {
            Pages.Emit("vault.reply", new JObject { ["id"] = id, ["ok"] = ok, ["body"] = body });
        }

        private static JObject Parse(string json, string what)
        {
            if (string.IsNullOrEmpty(json))
            {
                Core.Log.Error("[vault] " + what + ": Personnel answered nothing.");
                return new JObject { ["ok"] = false, ["message"] = "Personnel answered nothing." };
            }

            try
            {
                return JObject.Parse(json);
            }
            catch (JsonException ex)
            {
                Core.Log.Error("[vault] " + what + ": Personnel's answer is not JSON (" + ex.Message + ").");
                return new JObject { ["ok"] = false, ["message"] = "Personnel answered something unreadable." };
            }
        }

        /// <summary>
        /// Opens the browser at a vault page. Only the vault's own addresses, not anything a page asks for.
        /// </summary>
        internal static JObject OpenUrl(string url)
        {
            // Any address under this game's vault, and the two public Thunderstore pages.
            string vault = BaseUrl.TrimEnd('/') + "/";
            // The trailing slash stops a host that only starts with the vault's name from
            // matching. The two other pages must match exactly.
            bool ours = !string.IsNullOrEmpty(url) && (url.StartsWith(vault, StringComparison.OrdinalIgnoreCase)
                || url == Calls.PersonifyUrl
                || url == SiestaHint.Url);

            if (!ours)
            {
                Core.Log.Warning("[vault] opening '" + url + "' refused: not a vault page.");
                return Calls.Fail("Something went wrong. See the log.");
            }

            // This is reached only for addresses that passed the check above.
            Application.OpenURL(url);
            Core.Log.Msg("[vault] opened " + url + " in the browser.");
            return new JObject { ["ok"] = true };
        }

        /// <summary>
        /// Copies a short line, like a connect's code, to the system clipboard.
        /// </summary>
        internal static JObject Copy(string text)
        {
            // At most 64 characters. A longer text or an empty one is refused.
            if (string.IsNullOrEmpty(text) || text.Length > 64)
            {
                Core.Log.Warning("[vault] copy refused: empty or too long.");
                return Calls.Fail("Something went wrong. See the log.");
            }

            GUIUtility.systemCopyBuffer = text;
            Core.Log.Msg("[vault] '" + text + "' copied to the clipboard.");
            return new JObject { ["ok"] = true };
        }

        /// <summary>
        /// A vault card's own picture, for the vault page's grid: cached as vault-{code}, fetched once.
        /// A picture that is still loading is not asked for again.
        /// </summary>
        internal static JObject Thumb(string code)
        {
            if (!CardLibrary.IsValidCode(code))
            {
                Core.Log.Warning("[vault] thumb refused: '" + code + "' is not a card code.");
                return Calls.Fail("Not a card code.");
            }

            string name = "vault-" + code;

            // A cached picture loads at once.
            if (Pages.HasPicture(name))
                return new JObject { ["ok"] = true, ["url"] = "s1://" + name };

            // Add returns false while this code is already being fetched. That page gets Pending
            // and waits for the first fetch's "vault.thumb".
            if (!Loading.Add(code))
                return Pending();

            // The code was checked above, so it can be placed straight into the address.
            string url = BaseUrl.TrimEnd('/') + "/c/" + code + "/thumb.png";

            System.Threading.Tasks.Task.Run(async delegate ()
            {
                byte[] png = null;
                string error = null;

                try
                {
                    using (HttpResponseMessage res = await Http.GetAsync(url).ConfigureAwait(false))
                    {
                        if (res.IsSuccessStatusCode)
                            png = await res.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                        else
                            error = "HTTP " + (int)res.StatusCode;
                    }
                }
                catch (Exception ex)
                {
                    error = ex.GetType().Name + ": " + ex.GetBaseException().Message;
                }

                // Posting back to the main thread keeps changes to Loading, the page and the
                // picture cache off the download thread.
                MainThread.Post("thumb " + code, delegate ()
                {
                    // The code is removed whether or not the fetch worked, so a failed picture can
                    // be asked for again.
                    Loading.Remove(code);

                    if (png == null)
                    {
                        Core.Log.Error("[vault] picture " + url + " failed (" + error + ").");
                        // A null url tells the page that this picture failed.
                        Pages.Emit("vault.thumb", new JObject { ["code"] = code, ["url"] = null });
                        return;
                    }

                    Pages.Emit("vault.thumb", new JObject { ["code"] = code, ["url"] = Pages.Picture(name, png) });
                });
            });

            return Pending();
        }
    }
}
