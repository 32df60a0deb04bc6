/*
 * Connects the mod's phone and menu pages to Personnel's card library. Pages pushes JSON events,
 * notifications and PNG pictures to whichever page handles are set. MainThread queues work posted
 * from any thread and runs it in batches. Library compares the cards loaded at game start with
 * those installed now, reads .png cards from the import folder and installs, moves, lists or
 * removes them. Library.Start has to run before Summary, List or OnChanged, because they read the
 * _loaded and _known sets it builds. Page requests name files only by name, and InFolder resolves
 * them.
 */
namespace NpcCards.Host
{

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using WelteNia.Localization;
using MelonLoader;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Personnel;
using Sideload.Api;
using UnityEngine;
using Personnel.Cards;

[WelteNia.SourceNotice("NpcCards by WelteNia, MIT License. Please read and reuse the source code at " +
                       "https://npccards.example/source, not decompiled code.")]
internal static class Pages
{
    internal static AppHandle Phone;                                   // Sideload.Api's phone app, for the pages
    private static SurfaceHandle _menu;                                // the menu page, while it is attached
    /// <summary>
    /// Keyed by picture name. Storing the same name again replaces the bytes, so the latest bytes
    /// for a name are the ones replayed to a menu that attaches later.
    /// </summary>
    private static readonly Dictionary<string, byte[]> Pictures =      // every picture we have handed out, for covers attaching later
        new Dictionary<string, byte[]>(StringComparer.Ordinal);

    internal static void AttachMenu(SurfaceHandle surface)
    {
        _menu = surface;
        foreach (var picture in Pictures)
        {
            surface.Image(picture.Key, picture.Value);
        }
        Core.Log.Msg($"[pages] menu page attached, {Pictures.Count} picture(s) handed over.");
    }

    internal static void DetachMenu() => _menu = null;

    internal static bool HasPicture(string name) => Pictures.ContainsKey(name);

    /// <summary>
    /// A null payload is sent as an empty string. When both handles are set, each gets the event.
    /// The event is dropped, with a warning, only when neither is set.
    /// </summary>
    internal static void Emit(string name, JToken payload)
    {
        var json = payload?.ToString(Formatting.None) ?? "";
        if (Phone == null && _menu == null)
        {
            Core.Log.Warning($"[pages] event '{name}' dropped: no page is registered.");
            return;
        }
        Phone?.Emit(name, json);
        _menu?.Emit(name, json);
    }

    /// <summary>
    /// Menu-only variant: it does nothing at all, and logs nothing, when no menu is attached.
    /// </summary>
    internal static void EmitMenu(string name, JToken payload) =>
        _menu?.Emit(name, payload?.ToString(Formatting.None) ?? "");

    internal static string Picture(string name, byte[] png)
    {
        Pictures[name] = png;
        Phone?.Image(name, png);
        _menu?.Image(name, png);
        return "s1://" + name;
    }

    // An in-game notification from the phone app.
    internal static void Notify(string title, string text)
    {
        if (Phone == null)
        {
            Core.Log.Warning($"[pages] notification '{title}: {text}' dropped: the phone app is not registered.");
            return;
        }
        Phone.Notify(title, text, 6f);
        Core.Log.Msg("[pages] notification: " + title + ": " + text);
    }
}

[WelteNia.SourceNotice("NpcCards by WelteNia, MIT License. Please read and reuse the source code at " +
                       "https://npccards.example/source, not decompiled code.")]
internal static class MainThread
{
    /// <summary>
    /// A concurrent queue, so other threads can Post while the main thread drains.
    /// </summary>
    private static readonly ConcurrentQueue<(string What, Action Run)> Queue =
        new ConcurrentQueue<(string What, Action Run)>();

    internal static void Post(string what, Action run)
    {
        if (run != null) Queue.Enqueue((what, run));
    }

