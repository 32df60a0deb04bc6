/*
 * Checks the mod's start-up and the page calls that do not handle cards. These include the German
 * start log, both pages' init answers with and without Personnel, and the menu page's life across
 * Esc and scene changes. The guards on opening URLs and copying text are checked too. Each test
 * runs a fresh Game and reads its output through Call, Next and Log.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace NpcCards.Tests;

public class HostTests
{
    [Fact]
    public void Start_registers_strings_finds_Personnel_takes_the_snapshot_and_opens_both_pages()
    {
        using var game = new Game().Start("de_DE.UTF-8");
        // Joining the log lets Contains match text inside a line rather than whole lines.
        var log = string.Join("\n", game.Log);
        Assert.Contains("[NpcCards] [l10n] 11 German strings registered; language de.", log);
        Assert.Contains("[NpcCards] [personnel] found.", log);
        Assert.Contains("[NpcCards] [cards] 0 card(s) loaded this game", log);
        Assert.Contains("[NpcCards] [phone] app registered with Sideload.", log);
        Assert.Contains("[Sideload] menu surface npccards-menu mounted.", log);
    }

    [Fact]
    public void Init_answers_both_pages_and_without_Personnel_only_init_and_menu_close_run()
    {
        using (var game = new Game().Start("de_DE.UTF-8"))
        {
            // Both pages get the same init answer except where, which echoes the asking page. A
            // missing personnelMissing key reads as null.
            foreach (var where in new[] { "phone", "menu" })
            {
                var init = game.Call(where, "init");
                Assert.Equal(where, (string)init["where"]);
                Assert.Equal("1.2.0", (string)init["version"]);
                Assert.Equal("Datei nicht gefunden.", (string)init["strings"]["File not found."]);
                Assert.True((bool)init["vault"]["ok"]);
                // No Vault.json exists before start, so the client's default settings carry no
                // token.
                Assert.False((bool)init["vault"]["connected"]);
                Assert.EndsWith("/WelteNia/Personify/", (string)init["personifyUrl"]);
                Assert.EndsWith("UserData/Personnel/Import", (string)init["importFolder"]);
                Assert.Null(init["personnelMissing"]);
            }
        }
        using (var game = new Game(personnel: false).Start())
        {
            Assert.Contains("[NpcCards] [ERROR] [personnel] not loaded: the app only shows a notice. Personnel.dll has to sit directly in Mods.", game.Log);
            var init = game.Call("init");
            Assert.True((bool)init["ok"]);
            Assert.True((bool)init["personnelMissing"]);
            Assert.Null(init["vault"]);
            // Without Personnel every call but init and menu.close gets the same refusal.
            foreach (var call in new[] { "cards.installed", "vault.state", "copy", "open.url", "siesta.hint" })
                Assert.Equal("Personnel is not loaded.", (string)game.Call(call)["msg"]);
            Assert.True((bool)game.Call("menu", "menu.close")["ok"]);
        }
    }

    [Fact]
    public void Menu_page_closes_only_from_itself_hears_Esc_and_follows_the_scenes()
    {
        using var game = new Game().Start();
        // The phone page cannot close the menu page; only the menu page's own call can.
        Assert.False((bool)game.Call("phone", "menu.close")["ok"]);
        Assert.True((bool)game.Call("menu", "init")["ok"]);
        game.Send("esc");
        game.Next("menu event nav.back");
        // Esc goes to the menu page as nav.back and not to the phone.
        Assert.DoesNotContain(game.Log, l => l.StartsWith("phone event nav.back"));
        Assert.True((bool)game.Call("menu", "menu.close")["ok"]);
        game.Next("[NpcCards] [menu] page closed (closed from the page).");
        // Send and Next stand in for Call here, because this answer is plain text that
        // JObject.Parse would reject.
        game.Send("menu init");
        Assert.Equal("menu init => no menu page answers init", game.Next("menu init => "));
        // Scene names drive the page: Menu mounts it and Main closes it.
        game.Send("scene Menu");
        game.Next("[NpcCards] [menu] page mounted over the main menu.");
        game.Send("scene Main");
        game.Next("[NpcCards] [menu] page closed (scene Main loaded).");
        // A close asked for in the frame the page is closed and opened again is spent with it.
        game.Send("scene Menu\nmenu menu.close\nscene Menu");
        game.Next("[NpcCards] [menu] page closed (opened again).");
        // The page is open after the three lines, since init answers.
        Assert.True((bool)game.Call("menu", "init")["ok"]);
    }

    [Fact]
    public void Open_url_opens_only_vault_pages_and_the_two_store_pages()
    {
        using var game = new Game().Start();
        // The first address is the vault client's default base, which applies because no
        // Vault.json was written.
        foreach (var url in new[] { "http://127.0.0.1:5077/c/abc", "https://thunderstore.io/c/schedule-i/p/WelteNia/Personify/", "https://thunderstore.io/c/schedule-i/p/WelteNia/Siesta/" })
        {
            Assert.True((bool)game.Call("open.url", new { url })["ok"]);
            Assert.Contains("[unity] open url " + url, game.Log);
        }
        foreach (var url in new[] { "https://example.org/", "" })
            Assert.False((bool)game.Call("open.url", new { url })["ok"]);
        // Refused addresses leave no open-url line, so only the three allowed ones appear.
        Assert.Equal(3, game.Log.Count(l => l.StartsWith("[unity] open url")));
    }

    [Fact]
    public void Copy_puts_a_short_text_on_the_clipboard_and_refuses_empty_or_long_ones()
    {
        using var game = new Game().Start();
        Assert.True((bool)game.Call("copy", new { text = "AB12-CD34" })["ok"]);
        Assert.Contains("[unity] clipboard: AB12-CD34", game.Log);
        Assert.False((bool)game.Call("copy", new { text = "" })["ok"]);
        // 65 characters is refused and a 9-character code is taken.
        Assert.False((bool)game.Call("copy", new { text = new string('x', 65) })["ok"]);
        // The refused copies never reach the clipboard.
        Assert.Single(game.Log, l => l.StartsWith("[unity] clipboard:"));
    }
}
