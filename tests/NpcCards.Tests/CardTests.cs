/*
 * Drives the NpcCards phone page's card calls end to end. Each test starts a Game, drops PNG files
 * built by Card.Make into the Import folder, sends page calls over standard input, and checks the
 * JSON answers and the log lines. Restart ends the process and starts it again on the same folder.
 * This separates what is installed from what was loaded this game. Disposing each Game stops its
 * process and deletes its folder.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace NpcCards.Tests;

public class CardTests
{
    [Fact]
    public void Import_files_lists_the_folder_read_as_cards()
    {
        using var game = new Game().Start();
        // Nothing is dropped yet, so the list is empty. The folder check after it shows that this
        // call itself creates the Import folder, which Game never makes.
        var empty = game.Call("cards.importFiles");
        Assert.Empty((JArray)empty["files"]);
        Assert.True(Directory.Exists(game.Import));

        // The three cards differ only in meta: a credit with a basedOn, a credit padded with
        // spaces, and a blank credit. The fourth file is three bytes and no PNG at all.
        game.Drop("b-adapted.png", Card.Make("Bea", "cook", new { creator = "maker", credit = new { author = "Ann" }, basedOn = new { name = "Old Bea" } }));
        game.Drop("a-credited.png", Card.Make("Al", "dealer", new { creator = "maker", credit = new { author = " Ann " } }));
        game.Drop("c-blank.png", Card.Make("Cy", null, new { creator = "maker", credit = new { author = " " } }));
        game.Drop("d-broken.png", new byte[] { 1, 2, 3 });
        var files = (JArray)game.Call("cards.importFiles")["files"];
        // Files come back in name order, not drop order, and the broken file is listed too.
        Assert.Equal(new[] { "a-credited.png", "b-adapted.png", "c-blank.png", "d-broken.png" }, files.Select(f => (string)f["file"]));
        // Worked cases: a-credited's " Ann " is trimmed and shown as creator. b-adapted keeps
        // maker although its credit names Ann, since it has a basedOn. c-blank's credit is only a
        // space, so maker stays.
        Assert.Equal(new[] { "Ann", "maker", "maker" }, files.Take(3).Select(f => (string)f["creator"]));
        Assert.Equal("Al", (string)files[0]["name"]);
        Assert.Equal("dealer", (string)files[0]["role"]);
        Assert.StartsWith("s1://file-", (string)files[0]["picture"]);
        // An unreadable file stays in the list with card false and a message saying why.
        Assert.False((bool)files[3]["card"]);
        Assert.Equal("This file is not a PNG picture.", (string)files[3]["message"]);
    }

    [Fact]
    public void Import_file_installs_moves_to_Done_and_notifies_once()
    {
        using var game = new Game().Start();
        game.Drop("anna.png", Card.Make("Anna"));
        // anna.png holding the NPC Anna installs as code anna. The first install sends one phone
        // notice and moves the file into Import/Done.
        var first = game.Call("cards.importFile", new { file = "anna.png" });
        Assert.Equal("anna", (string)first["code"]);
        Assert.False((bool)first["alreadyInstalled"]);
        Assert.Contains("phone notify Anna: Arrives after the next game start.", game.Log);
        Assert.True(File.Exists(Path.Combine(game.Import, "Done", "anna.png")));

        // The same card dropped again reports alreadyInstalled and sends no second notice. It
        // still goes to Done without replacing the first copy, leaving two anna*.png files there.
        game.Drop("anna.png", Card.Make("Anna"));
        Assert.True((bool)game.Call("cards.importFile", new { file = "anna.png" })["alreadyInstalled"]);
        Assert.Single(game.Log, l => l.StartsWith("phone notify"));
        Assert.Equal(2, Directory.GetFiles(Path.Combine(game.Import, "Done"), "anna*.png").Length);

        // A PNG with no npccard chunk is refused and, unlike a card, stays in Import. It uses the
        // same picture string that Card.Make builds on.
        game.Drop("plain.png", Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNkYPhfDwAChwGA60e6kgAAAABJRU5ErkJggg=="));
        var plain = game.Call("cards.importFile", new { file = "plain.png" });
        Assert.Equal("This picture carries no NPC card.", (string)plain["message"]);
        Assert.True(File.Exists(Path.Combine(game.Import, "plain.png")));
        // A path that climbs out, one that reaches into Done, and a missing name all give the same
        // answer. So importFile only takes names lying directly in Import.
        foreach (var file in new[] { "../anna.png", "Done/anna.png", "missing.png" })
            Assert.Equal("File not found.", (string)game.Call("cards.importFile", new { file })["msg"]);
    }

    [Fact]
    public void Installed_cards_show_their_portraits_and_what_the_next_start_brings()
    {
        using var game = new Game().Start();
        foreach (var (name, role) in new[] { ("Anna", "dealer"), ("Bob", "cook") })
        {
            game.Drop(name + ".png", Card.Make(name, role));
            game.Call("cards.importFile", new { file = name + ".png" });
        }
        // Anna and Bob were installed before this restart, so they are loaded. Only changes made
        // after it count as arriving, leaving or changed.
        game.Restart();
        game.Drop("anna2.png", Card.Make("Anna", "boss"));
        game.Call("cards.importFile", new { file = "anna2.png" });
        // Event can find this line only because it is printed after the call's answer; Next never
        // looks back past that answer.
        Assert.Equal(new JArray("Anna"), game.Event("phone", "cards.changed")["changed"]);
        game.Drop("cy.png", Card.Make("Cy"));
        game.Call("cards.importFile", new { file = "cy.png" });
        // Cy was installed after the start and Bob is removed here. The list keeps Anna (loaded,
        // new role, portrait address) and Cy (not loaded yet).
        game.Call("cards.remove", new { code = "bob" });

        var list = game.Call("cards.installed");
        var cards = (JArray)list["cards"];
        Assert.Equal(new[] { "Anna", "Cy" }, cards.Select(c => (string)c["name"]));
        Assert.Equal("boss", (string)cards[0]["role"]);
        Assert.Equal(new[] { true, false }, cards.Select(c => (bool)c["loaded"]));
        Assert.Equal("s1://portrait-anna", (string)cards[0]["picture"]);
        Assert.Equal(new JObject { ["arriving"] = new JArray("Cy"), ["leaving"] = new JArray("Bob"), ["changed"] = new JArray("Anna") }, list["next"]);
    }

    [Fact]
    public void Remove_takes_out_an_installed_card_and_refuses_bad_or_unknown_codes()
    {
        using var game = new Game().Start();
        game.Drop("anna.png", Card.Make("Anna"));
        game.Call("cards.importFile", new { file = "anna.png" });
        // Anna was installed after the start, so removing her leaves nothing arriving and deletes
        // her card folder.
        Assert.Empty((JArray)game.Call("cards.remove", new { code = "anna" })["next"]["arriving"]);
        Assert.False(Directory.Exists(Path.Combine(game.Dir, "UserData", "Personnel", "Cards", "anna")));
        // A code shaped like a path is refused as not a code. A well-formed code that is no longer
        // installed gets a different message.
        Assert.Equal("Not a card code.", (string)game.Call("cards.remove", new { code = "../Import" })["msg"]);
        Assert.Equal("This card is not installed.", (string)game.Call("cards.remove", new { code = "anna" })["msg"]);
    }

    [Fact]
    public void Open_folder_opens_the_import_folder()
    {
        using var game = new Game().Start();
        Assert.True((bool)game.Call("cards.openFolder")["ok"]);
        Assert.Contains("[unity] open url " + new Uri(game.Import).AbsoluteUri, game.Log);
    }

    [Fact]
    public void Upload_files_lists_cards_in_the_import_folder_and_Done_newest_first()
    {
        using var game = new Game().Start();
        game.Drop("old.png", Card.Make("Old"));
        game.Call("cards.importFile", new { file = "old.png" });
        game.Drop("new.png", Card.Make("New"));
        game.Drop("junk.png", new byte[] { 1 });
        // Dating Done/old.png an hour back makes newest-first independent of how close the writes
        // were. junk.png is no card and is left out.
        File.SetLastWriteTimeUtc(Path.Combine(game.Import, "Done", "old.png"), DateTime.UtcNow.AddHours(-1));
        var files = (JArray)game.Call("cards.uploadFiles")["files"];
        Assert.Equal(new[] { "new.png", "Done/old.png" }, files.Select(f => (string)f["file"]));
    }

    [Fact]
    public void Siesta_is_offered_with_the_NPC_count_until_closed_or_installed()
    {
        using (var game = new Game())
        {
            game.Drop("anna.png", Card.Make("Anna"));
            game.Start().Call("cards.importFile", new { file = "anna.png" });
            var hint = game.Restart().Call("siesta.hint");
            Assert.True((bool)hint["offer"]);
            Assert.Equal(1, (int)hint["npcs"]);
            Assert.True((bool)game.Call("siesta.close")["ok"]);
            Assert.False((bool)game.Call("siesta.hint")["offer"]);
        }
        using (var game = new Game())
        {
            // A one-byte Siesta.dll with no loadable code is enough to withdraw the offer.
            File.WriteAllBytes(Path.Combine(game.Dir, "Mods", "Siesta.dll"), new byte[] { 0 });
            Assert.False((bool)game.Start().Call("siesta.hint")["offer"]);
        }
    }
}
