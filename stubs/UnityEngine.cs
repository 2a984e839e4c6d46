// Stand-in for the game engine's scripting API (namespace UnityEngine), which cannot be had here:
// objects and components, the calls the engine makes on a MonoBehaviour (Awake, Start, Update,
// OnDestroy), time and the plain vector types. It renders nothing; FrameRunner runs the frames.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name;
        internal bool destroyed;

        // A destroyed object compares equal to null, as the engine's objects do.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = (object)a == null || a.destroyed;
            bool bNull = (object)b == null || b.destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            var clone = new GameObject(original.name);
            clone.transform.position = position;
            clone.transform.rotation = rotation;
            foreach (Component component in original.components) clone.Attach(component.CopyFor(clone));
            // Awake runs once every component is in place, in the prefab's order.
            foreach (Component component in clone.components.ToArray())
                if (component is MonoBehaviour behaviour) FrameRunner.Awake(behaviour);
            return clone;
        }

        public static void Destroy(Object obj)
        {
            if (obj == null) return;
            if (obj is GameObject go)
            {
                foreach (Component component in go.components.ToArray()) Destroy(component);
                go.destroyed = true;
            }
            else if (obj is Component component)
            {
                if (component is MonoBehaviour behaviour) FrameRunner.Destroyed(behaviour);
                component.destroyed = true;
            }
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        // A prefab holds components that never wake; its instances do.
        internal bool isPrefab;

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
        }

        public Transform transform { get; }

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T();
            Attach(component);
            if (!isPrefab && component is MonoBehaviour behaviour) FrameRunner.Awake(behaviour);
            return component;
        }

        internal void Attach(Component component)
        {
            component.gameObject = this;
            component.name = name;
            components.Add(component);
        }

        public T GetComponent<T>() where T : class
        {
            foreach (Component component in components)
                if (!component.destroyed && component is T found) return found;
            return null;
        }

        // This stand-in has no child objects, so the children are the object itself.
        public T GetComponentInChildren<T>() where T : class => GetComponent<T>();

        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : class
        {
            var found = new List<T>();
            foreach (Component component in components)
                if (!component.destroyed && component is T match) found.Add(match);
            return found.ToArray();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();
        public T GetComponentInParent<T>() where T : class => gameObject.GetComponent<T>();

        internal Component CopyFor(GameObject owner)
        {
            var copy = (Component)MemberwiseClone();
            copy.gameObject = owner;
            return copy;
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public sealed class Transform
    {
        public Vector3 position;
        public Quaternion rotation;
    }

    public sealed class Renderer : Behaviour { }
    public sealed class Collider : Behaviour { }
    public sealed class Light : Behaviour { }
    public sealed class Sprite : Object { }

    public static class Time
    {
        public static float realtimeSinceStartup { get; internal set; }
    }

    /// <summary>
    /// The engine's frame loop: wakes components as they are added, starts them before their first
    /// frame, updates the enabled ones each frame and advances the clock that the game reads too.
    /// </summary>
    public static class FrameRunner
    {
        private static readonly List<MonoBehaviour> Live = new List<MonoBehaviour>();
        private static readonly HashSet<MonoBehaviour> Started = new HashSet<MonoBehaviour>();

        internal static void Awake(MonoBehaviour behaviour)
        {
            Live.Add(behaviour);
            Call(behaviour, "Awake");
        }

        internal static void Destroyed(MonoBehaviour behaviour)
        {
            if (!Live.Remove(behaviour)) return;
            Started.Remove(behaviour);
            Call(behaviour, "OnDestroy");
        }

        public static void RunFrame(float seconds)
        {
            Time.realtimeSinceStartup += seconds;
            foreach (MonoBehaviour behaviour in Live.ToArray())
            {
                if (behaviour.destroyed || !behaviour.enabled) continue;
                if (Started.Add(behaviour)) Call(behaviour, "Start");
                Call(behaviour, "Update");
            }
        }

        /// <summary>Destroys every live object, as the engine does when the program ends.</summary>
        public static void DestroyAll()
        {
            foreach (MonoBehaviour behaviour in Live.ToArray()) Object.Destroy(behaviour.gameObject);
        }

        private static void Call(MonoBehaviour behaviour, string method)
        {
            for (Type type = behaviour.GetType(); type != null && type != typeof(MonoBehaviour); type = type.BaseType)
            {
                MethodInfo info = type.GetMethod(method, BindingFlags.Instance | BindingFlags.Public |
                    BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (info == null) continue;
                // As in the engine, an exception is logged and the other components go on.
                try { info.Invoke(behaviour, null); }
                catch (TargetInvocationException ex) { Console.Error.WriteLine(type.Name + "." + method + ": " + ex.InnerException); }
                return;
            }
        }
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 down => new Vector3(0f, -1f, 0f);
        public static Vector3 right => new Vector3(1f, 0f, 0f);
        public float sqrMagnitude => x * x + y * y + z * z;
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;

        public override string ToString() =>
            string.Format(CultureInfo.InvariantCulture, "({0:0.00}, {1:0.00}, {2:0.00})", x, y, z);
    }

    /// <summary>A rotation kept as its Euler angles in degrees; nothing here composes rotations.</summary>
    public struct Quaternion
    {
        private Vector3 angles;
        public static Quaternion identity => default;
        public Vector3 eulerAngles => angles;
        public static Quaternion Euler(float x, float y, float z) => new Quaternion { angles = new Vector3(x, y, z) };
    }
}
