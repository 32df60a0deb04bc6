using WelteNia;
using MelonLoader;
using Newtonsoft.Json.Linq;
using NpcCards.Host;
using UnityEngine;
using UnityEngine.UI;

namespace NpcCards.Menu;

/// <summary>
/// Show NPC Cards' page on the main menu.
/// </summary>
///
/// The page is handed to Sideload: it loads the .app bundle, runs it, draws
/// anything it makes and passes taps back. So this class does nothing but place
/// the page and take it away again - Sideload does the rest.
[SourceNotice("NpcCards by WelteNia, MIT License. Please read and reuse the source code at https://github.com/WelteNia-Mods/ScheduleOne-NpcCards, not decompiled code.")]
internal static class MenuSurface
{
    /// <summary>
    /// A name only we use - so the next time the menu opens we can find the page
    /// and take it off again.
    /// </summary>
    private const string SurfaceId = "npccards-menu";

    /// <summary>
    /// The page's root: a screen-space canvas with its own raycaster, the
    /// surface is mounted on it.
    /// </summary>
    private static GameObject _root;

    /// <summary>
    /// Set by each Open and called from Tick when the page asks to close; when it is null the page
    /// closes itself instead.
    /// </summary>
    private static System.Action _returnToHub;

    /// <summary>The page asked to be closed - closed where the main loop can act on it.</summary>
    private static bool _closeRequested;

    /// <summary>
    /// The root is only non-null between a successful mount and Close, so this is the single test
    /// for whether the page is up.
    /// </summary>
    internal static bool IsOpen => _root != null;

    /// <summary>
    /// Show the page over the main menu. The page comes back with "menu.close".
    /// </summary>
    /// <param name="returnToHub">
    /// Called when the page is closed from itself, or when it could not be opened.
    /// </param>
    internal static void Open(System.Action returnToHub)
    {
        // Stored before the availability check, so a later close request still knows where to go
        // back to.
        _returnToHub = returnToHub;
        if (!Sideload.Api.Surfaces.Available)
        {
            Core.Log.Error("[menu] Sideload 1.36 or newer is needed for the menu page - it was not found.");
            // Without Sideload surfaces the page cannot exist, so the caller is sent back at once
            // instead of being left with nothing on screen.
            returnToHub?.Invoke();
            return;
        }

        // Opened again before leaving: take the page off before mounting anew.
        if (_root != null) Close("opened again");

        _root = new GameObject("NpcCards_Menu");
        // Kept across scene loads; only Close destroys it, so a missed Close would leave the
        // canvas standing.
        UnityEngine.Object.DontDestroyOnLoad(_root);

        // The page draws on the UI itself - a screen-space canvas above the
        // menu's whole UI.
        Canvas c = _root.AddComponent<Canvas>();
        c.renderMode = RenderMode.ScreenSpaceOverlay;
        // A high sorting order keeps this canvas above the menu's own canvases so its taps are not
        // caught underneath.
        c.sortingOrder = 30000;
        _root.AddComponent<GraphicRaycaster>();

        // The width of 720 is handed to Sideload with the bundle; the same SurfaceId is what Close
        // later unmounts by.
        Sideload.Api.SurfaceHandle surface = Sideload.Api.Surfaces.Mount(_root.GetComponent<RectTransform>(), SurfaceId, Calls.Bundle, 720f, null);

        // Mount returns a handle either way - so whether the page is really
        // mounted is checked rather than assumed.
        if (!Sideload.Api.Surfaces.IsMounted(SurfaceId))
        {
            Core.Log.Error("[menu] the page could not be mounted - see the Sideload log lines above.");
            // Close runs before returnToHub so the half-built root is gone before the caller shows
            // the menu again.
            Close("mount failed");
            returnToHub?.Invoke();
            return;
        }
        // Calls are registered before the page is attached, so anything the page asks for right
        // away already has a handler.
        Calls.RegisterMenu(surface);
        Pages.AttachMenu(surface);
        Core.Log.Msg("[menu] page mounted over the main menu.");
    }

    internal static void Close(string why)
    {
        // Closing twice, or before any Open, does nothing.
        if (_root == null) return;

        // This page is gone - nobody may emit to it until it returns.
        Pages.DetachMenu();
        // A failed unmount is only logged: the root is still destroyed and cleared, so IsOpen
        // never stays true after Close.
        try { Sideload.Api.Surfaces.Unmount(SurfaceId); }
        catch (System.Exception e) { Core.Log.Warning($"[menu] unmounting the page failed: {e.Message}"); }
        UnityEngine.Object.Destroy(_root);
        _root = null;
        // A close request not yet acted on went with this page; the next one opened must not see it.
        _closeRequested = false;
        Core.Log.Msg($"[menu] page closed ({why}).");
    }

    /// <summary>
    /// A page asked to be closed. Act from <see cref="Tick"/> - this runs from
    /// inside the page's call: closing the page here would tear it down while it
    /// still answers this request.
    /// </summary>
    internal static JObject RequestClose(string where)
    {
        // Only the page that is open can close - a foreign "where" must never
        // close this page either.
        if (where != "menu" || _root == null)
        {
            // The failure goes back to the page as an answer; the request flag stays as it was.
            Core.Log.Warning($"[menu] close asked from the {where} page while the menu page is {(IsOpen ? "open" : "closed")} - ignored.");
            return Calls.Fail("Something went wrong. See the log.");
        }
        // Only a flag is set here; Tick does the closing on the next frame, after this call has
        // returned its answer.
        _closeRequested = true;
        return new JObject { ["ok"] = true };
    }

    // --- main loop -----------------------------------------------------------

    internal static void Tick()
    {
        // Nothing to do and no keys read while the page is not open.
        if (_root == null) return;
        if (_closeRequested)
        {
            // Cleared before calling back, so a callback that opens the page again does not see an
            // old request and close it at once.
            _closeRequested = false;
            System.Action back = _returnToHub;
            if (back != null) back();
            else Close("closed from the page");
            return;
        }

        // Esc and right click go back a page - the page cannot see these keys
        // itself.
        if (Input.GetKeyDown(KeyCode.Escape) || Input.GetMouseButtonDown(1))
            Pages.EmitMenu("nav.back", null);
    }
}
