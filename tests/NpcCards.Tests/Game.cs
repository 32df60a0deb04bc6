/*
 * Runs the game under test as a child process. The constructor fills a temporary folder with the
 * launcher, libraries and mods copied from the test output. Start runs dotnet on MelonLoader.dll
 * with that folder and gathers every stdout line into _lines. Tests write command lines to stdin
 * through Send and Call and wait for answers with Next, which scans forward from a cursor so each
 * line is matched at most once. Closing stdin ends the process. Card builds card PNGs by splicing
 * a tEXt chunk into a one-pixel picture.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace NpcCards.Tests;

/// <summary>A game folder with the launcher, the mod and (unless left out) Personnel, played through standard input.</summary>
internal sealed class Game : IDisposable
{
    /// <summary>
    /// Filled by the output handler's thread and read by the test thread, so every access holds its
    /// lock. It is also the monitor Next waits on.
    /// </summary>
    private readonly List<string> _lines = new();
    private Process _process;
    /// <summary>
    /// Index of the first line Next may still match. Lines before it, matched or skipped, are never
    /// looked at again. It survives Restart, so searches continue into the new run's lines.
    /// </summary>
    private int _read;

    public readonly string Dir = Directory.CreateTempSubdirectory("npccards-game-").FullName;

    /// <summary>
    /// Passing false leaves Personnel.dll out of Mods, for the tests of the missing-Personnel path.
    /// </summary>
    public Game(bool personnel = true)
    {
        Directory.CreateDirectory(Path.Combine(Dir, "Mods"));
        // Every listed file must already sit in the test output folder; otherwise File.Copy throws
        // and no game is built.
        foreach (var file in new[] { "MelonLoader.dll", "MelonLoader.runtimeconfig.json", "UnityEngine.dll", "Sideload.dll" })
            File.Copy(Path.Combine(AppContext.BaseDirectory, file), Path.Combine(Dir, file));
        foreach (var file in personnel ? new[] { "NpcCards.dll", "Newtonsoft.Json.dll", "Personnel.dll" } : new[] { "NpcCards.dll", "Newtonsoft.Json.dll" })
            File.Copy(Path.Combine(AppContext.BaseDirectory, file), Path.Combine(Dir, "Mods", file));
    }

    public string Import => Path.Combine(Dir, "UserData", "Personnel", "Import");

    public string[] Log { get { lock (_lines) return _lines.ToArray(); } }

    /// <summary>Points Personnel's vault setting at the given address.</summary>
    public Game Vault(string baseUrl)
    {
        Directory.CreateDirectory(Path.Combine(Dir, "UserData", "Personnel"));
        File.WriteAllText(Path.Combine(Dir, "UserData", "Personnel", "Vault.json"), new JObject { ["baseUrl"] = baseUrl }.ToString());
        return this;
    }

    public void Drop(string file, byte[] bytes)
    {
        Directory.CreateDirectory(Import);
        File.WriteAllBytes(Path.Combine(Import, file), bytes);
    }

    public Game Start(string language = "en_US.UTF-8")
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
        start.ArgumentList.Add(Path.Combine(Dir, "MelonLoader.dll"));
        start.ArgumentList.Add(Dir);
        // LANG picks the game's language. LC_ALL and LC_MESSAGES are removed because they would
        // override LANG in locale lookup.
        start.Environment["LANG"] = language;
        start.Environment.Remove("LC_ALL");
        start.Environment.Remove("LC_MESSAGES");
        _process = Process.Start(start)!;
        // The handler is attached before BeginOutputReadLine so no line is missed. A null Data
        // marks the end of the stream. PulseAll wakes a waiting Next.
        _process.OutputDataReceived += (_, e) =>
        {
            if (e.Data == null) return;
            lock (_lines) { _lines.Add(e.Data); Monitor.PulseAll(_lines); }
        };
        _process.BeginOutputReadLine();
        // Start returns only once the menu page has mounted, so the first call never reaches a
        // half-started mod.
        Next("[NpcCards] [menu] page mounted");
        return this;
    }

    /// <summary>Ends the game, as closing it does, and starts it again on the same folder.</summary>
    public Game Restart()
    {
        // _lines is kept, so Log shows both runs and Next carries on past the old cursor.
        Stop();
        return Start();
    }

    public void Send(string line) => _process.StandardInput.WriteLine(line);

    /// <summary>A page call and its answer.</summary>
    public JObject Call(string where, string call, object arg = null)
    {
        // For example, "phone cards.importFile {"file":"anna.png"}" is answered by a line starting
        // "phone cards.importFile => " and followed by JSON. An answer that is not JSON makes the
        // parse throw.
        Send($"{where} {call} {(arg == null ? "" : JsonConvert.SerializeObject(arg))}");
        return JObject.Parse(Next($"{where} {call} => ").Substring($"{where} {call} => ".Length));
    }

    public JObject Call(string call, object arg = null) => Call("phone", call, arg);

    /// <summary>The next line, after the last one found, that starts with the text; the payload of an event.</summary>
    public string Next(string start)
    {
        // One 20-second deadline covers the whole search, not each wait.
        var until = DateTime.UtcNow.AddSeconds(20);
        lock (_lines)
            while (true)
            {
                for (var i = _read; i < _lines.Count; i++)
                    if (_lines[i].StartsWith(start, StringComparison.Ordinal))
                    {
                        // The cursor jumps past the match, so unmatched lines in between are lost
                        // to later searches.
                        _read = i + 1;
                        return _lines[i];
                    }
                // Wait releases the lock while blocked and returns false on timeout. The remaining
                // time is clamped to zero because Monitor.Wait throws on negative spans other than
                // infinite. The exception lists every line seen.
                if (!Monitor.Wait(_lines, until - DateTime.UtcNow > TimeSpan.Zero ? until - DateTime.UtcNow : TimeSpan.Zero))
                    throw new TimeoutException($"no line '{start}' in:\n{string.Join("\n", _lines)}");
            }
    }

    public JObject Event(string where, string name) => JObject.Parse(Next($"{where} event {name} ").Substring($"{where} event {name} ".Length));

    private void Stop()
    {
        // Closing stdin is how the launcher is told to end. After 10 seconds it is killed. The
        // parameterless WaitForExit also waits for the redirected output to be fully read.
        _process.StandardInput.Close();
        if (!_process.WaitForExit(10000)) _process.Kill();
        _process.WaitForExit();
    }

    public void Dispose()
    {
        if (_process != null) Stop();
        Directory.Delete(Dir, true);
    }

    public static int FreePort()
    {
        // Port 0 makes the system choose a free loopback port, which is released for the caller to
        // bind.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}

/// <summary>Card files as the README says to make them: a PNG with the card's JSON in a tEXt chunk.</summary>
internal static class Card
{
    private static readonly byte[] Pixel = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNkYPhfDwAChwGA60e6kgAAAABJRU5ErkJggg==");

    public static byte[] Make(string name, string role = "dealer", object meta = null)
    {
        // The chunk's type leads its data here, since the CRC covers both.
        var data = Encoding.UTF8.GetBytes("tEXtnpccard\0" + JsonConvert.SerializeObject(new { npc = new { name, role }, meta = meta ?? new { creator = "tester" } }));
        var chunk = new byte[data.Length + 8];
        // PNG's length field counts only the data, not the type, so 4 is subtracted. Example: 100
        // bytes after "tEXt" make data 104 bytes, a chunk of 112, and a length field of 100.
        BinaryPrimitives.WriteInt32BigEndian(chunk, data.Length - 4);
        data.CopyTo(chunk, 4);
        BinaryPrimitives.WriteUInt32BigEndian(chunk.AsSpan(chunk.Length - 4), Crc(data));
        // After the 33 bytes of signature and header.
        return Pixel[..33].Concat(chunk).Concat(Pixel[33..]).ToArray();
    }

    private static uint Crc(byte[] bytes)
    {
        var c = uint.MaxValue;
        foreach (var b in bytes)
        {
            c ^= b;
            // 0u - (c & 1) is all ones when the low bit is set and zero otherwise, so the
            // reflected CRC-32 polynomial is XORed in without a branch. The all-ones start and
            // final inversion are what PNG's CRC requires.
            for (var k = 0; k < 8; k++) c = (c >> 1) ^ (0xEDB88320u & (0u - (c & 1)));
        }
        return ~c;
    }
}
