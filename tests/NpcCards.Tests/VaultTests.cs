/*
 * Tests the game's NPC Vault bridge end to end against a local VaultSite that serves two generated
 * cards from a temporary folder. Each test starts a Game pointed at that site, makes the calls the
 * phone would make, and reads the answers either straight from Call or later from Event on the
 * "phone" channel. Slow operations answer "pending" at once and deliver their result as a later
 * event. The Connect helper needs Start to have run first. Dispose removes the game, then the
 * site, then the folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Vault;
using Xunit;

namespace NpcCards.Tests;

public sealed class VaultTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own temporary card folder, so tests share no card files. Dispose
    /// deletes it recursively.
    /// </summary>
    private readonly string _cards = Directory.CreateTempSubdirectory("npccards-vault-").FullName;
    private readonly VaultSite _vault;
    private readonly Game _game;

    public VaultTests()
    {
        // Dora and Emil are written before the site starts. The codes "dora" and "emil" and the
        // expected listing order below depend on these two files.
        File.WriteAllBytes(Path.Combine(_cards, "dora.png"), Card.Make("Dora", "boss"));
        File.WriteAllBytes(Path.Combine(_cards, "emil.png"), Card.Make("Emil", "cop"));
        _vault = new VaultSite(_cards, Game.FreePort());
        _game = new Game().Vault(_vault.BaseUrl);
    }

    public void Dispose()
    {
        _game.Dispose();
        _vault.Dispose();
        Directory.Delete(_cards, true);
    }

    private void Connect()
    {
        // Returns only after a vault.state event reports connected true, so later calls see a
        // connected game.
        _game.Call("vault.connect");
        Assert.True((bool)_game.Event("phone", "vault.state")["connected"]);
    }

    [Fact]
    public void State_tells_the_vault_and_the_connection()
    {
        var state = _game.Start().Call("vault.state");
        Assert.True((bool)state["ok"]);
        Assert.Equal(_vault.BaseUrl, (string)state["baseUrl"]);
        Assert.False((bool)state["connected"]);
    }

    [Fact]
    public void Get_passes_the_vault_api_on_and_refuses_other_paths()
    {
        _game.Start();
        // The call answers "pending" at once. The reply arrives as an event carrying the same id,
        // "7".
        Assert.True((bool)_game.Call("vault.get", new { id = "7", path = "/api/v1/cards" })["pending"]);
        var reply = _game.Event("phone", "vault.reply");
        Assert.Equal("7", (string)reply["id"]);
        Assert.Equal(new[] { "Dora", "Emil" }, reply["body"]["cards"].Select(c => (string)c["name"]));
        // A path outside the /api/ tree is refused synchronously with ok false, and no event is
        // awaited.
        Assert.False((bool)_game.Call("vault.get", new { id = "8", path = "/c/dora/card.png" })["ok"]);

        // Stopping the site makes the next request fail. The failure still comes back as a reply
        // event that keeps id "9".
        _vault.Dispose();
        _game.Call("vault.get", new { id = "9", path = "/api/v1/cards/dora" });
        reply = _game.Event("phone", "vault.reply");
        Assert.Equal("9", (string)reply["id"]);
        Assert.False((bool)reply["ok"]);
    }

    [Fact]
    public void Install_puts_a_vault_card_into_the_Cards_folder_and_notifies()
    {
        _game.Start();
        _game.Call("vault.install", new { id = "1", code = "emil" });
        Assert.Equal("Emil", (string)_game.Event("phone", "vault.reply")["body"]["name"]);
        Assert.Contains("phone notify Emil: Arrives after the next game start.", _game.Log);
        Assert.Equal("Emil", (string)_game.Call("cards.installed")["cards"][0]["name"]);
        // "Emil/.." is rejected as not a card code, and the message comes straight back from the
        // call.
        Assert.Equal("Not a card code.", (string)_game.Call("vault.install", new { id = "2", code = "Emil/.." })["msg"]);
    }

    [Fact]
    public void Thumb_hands_the_picture_out_once_and_a_missing_one_can_be_asked_again()
    {
        _game.Start();
        Assert.True((bool)_game.Call("vault.thumb", new { code = "dora" })["pending"]);
        Assert.Equal("s1://vault-dora", (string)_game.Event("phone", "vault.thumb")["url"]);
        // Once the first request has fetched the picture, asking again for the same code answers
        // synchronously with the same url.
        Assert.Equal("s1://vault-dora", (string)_game.Call("vault.thumb", new { code = "dora" })["url"]);

        // Runs twice because an unknown code yields a null url and stays "pending" on every ask,
        // rather than being answered from memory.
        for (var i = 0; i < 2; i++)
        {
            Assert.True((bool)_game.Call("vault.thumb", new { code = "nobody" })["pending"]);
            Assert.Equal(JTokenType.Null, _game.Event("phone", "vault.thumb")["url"].Type);
        }
    }

    [Fact]
    public void Connect_reports_each_step_then_the_connected_state()
    {
        _game.Start();
        Assert.True((bool)_game.Call("vault.connect")["pending"]);
        Assert.Equal("connecting", (string)_game.Event("phone", "vault.connect")["state"]);
        Assert.Equal("connected", (string)_game.Event("phone", "vault.connect")["state"]);
        Assert.True((bool)_game.Event("phone", "vault.state")["connected"]);
    }

    [Fact]
    public void Disconnect_answers_at_once_then_sends_the_disconnected_state()
    {
        _game.Start();
        Connect();
        // The immediate answer still shows connected true. The disconnected state follows only as
        // a later event.
        Assert.True((bool)_game.Call("vault.disconnect")["connected"]);
        Assert.False((bool)_game.Event("phone", "vault.state")["connected"]);
        Assert.Contains("[NpcCards] [vault] disconnected; token revoked on the vault: True.", _game.Log);
    }

    [Fact]
    public void Upload_publishes_a_card_file_once_connected_and_knows_a_duplicate()
    {
        _game.Drop("anna.png", Card.Make("Anna"));
        _game.Start();
        // Uploading before Connect is refused synchronously with this message.
        Assert.Equal("Connect this game to NPC Vault first.", (string)_game.Call("vault.upload", new { id = "1", file = "anna.png" })["msg"]);
        Connect();
        _game.Call("vault.upload", new { id = "2", file = "anna.png" });
        var published = _game.Event("phone", "vault.reply")["body"];
        Assert.True((bool)published["ok"]);
        Assert.Equal($"{_vault.BaseUrl}/c/{published["code"]}", (string)published["url"]);

        // Importing moves the file under Done/, which is why the next upload names that path. The
        // same card is then recognised as a duplicate with the original code.
        _game.Call("cards.importFile", new { file = "anna.png" });
        _game.Call("vault.upload", new { id = "3", file = "Done/anna.png" });
        var again = _game.Event("phone", "vault.reply")["body"];
        Assert.True((bool)again["duplicate"]);
        Assert.Equal((string)published["code"], (string)again["code"]);
    }

    [Fact]
    public void Inbox_lists_the_cards_sent_from_the_website_newest_first()
    {
        _game.Drop("anna.png", Card.Make("Anna"));
        _game.Start();
        Connect();
        _game.Call("cards.importFile", new { file = "anna.png" });
        using var http = new HttpClient();
        foreach (var (code, name) in new[] { ("dora", "Dora"), ("emil", "Emil") })
        {
            http.PostAsync($"{_vault.BaseUrl}/c/{code}/send", null).Result.EnsureSuccessStatusCode();
            // Next waits for the arrival log line before the test reads the cards.changed event.
            _game.Next($"[NpcCards] [cards] '{name}' ({code}) arrived from the website.");
            Assert.Contains(name, _game.Event("phone", "cards.changed")["arriving"].Values<string>());
        }
        var cards = (JArray)_game.Call("cards.inbox")["cards"];
        // Newest first: emil was sent second, so it comes before dora. "at" holds a two-digit hour
        // and minute.
        Assert.Equal(new[] { "emil", "dora" }, cards.Select(c => (string)c["code"]));
        Assert.Matches("^[0-9]{2}:[0-9]{2}$", (string)cards[0]["at"]);
        Assert.Equal("s1://portrait-emil", (string)cards[0]["picture"]);
    }
}
