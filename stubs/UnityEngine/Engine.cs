// Stand-in for Unity's engine (UnityEngine): game objects, components, transforms, the frame loop and the
// value types the mod uses, as a plain object model. It draws nothing.
using System.Collections;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { None = 0, DontSave = 52, HideAndDontSave = 61 }

    public class Object
    {
        public virtual string name { get; set; }
        public HideFlags hideFlags { get; set; }

        // No scene is ever unloaded here, so every object already outlives scene loads.
        public static void DontDestroyOnLoad(Object target) { }

        // Destroys a game object or a behaviour: each behaviour gets its OnDestroy.
        public static void Destroy(Object obj)
        {
            // Only OnDestroy is sent here: the object keeps its components, its children get no
            // message and nothing is removed, whereas Unity destroys the object and its children
            // at the end of the frame.
            var behaviours = obj is GameObject go ? go.GetComponents<MonoBehaviour>() : new[] { (MonoBehaviour)obj };
            foreach (var behaviour in behaviours) Frame.Send(behaviour, "OnDestroy");
        }

        // Deep-copies the original's game object with its components and children. References inside the copy
        // point at the copy, and UnityEvents start empty (Unity copies serialized fields, not runtime listeners).
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            var source = original as GameObject ?? ((Component)(object)original).gameObject;
            var map = new Dictionary<Object, Object>();
            var copy = source.CloneTree(map);
            copy.name = source.name + "(Clone)";
            copy.transform.SetParent(parent, false);
            foreach (var component in map.Values.OfType<Component>())
                for (var type = component.GetType(); type != typeof(Object); type = type.BaseType)
                    foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        var value = field.GetValue(component);
                        if (value is Events.UnityEventBase) field.SetValue(component, Activator.CreateInstance(field.FieldType));
                        else if (value is Object o && map.TryGetValue(o, out var mapped)) field.SetValue(component, mapped);
                    }
            foreach (var behaviour in map.Values.OfType<MonoBehaviour>()) Frame.Activate(behaviour);
            return (T)map[original];
        }
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> components = new List<Component>();

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            var transformType = components.FirstOrDefault(typeof(Transform).IsAssignableFrom) ?? typeof(Transform);
            Attach((Component)Activator.CreateInstance(transformType));
            foreach (var type in components.Where(t => t != transformType)) AddComponent(type);
        }

        public Transform transform => (Transform)components[0];
        public bool activeSelf { get; private set; } = true;

        /// <summary>
        /// Only the flag changes here; Unity also sends OnEnable or OnDisable to the object's
        /// behaviours and runs Awake on first activation.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        // As in Unity, adding a behaviour runs its Awake at once; its Start waits for the next frame.
        public Component AddComponent(Type type)
        {
            var component = Attach((Component)Activator.CreateInstance(type));
            if (component is MonoBehaviour behaviour) Frame.Activate(behaviour);
            return component;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        private Component Attach(Component component)
        {
            component.gameObject = this;
            components.Add(component);
            return component;
        }

        internal GameObject CloneTree(Dictionary<Object, Object> map)
        {
            var copy = new GameObject(name) { hideFlags = hideFlags, activeSelf = activeSelf };
            copy.components.Clear();
            map[this] = copy;
            foreach (var component in components) map[component] = copy.Attach(component.Clone());
            copy.transform.Detach();
            foreach (var child in transform.children) child.gameObject.CloneTree(map).transform.SetParent(copy.transform, false);
            return copy;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public override string name
        {
            get => gameObject.name;
            set => gameObject.name = value;
        }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
        internal Component Clone() => (Component)MemberwiseClone();
    }

    public class Transform : Component
    {
        private Transform parentTransform;
        internal List<Transform> children = new List<Transform>();

        public Vector3 localPosition { get; set; }
        public Vector3 localScale { get; set; } = new Vector3(1f, 1f, 1f);

        public Vector3 position
        {
            // World position is the parent's position plus the local one, ignoring scale and
            // rotation, which Unity applies from every ancestor.
            get => parentTransform == null ? localPosition : parentTransform.position + localPosition;
            set => localPosition = parentTransform == null ? value : value - parentTransform.position;
        }

        public Transform parent
        {
            get => parentTransform;
            set => SetParent(value, true);
        }

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            var world = position;
            parentTransform?.children.Remove(this);
            parentTransform = newParent;
            newParent?.children.Add(this);
            if (worldPositionStays) position = world;
        }

        internal void Detach()
        {
            parentTransform = null;
            children = new List<Transform>();
        }

        public Transform Find(string path)
        {
            var found = this;
            foreach (var part in path.Split('/'))
                if ((found = found.children.FirstOrDefault(c => c.name == part)) == null) return null;
            return found;
        }

        public int GetSiblingIndex() => parentTransform?.children.IndexOf(this) ?? 0;

        public void SetSiblingIndex(int index)
        {
            var siblings = parentTransform.children;
            siblings.Remove(this);
            siblings.Insert(Math.Min(index, siblings.Count), this);
        }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 sizeDelta { get; set; }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// A plain flag here: Unity sends OnEnable or OnDisable when it changes and stops Update on
        /// a disabled behaviour.
        /// </summary>
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        // Runs the routine up to its first yield now; the frame loop resumes it once a frame.
        public void StartCoroutine(IEnumerator routine)
        {
            // Whatever the routine yields is ignored and it resumes on the next Frame.Step,
            // whereas Unity waits on a yielded WaitForSeconds or nested routine; no Coroutine
            // handle is returned.
            if (routine.MoveNext()) Frame.Coroutines.Add(routine);
        }
    }

    // The host's frame loop, reduced to what the mod needs: Start before a behaviour's first frame,
    // then coroutines resumed after each yield.
    public static class Frame
    {
        private static readonly List<MonoBehaviour> Starting = new List<MonoBehaviour>();
        internal static readonly List<IEnumerator> Coroutines = new List<IEnumerator>();

        internal static void Activate(MonoBehaviour behaviour)
        {
            Send(behaviour, "Awake");
            Starting.Add(behaviour);
        }

        public static void Step()
        {
            var resumed = Coroutines.ToList();
            var starting = Starting.ToList();
            Starting.Clear();
            foreach (var behaviour in starting) Send(behaviour, "Start");
            foreach (var routine in resumed)
                if (!routine.MoveNext()) Coroutines.Remove(routine);
        }

        internal static void Send(MonoBehaviour behaviour, string message) =>
            behaviour.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes)?.Invoke(behaviour, null);
    }

    public record struct Vector2(float x, float y);

    public record struct Vector3(float x, float y, float z)
    {
        public Vector3(float x, float y) : this(x, y, 0f) { }
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
    }

    public record struct Color(float r, float g, float b, float a)
    {
        public static Color white => new Color(1f, 1f, 1f, 1f);
        public static Color yellow => new Color(1f, 0.92156863f, 0.015686275f, 1f);
    }

    public record struct Rect(float x, float y, float width, float height);

    public static class Mathf
    {
        public static int Max(int a, int b) => Math.Max(a, b);
        public static int RoundToInt(float f) => (int)Math.Round(f);
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine($"[Info   :Unity Log] {message}");
        public static void LogWarning(object message) => Console.WriteLine($"[Warning:Unity Log] {message}");
        public static void LogError(object message) => Console.WriteLine($"[Error  :Unity Log] {message}");
    }

    public sealed class Sprite : Object
    {
        public Sprite(string name, Rect rect, float pixelsPerUnit = 100f)
        {
            this.name = name;
            this.rect = rect;
            this.pixelsPerUnit = pixelsPerUnit;
        }

        public Rect rect { get; }
        public float pixelsPerUnit { get; }
    }

    public sealed class SpriteRenderer : Behaviour
    {
        public Sprite sprite { get; set; }
    }

    public enum ParticleSystemStopAction { None, Disable, Destroy, Callback }

    // Holds the settings the mod writes through its modules; it simulates no particles.
    public sealed class ParticleSystem : Component
    {
        private bool playOnAwake = true, emissionEnabled = true;
        private ParticleSystemStopAction stopAction;

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);

        public struct MainModule
        {
            private readonly ParticleSystem system;
            internal MainModule(ParticleSystem system) => this.system = system;
            public bool playOnAwake { get => system.playOnAwake; set => system.playOnAwake = value; }
            public ParticleSystemStopAction stopAction { get => system.stopAction; set => system.stopAction = value; }
        }

        public struct EmissionModule
        {
            private readonly ParticleSystem system;
            internal EmissionModule(ParticleSystem system) => this.system = system;
            public bool enabled { get => system.emissionEnabled; set => system.emissionEnabled = value; }
        }
    }
}
