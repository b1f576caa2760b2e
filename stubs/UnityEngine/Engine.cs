// Stand-in for the Unity player loop (UnityEngine): EngineHost is the part the Unity player
// plays. The host (example, tests) registers scenes and steps frames; each frame runs input,
// FixedUpdate and physics, agents, Update, coroutines, animators, LateUpdate, OnGUI and the
// destroy queue, in that order. Also Time, Input, Debug, Application, scenes, Profiler, Gizmos.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    public static class EngineHost
    {
        public sealed class Control
        {
            public string Kind;
            public string Text;
            public bool Enabled;
            public override string ToString() => Kind + ": " + Text + (Enabled ? "" : " (disabled)");
        }

        public sealed class Sound
        {
            public AudioClip Clip;
            public Vector3 Position;
            public float Volume;
        }

        sealed class FrameContext : SynchronizationContext
        {
            public readonly Queue<(SendOrPostCallback, object)> queue = new Queue<(SendOrPostCallback, object)>();
            public override void Post(SendOrPostCallback d, object state)
            {
                lock (queue) queue.Enqueue((d, state));
            }
            public override void Send(SendOrPostCallback d, object state) => Post(d, state);
        }

        public static float FrameTime = 1f / 60f;
        /// <summary>
        /// Defaults to the system temp folder here, unlike Unity, which gives a folder of its own
        /// for each application.
        /// </summary>
        public static string PersistentDataPath = System.IO.Path.GetTempPath();
        public static Action<string> OpenUrl;
        public static System.IO.TextWriter Log = Console.Out;
        public static readonly List<Sound> Sounds = new List<Sound>();
        public static IReadOnlyList<Control> Controls => drawnControls;

        internal static readonly Dictionary<int, string> LayerNames = new Dictionary<int, string>();
        internal static readonly HashSet<KeyCode> keysDown = new HashSet<KeyCode>();
        internal static List<Control> drawingControls = new List<Control>();
        internal static string pendingClick;
        internal static string pendingText;
        internal static bool isPlaying;
        internal static string activeScene = "";
        internal static bool inFixedStep;

        static List<Control> drawnControls = new List<Control>();
        static readonly HashSet<KeyCode> pendingKeys = new HashSet<KeyCode>();
        static readonly List<GameObject> objects = new List<GameObject>();
        static readonly List<Component> components = new List<Component>();
        static readonly List<(Object obj, float at)> destroyQueue = new List<(Object, float)>();
        static readonly Dictionary<string, Action> scenes = new Dictionary<string, Action>();
        static readonly Dictionary<(Type, string), MethodInfo> methodCache = new Dictionary<(Type, string), MethodInfo>();
        static readonly FrameContext context = new FrameContext();
        static List<Component> deferredWake;
        static string pendingScene;

        public static void Reset()
        {
            foreach (GameObject go in objects.ToArray()) go.destroyed = true;
            foreach (Component c in components) c.destroyed = true;
            objects.Clear();
            components.Clear();
            destroyQueue.Clear();
            scenes.Clear();
            LayerNames.Clear();
            keysDown.Clear();
            pendingKeys.Clear();
            Sounds.Clear();
            drawnControls = new List<Control>();
            pendingClick = null;
            pendingText = null;
            pendingScene = null;
            activeScene = "";
            lock (context.queue) context.queue.Clear();
            Time.ResetClock();
            Physics.ResetState();
            isPlaying = true;
            SynchronizationContext.SetSynchronizationContext(context);
        }

        public static void RegisterScene(string name, Action build) => scenes[name] = build;
        public static void SetLayerName(int layer, string name) => LayerNames[layer] = name;
        public static void PressKey(KeyCode key) => pendingKeys.Add(key);
        public static void Click(string buttonText) => pendingClick = buttonText;
        public static void TypeText(string text) => pendingText = text;

        public static void LoadScene(string name)
        {
            if (!scenes.TryGetValue(name, out Action build))
            {
                throw new ArgumentException("Scene '" + name + "' is not registered with the host.");
            }
            foreach (GameObject go in objects.ToArray())
            {
                if (!go.destroyed && go.transform.parent == null && !go.keptOnLoad) DestroyNow(go);
            }
            Prune();
            activeScene = name;
            deferredWake = new List<Component>();
            try
            {
                build();
            }
            finally
            {
                List<Component> wake = deferredWake;
                deferredWake = null;
                foreach (Component c in wake)
                {
                    if (!c.destroyed && c.gameObject.activeInHierarchy) Wake(c);
                }
            }
            // What the scene destroyed while loading (a duplicate singleton) is gone before its first frame.
            ProcessDestroyQueue();
            SceneManagement.SceneManager.RaiseLoaded();
        }

        /// <summary>The player quits: every live script gets OnApplicationQuit, and isPlaying turns false.</summary>
        public static void Quit()
        {
            foreach (Component c in components.ToArray())
            {
                if (c is MonoBehaviour mb && !mb.destroyed && mb.awoken) Message(mb, "OnApplicationQuit", null);
            }
            // No objects are destroyed here, so OnDisable and OnDestroy never follow, unlike
            // Unity, which sends them to scripts after OnApplicationQuit as the player shuts down.
            isPlaying = false;
        }

        public static void Run(float seconds)
        {
            int frames = Mathf.Max(1, Mathf.RoundToInt(seconds / FrameTime));
            for (int i = 0; i < frames; i++) Step();
        }

        public static void Step()
        {
            isPlaying = true;
            SynchronizationContext.SetSynchronizationContext(context);
            Time.Advance(FrameTime);
            keysDown.Clear();
            keysDown.UnionWith(pendingKeys);
            pendingKeys.Clear();

            StartPending();
            while (Time.fixedTime + Time.fixedDeltaTime <= Time.time)
            {
                Time.fixedTime += Time.fixedDeltaTime;
                inFixedStep = true;
                Call("FixedUpdate");
                Physics.Simulate(Time.fixedDeltaTime);
                inFixedStep = false;
            }
            foreach (AI.NavMeshAgent agent in Live<AI.NavMeshAgent>()) agent.Tick(Time.deltaTime);
            Call("Update");
            RunCoroutines();
            foreach (Animator animator in Live<Animator>()) animator.Tick(Time.deltaTime);
            Call("LateUpdate");
            foreach (ParticleSystem ps in Live<ParticleSystem>()) ps.Tick(Time.deltaTime);
            foreach (AudioSource source in Live<AudioSource>()) source.Tick(Time.unscaledDeltaTime);

            drawingControls = new List<Control>();
            // OnGUI runs once per frame in this stub, unlike Unity, which calls it at least twice
            // per frame, once for the Layout event and once for Repaint, and again for each input
            // event.
            Call("OnGUI");
            drawnControls = drawingControls;
            pendingClick = null;
            pendingText = null;
            GUI.enabled = true;

            ProcessDestroyQueue();
            PumpContext();
            if (pendingScene != null)
            {
                string scene = pendingScene;
                pendingScene = null;
                LoadScene(scene);
            }
        }

        internal static void RequestScene(string name)
        {
            if (!scenes.ContainsKey(name)) Debug.LogError("Scene '" + name + "' couldn't be loaded because it has not been added to the build settings.");
            else pendingScene = name;
        }

        static void PumpContext()
        {
            while (true)
            {
                (SendOrPostCallback d, object state) item;
                lock (context.queue)
                {
                    if (context.queue.Count == 0) return;
                    item = context.queue.Dequeue();
                }
                item.d(item.state);
            }
        }

        internal static void Register(GameObject go) => objects.Add(go);

        internal static IEnumerable<GameObject> LiveObjects() => objects.Where(o => !o.destroyed).ToArray();

        internal static IEnumerable<T> Live<T>() where T : Component =>
            components.OfType<T>().Where(c => !c.destroyed && !(c is Behaviour b && !b.enabled) && c.gameObject.activeInHierarchy).ToArray();

        internal static IEnumerable<Collider> LiveColliders() => Live<Collider>().Where(c => c.enabled);

        internal static List<T> FindAll<T>(bool includeInactive) where T : Object
        {
            var list = new List<T>();
            if (typeof(GameObject).IsAssignableFrom(typeof(T)))
            {
                foreach (GameObject go in objects)
                {
                    if (!go.destroyed && (includeInactive || go.activeInHierarchy) && go is T t) list.Add(t);
                }
                return list;
            }
            if (typeof(Transform).IsAssignableFrom(typeof(T)))
            {
                // Transforms are attached, not registered as components: found through their objects.
                foreach (GameObject go in objects)
                {
                    if (!go.destroyed && (includeInactive || go.activeInHierarchy) && go.transform is T t) list.Add(t);
                }
                return list;
            }
            foreach (Component c in components)
            {
                if (c.destroyed || !(c is T t)) continue;
                if (!includeInactive && !c.gameObject.activeInHierarchy) continue;
                list.Add(t);
            }
            return list;
        }

        internal static void ComponentAdded(Component c)
        {
            components.Add(c);
            if (deferredWake != null) deferredWake.Add(c);
            else if (c.gameObject.activeInHierarchy) Wake(c);
        }

        static void Wake(Component c)
        {
            if (!(c is Behaviour b)) return;
            if (!b.awoken)
            {
                b.awoken = true;
                if (b is MonoBehaviour) Message(b, "Awake", null);
            }
            if (b.enabled && !b.enabledCalled && !b.destroyed && b.gameObject.activeInHierarchy)
            {
                b.enabledCalled = true;
                b.Enabled();
                if (b is MonoBehaviour) Message(b, "OnEnable", null);
            }
        }

        static void Sleep(Component c)
        {
            if (!(c is Behaviour b) || !b.enabledCalled) return;
            b.enabledCalled = false;
            if (b is MonoBehaviour) Message(b, "OnDisable", null);
        }

        internal static void EnabledChanged(Behaviour b)
        {
            if (b.destroyed || deferredWake != null || !b.gameObject.activeInHierarchy) return;
            if (b.enabled) Wake(b);
            else Sleep(b);
        }

        internal static void ActiveChanged(GameObject root, bool wasActive)
        {
            bool now = root.activeInHierarchy;
            if (now == wasActive || deferredWake != null) return;
            foreach (Component c in root.GetComponentsInChildren<Component>(true))
            {
                if (now)
                {
                    if (c.gameObject.activeInHierarchy) Wake(c);
                }
                else
                {
                    Sleep(c);
                    if (c is MonoBehaviour mb)
                    {
                        foreach (Coroutine co in mb.coroutines) co.stopped = true;
                    }
                }
            }
        }

        static void StartPending()
        {
            foreach (Component c in components.ToArray())
            {
                if (c is MonoBehaviour mb && !mb.started && !mb.destroyed && mb.enabled && mb.awoken && mb.gameObject.activeInHierarchy)
                {
                    mb.started = true;
                    Message(mb, "Start", null);
                }
            }
        }

        static void Call(string method)
        {
            foreach (Component c in components.ToArray())
            {
                if (!(c is MonoBehaviour mb) || mb.destroyed || !mb.enabled || !mb.gameObject.activeInHierarchy) continue;
                if (!mb.started)
                {
                    // Made during this frame: Start comes first, as Unity runs it before the first Update.
                    if (method != "Update" || !mb.awoken) continue;
                    mb.started = true;
                    Message(mb, "Start", null);
                    if (mb.destroyed || !mb.enabled) continue;
                }
                Message(mb, method, null);
            }
        }

        internal static MethodInfo FindMethod(Type type, string name)
        {
            if (methodCache.TryGetValue((type, name), out MethodInfo m)) return m;
            for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(x => x.Name == name && x.GetParameters().Length <= 1);
                if (m != null) break;
            }
            methodCache[(type, name)] = m;
            return m;
        }

        /// <summary>Calls a message method by name, as Unity does; returns whether the component had one.</summary>
        internal static bool Message(Component target, string name, object arg)
        {
            MethodInfo m = FindMethod(target.GetType(), name);
            if (m == null) return false;
            ParameterInfo[] ps = m.GetParameters();
            object[] args = ps.Length == 0 ? null : new[] { arg ?? (ps[0].ParameterType.IsValueType ? Activator.CreateInstance(ps[0].ParameterType) : null) };
            try
            {
                object result = m.Invoke(target, args);
                if (result is IEnumerator routine && target is MonoBehaviour mb) StartCoroutine(mb, routine);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException, target);
            }
            return true;
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var co = new Coroutine(owner, routine);
            if (!owner.gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the game object '" + owner.name + "' is inactive!");
                co.done = true;
                return co;
            }
            owner.coroutines.Add(co);
            co.Advance();
            return co;
        }

        static void RunCoroutines()
        {
            foreach (Component c in components.ToArray())
            {
                if (!(c is MonoBehaviour mb) || mb.coroutines.Count == 0) continue;
                foreach (Coroutine co in mb.coroutines.ToArray())
                {
                    if (!co.done && !co.stopped && !mb.destroyed && co.Ready()) co.Advance();
                }
                mb.coroutines.RemoveAll(x => x.done || x.stopped);
            }
        }

        internal static void QueueDestroy(Object obj, float delay) => destroyQueue.Add((obj, Time.time + delay));

        static void ProcessDestroyQueue()
        {
            foreach (var item in destroyQueue.ToArray())
            {
                if (item.at > Time.time) continue;
                destroyQueue.Remove(item);
                DestroyNow(item.obj);
            }
            Prune();
        }

        static void Prune()
        {
            objects.RemoveAll(o => o.destroyed);
            components.RemoveAll(c => c.destroyed);
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj is null || obj.destroyed) return;
            if (obj is GameObject go)
            {
                foreach (Transform child in go.transform.children.ToArray()) DestroyNow(child.gameObject);
                foreach (Component c in go.components.ToArray()) DestroyComponent(c);
                go.transform.parent?.children.Remove(go.transform);
                go.destroyed = true;
            }
            else if (obj is Transform t)
            {
                DestroyNow(t.gameObject);
            }
            else if (obj is Component c)
            {
                DestroyComponent(c);
                c.gameObject.components.Remove(c);
            }
            else
            {
                obj.destroyed = true;
            }
        }

        static void DestroyComponent(Component c)
        {
            if (c.destroyed) return;
            Sleep(c);
            if (c is MonoBehaviour mb)
            {
                foreach (Coroutine co in mb.coroutines) co.stopped = true;
                if (mb.awoken) Message(mb, "OnDestroy", null);
            }
            c.destroyed = true;
        }

        // ---- Instantiate: Unity's serialized copy ----

        internal static Object Clone(Object original, Transform parent, Vector3? position, Quaternion? rotation)
        {
            if (original is null || original.destroyed) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is ScriptableObject so)
            {
                var copy = (ScriptableObject)Activator.CreateInstance(so.GetType(), true);
                var soMap = new Dictionary<Object, Object> { [so] = copy };
                CopyFields(so, copy, soMap);
                copy.name = so.name + "(Clone)";
                return copy;
            }
            GameObject source = original as GameObject ?? ((Component)original).gameObject;
            var map = new Dictionary<Object, Object>();
            var made = new List<Component>();
            List<Component> outerDeferred = deferredWake;
            deferredWake = made;
            GameObject clone;
            try
            {
                clone = CloneHierarchy(source, map);
                clone.name = source.name + "(Clone)";
                foreach (var pair in map)
                {
                    if (pair.Key is Component from && !(from is Transform)) CopyFields(from, pair.Value, map);
                }
                if (parent != null) clone.transform.SetParent(parent, false);
                if (position.HasValue)
                {
                    clone.transform.position = position.Value;
                    clone.transform.rotation = rotation.Value;
                }
            }
            finally
            {
                deferredWake = outerDeferred;
            }
            foreach (Component c in made)
            {
                if (outerDeferred != null) outerDeferred.Add(c);
                else if (!c.destroyed && c.gameObject.activeInHierarchy) Wake(c);
            }
            return original is GameObject ? clone : map[original];
        }

        static GameObject CloneHierarchy(GameObject source, Dictionary<Object, Object> map)
        {
            var go = new GameObject(source.name, source.transform is RectTransform ? new[] { typeof(RectTransform) } : Type.EmptyTypes);
            go.tag = source.tag;
            go.layer = source.layer;
            go.activeSelfValue = source.activeSelfValue;
            map[source] = go;
            Transform st = source.transform, ct = go.transform;
            map[st] = ct;
            ct.localPosition = st.localPosition;
            ct.localRotation = st.localRotation;
            ct.localScale = st.localScale;
            if (st is RectTransform sr) ((RectTransform)ct).CopyRect(sr);
            foreach (Component c in source.components)
            {
                if (c is Transform || c.destroyed) continue;
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                go.AttachComponent(copy);
                map[c] = copy;
                components.Add(copy);
                deferredWake.Add(copy);
            }
            foreach (Transform child in st.children)
            {
                GameObject childCopy = CloneHierarchy(child.gameObject, map);
                childCopy.transform.parentTransform = ct;
                ct.children.Add(childCopy.transform);
            }
            return go;
        }

        static bool IsSerialized(FieldInfo f) =>
            !f.IsStatic && !f.IsInitOnly && !f.IsNotSerialized &&
            (f.IsPublic || f.GetCustomAttribute<SerializeField>() != null) &&
            !typeof(Delegate).IsAssignableFrom(f.FieldType);

        static void CopyFields(object from, object to, Dictionary<Object, Object> map)
        {
            for (Type t = from.GetType(); t != null && t != typeof(object); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (IsSerialized(f) && CanSerialize(f.FieldType)) f.SetValue(to, CopyValue(f.GetValue(from), map));
                }
            }
        }

        static bool CanSerialize(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)) return true;
            if (t.IsArray) return CanSerialize(t.GetElementType());
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return CanSerialize(t.GetGenericArguments()[0]);
            return t.IsSerializable && !t.IsGenericType && !t.IsAbstract;
        }

        static object CopyValue(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                // Null stays null in this stub, unlike Unity's serializer, which gives an empty
                // string for a null string field and a new instance for a null field of a
                // serializable class.
                case null:
                    return null;
                case Object o:
                    return map.TryGetValue(o, out Object mapped) ? mapped : o;
                case string _:
                    return value;
                case Array array:
                {
                    var copy = Array.CreateInstance(array.GetType().GetElementType(), array.Length);
                    for (int i = 0; i < array.Length; i++) copy.SetValue(CopyValue(array.GetValue(i), map), i);
                    return copy;
                }
                case IList list when value.GetType().IsGenericType:
                {
                    var copy = (IList)Activator.CreateInstance(value.GetType());
                    foreach (object item in list) copy.Add(CopyValue(item, map));
                    return copy;
                }
            }
            Type type = value.GetType();
            if (type.IsPrimitive || type.IsEnum) return value;
            object result = type.IsValueType ? value : Activator.CreateInstance(type, true);
            if (type.IsValueType) return value;
            CopyFields(value, result, map);
            return result;
        }
    }

    public class Coroutine
    {
        internal readonly MonoBehaviour owner;
        readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        object waitingFor;
        float resumeAt;
        internal bool done;
        internal bool stopped;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            stack.Push(routine);
        }

        internal bool Ready()
        {
            switch (waitingFor)
            {
                case WaitForSeconds _:
                    return Time.time >= resumeAt;
                case WaitForSecondsRealtime _:
                    return Time.realtimeSinceStartup >= resumeAt;
                case Coroutine other:
                    return other.done || other.stopped;
                // Any other yielded object resumes on the next frame's coroutine pass, unlike
                // Unity, where for example WaitForEndOfFrame and WaitForFixedUpdate resume at
                // those points of the frame instead.
                default:
                    return true;
            }
        }

        internal void Advance()
        {
            while (stack.Count > 0)
            {
                if (stopped || owner.destroyed) return;
                IEnumerator top = stack.Peek();
                bool more;
                try
                {
                    more = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e, owner);
                    done = true;
                    return;
                }
                if (!more)
                {
                    stack.Pop();
                    continue;
                }
                object current = top.Current;
                if (current is IEnumerator nested)
                {
                    stack.Push(nested);
                    continue;
                }
                waitingFor = current;
                if (current is WaitForSeconds w) resumeAt = Time.time + w.seconds;
                if (current is WaitForSecondsRealtime r) resumeAt = Time.realtimeSinceStartup + r.waitTime;
                return;
            }
            done = true;
        }
    }

    public sealed class WaitForSeconds
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public sealed class WaitForSecondsRealtime
    {
        internal readonly float waitTime;
        public WaitForSecondsRealtime(float time) { waitTime = time; }
    }

    public static class Time
    {
        static float scaledDelta;
        static float unscaledDelta;

        public static float time { get; private set; }
        public static float realtimeSinceStartup { get; private set; }
        public static float fixedTime { get; internal set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float timeScale { get; set; } = 1f;
        public static float deltaTime => EngineHost.inFixedStep ? fixedDeltaTime : scaledDelta;
        public static float unscaledDeltaTime => unscaledDelta;

        internal static void Advance(float step)
        {
            unscaledDelta = step;
            scaledDelta = step * timeScale;
            time += scaledDelta;
            // Real time here grows by the fixed frame step and not by the wall clock, unlike
            // Unity, so a WaitForSecondsRealtime is counted in host frames.
            realtimeSinceStartup += step;
        }

        internal static void ResetClock()
        {
            time = realtimeSinceStartup = fixedTime = 0f;
            scaledDelta = unscaledDelta = 0f;
            timeScale = 1f;
            fixedDeltaTime = 0.02f;
        }
    }

    public enum KeyCode
    {
        None = 0,
        P = 112,
        F8 = 289,
        F9 = 290,
    }

    public static class Input
    {
        public static bool GetKeyDown(KeyCode key) => EngineHost.keysDown.Contains(key);
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Debug
    {
        static void Write(LogType type, string message)
        {
            string line = (type == LogType.Log ? "" : type + ": ") + message;
            EngineHost.Log?.WriteLine(line);
            string stack = type == LogType.Exception || type == LogType.Error ? Environment.StackTrace : "";
            Application.Raise(message, stack, type);
        }

        public static void Log(object message) => Write(LogType.Log, message?.ToString() ?? "Null");
        /// <summary>
        /// The context object is dropped here, unlike Unity, which uses it to select that object
        /// when the console entry is clicked.
        /// </summary>
        public static void Log(object message, Object context) => Log(message);
        public static void LogWarning(object message) => Write(LogType.Warning, message?.ToString() ?? "Null");
        public static void LogError(object message) => Write(LogType.Error, message?.ToString() ?? "Null");
        public static void LogError(object message, Object context) => LogError(message);
        public static void LogException(Exception exception) => Write(LogType.Exception, exception.ToString());
        public static void LogException(Exception exception, Object context) => LogException(exception);
        /// <summary>
        /// Draws nothing in this stub, unlike Unity, which draws the line in the Scene view for the
        /// given duration.
        /// </summary>
        public static void DrawRay(Vector3 start, Vector3 dir, Color color, float duration = 0f) { }
        public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration = 0f) { }
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;
        public static event LogCallback logMessageReceivedThreaded;

        public static string persistentDataPath => EngineHost.PersistentDataPath;
        public static bool isPlaying => EngineHost.isPlaying;

        public static void OpenURL(string url) => EngineHost.OpenUrl?.Invoke(url);

        internal static void Raise(string message, string stack, LogType type)
        {
            logMessageReceived?.Invoke(message, stack, type);
            logMessageReceivedThreaded?.Invoke(message, stack, type);
        }
    }

    public static class Gizmos
    {
        public static Color color { get; set; }
        /// <summary>
        /// These draw nothing in this stub, unlike Unity, which draws them in the Scene view while
        /// OnDrawGizmos runs.
        /// </summary>
        public static void DrawWireSphere(Vector3 center, float radius) { }
        public static void DrawSphere(Vector3 center, float radius) { }
        public static void DrawLine(Vector3 from, Vector3 to) { }
        public static void DrawRay(Vector3 from, Vector3 direction) { }
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        public string name { get; internal set; }
    }

    public static class SceneManager
    {
        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        public static Scene GetActiveScene() => new Scene { name = EngineHost.activeScene };

        /// <summary>As in Unity, the scene is loaded at the end of the current frame.</summary>
        public static void LoadScene(string sceneName) => EngineHost.RequestScene(sceneName);

        /// <summary>
        /// Only single-scene loads exist in this stub, so the mode passed is always Single, unlike
        /// Unity, which also reports Additive loads.
        /// </summary>
        internal static void RaiseLoaded() => sceneLoaded?.Invoke(GetActiveScene(), LoadSceneMode.Single);
    }
}

namespace UnityEngine.Profiling
{
    /// <summary>Memory figures come from the .NET garbage collector.</summary>
    public static class Profiler
    {
        public static long GetTotalAllocatedMemoryLong() => GC.GetTotalMemory(false);
        public static long GetTotalReservedMemoryLong() => GC.GetGCMemoryInfo().HeapSizeBytes + GC.GetGCMemoryInfo().FragmentedBytes;
        public static long GetMonoUsedSizeLong() => GC.GetTotalMemory(false);
    }
}
