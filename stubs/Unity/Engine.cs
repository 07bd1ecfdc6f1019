// Stand-in for the Unity engine's core: objects, game objects, components, the frame loop
// (Awake, Start, Update, coroutines, Destroy at the end of the frame) and Instantiate.
// Unity can't be had here; the host drives this loop through Engine.Play/Step/Quit.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    public class Object
    {
        public string name;
        internal bool destroyed;

        // Как в Unity: уничтоженный объект равен null
        public static implicit operator bool(Object o) => !(o is null) && !o.destroyed;
        /// <summary>
        /// Two distinct destroyed objects compare equal in this stub, unlike Unity, which compares
        /// them by instance ID and finds them unequal.
        /// </summary>
        public static bool operator ==(Object a, Object b) => a is null || a.destroyed ? b is null || b.destroyed : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);

        public static void Destroy(Object obj, float t = 0f) => Engine.Destroy(obj, t);

        /// <summary>
        /// Only a GameObject can be cloned here: any other original becomes null and the copy fails
        /// with an exception. Unity instead clones the component's whole game object and returns
        /// the matching component.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent) where T : Object
            => (T)(Object)Engine.Instantiate(original as GameObject, parent);

        /// <summary>
        /// sortMode is ignored in this stub; Unity sorts by instance ID when InstanceID is given.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
            => Engine.objects.Where(g => findObjectsInactive == FindObjectsInactive.Include || g.activeInHierarchy)
                .SelectMany(g => g.components.OfType<T>()).ToArray();
    }

    public enum FindObjectsInactive { Exclude, Include }
    public enum FindObjectsSortMode { None, InstanceID }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal readonly bool inScene;
        bool active = true;

        public Transform transform { get; }
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public GameObject(string name = "GameObject", params Type[] components)
        {
            this.name = name;
            inScene = !Engine.makingPrefabs;
            transform = (Transform)Add(components.Contains(typeof(RectTransform)) ? typeof(RectTransform) : typeof(Transform));
            if (inScene) Engine.objects.Add(this);
            foreach (Type type in components.Where(t => !typeof(Transform).IsAssignableFrom(t))) AddComponent(type);
        }

        /// <summary>
        /// No OnEnable or OnDisable message is ever sent in this stub, whether on activation or on
        /// changes to enabled, unlike Unity; activation only wakes components that have not yet
        /// been awoken.
        /// </summary>
        public void SetActive(bool value)
        {
            if (active == value) return;
            active = value;
            if (value) Engine.AwakeTree(this);
            else foreach (MonoBehaviour behaviour in GetComponentsInChildren<MonoBehaviour>(true)) behaviour.StopAllCoroutines();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            Component component = Add(type);
            if (Engine.playing && inScene && activeInHierarchy) Engine.Awake(component);
            return component;
        }

        internal Component Add(Type type)
        {
            var component = (Component)Activator.CreateInstance(type);
            component.gameObject = this;
            component.name = name;
            components.Add(component);
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>().FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
            => Tree(includeInactive).SelectMany(g => g.components.OfType<T>()).ToArray();

        internal IEnumerable<GameObject> Tree(bool includeInactive = true)
        {
            if (!includeInactive && !active) yield break;
            yield return this;
            foreach (Transform child in transform.children.ToList())
                foreach (GameObject g in child.gameObject.Tree(includeInactive)) yield return g;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        [SerializeField] bool m_Enabled = true;
        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started;
        internal readonly List<Coroutine> coroutines = new List<Coroutine>();

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine { routine = routine };
            coroutines.Add(coroutine);
            Engine.Resume(this, coroutine);
            return coroutine;
        }

        public void StopAllCoroutines() => coroutines.Clear();
    }

    public class Transform : Component
    {
        internal Transform parentTransform;
        internal readonly List<Transform> children = new List<Transform>();
        [SerializeField] Vector3 m_Position;

        /// <summary>
        /// position is stored as given and ignores parents, unlike Unity, where it is the world
        /// position combined through the parent chain.
        /// </summary>
        public Vector3 position { get => m_Position; set => m_Position = value; }
        public Transform parent { get => parentTransform; set => SetParent(value); }

        public void SetParent(Transform newParent)
        {
            parentTransform?.children.Remove(this);
            parentTransform = newParent;
            newParent?.children.Add(this);
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 sizeDelta = new Vector2(100, 100);
        /// <summary>
        /// rect always starts at 0,0 in this stub, whereas Unity offsets it by the pivot, giving
        /// -50,-50 for the default centred 100 by 100 rectangle.
        /// </summary>
        public Rect rect => new Rect(0, 0, sizeDelta.x, sizeDelta.y);
    }

    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal IEnumerator routine;
        internal int frame;
        internal float until;
        internal Func<bool> condition;
        internal Coroutine inner;
        internal bool done;
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) => this.seconds = seconds;
    }

    public sealed class WaitUntil
    {
        internal readonly Func<bool> predicate;
        public WaitUntil(Func<bool> predicate) => this.predicate = predicate;
    }

    // Ведёт сцену: Play после постройки сцены, Step каждый кадр, Quit в конце
    public static class Engine
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static bool playing;
        public static bool makingPrefabs;
        static readonly List<(Object obj, float time)> doomed = new List<(Object, float)>();
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        static readonly MainThreadContext context = new MainThreadContext();

        public static void Play()
        {
            SynchronizationContext.SetSynchronizationContext(context);
            playing = true;
            foreach (GameObject g in objects.Where(o => o.transform.parent == null).ToList()) AwakeTree(g);
        }

        public static void Step(float deltaTime)
        {
            SynchronizationContext.SetSynchronizationContext(context);
            Time.Advance(deltaTime);
            context.Run();
            foreach (MonoBehaviour b in Running())
            {
                if (b.started) continue;
                b.started = true;
                if (Send(b, "Start") is IEnumerator routine) b.StartCoroutine(routine);
            }
            foreach (MonoBehaviour b in Running()) if (b.started) Send(b, "Update");
            foreach (MonoBehaviour b in Running())
                foreach (Coroutine c in b.coroutines.ToList())
                    if (b.coroutines.Contains(c) && c.frame < Time.frameCount && Time.time >= c.until
                        && (c.condition == null || c.condition()) && (c.inner == null || c.inner.done))
                        Resume(b, c);
            FMODUnity.RuntimeManager.Tick(deltaTime);
            foreach (var d in doomed.Where(d => d.time <= Time.time).ToList())
            {
                doomed.Remove(d);
                DestroyNow(d.obj);
            }
        }

        public static void Quit()
        {
            foreach (MonoBehaviour b in Running().ToList()) Send(b, "OnApplicationQuit");
            foreach (GameObject g in objects.Where(o => o.transform.parent == null).ToList()) DestroyNow(g);
            doomed.Clear();
            playing = false;
            FMODUnity.RuntimeManager.Reset();
        }

        static List<MonoBehaviour> Running() => objects.Where(g => g.activeInHierarchy)
            .SelectMany(g => g.components.OfType<MonoBehaviour>()).Where(b => b.enabled && b.awoken && !b.destroyed).ToList();

        internal static void Try(Action action)
        {
            try { action(); }
            catch (Exception e) { Debug.LogException(e is TargetInvocationException t ? t.InnerException : e); }
        }

        static object Send(MonoBehaviour b, string message)
        {
            var key = (b.GetType(), message);
            if (!messages.TryGetValue(key, out MethodInfo method))
            {
                for (Type t = b.GetType(); method == null && t != typeof(MonoBehaviour); t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, Type.EmptyTypes);
                messages[key] = method;
            }
            object result = null;
            if (method != null) Try(() => result = method.Invoke(b, null));
            return result;
        }

        internal static void Awake(Component component)
        {
            if (component is MonoBehaviour b && !b.awoken)
            {
                b.awoken = true;
                Send(b, "Awake");
            }
        }

        internal static void AwakeTree(GameObject root)
        {
            if (!playing || !root.inScene || !root.activeInHierarchy) return;
            foreach (GameObject g in root.Tree(false).ToList())
                foreach (Component c in g.components.ToList()) Awake(c);
        }

        internal static void Resume(MonoBehaviour owner, Coroutine c)
        {
            c.frame = Time.frameCount;
            c.until = 0;
            c.condition = null;
            c.inner = null;
            bool more = false;
            Try(() => more = c.routine.MoveNext());
            if (!more || !owner.coroutines.Contains(c))
            {
                c.done = true;
                owner.coroutines.Remove(c);
                return;
            }
            switch (c.routine.Current)
            {
                case WaitForSeconds w: c.until = Time.time + w.seconds; break;
                case WaitUntil w: c.condition = w.predicate; break;
                case Coroutine inner: c.inner = inner; break;
            }
        }

        internal static void Destroy(Object obj, float t)
        {
            if (!(obj is null)) doomed.Add((obj, t > 0 ? Time.time + t : float.MinValue));
        }

        static void DestroyNow(Object obj)
        {
            if (obj.destroyed) return;
            if (obj is GameObject root)
            {
                foreach (GameObject g in root.Tree().ToList())
                {
                    foreach (Component c in g.components.ToList()) DestroyNow(c);
                    g.destroyed = true;
                    objects.Remove(g);
                }
                root.transform.SetParent(null);
            }
            else if (obj is Component c)
            {
                if (c is MonoBehaviour b)
                {
                    b.coroutines.Clear();
                    if (b.awoken) Send(b, "OnDestroy");
                }
                c.destroyed = true;
                // Destroying a Transform removes it here, while Unity refuses to destroy a
                // Transform component.
                c.gameObject.components.Remove(c);
            }
        }

        // Копия префаба: вся иерархия с компонентами, ссылки внутри копии указывают на копию
        internal static GameObject Instantiate(GameObject original, Transform parent)
        {
            var map = new Dictionary<Object, Object>();
            GameObject copy = Copy(original, parent, map);
            foreach (var pair in map.Where(p => p.Key is Component).ToList()) CopyFields(pair.Key, pair.Value, map);
            AwakeTree(copy);
            return copy;
        }

        static GameObject Copy(GameObject source, Transform parent, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(source.name, source.transform is RectTransform ? new[] { typeof(RectTransform) } : Type.EmptyTypes);
            copy.SetActive(source.activeSelf);
            map[source] = copy;
            map[source.transform] = copy.transform;
            foreach (Component c in source.components.Where(c => !(c is Transform))) map[c] = copy.Add(c.GetType());
            copy.transform.SetParent(parent);
            foreach (Transform child in source.transform.children) Copy(child.gameObject, copy.transform, map);
            return copy;
        }

        // Копируются поля, которые сериализует Unity: public или [SerializeField], кроме [NonSerialized]
        static object CopyFields(object source, object target, Dictionary<Object, Object> map)
        {
            for (Type t = source.GetType(); t != null && t != typeof(Component) && t != typeof(object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if ((f.IsPublic || f.IsDefined(typeof(SerializeField))) && !f.IsNotSerialized && !f.IsInitOnly)
                        f.SetValue(target, Remap(f.GetValue(source), map));
            return target;
        }

        static object Remap(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out Object mapped) ? mapped : o;
                case string _: return value;
                case Array array:
                    var newArray = (Array)array.Clone();
                    for (int i = 0; i < array.Length; i++) newArray.SetValue(Remap(array.GetValue(i), map), i);
                    return newArray;
                case IList list when value.GetType().IsGenericType:
                    var newList = (IList)Activator.CreateInstance(value.GetType());
                    foreach (object item in list) newList.Add(Remap(item, map));
                    return newList;
            }
            Type type = value.GetType();
            // Instances of [Serializable] classes outside the core library are deep-copied, but
            // other class values, such as dictionaries, are shared with the original. Unity does
            // not serialize them, so its clone keeps its own initial value.
            return type.IsClass && type.IsSerializable && type.Assembly != typeof(object).Assembly
                ? CopyFields(value, Activator.CreateInstance(type), map) : value;
        }

        // Продолжения async-методов выполняются в главном потоке, как в Unity
        sealed class MainThreadContext : SynchronizationContext
        {
            readonly ConcurrentQueue<(SendOrPostCallback, object)> queue = new ConcurrentQueue<(SendOrPostCallback, object)>();
            public override void Post(SendOrPostCallback d, object state) => queue.Enqueue((d, state));
            internal void Run()
            {
                for (int n = queue.Count; n > 0 && queue.TryDequeue(out var work); n--) Try(() => work.Item1(work.Item2));
            }
        }
    }
}
