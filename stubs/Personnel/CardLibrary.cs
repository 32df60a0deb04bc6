// Stand-in for Personnel's card library: the Cards folder under the game's UserData holds a
// folder per card code, with the card as portrait.png and its record as card.json.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using MelonLoader.Utils;
using Newtonsoft.Json.Linq;

[assembly: MelonLoader.MelonInfo(typeof(Personnel.PersonnelMod), "Personnel", "1.0.0", "stand-in")]

namespace Personnel.Cards
{
    public static class CardLibrary
    {
        private static readonly object Gate = new object();

        /// <summary>The records of the cards that were loaded at start.</summary>
        internal static readonly List<JObject> LoadedAtStart;

        // An explicit static constructor runs at the library's first use, which Personnel's own
        // start makes, so the snapshot is taken before any change.
        static CardLibrary()
        {
            LoadedAtStart = Records();
        }

        public static string PackDir => Path.Combine(MelonEnvironment.UserDataDirectory, "Personnel", "Cards");

        /// <summary>Raised after every change of the Cards folder, on the thread that made it.</summary>
        public static event Action Changed;

        public static bool IsValidCode(string code) => code != null && Regex.IsMatch(code, CardFile.CodePattern);

        public static string RoleOf(JObject npc) => (string)npc?["role"];

        internal static List<JObject> Records()
        {
            if (!Directory.Exists(PackDir)) return new List<JObject>();
            return Directory.GetDirectories(PackDir)
                .Select(d => Path.Combine(d, "card.json")).Where(File.Exists)
                .Select(f => JObject.Parse(File.ReadAllText(f)))
                .OrderBy(r => (string)r["name"], StringComparer.OrdinalIgnoreCase).ToList();
        }

        internal static Dictionary<string, string> Hashes(IEnumerable<JObject> records) =>
            records.ToDictionary(r => (string)r["code"], r => (string)r["contentHash"], StringComparer.Ordinal);

        /// <summary>
        /// Installs a card under the given code, or under its own (meta.code, else made from its name).
        /// The same code with the same content is already installed; other content replaces it.
        /// </summary>
        internal static JObject Install(byte[] png, string code, string source)
        {
            var card = CardFile.Read(png);
            if ((bool)card["ok"] != true) return card;
            var npc = (JObject)card["npc"];
            var meta = (JObject)card["meta"];
            var name = (string)npc["name"];
            code ??= (string)meta["code"] ?? Regex.Replace(name.ToLowerInvariant(), "[^a-z0-9]+", "-").Trim('-');
            if (!IsValidCode(code)) return CardFile.Fail("bad-code", $"'{code}' is not a card code.");
            var hash = Convert.ToHexString(SHA256.HashData(png)).ToLowerInvariant();
            var dir = Path.Combine(PackDir, code);
            bool already;
            lock (Gate)
            {
                var record = Path.Combine(dir, "card.json");
                already = File.Exists(record) && (string)JObject.Parse(File.ReadAllText(record))["contentHash"] == hash;
                if (!already)
                {
                    Directory.CreateDirectory(dir);
                    File.WriteAllBytes(Path.Combine(dir, "portrait.png"), png);
                    File.WriteAllText(record, new JObject
                    {
                        ["code"] = code, ["name"] = name, ["role"] = RoleOf(npc), ["creator"] = (string)meta["creator"],
                        ["importedAt"] = DateTime.UtcNow.ToString("o"), ["basedOn"] = (string)meta["basedOn"]?["name"],
                        ["contentHash"] = hash, ["source"] = source
                    }.ToString());
                }
            }
            if (!already) Changed?.Invoke();
            return new JObject { ["ok"] = true, ["code"] = code, ["name"] = name, ["alreadyInstalled"] = already };
        }

        internal static bool Remove(string code)
        {
            var dir = Path.Combine(PackDir, code);
            lock (Gate)
            {
                if (!IsValidCode(code) || !Directory.Exists(dir)) return false;
                Directory.Delete(dir, true);
            }
            Changed?.Invoke();
            return true;
        }
    }
}

namespace Personnel
{
    public static class API
    {
        /// <summary>The NPCs loaded at start, one per card.</summary>
        public static IReadOnlyList<JObject> All => Cards.CardLibrary.LoadedAtStart;
    }

    /// <summary>Personnel as a melon: it loads the cards at start and runs the vault's callbacks on the main thread.</summary>
    public sealed class PersonnelMod : MelonLoader.MelonMod
    {
        internal static MelonLoader.MelonLogger.Instance Log;

        public override void OnInitializeMelon()
        {
            Log = LoggerInstance;
            LoggerInstance.Msg($"{API.All.Count} NPC(s) loaded from {Cards.CardLibrary.PackDir}.");
            Cards.VaultClient.StartPolling();
        }

        public override void OnUpdate()
        {
            while (Cards.VaultClient.MainThread.TryDequeue(out var run)) run();
        }
    }
}