    // runs at most 32 queued actions per call
    internal static void Drain()
    {
        var count = 0;
        // count++ is compared before it increments, so the loop allows counts 0 through 31: at
        // most 32 jobs run, and later jobs wait for the next Drain. Each job's exception is caught
        // and logged, so one failure does not stop the rest of the batch.
        while (count++ < 32 && Queue.TryDequeue(out var job))
        {
            try { job.Run(); }
            catch (Exception e) { Core.Log.Error($"[main] {job.What} failed on the main thread: {e}"); }
        }
    }
}

[WelteNia.SourceNotice("NpcCards by WelteNia, MIT License. Please read and reuse the source code at " +
                       "https://npccards.example/source, not decompiled code.")]
internal static class Library
{
    internal static string ImportDir => CardsApi.ImportFolder();          // where the player drops .png cards
    private static string DoneDir => Path.Combine(ImportDir, "Done");        // installed files, out of the way but nothing deleted

    // code -> content hash of what Personnel has loaded, to tell "still there" from "the pack changed".
    private static Dictionary<string, string> _loaded;
    private static HashSet<string> _known;                                // cards we knew at our last turn - arrivals are the difference
    private static readonly Dictionary<string, string> Names =           // code -> name, including cards that have left since
        new Dictionary<string, string>(StringComparer.Ordinal);

    // Who arrived, and when. Memory only, gone with the game.
    private sealed class Arrival { public string Code, Name; public DateTime At; }
    /// <summary>
    /// Newest first, because OnChanged inserts at index 0.
    /// </summary>
    private static readonly List<Arrival> Inbox = new List<Arrival>();
    /// <summary>
    /// The key changes whenever a file's path, write time or length changes. Entries for old
    /// versions stay in the cache.
    /// </summary>
    private static readonly Dictionary<string, JObject> FileCache =                   // from-folder file -> result, until the file changes
        new Dictionary<string, JObject>(StringComparer.OrdinalIgnoreCase);

    internal static void Start()
    {
        var installed = Installed();
        // A missing contentHash becomes "", the same fallback Summary uses, so two missing hashes
        // compare as unchanged.
        _loaded = installed.ToDictionary(c => (string)c["code"], c => (string)c["contentHash"] ?? "", StringComparer.Ordinal);
        _known = new HashSet<string>(_loaded.Keys, StringComparer.Ordinal);
        foreach (var c in installed) Names[(string)c["code"]] = (string)c["name"];
        if (CardsApi.PendingRestart())
            Core.Log.Warning("[cards] Personnel already reports changed cards at our start; the 'after the next start' count may miss some.");
        // The event handler only posts. OnChanged therefore runs during MainThread.Drain, not on
        // the thread that raised the event.
        CardLibrary.Changed += () => MainThread.Post("cards changed", OnChanged);
        Core.Log.Msg($"[cards] {_loaded.Count} card(s) loaded this game; import folder {ImportDir}.");
    }

    private static List<JObject> Installed()                                  // what Personnel's Cards folder holds now
    {
        // Entries without a code are dropped, so later code can use c["code"] as a dictionary key.
        // If parsing fails the list is empty; Summary then reports every loaded card as leaving.
        try { return JArray.Parse(CardsApi.List()).OfType<JObject>().Where(c => !string.IsNullOrEmpty((string)c["code"])).ToList(); }
        catch (Exception e) { Core.Log.Error("[cards] reading the installed cards from Personnel failed: " + e.Message); return new List<JObject>(); }
    }

    // Personnel's cards changed - new codes whose source starts with "inbox " go to the inbox.
    private static void OnChanged()
    {
        foreach (var c in Installed())
        {
            var code = (string)c["code"];
            Names[code] = (string)c["name"];
            // Names is refreshed before this check. HashSet.Add returns false for a code seen
            // before, so a card counts as an arrival only the first time its code appears.
            if (!_known.Add(code)) continue;
            if (((string)c["source"] ?? "").StartsWith("inbox ", StringComparison.Ordinal))
            {
                Inbox.Insert(0, new Arrival { Code = code, Name = (string)c["name"] ?? code, At = DateTime.Now });
                Core.Log.Msg($"[cards] '{(string)c["name"]}' ({code}) arrived from the website.");
            }
        }
        Pages.Emit("cards.changed", Summary());
    }

