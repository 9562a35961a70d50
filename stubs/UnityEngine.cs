// Stand-in for the Unity engine (UnityEngine): the object model, the lifecycle, coroutines, time,
// input and the application, with only the members that the scripts in src/ call. The frame loop
// is run by the host (Player/) through PlayerLoop.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color magenta => new Color(1, 0, 1, 1);
        /// <summary>
        /// This truncates and never clamps, unlike Unity, which clamps each channel to 0..1 and
        /// then rounds. So 0.5 gives 127 here and 128 in Unity, and values above 1 are not held at
        /// 255.
        /// </summary>
        public static implicit operator Color32(Color c) =>
            new Color32((byte)(c.r * 255), (byte)(c.g * 255), (byte)(c.b * 255), (byte)(c.a * 255));
    }

    public struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public static class Mathf
    {
        public static int RoundToInt(float f) => (int)Math.Round(f, MidpointRounding.ToEven);
        public static float Floor(float f) => (float)Math.Floor(f);
    }

    public class Object
    {
        internal bool destroyed;
        public virtual string name { get; set; }

        public static bool operator ==(Object a, Object b)
        {
            bool an = a is null || a.destroyed, bn = b is null || b.destroyed;
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object ob ? this == ob : base.Equals(o);
        public override int GetHashCode() => base.GetHashCode();

        public static T Instantiate<T>(T original) where T : Object => (T)Instantiate((Object)original);

        public static Object Instantiate(Object original)
        {
            GameObject source = original as GameObject ?? ((Component)original).gameObject;
            var map = new Dictionary<object, object>();
            bool loading = PlayerLoop.Loading;
            PlayerLoop.Loading = true;
            GameObject copy = source.CloneTree(map, null);
            copy.name = source.name + "(Clone)";
            copy.RemapReferences(map);
            PlayerLoop.Loading = loading;
            PlayerLoop.AddRoot(copy);
            copy.AwakeTree();
            return original is GameObject ? copy : (Object)map[original];
        }

        public static void Destroy(Object obj)
        {
            if (obj is null) return;
            // Destruction takes effect at once and calls no OnDestroy, unlike Unity, which calls
            // OnDestroy and destroys the object at the end of the frame.
            if (obj is GameObject go) go.DestroyTree();
            else if (obj is Component c) { c.gameObject.components.Remove(c); c.destroyed = true; }
        }

        /// <summary>
        /// This does nothing, unlike Unity, which moves the object to a scene that is kept across
        /// scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool active = true;
        internal bool isAsset;
        public RectTransform transform { get; }

        public GameObject() : this("New Game Object") { }

        public GameObject(string name) : this(name, false)
        {
            if (!PlayerLoop.Loading) PlayerLoop.AddRoot(this);
        }

        public bool activeSelf => active;
        public bool activeInHierarchy => active && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public GameObject gameObject => this;

        public void SetActive(bool value)
        {
            if (active == value) return;
            active = value;
            // Activation runs only Awake, and nothing here ever calls OnEnable or OnDisable,
            // unlike Unity.
            if (value && !isAsset && activeInHierarchy) AwakeTree();
        }

        public static GameObject Find(string name)
        {
            if (name.Contains('/'))
            {
                GameObject go = PlayerLoop.FindPath(name);
                return go != null && go.activeInHierarchy ? go : null;
            }
            return PlayerLoop.AllObjects().FirstOrDefault(o => o.name == name && o.activeInHierarchy);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type);
            c.attach(this);
            components.Add(c);
            if (!PlayerLoop.Loading && activeInHierarchy) PlayerLoop.Awake(c);
            return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);

        internal IEnumerable<GameObject> SelfAndDescendants()
        {
            yield return this;
            foreach (RectTransform child in transform.children.ToList())
                foreach (GameObject go in child.gameObject.SelfAndDescendants()) yield return go;
        }

        internal void AwakeTree()
        {
            if (!activeInHierarchy) return;
            foreach (GameObject go in SelfAndDescendants().Where(g => g.activeInHierarchy).ToList())
                foreach (Component c in go.components.ToList()) PlayerLoop.Awake(c);
        }

        internal void DestroyTree()
        {
            foreach (GameObject go in SelfAndDescendants().ToList())
            {
                go.destroyed = true;
                foreach (Component c in go.components) c.destroyed = true;
            }
            transform.SetParent(null);
        }

        internal GameObject CloneTree(Dictionary<object, object> map, RectTransform parent)
        {
            var copy = new GameObject(name, true) { active = active };
            map[this] = copy;
            map[transform] = copy.transform;
            copy.transform.CopyFrom(transform);
            foreach (Component c in components.Where(c => c != transform))
            {
                Component cc = c.Clone();
                cc.attach(copy);
                copy.components.Add(cc);
                map[c] = cc;
            }
            if (parent != null) copy.transform.SetParent(parent, false);
            foreach (RectTransform child in transform.children) child.gameObject.CloneTree(map, copy.transform);
            return copy;
        }

        /// <summary>An object that is not put into the scene (yet): part of a copy.</summary>
        private GameObject(string name, bool copy)
        {
            this.name = name;
            transform = new RectTransform();
            transform.attach(this);
            components.Add(transform);
        }

        internal void RemapReferences(Dictionary<object, object> map)
        {
            foreach (GameObject go in SelfAndDescendants())
                foreach (Component c in go.components) c.Remap(map);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; private set; }
        internal virtual void attach(GameObject go) { gameObject = go; }
        public RectTransform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();

        internal virtual Component Clone()
        {
            var c = (Component)MemberwiseClone();
            c.started = false; c.awoken = false; c.lastUpdateFrame = -1;
            return c;
        }

        internal virtual void Remap(Dictionary<object, object> map)
        {
            for (Type t = GetType(); t != typeof(Component) && t != null; t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    object v = f.GetValue(this);
                    if (v != null && map.TryGetValue(v, out object m)) f.SetValue(this, m);
                    else if (v is Array arr && arr.GetType().GetElementType().IsSubclassOf(typeof(Object)))
                    {
                        var copy = (Array)arr.Clone();
                        for (int i = 0; i < copy.Length; i++)
                            if (copy.GetValue(i) != null && map.TryGetValue(copy.GetValue(i), out object mi)) copy.SetValue(mi, i);
                        f.SetValue(this, copy);
                    }
                }
        }

        internal bool awoken, started;
        internal int lastUpdateFrame = -1;
    }

    public class Transform : Component
    {
        internal RectTransform parent;
        internal readonly List<RectTransform> children = new List<RectTransform>();
        public Vector3 localScale = new Vector3(1, 1, 1);
        public Vector3 localPosition;

        public void SetParent(Transform p, bool worldPositionStays = true)
        {
            if (parent != null) parent.children.Remove((RectTransform)this);
            else PlayerLoop.roots.Remove(gameObject);
            parent = (RectTransform)p;
            if (parent != null) parent.children.Add((RectTransform)this);
            else if (!gameObject.destroyed && !gameObject.isAsset) PlayerLoop.AddRoot(gameObject);
            if (!gameObject.isAsset && !PlayerLoop.Loading) gameObject.AwakeTree();
        }

        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];

        public Transform Find(string path)
        {
            RectTransform t = (RectTransform)this;
            foreach (string part in path.Split('/'))
            {
                t = t.children.FirstOrDefault(c => c.gameObject.name == part);
                if (t == null) return null;
            }
            return t;
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 sizeDelta = new Vector2(100, 100);
        public Rect rect => new Rect(-sizeDelta.x / 2, -sizeDelta.y / 2, sizeDelta.x, sizeDelta.y);
        internal void CopyFrom(RectTransform o) { localScale = o.localScale; localPosition = o.localPosition; sizeDelta = o.sizeDelta; }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine) => PlayerLoop.StartCoroutine(this, routine);
        public void StopAllCoroutines() => PlayerLoop.StopCoroutines(this);
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        internal readonly IEnumerator routine;
        internal object waitingFor;
        internal double resumeAt;
        internal bool done;
        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { this.owner = owner; this.routine = routine; }
    }

    public class AsyncOperation : YieldInstruction
    {
        public virtual bool isDone { get; internal set; }
    }

    public class ScriptableObject : Object { }

    public struct AnimatorStateInfo { }

    public abstract class StateMachineBehaviour : ScriptableObject
    {
        public virtual void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) { }
    }

    /// <summary>
    /// Plays one clip of clipLength seconds each time its object becomes active, then enters the end
    /// state once: OnStateEnter of each behaviour named in behaviours.
    /// </summary>
    public class Animator : Behaviour
    {
        public float clipLength = 1f;
        public string[] behaviours = new string[0];
        private float played;
        private bool ended;

        internal void Tick()
        {
            if (lastUpdateFrame != PlayerLoop.frameCount - 1) { played = 0; ended = false; }
            lastUpdateFrame = PlayerLoop.frameCount;
            played += Time.deltaTime;
            if (ended || played < clipLength) return;
            ended = true;
            foreach (string b in behaviours)
                ((StateMachineBehaviour)Activator.CreateInstance(PlayerLoop.FindType(b, typeof(StateMachineBehaviour)))).OnStateEnter(this, new AnimatorStateInfo(), 0);
        }
    }

    public class AudioClip : Object { }

    public class AudioSource : Behaviour
    {
        /// <summary>
        /// This plays nothing, unlike Unity.
        /// </summary>
        public void PlayOneShot(AudioClip clip) { }
    }

    public static class Time
    {
        internal static readonly Stopwatch clock = Stopwatch.StartNew();
        public static float deltaTime { get; internal set; }
        public static float realtimeSinceStartup => (float)clock.Elapsed.TotalSeconds;
    }

    public enum RuntimePlatform { Android = 11, LinuxPlayer = 13 }

    public static class Application
    {
        public static string persistentDataPath { get; set; } = "";
        public static string streamingAssetsPath { get; set; } = "";
        /// <summary>
        /// This is always LinuxPlayer, whatever the machine, unlike Unity, which reports the
        /// platform it runs on.
        /// </summary>
        public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;
        public static bool isEditor => false;
        public static bool isMobilePlatform => false;
        public static bool isConsolePlatform => false;
        public static int targetFrameRate { get; set; } = 60;
        public static event Func<bool> wantsToQuit;

        public static void Quit()
        {
            if (wantsToQuit != null && wantsToQuit.GetInvocationList().Cast<Func<bool>>().Any(f => !f())) return;
            PlayerLoop.quitting = true;
        }

        /// <summary>
        /// This prints the address instead of opening it, as Unity would.
        /// </summary>
        public static void OpenURL(string url) => Console.WriteLine("OpenURL " + url);
    }

    public static class SleepTimeout { public const int NeverSleep = -1; }

    public static class Screen
    {
        public static float dpi => 0;
        public static int sleepTimeout { get; set; }
    }

    public static class SystemInfo
    {
        public static string deviceUniqueIdentifier { get; set; } = "stand-in-device";
    }

    public enum KeyCode
    {
        Backspace = 8, Tab = 9, Escape = 27, Space = 32, Plus = 43,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Delete = 127, Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadPlus = 270
    }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> down = new HashSet<KeyCode>();
        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
        public static bool anyKeyDown => down.Count > 0;
    }

    public static class Debug
    {
        public static void Log(object message) => Console.Error.WriteLine(message);
    }

    /// <summary>
    /// Unity's part of a frame: Awake, Start and Update of the components, the animators and the
    /// coroutines. The host calls Frame() in its loop until quitting is set.
    /// </summary>
    public static class PlayerLoop
    {
        internal static readonly List<GameObject> roots = new List<GameObject>();
        private static readonly List<Coroutine> coroutines = new List<Coroutine>();
        private static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();
        internal static bool Loading;
        internal static int frameCount;
        public static bool quitting;
        private static double lastFrame = -1;

        public static IReadOnlyList<GameObject> Roots => roots;

        internal static void AddRoot(GameObject go) { if (!roots.Contains(go)) roots.Add(go); }

        public static IEnumerable<GameObject> AllObjects() => roots.ToList().SelectMany(r => r.SelfAndDescendants());

        public static GameObject FindPath(string path)
        {
            string[] parts = path.Trim('/').Split('/', 2);
            GameObject root = roots.FirstOrDefault(r => r.name == parts[0] && !r.destroyed);
            if (root == null || parts.Length == 1) return root;
            return root.transform.Find(parts[1])?.gameObject;
        }

        private static readonly Dictionary<string, Type> types = new Dictionary<string, Type>();

        /// <summary>A type deriving from baseType by its full or its short name (scenes and prefabs name them so).</summary>
        public static Type FindType(string name, Type baseType)
        {
            if (!types.TryGetValue(name, out Type t))
                types[name] = t = AppDomain.CurrentDomain.GetAssemblies().SelectMany(a => a.GetTypes())
                    .FirstOrDefault(x => (x.FullName == name || x.Name == name) && baseType.IsAssignableFrom(x))
                    ?? throw new TypeLoadException("No type " + name);
            return t;
        }

        public static void KeyDown(KeyCode key) => Input.down.Add(key);

        /// <summary>Adds objects made whole (a loaded scene), then runs Awake on them.</summary>
        public static void AddScene(IEnumerable<GameObject> objects)
        {
            List<GameObject> scene = objects.ToList();
            scene.ForEach(AddRoot);
            scene.ForEach(go => go.AwakeTree());
        }

        internal static void Awake(Component c)
        {
            if (c.awoken) return;
            c.awoken = true;
            Invoke(c, "Awake");
        }

        private static void Invoke(Component c, string method)
        {
            var key = (c.GetType(), method);
            if (!methods.TryGetValue(key, out MethodInfo m))
            {
                for (Type t = c.GetType(); m == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                    m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, Type.EmptyTypes);
                methods[key] = m;
            }
            if (m == null) return;
            try { m.Invoke(c, null); }
            catch (TargetInvocationException e) { Console.Error.WriteLine(e.InnerException); }
        }

        public static void Frame()
        {
            double now = Time.realtimeSinceStartup;
            Time.deltaTime = lastFrame < 0 ? 1f / 60 : (float)(now - lastFrame);
            lastFrame = now;
            List<Component> live = AllObjects().Where(g => g.activeInHierarchy)
                .SelectMany(g => g.components.ToList()).Where(c => c is Behaviour b && b.enabled).ToList();
            foreach (Component c in live.Where(c => !c.started && !c.destroyed && c is MonoBehaviour))
            {
                c.started = true;
                Invoke(c, "Start");
            }
            foreach (Component c in live.Where(c => !c.destroyed))
            {
                if (c is Animator a) a.Tick();
                else if (c is MonoBehaviour && c.started) Invoke(c, "Update");
            }
            RunCoroutines(false);
            RunCoroutines(true);
            Input.down.Clear();
            frameCount++;
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var co = new Coroutine(owner, routine);
            coroutines.Add(co);
            Step(co);
            return co;
        }

        internal static void StopCoroutines(MonoBehaviour owner)
        {
            foreach (Coroutine co in coroutines.Where(c => c.owner == owner)) co.done = true;
        }

        private static void RunCoroutines(bool endOfFrame)
        {
            foreach (Coroutine co in coroutines.ToList())
            {
                if (co.done) continue;
                if (co.owner.destroyed || co.owner.gameObject.destroyed) { co.done = true; continue; }
                object w = co.waitingFor;
                bool ready = w switch
                {
                    WaitForEndOfFrame => endOfFrame,
                    WaitForSeconds => !endOfFrame && Time.realtimeSinceStartup >= co.resumeAt,
                    AsyncOperation op => !endOfFrame && op.isDone,
                    Coroutine inner => !endOfFrame && inner.done,
                    _ => !endOfFrame && co.resumeAt < frameCount,
                };
                if (ready) Step(co);
            }
            coroutines.RemoveAll(c => c.done);
        }

        private static void Step(Coroutine co)
        {
            bool more;
            try { more = co.routine.MoveNext(); }
            catch (Exception e) { Console.Error.WriteLine(e); more = false; }
            if (!more) { co.done = true; return; }
            co.waitingFor = co.routine.Current;
            co.resumeAt = co.waitingFor is WaitForSeconds ws ? Time.realtimeSinceStartup + ws.seconds : frameCount;
        }
    }
}
