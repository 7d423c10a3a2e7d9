// Stand-in for the Unity engine (UnityEngine, UnityEngine.UI, UnityEngine.Events): a plain hierarchy of
// game objects and components, cloning, a coroutine runner stepped frame by frame, and the value
// types the mod uses. It renders nothing.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Unity's Object overloads == so a destroyed object equals null; this one does not, so a
    /// destroyed object stays non-null.
    /// </summary>
    public class Object
    {
        private string _name;
        public virtual string name { get => _name; set => _name = value; }

        /// <summary>Clones the object's whole hierarchy; references inside it point at the clones.</summary>
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            // Unlike Unity, clones keep the source's name without "(Clone)", and no Awake or
            // OnEnable runs on them; only OnCloned resets their state.
            GameObject source = original as GameObject ?? ((Component)(Object)original).gameObject;
            var map = new Dictionary<Object, Object>();
            GameObject clone = GameObject.CloneTree(source, map);
            foreach (Component component in map.Values.OfType<Component>())
                component.RemapReferences(map);
            clone.transform.SetParent(parent, false);
            return (T)map[original];
        }

        public static void Destroy(Object obj)
        {
            // Only detaches the object from its parent; Unity would destroy it at the end of the
            // frame, run OnDisable and OnDestroy, and make it compare equal to null.
            GameObject gameObject = obj as GameObject ?? (obj as Component)?.gameObject;
            gameObject?.transform.SetParent(null, false);
        }

        internal Object CloneShallow() => (Object)MemberwiseClone();
    }

    public class Component : Object
    {
        private GameObject _gameObject;
        public GameObject gameObject => _gameObject;
        public Transform transform => _gameObject.transform;
        public override string name { get => _gameObject.name; set => _gameObject.name = value; }

        internal void Attach(GameObject owner) => _gameObject = owner;
        public T GetComponent<T>() => _gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => _gameObject.GetComponentInChildren<T>(includeInactive);
        protected internal virtual void OnCloned() { }

        internal void RemapReferences(Dictionary<Object, Object> map)
        {
            for (Type type = GetType(); type != typeof(Component) && type != null; type = type.BaseType)
            {
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (field.GetValue(this) is Object value && map.TryGetValue(value, out Object clone))
                        field.SetValue(this, clone);
                }
            }
        }

        internal void Run(string message)
        {
            GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)?.Invoke(this, null);
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        /// <summary>
        /// Coroutines are not tied to the object here: deactivating or destroying it does not stop
        /// them, as it would in Unity.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine) => CoroutineRunner.Start(routine);
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> _components = new List<Component>();
        private bool _active = true;

        public Transform transform { get; private set; }
        public GameObject gameObject => this;
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public GameObject(string name, params Type[] components) : this(name, components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform())
        {
            foreach (Type type in components.Where(type => !typeof(Transform).IsAssignableFrom(type)))
                AddComponent(type);
        }

        private GameObject(string name, Transform transform)
        {
            this.name = name;
            this.transform = transform;
            transform.Attach(this);
            _components.Add(transform);
        }

        /// <summary>Runs OnEnable on the object's components when it becomes active.</summary>
        public void SetActive(bool value)
        {
            // Turning an object off runs no OnDisable here, and turning it on runs OnEnable only
            // on its own components, not on its children's as Unity does.
            if (_active == value)
                return;
            _active = value;
            if (value && activeInHierarchy)
                foreach (Component component in _components.ToList())
                    component.Run("OnEnable");
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>Adds the component and runs its Awake, then OnEnable when active, as the engine does.</summary>
        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.Attach(this);
            _components.Add(component);
            // Awake runs even on an inactive object, where Unity waits until the object becomes
            // active; Start never runs here.
            component.Run("Awake");
            if (activeInHierarchy)
                component.Run("OnEnable");
            return component;
        }

        public T GetComponent<T>() => _components.OfType<T>().FirstOrDefault();

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            if (!includeInactive && !activeInHierarchy)
                return Array.Empty<T>();
            return _components.OfType<T>()
                .Concat(transform.Children.SelectMany(child => child.gameObject.GetComponentsInChildren<T>(includeInactive)))
                .ToArray();
        }

        internal static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map)
        {
            var transform = (Transform)source.transform.CloneShallow();
            transform.OnCloned();
            var clone = new GameObject(source.name, transform) { _active = source._active };
            map[source] = clone;
            map[source.transform] = transform;
            foreach (Component component in source._components.Where(component => component != source.transform))
            {
                var copy = (Component)component.CloneShallow();
                copy.Attach(clone);
                copy.OnCloned();
                clone._components.Add(copy);
                map[component] = copy;
            }
            foreach (Transform child in source.transform.Children.ToList())
                CloneTree(child.gameObject, map).transform.SetParent(transform, false);
            return clone;
        }
    }

    public class Transform : Component, IEnumerable
    {
        private List<Transform> _children = new List<Transform>();
        public Transform parent { get; private set; }
        public Vector3 localScale { get; set; } = Vector3.one;
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        internal IReadOnlyList<Transform> Children => _children;

        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            // worldPositionStays is ignored, so local position and scale never change, while Unity
            // with true adjusts them to keep the world placement.
            parent?._children.Remove(this);
            parent = newParent;
            newParent?._children.Add(this);
        }

        /// <summary>
        /// Only direct children match the name; Unity's Find also follows paths such as "a/b".
        /// </summary>
        public Transform Find(string childName) => _children.FirstOrDefault(child => child.name == childName);
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        public void SetSiblingIndex(int index)
        {
            // Root objects keep their place here; Unity would reorder them in the scene.
            if (parent == null)
                return;
            parent._children.Remove(this);
            parent._children.Insert(Math.Min(Math.Max(0, index), parent._children.Count), this);
        }

        public IEnumerator GetEnumerator() => _children.ToList().GetEnumerator();

        protected internal override void OnCloned()
        {
            _children = new List<Transform>();
            parent = null;
        }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 offsetMin { get; set; }
        public Vector2 offsetMax { get; set; }
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; }
        /// <summary>
        /// Only sizeDelta and pivot count; Unity also uses the anchors and the parent's size, so
        /// stretched anchors give a different rect.
        /// </summary>
        public Rect rect => new Rect(-pivot.x * sizeDelta.x, -pivot.y * sizeDelta.y, sizeDelta.x, sizeDelta.y);
    }

    public sealed class Coroutine
    {
        internal readonly Stack<IEnumerator> Frames = new Stack<IEnumerator>();
    }

    /// <summary>
    /// Stand-in for the engine's coroutine scheduler: each Step is one frame. A yielded IEnumerator
    /// runs nested at once; any other yielded value (null, WaitForSeconds) waits for the next frame.
    /// </summary>
    public static class CoroutineRunner
    {
        private static readonly List<Coroutine> Running = new List<Coroutine>();
        public static int Count => Running.Count;

        public static Coroutine Start(IEnumerator routine)
        {
            var coroutine = new Coroutine();
            coroutine.Frames.Push(routine);
            Running.Add(coroutine);
            Advance(coroutine);
            return coroutine;
        }

        public static void Step()
        {
            foreach (Coroutine coroutine in Running.ToList())
                Advance(coroutine);
        }

        /// <summary>Steps until no coroutine runs or the frame limit is reached; returns the frames used.</summary>
        public static int RunAll(int maximumFrames = 10000)
        {
            int frames = 0;
            while (Running.Count > 0 && frames++ < maximumFrames)
                Step();
            return frames;
        }

        /// <summary>Ends every coroutine, disposing its iterators so their finally blocks run.</summary>
        public static void StopAll()
        {
            foreach (IEnumerator frame in Running.SelectMany(coroutine => coroutine.Frames))
                (frame as IDisposable)?.Dispose();
            Running.Clear();
        }

        private static void Advance(Coroutine coroutine)
        {
            while (coroutine.Frames.Count > 0)
            {
                IEnumerator top = coroutine.Frames.Peek();
                if (!top.MoveNext())
                {
                    coroutine.Frames.Pop();
                    continue;
                }
                if (top.Current is IEnumerator nested)
                {
                    coroutine.Frames.Push(nested);
                    continue;
                }
                return;
            }
            Running.Remove(coroutine);
        }
    }

    public class WaitForSeconds
    {
        public float Seconds { get; }
        public WaitForSeconds(float seconds) => Seconds = seconds;
    }

    public static class Application
    {
        /// <summary>Where the game keeps its saves; a test may point it at a temporary folder.</summary>
        public static string persistentDataPath { get; set; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "CursedWordsHost");
    }

    public static class Canvas
    {
        /// <summary>
        /// Does nothing; Unity brings pending canvas updates up to date.
        /// </summary>
        public static void ForceUpdateCanvases() { }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture, name = texture?.name };
    }

    public class Texture2D : Object
    {
        public int width { get; private set; }
        public int height { get; private set; }
        public Texture2D(int width, int height) { this.width = width; this.height = height; }

        /// <summary>Reads the size from a PNG header; false for anything that is not a PNG.</summary>
        public bool LoadImage(byte[] data)
        {
            // Unity also loads JPG and decodes the pixels; here only a PNG header's width and
            // height are read.
            if (data == null || data.Length < 24 || data[1] != 'P' || data[2] != 'N' || data[3] != 'G')
                return false;
            width = (data[16] << 24) | (data[17] << 16) | (data[18] << 8) | data[19];
            height = (data[20] << 24) | (data[21] << 16) | (data[22] << 8) | data[23];
            return true;
        }
    }

    public class Animator : Behaviour { }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0f, 0f);
        public static Vector2 one => new Vector2(1f, 1f);
    }

    public struct Vector2Int : IEquatable<Vector2Int>
    {
        public int x, y;
        public Vector2Int(int x, int y) { this.x = x; this.y = y; }
        public bool Equals(Vector2Int other) => x == other.x && y == other.y;
        public override bool Equals(object obj) => obj is Vector2Int other && Equals(other);
        public override int GetHashCode() => (x * 397) ^ y;
        public static bool operator ==(Vector2Int a, Vector2Int b) => a.Equals(b);
        public static bool operator !=(Vector2Int a, Vector2Int b) => !a.Equals(b);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public override string ToString() => $"({x}, {y}, {z})";
    }

    public struct Quaternion
    {
        public static Quaternion identity => default;
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1f, 1f, 1f, 1f);
    }

    public struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static implicit operator Color(Color32 c) => new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Clamp(int value, int min, int max) => Math.Min(Math.Max(value, min), max);
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
    }

    public static class Random
    {
        private static readonly System.Random _random = new System.Random();
        public static int Range(int minInclusive, int maxExclusive) => maxExclusive <= minInclusive ? minInclusive : _random.Next(minInclusive, maxExclusive);
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        private readonly List<UnityAction> _listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) => _listeners.Add(call);
        public void Invoke() { foreach (UnityAction listener in _listeners.ToList()) listener(); }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
    }

    public class Image : Graphic
    {
        public Sprite sprite { get; set; }
        public bool preserveAspect { get; set; }
    }

    public class Selectable : MonoBehaviour
    {
        public bool interactable { get; set; } = true;
        public Graphic targetGraphic { get; set; }
    }

    /// <summary>A click only reaches the listeners while the button is interactable.</summary>
    public class Button : Selectable
    {
        public class ButtonClickedEvent : Events.UnityEvent { }
        public ButtonClickedEvent onClick { get; private set; } = new ButtonClickedEvent();

        public void Press()
        {
            if (interactable)
                onClick.Invoke();
        }

        protected internal override void OnCloned() => onClick = new ButtonClickedEvent();
    }

    public static class LayoutRebuilder
    {
        /// <summary>
        /// Does nothing, so layout never changes any size; Unity recalculates the layout at once.
        /// </summary>
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot) { }
    }
}