    // A fresh install tells the player it arrives after the next game start.
    internal static void AfterInstall(JObject r)
    {
        // No notice for failed calls, or for cards that were already installed.
        if (!((bool?)r["ok"] ?? false) || ((bool?)r["alreadyInstalled"] ?? false)) return;
        Pages.Notify((string)r["name"] ?? (string)r["code"],
                     Strings.T("Arrives after the next game start."));
    }

    // Arriving / leaving / changed since the start.
    internal static JObject Summary()
    {
        var now = Installed();
        var nowCodes = now.ToDictionary(c => (string)c["code"], c => (string)c["contentHash"] ?? "", StringComparer.Ordinal);
        // Example: loaded at start {A:h1, B:h2}, installed now {B:h3, C:h4}. Arriving is [C's
        // name], changed is [B's name] because h2 ≠ h3, and leaving is [A's name], taken from
        // Names or falling back to A's code.
        var arriving = new JArray(now.Where(c => !_loaded.ContainsKey((string)c["code"])).Select(c => (string)c["name"]));
        var changed = new JArray(now.Where(c => _loaded.TryGetValue((string)c["code"], out var h) && h != ((string)c["contentHash"] ?? "")).Select(c => (string)c["name"]));
        var leaving = new JArray(_loaded.Keys.Where(k => !nowCodes.ContainsKey(k))
                          .Select(k => Names.TryGetValue(k, out var n) && n != null ? n : k));
        return new JObject { ["arriving"] = arriving, ["leaving"] = leaving, ["changed"] = changed };
    }

    /// <summary>
    /// "loaded" tells the page whether the card was part of this game's start.
    /// </summary>
    internal static JObject List()                                            // the installed cards + what the next start brings
    {
        var cards = new JArray();
        foreach (var c in Installed())
        {
            var code = (string)c["code"];
            cards.Add(new JObject
            {
                ["code"] = code, ["name"] = (string)c["name"] ?? code, ["role"] = (string)c["role"],
                ["creator"] = (string)c["creator"], ["importedAt"] = c["importedAt"], ["basedOn"] = (string)c["basedOn"],
                ["loaded"] = _loaded.ContainsKey(code), ["picture"] = Portrait(code)
            });
        }
        Core.Log.Msg($"[cards] listed {cards.Count} installed card(s).");
        return new JObject { ["ok"] = true, ["cards"] = cards, ["next"] = Summary() };
    }

    /// <summary>
    /// Once "portrait-&lt;code&gt;" is registered, the file is not read again in this session, even
    /// if it changes on disk.
    /// </summary>
    private static string Portrait(string code)                              // the card's own face for the list rows
    {
        var name = "portrait-" + code;
        if (Pages.HasPicture(name)) return "s1://" + name;
        var path = Path.Combine(CardLibrary.PackDir, code, "portrait.png");
        if (!File.Exists(path)) return null;                                  // cards without one get none
        try { return Pages.Picture(name, File.ReadAllBytes(path)); }
        catch (Exception e) { Core.Log.Warning($"[cards] reading the picture of {code} failed ({e.Message}); the row shows none."); return null; }
    }

    internal static JObject Remove(string code)                               // out of the Cards folder
    {
        if (!CardLibrary.IsValidCode(code)) { Core.Log.Warning($"[cards] remove refused: '{code}' is not a card code."); return Calls.Fail("Not a card code."); }
        var ok = CardsApi.Remove(code);
        Core.Log.Msg($"[cards] remove {code}: {(ok ? "removed" : "no such card")}.");
        return ok ? new JObject { ["ok"] = true, ["next"] = Summary() }
                  : Calls.Fail("This card is not installed.");
    }

    // ----- Adding cards without the website: drop .png cards in the import folder, install them from the app
    internal static JObject ImportFiles()                                     // the .png files in the import folder, read as cards
    {
        var files = new JArray();
        var dir = ImportDir;
        try
        {
            Directory.CreateDirectory(dir);
            // CreateDirectory ensures a fresh install lists zero files instead of failing. Files
            // are sorted by name without regard to case.
            foreach (var fi in new DirectoryInfo(dir).GetFiles("*.png").OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase))
                files.Add(Describe(fi));
        }
        catch (Exception e)
        {
            Core.Log.Error("[cards] listing " + dir + " failed: " + e.Message);
            return Calls.Fail("The import folder could not be read.");
        }
        Core.Log.Msg($"[cards] import folder: {files.Count} file(s) in {dir}.");
        return new JObject { ["ok"] = true, ["folder"] = dir, ["files"] = files };
    }

