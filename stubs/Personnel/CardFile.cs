// Stand-in for Personnel's card format: a card is a PNG picture with a tEXt chunk whose keyword
// is "npccard" and whose text is UTF-8 JSON: {"npc": {"name": ..., "role": ...}, "meta": {...}}.
// The NPC Vault's stand-in reads cards with this file too.
using System;
using System.Buffers.Binary;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;

namespace Personnel.Cards
{
    internal static class CardFile
    {
        private static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };
        private const string Keyword = "npccard\0";

        /// <summary>Lower-case letters, digits and dashes: safe in a path and in an address.</summary>
        internal const string CodePattern = "^[a-z0-9][a-z0-9-]{0,63}$";

        /// <summary>{ok, npc, meta} for a card, {ok:false, error, message} for anything else.</summary>
        internal static JObject Read(byte[] png)
        {
            if (png == null || png.Length < 8 || !png.Take(8).SequenceEqual(Signature))
                return Fail("not-png", "This file is not a PNG picture.");
            // Chunks: length (4 bytes, big-endian), type (4), data, CRC (4).
            for (var at = 8; at + 12 <= png.Length;)
            {
                var length = BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(at));
                if (length < 0 || at + 12 + length > png.Length) break;
                var text = Encoding.ASCII.GetString(png, at + 4, 4) == "tEXt" ? Encoding.UTF8.GetString(png, at + 8, length) : "";
                if (text.StartsWith(Keyword, StringComparison.Ordinal))
                {
                    try
                    {
                        var card = JObject.Parse(text.Substring(Keyword.Length));
                        if (card["npc"] is JObject npc && !string.IsNullOrWhiteSpace((string)npc["name"]))
                            return new JObject { ["ok"] = true, ["npc"] = npc, ["meta"] = card["meta"] as JObject ?? new JObject() };
                    }
                    catch (Exception) { }
                    return Fail("bad-card", "The card's NPC data is unreadable or has no name.");
                }
                at += 12 + length;
            }
            return Fail("no-card", "This picture carries no NPC card.");
        }

        internal static JObject Fail(string error, string message) =>
            new JObject { ["ok"] = false, ["error"] = error, ["message"] = message };
    }
}
