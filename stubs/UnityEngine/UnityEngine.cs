// Stand-in for the Unity engine: the objects, components and messages that the plug-in, the other
// stand-ins and the host call. It renders nothing and runs no frames; the host plays them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal static readonly List<Component> live = new();
        internal bool destroyed;
        // As in Unity, a destroyed object reads as false.
        public static implicit operator bool(Object o) => o is not null && !o.destroyed;
        public static void Destroy(Object o)
        {
            if (!o) return;
            o.destroyed = true;
            if (o is GameObject g) foreach (Component c in g.components.ToArray()) Destroy(c);
            else if (o is Component c) { live.Remove(c); c.gameObject.components.Remove(c); GameObject.Send(c, "OnDestroy"); }
        }
        public static T[] FindObjectsOfType<T>() where T : Object => live.OfType<T>().ToArray();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new();
        private bool active = true;
        public string name;
        public readonly Transform transform = new();
        public GameObject(string name = "GameObject") => this.name = name;
        public bool activeInHierarchy => active && !destroyed;
        public void SetActive(bool value) => active = value;
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        // Creates the component and calls its Awake at once, private or not, as Unity does.
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true)!;
            c.gameObject = this; components.Add(c); live.Add(c);
            Send(c, "Awake");
            return c;
        }
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public void SendMessage(string method) { foreach (Component c in components.ToArray()) Send(c, method); }
        // Calls the most derived declaration of a message method, whatever its access.
        internal static void Send(Component c, string method)
        {
            for (Type t = c.GetType(); t != null; t = t.BaseType)
                if (t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null) is { } m) { m.Invoke(c, null); return; }
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
    }

    public class MonoBehaviour : Component { }

    public sealed class Transform { public Vector3 position; }

    public struct Vector3(float x, float y, float z)
    {
        public float x = x, y = y, z = z;
        public static float Distance(Vector3 a, Vector3 b) => MathF.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y) + (a.z - b.z) * (a.z - b.z));
    }

    public static class Time { public static float unscaledTime; }

    public class Sprite : Object { }
}

namespace UnityEngine.UI
{
    public class Dropdown
    {
        public List<OptionData> options = new();
        public int value;
        public class OptionData(string text) { public string text = text; }
    }
}
