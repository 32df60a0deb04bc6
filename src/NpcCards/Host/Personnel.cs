/*
 * Checks at start whether Personnel's card API type can be resolved, and keeps the result in
 * Loaded. Works out whether the app should offer Siesta, using the custom NPC count from
 * Personnel, whether Siesta is present, and a close flag that lasts for the session. Loads German
 * strings from an embedded JSON resource into the localization layer. English strings are the
 * keys, and T returns them for the active language.
 */
namespace NpcCards.Host
{

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using WelteNia.Localization;
using MelonLoader;
using Newtonsoft.Json.Linq;

// Checking for Personnel

[WelteNia.SourceNotice("NpcCards by WelteNia, MIT License. Please read and reuse the source code at " +
                       "https://npccards.example/source, not decompiled code.")]
internal static class PersonnelCheck
{
    internal const string Notice = "Personnel is not loaded.";
    private const string ProbeType = "Personnel.Cards.CardsApi, Personnel";

    /// <summary>
    /// Stays false until Detect has run.
    /// </summary>
    internal static bool Loaded { get; private set; }

    internal static bool Detect()
    {
        // Passing an assembly-qualified name with throwOnError false returns null when the
        // Personnel assembly cannot be resolved.
        try { Loaded = Type.GetType(ProbeType, throwOnError: false) != null; }
        catch (Exception e) { Core.Log.Error("[personnel] looking for " + ProbeType + " failed: " + e.Message); Loaded = false; }
        if (Loaded) Core.Log.Msg("[personnel] found.");
        else Core.Log.Error("[personnel] not loaded: the app only shows a notice. Personnel.dll has to sit directly in Mods.");
        return Loaded;
    }
}

// ----- Offering Siesta --------------------------------------------------------
//
// The app offers installing Siesta unless it is installed or the player closed the offer.
// If the NPC count or the Siesta check cannot be read, no offer is made.

[WelteNia.SourceNotice("NpcCards by WelteNia, MIT License. Please read and reuse the source code at " +
                       "https://npccards.example/source, not decompiled code.")]
internal static class SiestaHint
{
    internal const string Url = "https://thunderstore.io/c/schedule-i/p/WelteNia/Siesta/";
    private const string MelonName = "Siesta";
    private const string DllName = "Siesta.dll";
    private const int Threshold = 40;

    /// <summary>
    /// Static and never saved, so the offer returns on the next launch.
    /// </summary>
    private static bool _closed;       // the player closed the offer: not asked again until the game is closed

    // Is there an offer to make?
    internal static JObject State()
    {
        // -1 means the count could not be read, and no offer is made.
        var npcs = -1;
        try { npcs = Personnel.API.All.Count; }
        catch (Exception e) { Core.Log.Warning("[siesta hint] reading the NPC count from Personnel failed (" + e.Message + ") - no hint."); }
        var installed = IsInstalled();
        Core.Log.Msg($"[siesta hint] {npcs} custom NPC(s), threshold {Threshold}, Siesta installed: {installed}, closed: {_closed}.");
        // The offer depends only on a readable count, Siesta being absent and the flag not being
        // set. Threshold and url are handed to the page alongside it.
        return new JObject
        {
            ["ok"] = true,
            ["offer"] = npcs >= 0 && !installed && !_closed,
            ["npcs"] = npcs, ["threshold"] = Threshold, ["url"] = Url
        };
    }

    internal static JObject Close()
    {
        _closed = true;
        Core.Log.Msg("[siesta hint] closed by the player until the game is closed.");
        return new JObject { ["ok"] = true };
    }

    private static bool IsInstalled()
    {
        try
        {
            // Counts as installed if a melon with that name is registered, or if the DLL is
            // present in the Mods folder even though it is not registered.
            if (MelonBase.RegisteredMelons.Any(m => m.Info.Name == MelonName)) return true;
            return File.Exists(Path.Combine(MelonLoader.Utils.MelonEnvironment.ModsDirectory, DllName));
        }
        catch (Exception e)
        {
            Core.Log.Warning("[siesta hint] checking for Siesta failed (" + e.Message + ") - treated as installed, no hint.");
            return true;     // safe side: no offer instead of a false one
        }
    }
}

// ----- German (app) ------------------------------------------------------
// English is the source text; the embedded file holds the German strings only.

[WelteNia.SourceNotice("NpcCards by WelteNia, MIT License. Please read and reuse the source code at " +
                       "https://npccards.example/source, not decompiled code.")]
internal static class Strings
{
    private const string Resource = "NpcCards.Assets.app.de.json";
    /// <summary>
    /// Filled only by Register. Its keys are also the key list that ForPage sends.
    /// </summary>
    private static readonly Dictionary<string, string> German = new Dictionary<string, string>(StringComparer.Ordinal);

    internal static void Register()
    {
        try
        {
            using (var stream = typeof(Strings).Assembly.GetManifestResourceStream(Resource))
            {
                if (stream == null)
                {
                    Core.Log.Warning($"[l10n] {Resource} is not embedded - the app shows English only.");
                    return;
                }
                using (var reader = new StreamReader(stream))
                {
                    foreach (var p in JObject.Parse(reader.ReadToEnd()).Properties())
                        if (p.Value.Type == JTokenType.String) German[p.Name] = (string)p.Value;
                    L10n.Register("de", German);
                    Core.Log.Msg($"[l10n] {German.Count} German strings registered; language {L10n.Language}.");
                }
            }
        }
        catch (Exception e)
        {
            Core.Log.Error($"[l10n] reading {Resource} failed ({e.Message}) - the app shows English only.");
        }
    }

    internal static JObject ForPage()                                 // all keys the page can ask for
    {
        var o = new JObject();
        // Sends L10n's result for each German key, not the raw German text, so the page receives
        // the active language. The object is empty if Register failed.
        foreach (var k in German.Keys) o[k] = L10n.T(k);
        return o;
    }

    internal static string T(string en) => L10n.T(en);
    internal static string T(string en, params object[] args)
    {
        // On a FormatException, the English text is formatted with the same arguments instead.
        try { return string.Format(T(en), args); }
        catch (FormatException e)
        {
            // a broken placeholder must not throw
            Core.Log.Warning($"[l10n] translation of '{en}' has broken placeholders ({e.Message}) - English is shown.");
            return string.Format(en, args);
        }
    }

}
}
