// Stand-in for Unity's object model: objects, game objects and components, with Awake, Start, FixedUpdate and OnDestroy sent by name as Unity does.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        // Every object that is alive, in the order it was made.
        internal static readonly List<Object> live = new List<Object>();
        internal bool destroyed;
        public string name;

        public Object() => live.Add(this);

        public static implicit operator bool(Object o) => o != null && !o.destroyed;

        public static void Destroy(Object o)
        {
            if (!o) return;
            // Destruction is immediate in this stub: the object is flagged, removed from the live
            // list and stripped of its components at once, unlike Unity, which delays the actual
            // destruction until the end of the current frame.
            o.destroyed = true;
            live.Remove(o);
            if (o is GameObject go)
                foreach (var c in go.components.ToArray()) Destroy(c);
            else if (o is Component c)
            {
                Message.Send(c, "OnDestroy");
                c.gameObject.components.Remove(c);
            }
        }

        public override string ToString() => name;
    }

    internal static class Message
    {
        // Unity calls the most derived method of that name, whatever its access.
        public static void Send(object target, string name)
        {
            for (var t = target.GetType(); t != null && t != typeof(Object); t = t.BaseType)
            {
                var m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null)
                {
                    try { m.Invoke(target, null); }
                    catch (TargetInvocationException e) { throw e.InnerException; }
                    return;
                }
            }
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name = "GameObject")
        {
            this.name = name;
            AddComponent<Transform>();
        }

        public Transform transform => GetComponent<Transform>();

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            c.name = name;
            components.Add(c);
            Message.Send(c, "Awake");
            // Start runs at once inside AddComponent here, unlike Unity, which calls it later,
            // before the component's first frame update.
            Message.Send(c, "Start");
            return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

        public Component GetComponent(Type type) => components.FirstOrDefault(c => c && type.IsInstanceOfType(c));

        public T[] GetComponents<T>() => components.Where(c => c).OfType<T>().ToArray();

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
    }

    public class Transform : Component
    {
        public Vector3 position;
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// No Awake is sent here, unlike Unity, whose CreateInstance calls Awake on the new object.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.live.OfType<T>().ToArray();
    }

    public static class Time
    {
        public static float time;
        public static float fixedTime;
        public static float fixedDeltaTime = 0.02f;
        private static long ticks;

        // Stand-in only: steps both clocks in fixed steps, calling FixedUpdate on every live, enabled behaviour each step.
        public static void Step(float seconds)
        {
            for (int n = Mathf.RoundToInt(seconds / fixedDeltaTime); n > 0; n--)
            {
                ticks++;
                time = fixedTime = ticks * fixedDeltaTime;
                foreach (var b in Object.live.OfType<Behaviour>().ToArray())
                    if (b && b.enabled) Message.Send(b, "FixedUpdate");
            }
        }
    }

    public static class Random
    {
        private static System.Random rng = new System.Random();
        public static void InitState(int seed) => rng = new System.Random(seed);
        public static float value => (float)rng.NextDouble();
    }
}