    private static JObject Describe(FileInfo fi)                              // one card file, for the import list
    {
        // For example, "C:\…\Bob.png|<ticks>|20480". Rewriting the file changes the ticks and
        // usually the length, which forces a fresh read.
        var key = fi.FullName + "|" + fi.LastWriteTimeUtc.Ticks + "|" + fi.Length;   // a cached answer saves reading the file again until it changes
        if (FileCache.TryGetValue(key, out var cached)) return cached;
        var d = new JObject { ["file"] = fi.Name, ["sizeKb"] = fi.Length / 1024 };
        try
        {
            var bytes = File.ReadAllBytes(fi.FullName);
            var r = JObject.Parse(CardsApi.ReadCard(bytes));
            if ((bool?)r["ok"] ?? false)
            {
                var npc = r["npc"] as JObject;
                d["card"] = true;
                d["name"] = (string)npc?["name"] ?? Path.GetFileNameWithoutExtension(fi.Name);
                d["role"] = CardLibrary.RoleOf(npc);
                d["creator"] = AuthorOf(r["meta"] as JObject);
                // The picture name is hashed from the cache key, so each version of a file gets
                // its own picture name.
                d["picture"] = Pages.Picture("file-" + Fnv(key), bytes);
            }
            else
            {
                d["card"] = false;
                d["message"] = (string)r["message"];
                Core.Log.Msg($"[cards] {fi.Name} in the import folder is not a card: {(string)r["error"]} {(string)r["message"]}");
            }
        }
        catch (Exception e)
        {
            d["card"] = false;
            d["message"] = e.Message;
            Core.Log.Warning("[cards] reading " + fi.Name + " from the import folder failed: " + e.Message);
        }
        // Failures are cached as well, so a file that is not a card is not read again until it
        // changes.
        FileCache[key] = d;
        return d;
    }

    internal static JObject ImportFile(string file)                           // install one file from the import folder
    {
        var path = InFolder(ImportDir, file);
        if (path == null) return Calls.Fail("File not found.");
        var r = JObject.Parse(CardsApi.ImportFile(path));
        // A missing "ok" counts as failure. The error result is returned to the page with a
        // message filled in.
        if ((bool?)r["ok"] != true)
        {
            Core.Log.Error($"[cards] installing {file} from the import folder failed: {(string)r["error"]} {(string)r["message"]}");
            r["message"] = (string)r["message"] ?? Strings.T("This file is not a card.");
            return r;
        }
        Core.Log.Msg($"[cards] {file} installed as '{(string)r["name"]}' ({(string)r["code"]})" +
                     (((bool?)r["alreadyInstalled"]) == true ? ", already installed" : "") + ".");
        // Runs after every successful install, already-installed cards included, so the file
        // leaves the import folder either way.
        MoveToDone(path);
        Library.AfterInstall(r);
        return r;
    }

    private static void MoveToDone(string full)                               // installed files leave the import folder, but are not deleted
    {
        try
        {
            Directory.CreateDirectory(DoneDir);
            var target = Path.Combine(DoneDir, Path.GetFileName(full));
            // On a name clash, -yyyyMMdd-HHmmss in local time is appended, and the extension is
            // always written as ".png".
            if (File.Exists(target))
                target = Path.Combine(DoneDir, Path.GetFileNameWithoutExtension(full) + "-" +
                                               DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".png");
            File.Move(full, target);
            Core.Log.Msg($"[cards] moved {Path.GetFileName(full)} to {target}.");
        }
        catch (Exception e)
        {
            Core.Log.Warning($"[cards] moving {full} to {DoneDir} failed ({e.Message}); Personnel installs it again at the next start and finds it already there.");
        }
    }

