// Stand-in for the Unity engine (UnityEngine and UnityEngine.UI): only the members that the mods
// call, plain. Nothing is drawn; the launcher in stubs/MelonLoader plays the keyboard.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Object
    {
        public static void DontDestroyOnLoad(Object target) { }

        public static void Destroy(Object obj) { }
    }

    public class GameObject : Object
    {
        private readonly List<Component> Components = new List<Component>();
        public string name;

        public GameObject(string name) { this.name = name; }

        public T AddComponent<T>() where T : Component, new()
        {
            // As in the engine, a canvas gives its object a RectTransform.
            if (typeof(T) == typeof(Canvas) && GetComponent<RectTransform>() == null) AddComponent<RectTransform>();
            var c = new T { gameObject = this };
            Components.Add(c);
            return c;
        }

        public T GetComponent<T>() where T : Component => Components.OfType<T>().FirstOrDefault();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
    }

    public class Transform : Component { }

    public class RectTransform : Transform { }

    public class Behaviour : Component { }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public int sortingOrder;
    }

    public static class Application
    {
        // No browser here: the address is printed where the player sees it.
        public static void OpenURL(string url) => Console.WriteLine("[unity] open url " + url);
    }

    public static class GUIUtility
    {
        private static string _copyBuffer = "";

        // No system clipboard here: what lands in it is printed as well.
        public static string systemCopyBuffer
        {
            get => _copyBuffer;
            set { _copyBuffer = value; Console.WriteLine("[unity] clipboard: " + value); }
        }
    }

    public enum KeyCode { Escape = 27 }

    public static class Input
    {
        private static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();

        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);

        // There is no mouse here.
        public static bool GetMouseButtonDown(int button) => false;

        /// <summary>The launcher's keyboard: the key is down for the frame that follows.</summary>
        public static void Press(KeyCode key) => Down.Add(key);

        /// <summary>The launcher ends each frame here, so a key is down for one frame only.</summary>
        public static void EndFrame() => Down.Clear();
    }
}

namespace UnityEngine.UI
{
    public class GraphicRaycaster : Behaviour { }
}
