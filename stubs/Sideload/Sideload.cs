// Stand-in for Sideload's API, the runtime that runs app pages: there is no page bundle to run
// here, so it prints every event, image and notification that a page would get, and hands each
// page call that the launcher reads to the handler registered under that name.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Sideload.Api
{
    /// <summary>What the phone app and the menu surface share: calls in, events and pictures out.</summary>
    public abstract class PageHandle
    {
        private readonly Dictionary<string, Func<string, string>> _calls = new Dictionary<string, Func<string, string>>(StringComparer.Ordinal);
        private readonly string _where;

        internal PageHandle(string where) { _where = where; }

        public void OnCall(string name, Func<string, string> handler) => _calls[name] = handler;

        public void Emit(string name, string json) => Console.WriteLine($"{_where} event {name} {json}");

        public void Image(string name, byte[] png) => Console.WriteLine($"{_where} image {name} ({png.Length} bytes)");

        internal bool TryCall(string name, string arg, out string answer)
        {
            answer = _calls.TryGetValue(name, out var handler) ? handler(arg) : null;
            return answer != null;
        }
    }

    public sealed class AppHandle : PageHandle
    {
        internal AppHandle() : base("phone") { }

        public void Orientation(params string[] allowed) { }

        public void Notify(string title, string text, float seconds) => Console.WriteLine($"phone notify {title}: {text}");
    }

    public sealed class SurfaceHandle : PageHandle
    {
        internal SurfaceHandle() : base("menu") { }
    }

    public static class Apps
    {
        internal static readonly List<AppHandle> Registered = new List<AppHandle>();

        public static bool Available => true;

        public static AppHandle Register(string id, string bundle, string title, string label, byte[] icon)
        {
            var app = new AppHandle();
            Registered.Add(app);
            Console.WriteLine($"[Sideload] phone app '{title}' ({id}) registered.");
            return app;
        }
    }

    public static class Surfaces
    {
        internal static readonly Dictionary<string, SurfaceHandle> Mounted = new Dictionary<string, SurfaceHandle>(StringComparer.Ordinal);

        public static bool Available => true;

        // Not inlined, so that the calling assembly is the mod that asks.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static SurfaceHandle Mount(RectTransform parent, string id, string bundle, float width, object options)
        {
            var handle = new SurfaceHandle();
            // The page comes from the bundle embedded in the mod that mounts it.
            var asm = Assembly.GetCallingAssembly();
            if (parent == null || !asm.GetManifestResourceNames().Any(n => n.StartsWith(bundle + ".", StringComparison.Ordinal)))
            {
                Console.WriteLine($"[Sideload] {id}: bundle {bundle} is not in {asm.GetName().Name} - not mounted.");
                return handle;
            }
            Mounted[id] = handle;
            Console.WriteLine($"[Sideload] menu surface {id} mounted.");
            return handle;
        }

        public static bool IsMounted(string id) => Mounted.ContainsKey(id);

        public static void Unmount(string id)
        {
            if (Mounted.Remove(id)) Console.WriteLine($"[Sideload] menu surface {id} unmounted.");
        }
    }

    /// <summary>A tap on a page, as the launcher plays it: the call goes to whichever page of that kind answers it.</summary>
    public static class Page
    {
        public static string Call(string where, string name, string arg)
        {
            IEnumerable<PageHandle> pages = where == "phone" ? Apps.Registered : Surfaces.Mounted.Values;
            foreach (var page in pages.ToList())
                if (page.TryCall(name, arg, out var answer)) return answer;
            return $"no {where} page answers {name}";
        }
    }
}
