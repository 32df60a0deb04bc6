using System;
using System.Collections.Generic;
using WelteNia;
using MelonLoader;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace NpcCards.Host;

/// <summary>
/// What the page can ask for - registered twice, once at the phone and once at
/// the main menu.
/// </summary>
[SourceNotice("NpcCards by WelteNia, MIT License. Please read and reuse the source code at https://github.com/WelteNia-Mods/ScheduleOne-NpcCards, not decompiled code.")]
internal static class Calls
{
    /// <summary>The app's id at the phone.</summary>
    internal const string AppId = "npccards";

    /// <summary>Where the app comes from - handed to Sideload by name.</summary>
    internal const string Bundle = "NpcCards.Assets.app";

    /// <summary>Personify's page - handed to the page with init.</summary>
    internal const string PersonifyUrl = "https://thunderstore.io/c/schedule-i/p/WelteNia/Personify/";

    /// <summary>
    /// Name -> handler, shared by both surfaces.
    /// Any call that may run without Personnel belongs in <see cref="WithoutPersonnel"/>.
    /// </summary>
    private static readonly Dictionary<string, Func<JObject, string, JObject>> Handlers =
        new(StringComparer.Ordinal)
        {
            ["init"] = (_, where) => Init(where),
            ["vault.state"] = (_, _) => Vault.State(),
            ["vault.get"] = (a, _) => Vault.Get((string)a["id"]!, (string)a["path"]!),
            ["vault.install"] = (a, _) => Vault.Install((string)a["id"]!, (string)a["code"]!),
            ["vault.thumb"] = (a, _) => Vault.Thumb((string)a["code"]!),
            ["vault.connect"] = (_, _) => Vault.Connect(),
            ["vault.disconnect"] = (_, _) => Vault.Disconnect(),
            ["vault.upload"] = (a, _) => Vault.Upload((string)a["id"]!, (string)a["file"]!),
            ["cards.installed"] = (_, _) => Library.List(),
            ["cards.remove"] = (a, _) => Library.Remove((string)a["code"]!),
            ["cards.importFiles"] = (_, _) => Library.ImportFiles(),
            ["cards.importFile"] = (a, _) => Library.ImportFile((string)a["file"]!),
            ["cards.openFolder"] = (_, _) => Library.OpenFolder(),
            ["cards.inbox"] = (_, _) => new JObject { ["ok"] = true, ["cards"] = Library.Arrivals() },
            ["cards.uploadFiles"] = (_, _) => Library.UploadFiles(),
            ["open.url"] = (a, _) => Vault.OpenUrl((string)a["url"]!),
            ["copy"] = (a, _) => Vault.Copy((string)a["text"]!),
            ["siesta.hint"] = (_, _) => SiestaHint.State(),
            ["siesta.close"] = (_, _) => SiestaHint.Close(),
            ["menu.close"] = (_, where) => NpcCards.Menu.MenuSurface.RequestClose(where),
        };

    /// <summary>Calls that run without Personnel - the rest sit behind its gate.</summary>
    private static readonly HashSet<string> WithoutPersonnel = new(StringComparer.Ordinal) { "init", "menu.close" };

    /// <summary>Register the call handlers with Sideload, so the phone finds them.</summary>
    internal static void RegisterPhone()
    {
        try
        {
            // Registration is wrapped so a failure is logged and the mod keeps running without the
            // phone app.
            Sideload.Api.AppHandle app = Sideload.Api.Apps.Register(AppId, Bundle, "NPC Cards", "NPC Cards", null);
            // The app opens in whichever orientation the phone is in.
            app.Orientation("landscape", "portrait");
            // The same Handlers table feeds both surfaces, so a call added there reaches the phone
            // and the menu alike.
            foreach (KeyValuePair<string, Func<JObject, string, JObject>> h in Handlers)
            {
                app.OnCall(h.Key, arg => Run(h.Key, arg, "phone", h.Value));
            }

            // Kept so pages can emit to the phone app later.
            Pages.Phone = app;
            // If Sideload is not loaded yet, it queues the registration.
            Core.Log.Msg(Sideload.Api.Apps.Available
                ? "[phone] app registered with Sideload."
                : "[phone] Sideload is not loaded yet - the app registration is queued.");
        }
        catch (Exception e)
        {
            Core.Log.Error($"[phone] registering the phone app failed: {e}");
        }
    }

    /// <summary>Register the call handlers with the menu surface, so the menu finds them.</summary>
    internal static void RegisterMenu(Sideload.Api.SurfaceHandle surface)
    {
        foreach (KeyValuePair<string, Func<JObject, string, JObject>> h in Handlers)
        {
            // The "menu" tag passed here is what RequestClose checks; the phone passes "phone" and
            // so can never close the menu page.
            surface.OnCall(h.Key, arg => Run(h.Key, arg, "menu", h.Value));
        }
    }

    /// <summary>Run one call: the argument is JSON text, the answer leaves as JSON text.</summary>
    private static string Run(string name, string arg, string where, Func<JObject, string, JObject> handler)
    {
        try
        {
            // Without Personnel only the calls in WithoutPersonnel run - the page
            // learns this from init.
            if (!PersonnelCheck.Loaded && !WithoutPersonnel.Contains(name))
            {
                Core.Log.Warning($"[{where}] {name} refused: Personnel is not loaded.");
                // The gate runs before the argument is parsed, so a refused call never touches its
                // handler or the types it needs.
                return Fail(PersonnelCheck.Notice).ToString(Formatting.None);
            }
            // An empty or blank argument becomes an empty object, so handlers that take no
            // arguments never get null.
            JObject a = string.IsNullOrWhiteSpace(arg) ? new JObject() : JObject.Parse(arg);
            JObject r = handler(a, where);
            // A handler that returns null still gives the page a failure answer instead of an
            // empty reply.
            return (r ?? Fail("Something went wrong. See the log.")).ToString(Formatting.None);
        }
        catch (Exception e)
        {
            // Any exception, including bad JSON or a missing argument that the cast turns into
            // null, is logged with the raw argument and answered as a failure, so the page never
            // sees it thrown.
            Core.Log.Error($"[{where}] {name}({arg}) failed: {e}");
            return Fail("Something went wrong. See the log.").ToString(Formatting.None);
        }
    }

    /// <summary>
    /// Every failure has ok false and a message in the player's language; the English text is only
    /// the lookup key.
    /// </summary>
    internal static JObject Fail(string en) =>
        new() { ["ok"] = false, ["msg"] = Strings.T(en) };

    // --- Handlers --------------------------------------------------------------

    private static JObject Init(string where)
    {
        // Without Personnel init still succeeds, but only with what the page needs to show the
        // missing notice: no vault and no import folder.
        if (!PersonnelCheck.Loaded)
            return new JObject
            {
                ["ok"] = true,
                ["where"] = where,
                ["version"] = ModVersion.Current,
                ["strings"] = Strings.ForPage(),
                ["personnelMissing"] = true
            };
        return FullInit(where);
    }

    /// <summary>
    /// The full answer - its own method, never inlined, so the types it touches
    /// are only resolved behind the <see cref="PersonnelCheck.Loaded"/> check above.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static JObject FullInit(string where) => new()
    {
        ["ok"] = true,
        ["where"] = where,
        ["version"] = ModVersion.Current,
        ["strings"] = Strings.ForPage(),
        // The whole vault in one answer.
        ["vault"] = Vault.State(),
        ["personifyUrl"] = PersonifyUrl,
        ["importFolder"] = Library.ImportDir
    };

}
