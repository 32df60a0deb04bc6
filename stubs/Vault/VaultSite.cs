// Stand-in for the NPC Vault website (a game's server with its sign-in): a small HTTP server on
// loopback, with the cards of one folder (<code>.png), serving only what Personnel's vault client
// and NpcCards ask for. There are no accounts: connecting a game hands out a token.
//   GET  /api/v1/cards?page=N   a page of cards, with the next page's path   GET /api/v1/cards/<code>   one card
//   POST /api/v1/cards          upload a card (token): 201 {code, url}, or 409 {duplicate, code}
//   POST /api/v1/connect        a new token                                 POST /api/v1/disconnect    revoke it
//   GET  /api/v1/inbox          the cards sent to this game (token), each once
//   GET  /c/<code>/card.png     the card file                               GET /c/<code>/thumb.png    its picture
//   POST /c/<code>/send         the website's "send to my game": into every connected game's inbox
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Personnel.Cards;

namespace Vault;

/// <summary>
/// Keeps the cards in a sorted in-memory map, filled at start from the folder's .png files whose
/// names match CardFile.CodePattern and that CardFile.Read accepts, and answers requests on a
/// background loop that takes one request at a time and handles it under a lock on that map. Each
/// request is routed on its method and path segments; a bearer token counts only while it is a key
/// of the inbox map, and otherwise the token routes fall to 401. An upload gets a random code of
/// eight hex digits and is also written to the folder, so it loads again on the next start; a card
/// identical byte for byte gives 409 instead.
/// </summary>
public sealed class VaultSite : IDisposable
{
    private const int PageSize = 20;
    private readonly HttpListener _listener = new HttpListener();
    private readonly string _folder;
    private readonly SortedDictionary<string, byte[]> _cards = new SortedDictionary<string, byte[]>(StringComparer.Ordinal);
    private readonly Dictionary<string, List<string>> _inboxes = new Dictionary<string, List<string>>(StringComparer.Ordinal);   // token -> codes sent

    public VaultSite(string folder, int port)
    {
        _folder = Directory.CreateDirectory(folder).FullName;
        foreach (var file in Directory.GetFiles(_folder, "*.png"))
        {
            var bytes = File.ReadAllBytes(file);
            if (Regex.IsMatch(Path.GetFileNameWithoutExtension(file), CardFile.CodePattern) && (bool)CardFile.Read(bytes)["ok"])
                _cards[Path.GetFileNameWithoutExtension(file)] = bytes;
        }
        BaseUrl = $"http://127.0.0.1:{port}";
        _listener.Prefixes.Add(BaseUrl + "/");
        _listener.Start();
        Task.Run(Serve);
    }

    public string BaseUrl { get; }

    public static void Main(string[] args)
    {
        using var site = new VaultSite(args.Length > 0 ? args[0] : "vault-cards", args.Length > 1 ? int.Parse(args[1]) : 5077);
        Console.WriteLine($"[vault] NPC Vault stand-in at {site.BaseUrl}/ with {site._cards.Count} card(s) from {site._folder}; Ctrl+C ends it.");
        Thread.Sleep(Timeout.Infinite);
    }

    public void Dispose() => _listener.Close();

    private async Task Serve()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }
            lock (_cards) Handle(context);
        }
    }

    private void Handle(HttpListenerContext context)
    {
        var request = context.Request;
        Console.WriteLine($"[vault] {request.HttpMethod} {request.Url.PathAndQuery} ({request.Headers["X-Caller"] ?? request.UserAgent})");
        var token = request.Headers["Authorization"]?.Replace("Bearer ", "");
        var inbox = token != null && _inboxes.TryGetValue(token, out var sent) ? sent : null;
        var parts = request.Url.AbsolutePath.Trim('/').Split('/');
        byte[] png = null;
        var (status, answer) = (request.HttpMethod, parts) switch
        {
            ("GET", ["api", "v1", "cards"]) => Page(int.TryParse(request.QueryString["page"], out var p) && p > 0 ? p : 1),
            ("GET", ["api", "v1", "cards", var code]) when _cards.ContainsKey(code) => (200, Describe(code)),
            ("POST", ["api", "v1", "cards"]) when inbox != null => Upload(Body(request)),
            ("POST", ["api", "v1", "connect"]) => Connect(),
            ("POST", ["api", "v1", "disconnect"]) when inbox != null => (200, Revoke(token)),
            ("GET", ["api", "v1", "inbox"]) when inbox != null => (200, new JObject { ["cards"] = new JArray(Take(inbox)) }),
            ("GET", ["c", var code, "card.png" or "thumb.png"]) when _cards.TryGetValue(code, out png) => (200, null),
            ("POST", ["c", var code, "send"]) when _cards.ContainsKey(code) => Send(code),
            ("POST" or "GET", ["api", "v1", "cards" or "disconnect" or "inbox"]) => (401, new JObject { ["message"] = "Connect this game first." }),
            _ => (404, new JObject { ["message"] = "Not found." }),
        };
        var bytes = png ?? Encoding.UTF8.GetBytes(answer.ToString());
        context.Response.StatusCode = status;
        context.Response.ContentType = png != null ? "image/png" : "application/json";
        context.Response.OutputStream.Write(bytes);
        context.Response.Close();
    }

    private (int, JObject) Page(int page) => (200, new JObject
    {
        ["cards"] = new JArray(_cards.Keys.Skip((page - 1) * PageSize).Take(PageSize).Select(Summary)),
        ["next"] = _cards.Count > page * PageSize ? $"/api/v1/cards?page={page + 1}" : null
    });

    private JObject Summary(string code)
    {
        var card = CardFile.Read(_cards[code]);
        return new JObject
        {
            ["code"] = code, ["name"] = card["npc"]["name"], ["role"] = card["npc"]["role"], ["creator"] = card["meta"]["creator"],
            ["thumb"] = $"/c/{code}/thumb.png"
        };
    }

    private JObject Describe(string code)
    {
        var card = Summary(code);
        card.Merge(CardFile.Read(_cards[code]));
        card.Remove("ok");
        return card;
    }

    private (int, JObject) Upload(byte[] png)
    {
        var card = CardFile.Read(png);
        if ((bool)card["ok"] != true) return (400, new JObject { ["message"] = card["message"] });
        var same = _cards.FirstOrDefault(c => c.Value.AsSpan().SequenceEqual(png)).Key;
        if (same != null) return (409, new JObject { ["duplicate"] = true, ["code"] = same });
        var code = Convert.ToHexString(RandomNumberGenerator.GetBytes(4)).ToLowerInvariant();
        File.WriteAllBytes(Path.Combine(_folder, code + ".png"), png);
        _cards[code] = png;
        return (201, new JObject { ["code"] = code, ["url"] = $"{BaseUrl}/c/{code}" });
    }

    private (int, JObject) Connect()
    {
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        _inboxes[token] = new List<string>();
        return (200, new JObject { ["token"] = token });
    }

    private JObject Revoke(string token)
    {
        _inboxes.Remove(token);
        return new JObject { ["ok"] = true };
    }

    private (int, JObject) Send(string code)
    {
        foreach (var inbox in _inboxes.Values) inbox.Add(code);
        return (200, new JObject { ["sentTo"] = _inboxes.Count });
    }

    private static List<string> Take(List<string> inbox)
    {
        var codes = inbox.ToList();
        inbox.Clear();
        return codes;
    }

    private static byte[] Body(HttpListenerRequest request)
    {
        using var copy = new MemoryStream();
        request.InputStream.CopyTo(copy);
        return copy.ToArray();
    }
}