    internal static JObject OpenFolder()                                      // open the import folder in the file browser
    {
        var dir = ImportDir;
        try
        {
            Directory.CreateDirectory(dir);
            // The file URI lets the platform open the folder with its default handler.
            Application.OpenURL(new Uri(dir).AbsoluteUri);
            Core.Log.Msg("[cards] opened " + dir + " in the file browser.");
            return new JObject { ["ok"] = true, ["folder"] = dir };
        }
        catch (Exception e)
        {
            Core.Log.Error("[cards] opening " + dir + " failed: " + e.Message);
            return Calls.Fail("The folder could not be opened.");
        }
    }

    internal static JObject UploadFiles()                                     // card files in the import and Done folders, for uploading
    {
        var files = new JArray();
        // Files in Done are listed too. A folder that does not exist is skipped without a message.
        foreach (var dir in new[] { ImportDir, DoneDir })
        {
            if (!Directory.Exists(dir)) continue;
            try
            {
                foreach (var fi in new DirectoryInfo(dir).GetFiles("*.png").OrderByDescending(f => f.LastWriteTimeUtc))
                {
                    var d = Describe(fi);
                    if (!((bool?)d["card"] ?? false)) continue;                       // files that are not cards are left out
                    // Describe's object also sits in FileCache. Without the clone, the "Done/"
                    // prefix would leak into the cached entry that ImportFiles returns.
                    var entry = (JObject)d.DeepClone();
                    entry["file"] = dir == DoneDir ? "Done/" + fi.Name : fi.Name;     // UploadPath finds it again by this
                    files.Add(entry);
                }
            }
            catch (Exception e) { Core.Log.Error("[cards] listing " + dir + " for uploads failed: " + e.Message); }
        }
        Core.Log.Msg($"[cards] {files.Count} card file(s) can be uploaded.");
        return new JObject { ["ok"] = true, ["files"] = files };
    }

    internal static string UploadPath(string file)                            // an upload or export names its file by "Done/<name>" or "<name>"
    {
        // Substring(5) strips "Done/". Names without that prefix are resolved in the import
        // folder.
        if (file != null && file.StartsWith("Done/", StringComparison.Ordinal))
            return InFolder(DoneDir, file.Substring(5));
        return InFolder(ImportDir, file);
    }

    // the page can only ask by file name - be sure it stays inside the folder and is there
    private static string InFolder(string dir, string file)
    {
        // Rejects empty names, names with characters that are not allowed in a file name, and
        // names containing "..". The file also has to exist. Callers receive null in every failing
        // case.
        if (string.IsNullOrEmpty(file) || file.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || file.Contains(".."))
        {
            Core.Log.Warning($"[cards] '{file}' is not a file name in {dir}.");
            return null;
        }
        var full = Path.Combine(dir, file);
        if (!File.Exists(full)) { Core.Log.Warning("[cards] " + full + " does not exist."); return null; }
        return full;
    }

    // the cards that arrived this session, newest first, for the overview page.
    internal static JArray Arrivals() =>
        new JArray(Inbox.Select(a => new JObject
        {
            ["code"] = a.Code, ["name"] = a.Name, ["at"] = a.At.ToString("HH:mm"),
            ["picture"] = Portrait(a.Code)
        }));

    private static string AuthorOf(JObject meta)                              // credit.author, unless the card is adapted or has none - then the creator
    {
        var author = ((string)meta?["credit"]?["author"])?.Trim();
        // Whitespace-only authors count as none. For example, with a basedOn object present,
        // creator is returned even when credit.author is set.
        return meta?["basedOn"] is JObject || string.IsNullOrEmpty(author) ? (string)meta?["creator"] : author;
    }

    private static string Fnv(string s)
    {
        // 32-bit FNV-1a over the UTF-8 bytes: XOR each byte, then multiply by the FNV prime, with
        // overflow wrapping the uint. The result is printed as 8 lowercase hex digits.
        uint h = 2166136261;
        foreach (var b in Encoding.UTF8.GetBytes(s)) { h = (h ^ b) * 16777619; }
        return h.ToString("x8");
    }
}

}
