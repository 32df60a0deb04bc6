// Stand-in for the game and MelonLoader together, as a console program: it loads the melons in a
// game folder's Mods/, initialises them, loads the "Menu" scene and runs OnUpdate every frame.
// The player's taps are lines on standard input:
//   phone <call> [json]   a call from the phone app's page      menu <call> [json]   from the menu page
//   esc                   Escape down for one frame            scene <name>         load a scene
// Each answer is printed as "<where> <call> => <json>". The game ends with the input.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using MelonLoader.Utils;
using UnityEngine;

namespace MelonLoader
{
    internal static class Launcher
    {
        private static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.WriteLine("usage: dotnet MelonLoader.dll <game folder>");
                return 2;
            }
            MelonEnvironment.GameRootDirectory = Path.GetFullPath(args[0]);
            MelonEnvironment.ModsDirectory = Directory.CreateDirectory(Path.Combine(MelonEnvironment.GameRootDirectory, "Mods")).FullName;
            MelonEnvironment.UserDataDirectory = Directory.CreateDirectory(Path.Combine(MelonEnvironment.GameRootDirectory, "UserData")).FullName;

            foreach (var dll in Directory.GetFiles(MelonEnvironment.ModsDirectory, "*.dll").OrderBy(f => f, StringComparer.Ordinal))
            {
                try
                {
                    var info = Assembly.LoadFrom(dll).GetCustomAttribute<MelonInfoAttribute>();
                    // A library that the mods use, not a melon.
                    if (info == null) continue;
                    var melon = (MelonBase)Activator.CreateInstance(info.SystemType);
                    melon.Info = info;
                    melon.LoggerInstance = new MelonLogger.Instance(info.Name);
                    MelonBase.Melons.Add(melon);
                    Console.WriteLine($"[MelonLoader] {info.Name} v{info.Version} by {info.Author} loaded.");
                }
                catch (Exception e)
                {
                    Console.WriteLine($"[MelonLoader] [ERROR] {Path.GetFileName(dll)} could not be loaded: {e.Message}");
                }
            }
            foreach (var melon in MelonBase.Melons) melon.OnInitializeMelon();
            LoadScene("Menu");

            // Read on its own thread, so frames go on while the player thinks.
            var lines = new BlockingCollection<string>();
            new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null) lines.Add(line);
                lines.CompleteAdding();
            }) { IsBackground = true }.Start();

            // One frame: every line that has come in (a game handles all of a frame's input in that
            // frame), then every melon's OnUpdate.
            while (!lines.IsCompleted)
            {
                while (lines.TryTake(out var line)) Play(line.Trim());
                foreach (var melon in MelonBase.Melons) melon.OnUpdate();
                Input.EndFrame();
                Thread.Sleep(10);
            }
            return 0;
        }

        private static void Play(string line)
        {
            var parts = line.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) return;
            if (parts[0] == "esc") Input.Press(KeyCode.Escape);
            else if (parts[0] == "scene" && parts.Length > 1) LoadScene(parts[1]);
            else if ((parts[0] == "phone" || parts[0] == "menu") && parts.Length > 1)
                Console.WriteLine($"{parts[0]} {parts[1]} => {Sideload.Api.Page.Call(parts[0], parts[1], parts.Length > 2 ? parts[2] : "")}");
            else Console.WriteLine($"[launcher] '{line}' is not phone|menu <call> [json], esc or scene <name>.");
        }

        private static void LoadScene(string name)
        {
            Console.WriteLine($"[launcher] scene {name} loaded.");
            var index = name == "Menu" ? 0 : 1;
            foreach (var melon in MelonBase.Melons) melon.OnSceneWasLoaded(index, name);
            foreach (var melon in MelonBase.Melons) melon.OnSceneWasInitialized(index, name);
        }
    }
}
