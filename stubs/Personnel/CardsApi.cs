// Stand-in for Personnel's API for other mods: JSON in and out, so that a mod needs no types of
// Personnel's own. Card calls work on the Cards folder; vault calls go through VaultClient.
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using MelonLoader.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Personnel.Cards
{
    public static class CardsApi
    {
        /// <summary>Where the player drops .png cards to install.</summary>
        public static string ImportFolder() => Path.Combine(MelonEnvironment.UserDataDirectory, "Personnel", "Import");

        public static string ReadCard(byte[] bytes) => CardFile.Read(bytes).ToString(Formatting.None);

        public static string ImportFile(string path)
        {
            byte[] bytes;
            try { bytes = File.ReadAllBytes(path); }
            catch (Exception e) { return CardFile.Fail("unreadable", e.Message).ToString(Formatting.None); }
            return CardLibrary.Install(bytes, null, "file " + Path.GetFileName(path)).ToString(Formatting.None);
        }

        public static string List() =>
            new JArray(CardLibrary.Records()).ToString(Formatting.None);

        public static bool Remove(string code) => CardLibrary.Remove(code);

        /// <summary>Whether the Cards folder differs from what was loaded at start.</summary>
        public static bool PendingRestart()
        {
            var start = CardLibrary.Hashes(CardLibrary.LoadedAtStart);
            var now = CardLibrary.Hashes(CardLibrary.Records());
            return now.Count != start.Count || now.Any(c => !start.TryGetValue(c.Key, out var hash) || hash != c.Value);
        }

        public static string VaultState() =>
            new JObject { ["baseUrl"] = VaultClient.BaseUrl, ["connected"] = VaultClient.IsConnected }.ToString(Formatting.None);

        /// <summary>Names the mod that makes the vault requests inside the scope.</summary>
        public static IDisposable Caller(string name) => new VaultClient.CallerScope(name);

        public static void VaultGet(string path, Action<bool, string> done) =>
            VaultClient.Send(HttpMethod.Get, path, null, (status, body) =>
                done(status == 200, status == 200 ? Encoding.UTF8.GetString(body) : Message(status, body)));

        /// <summary>Downloads a vault card and installs it as ImportFile does.</summary>
        public static void VaultInstall(string code, Action<string> done) =>
            VaultClient.Send(HttpMethod.Get, "/c/" + code + "/card.png", null, (status, body) =>
                done((status == 200 ? CardLibrary.Install(body, code, "vault " + code)
                                    : CardFile.Fail("download", Message(status, body))).ToString(Formatting.None)));

        /// <summary>Each step goes to done as {state, message}; the last is "connected" or "failed".</summary>
        public static void VaultConnect(Action<string> done)
        {
            VaultClient.MainThread.Enqueue(() => done(Step("connecting", "Asking NPC Vault to connect this game.")));
            VaultClient.Send(HttpMethod.Post, "/api/v1/connect", null, (status, body) =>
            {
                if (status == 200) VaultClient.Token = (string)JObject.Parse(Encoding.UTF8.GetString(body))["token"];
                done(status == 200 ? Step("connected", "This game is connected to NPC Vault.") : Step("failed", Message(status, body)));
            });
        }

        /// <summary>Revokes the token on the vault; the game forgets it either way. done gets whether the vault revoked it.</summary>
        public static void VaultDisconnect(Action<bool> done) =>
            VaultClient.Send(HttpMethod.Post, "/api/v1/disconnect", null, (status, _) =>
            {
                VaultClient.Token = null;
                done(status == 200);
            });

        /// <summary>{ok, code, url}, {ok:false, duplicate:true, code} or {ok:false, message}.</summary>
        public static void VaultUpload(byte[] bytes, Action<string> done) =>
            VaultClient.Send(HttpMethod.Post, "/api/v1/cards", bytes, (status, body) =>
            {
                var r = status == 201 || status == 409 ? JObject.Parse(Encoding.UTF8.GetString(body)) : new JObject { ["message"] = Message(status, body) };
                r["ok"] = status == 201;
                done(r.ToString(Formatting.None));
            });

        private static string Step(string state, string message) =>
            new JObject { ["state"] = state, ["message"] = message }.ToString(Formatting.None);

        private static string Message(int status, byte[] body) =>
            status == 0 ? Encoding.UTF8.GetString(body) : $"NPC Vault answered HTTP {status}.";
    }
}
