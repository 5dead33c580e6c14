// Stand-in for the Unity engine: the plain part of it that the plugin, the example and the tests
// use. Engine.Frame plays the engine's player loop. Not the engine, and not the plugin's logic.
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public float sqrMagnitude => x * x + y * y + z * z;

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public enum ForceMode { Force, Impulse }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
    }

    public static class Engine
    {
        /// <summary>
        /// Advances both clocks, then runs each phase over a snapshot of the live behaviours.
        /// </summary>
        public static void Frame(float deltaTime)
        {
            Time.time += deltaTime;
            Time.unscaledTime += deltaTime;
            // FixedUpdate runs exactly once per frame here, in step with Update, whereas Unity
            // runs it on its own fixed timestep, zero or more times a frame. This stub also never
            // calls Start or OnEnable, both of which Unity calls.
            foreach (string phase in new[] { "FixedUpdate", "Update", "LateUpdate" })
                foreach (Behaviour behaviour in Behaviour.live.ToArray())
                    if (behaviour != null && behaviour.isActiveAndEnabled) behaviour.Call(phase);
        }
    }

#pragma warning disable CS0660, CS0661
    public class Object
    {
        private static int lastId;
        private int id = ++lastId;
        internal bool destroyed;
        public string name;

        public int GetInstanceID() => id;

        /// <summary>
        /// A destroyed object equals null, as in the engine.
        /// </summary>
        public static bool operator ==(Object a, Object b) =>
            a is null || a.destroyed ? b is null || b.destroyed : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);

        /// <summary>
        /// Copies get no Awake call, keep the original's name, and the instantiateInWorldSpace flag
        /// is ignored. Unity calls Awake on active copies, appends "(Clone)" to the root's name and
        /// uses the flag to place the copy.
        /// </summary>
        public static GameObject Instantiate(GameObject original, Transform parent, bool instantiateInWorldSpace)
        {
            var copies = new Dictionary<Object, Object>();
            GameObject copy = Copy(original, copies);
            // Fields that point into the original hierarchy are pointed at its copy.
            foreach (Component component in copies.Values.OfType<Component>())
                for (System.Type type = component.GetType(); type != null; type = type.BaseType)
                    foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public |
                                 BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (field.GetValue(component) is Object value && copies.TryGetValue(value, out Object to))
                            field.SetValue(component, to);
            copy.transform.SetParent(parent);
            return copy;
        }

        private static GameObject Copy(GameObject original, Dictionary<Object, Object> copies)
        {
            var copy = (GameObject)original.Clone(copies);
            copy.components = original.components.ConvertAll(c => {
                var component = (Component)c.Clone(copies);
                component.gameObject = copy;
                if (component is Behaviour behaviour) Behaviour.live.Add(behaviour);
                return component;
            });
            copy.transform.parent = null;
            copy.transform.children = new List<Transform>();
            foreach (Transform child in original.transform.children)
                Copy(child.gameObject, copies).transform.SetParent(copy.transform);
            return copy;
        }

        private Object Clone(Dictionary<Object, Object> copies)
        {
            var copy = (Object)MemberwiseClone();
            copy.id = ++lastId;
            copies[this] = copy;
            return copy;
        }

        /// <summary>
        /// Immediate here: OnDestroy runs at once and the object equals null from then on.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj == null) return;
            obj.destroyed = true;
            if (obj is GameObject gameObject) {
                foreach (Transform child in gameObject.transform.children.ToArray()) Destroy(child.gameObject);
                gameObject.transform.SetParent(null);
                foreach (Component component in gameObject.components.ToArray()) Destroy(component);
            } else if (obj is Component component) {
                if (!component.gameObject.destroyed) component.gameObject.components.Remove(component);
                if (component is Behaviour behaviour && Behaviour.live.Remove(behaviour)) behaviour.Call("OnDestroy");
            }
        }
    }
#pragma warning restore CS0660, CS0661

    public class GameObject : Object
    {
        internal List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            AddComponent<Transform>();
        }

        public Transform transform => (Transform)components[0];
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy =>
            activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Activating calls no OnEnable here, unlike Unity.
        /// </summary>
        public void SetActive(bool value)
        {
            Behaviour[] below = GetComponentsInChildren<Behaviour>(false);
            activeSelf = value;
            if (!value)
                foreach (Behaviour behaviour in below)
                    if (behaviour.enabled) behaviour.Call("OnDisable");
        }

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this, name = name };
            components.Add(component);
            if (component is Behaviour behaviour) {
                Behaviour.live.Add(behaviour);
                // Awake runs here even when the object is inactive, while Unity waits until the
                // object first becomes active.
                behaviour.Call("Awake");
            }
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return new T[0];
            return components.OfType<T>().Concat(transform.children.SelectMany(
                child => child.gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class Transform : Component
    {
        public Vector3 position;
        internal List<Transform> children = new List<Transform>();

        public Transform parent { get; internal set; }

        public void SetParent(Transform value)
        {
            parent?.children.Remove(this);
            parent = value;
            value?.children.Add(this);
        }

        public int GetSiblingIndex() => parent == null ? 0 : parent.children.IndexOf(this);

        public void SetSiblingIndex(int index)
        {
            if (parent == null) return;
            parent.children.Remove(this);
            parent.children.Insert(index, this);
        }
    }

    public class Behaviour : Component
    {
        internal static readonly List<Behaviour> live = new List<Behaviour>();
        private bool isEnabled = true;

        public bool enabled
        {
            get => isEnabled;
            // Setting true calls no OnEnable here, unlike Unity.
            set {
                if (isActiveAndEnabled && !value) Call("OnDisable");
                isEnabled = value;
            }
        }

        public bool isActiveAndEnabled => isEnabled && gameObject.activeInHierarchy;

        /// <summary>
        /// Calls a message method such as Update by name, private ones included, as the engine does.
        /// </summary>
        internal void Call(string method) =>
            GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?.Invoke(this, BindingFlags.DoNotWrapExceptions, null, null, null);
    }

    public class MonoBehaviour : Behaviour { }

    public class Rigidbody : Component
    {
        public Vector3 velocity;

        /// <summary>
        /// Both the mode and the body's mass are ignored: the force is added to velocity unchanged.
        /// Unity divides by mass and, for ForceMode.Force, also scales by the fixed timestep.
        /// </summary>
        public void AddForce(Vector3 force, ForceMode mode) { velocity += force; }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color;
        public bool raycastTarget = true;
    }

    public class Shadow : MonoBehaviour
    {
        public Color effectColor;
    }
}
