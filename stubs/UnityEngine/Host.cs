// Stand-in for Unity's player loop: the Host class drives scenes, frames, life-cycle calls,
// coroutines and touches; also SceneManager, Input, Touch and the yield instructions.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    public static class Host
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<Component> components = new List<Component>();
        internal static readonly List<Coroutine> routines = new List<Coroutine>();
        internal static readonly List<Object> pendingDestroy = new List<Object>();
        internal static bool inFrame;
        static readonly Dictionary<string, Action> scenes = new Dictionary<string, Action>();
        static string pendingScene;
        static bool building;
        static double clock;
        static HashSet<long> touching = new HashSet<long>();

        public static string SceneName { get; private set; } = "";

        public static void RegisterScene(string name, Action build) => scenes[name] = build;
        public static void ClearScenes() => scenes.Clear();

        // Takes effect at the start of the next frame.
        public static void LoadScene(string name) => pendingScene = name;

        // Reports a touch for the next frame (see Input for how it is then shown).
        public static void Touch(int fingerId, Vector2 screenPosition, TouchPhase phase) =>
            Input.pending.Add(new UnityEngine.Touch { fingerId = fingerId, position = screenPosition, phase = phase });

        public static void Frame(float deltaTime)
        {
            inFrame = true;
            clock += deltaTime;
            Time.deltaTime = deltaTime;
            Time.time = (float)clock;
            Time.frameCount++;
            Input.Advance();
            if (pendingScene != null) LoadPendingScene();

            var snapshot = components.ToArray();
            foreach (var c in snapshot)
                if (c is MonoBehaviour mb && !mb.started && mb.awoken && Runs(mb))
                {
                    mb.started = true;
                    if (Call(mb, "Start") is IEnumerator e) StartRoutine(mb, e);
                }
            foreach (var c in snapshot)
            {
                // Update is the only per-frame message in this loop; Unity's LateUpdate and
                // FixedUpdate have no call here.
                if (c is MonoBehaviour mb) { if (mb.started && Runs(mb)) Call(mb, "Update"); }
                else if (!c.destroyed && (!(c is Behaviour b) || b.enabled) && c.gameObject.activeInHierarchy) c.Tick(deltaTime);
            }

            foreach (var co in routines.ToArray())
            {
                if (co.done || co.endOfFrame || co.lastStep == Time.frameCount) continue;
                if (OwnerGone(co)) co.done = true;
                else if (Ready(co)) Step(co);
            }
            CheckTriggers();
            foreach (var co in routines.ToArray())
                if (!co.done && co.endOfFrame)
                {
                    if (OwnerGone(co)) co.done = true;
                    else Step(co);
                }

            for (int i = 0; i < pendingDestroy.Count; i++) DestroyNow(pendingDestroy[i]);
            pendingDestroy.Clear();
            routines.RemoveAll(co => co.done);
            components.RemoveAll(c => c.destroyed);
            inFrame = false;
        }

        // Runs frames of dt simulated time, sleeping about 1 ms of real time per frame so that
        // background requests can finish.
        public static void Run(float seconds, float dt = 1 / 60f)
        {
            for (double t = 0; t < seconds - 1e-6; t += dt)
            {
                Frame(dt);
                Thread.Sleep(1);
            }
        }

        public static bool RunUntil(Func<bool> condition, float maxSeconds, float dt = 1 / 60f)
        {
            for (double t = 0; ; t += dt)
            {
                if (condition()) return true;
                if (t >= maxSeconds - 1e-6) return false;
                Frame(dt);
                Thread.Sleep(1);
            }
        }

        // Destroys every object (kept ones too) and clears the loop state; scene builders stay.
        public static void Reset()
        {
            inFrame = false;
            building = false;
            foreach (var g in objects.ToArray())
                if (!g.destroyed && g.transform.parentT == null) DestroyNow(g);
            objects.Clear();
            components.Clear();
            routines.Clear();
            pendingDestroy.Clear();
            touching.Clear();
            Input.pending.Clear();
            Input.current.Clear();
            pendingScene = null;
            SceneName = "";
            clock = 0;
            Time.deltaTime = Time.time = 0;
            Time.frameCount = 0;
            PlayerPrefs.Reload();
        }

        public static void Quit() => Broadcast("OnApplicationQuit");
        public static void Pause(bool paused) => Broadcast("OnApplicationPause", paused);

        static void Broadcast(string method, params object[] args)
        {
            foreach (var c in components.ToArray())
                if (c is MonoBehaviour mb && !mb.destroyed && mb.gameObject.activeInHierarchy) Call(mb, method, args);
        }

        static void LoadPendingScene()
        {
            string name = pendingScene;
            pendingScene = null;
            if (!scenes.TryGetValue(name, out var build))
            {
                Debug.LogError("Scene '" + name + "' couldn't be loaded: it is not registered.");
                return;
            }
            foreach (var g in objects.ToArray())
                if (!g.destroyed && !g.keep && g.transform.parentT == null) DestroyNow(g);
            SceneName = name;
            building = true;
            try { build(); }
            catch (Exception e) { Debug.LogException(e); }
            finally { building = false; }
            AwakeAll(components.ToArray());
        }

        // Awake for components on active objects that have not had it, unless a builder is running.
        internal static void AwakeAll(IEnumerable<Component> list)
        {
            if (building) return;
            foreach (var c in list.ToArray())
                if (c is MonoBehaviour mb && !mb.awoken && !mb.destroyed && mb.gameObject.activeInHierarchy)
                {
                    mb.awoken = true;
                    Call(mb, "Awake");
                }
        }

        static bool Runs(MonoBehaviour mb) => !mb.destroyed && mb.enabled && mb.gameObject.activeInHierarchy;

        internal static void DestroyNow(Object o)
        {
            if (o.destroyed) return;
            if (o is GameObject g)
            {
                g.transform.parentT?.children.Remove(g.transform);
                var all = g.GetComponentsInTree();
                foreach (var c in all)
                    if (c is MonoBehaviour mb && mb.awoken && !mb.destroyed) Call(mb, "OnDestroy");
                foreach (var c in all)
                {
                    StopRoutines(c);
                    c.destroyed = true;
                    c.gameObject.destroyed = true;
                    objects.Remove(c.gameObject);
                }
            }
            else if (o is Component c)
            {
                if (c is Transform) return; // like Unity, a Transform cannot be destroyed on its own
                if (c is MonoBehaviour mb && mb.awoken) Call(mb, "OnDestroy");
                StopRoutines(c);
                c.destroyed = true;
                c.gameObject.components.Remove(c);
            }
            else o.destroyed = true;
        }

        // ---- reflection ----
        static readonly Dictionary<(Type, string, int), MethodInfo> methods = new Dictionary<(Type, string, int), MethodInfo>();

        internal static MethodInfo FindMethod(Type type, string name, int argc)
        {
            if (methods.TryGetValue((type, name, argc), out var found)) return found;
            for (Type t = type; t != null && found == null; t = t.BaseType)
                found = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                         .FirstOrDefault(m => m.Name == name && m.GetParameters().Length == argc);
            return methods[(type, name, argc)] = found;
        }

        internal static object Call(Component c, string name, params object[] args)
        {
            var m = FindMethod(c.GetType(), name, args.Length);
            return m == null ? null : Invoke(m, c, args);
        }

        // Exceptions are printed and do not stop the frame, as in Unity.
        internal static object Invoke(MethodInfo m, object target, object[] args)
        {
            try { return m.Invoke(target, args); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            catch (Exception e) { Debug.LogException(e); }
            return null;
        }

        // ---- coroutines ----
        internal static Coroutine StartRoutine(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null) throw new ArgumentNullException(nameof(routine));
            if (!owner.gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the game object '" + owner.name + "' is inactive!");
                return null;
            }
            var co = new Coroutine { owner = owner, routine = routine };
            routines.Add(co);
            Step(co);
            return co;
        }

        internal static void StopRoutines(Component owner)
        {
            foreach (var co in routines)
                if (co.owner == owner) co.done = true;
        }

        static bool OwnerGone(Coroutine co) => co.owner.destroyed || !co.owner.gameObject.activeInHierarchy;

        static bool Ready(Coroutine co)
        {
            switch (co.wait)
            {
                case WaitForSeconds _: return clock >= co.resumeAt - 1e-6;
                case AsyncOperation op: return op.isDone;
                case Coroutine c: return c.done;
                default: return true;
            }
        }

        static void Step(Coroutine co)
        {
            co.lastStep = Time.frameCount;
            co.endOfFrame = false;
            bool more;
            try { more = co.routine.MoveNext(); }
            catch (Exception e) { Debug.LogException(e); more = false; }
            if (!more || co.done) { co.done = true; return; }
            object y = co.routine.Current;
            co.wait = y;
            // The wait is measured against the sum of the deltaTime values passed to Frame, with
            // none of the Time.timeScale scaling that Unity applies to WaitForSeconds.
            if (y is WaitForSeconds w) co.resumeAt = clock + w.seconds;
            else if (y is WaitForEndOfFrame) co.endOfFrame = true;
            else if (y is IEnumerator nested) co.wait = StartRoutine(co.owner, nested);
        }

        // ---- 3D triggers: OnTriggerEnter when two BoxColliders start to overlap ----
        static void CheckTriggers()
        {
            // Only the start of an overlap is reported: OnTriggerStay and OnTriggerExit, which
            // Unity also sends, are never sent from this check.
            var boxes = components.OfType<BoxCollider>().Where(b => !b.destroyed && b.enabled && b.gameObject.activeInHierarchy).ToArray();
            var now = new HashSet<long>();
            for (int i = 0; i < boxes.Length; i++)
                for (int j = i + 1; j < boxes.Length; j++)
                {
                    if (!boxes[i].Overlaps(boxes[j])) continue;
                    int a = Math.Min(boxes[i].id, boxes[j].id), b = Math.Max(boxes[i].id, boxes[j].id);
                    long key = ((long)a << 32) | (uint)b;
                    now.Add(key);
                    if (touching.Contains(key)) continue;
                    SendTrigger(boxes[i], boxes[j]);
                    SendTrigger(boxes[j], boxes[i]);
                }
            touching = now;
        }

        static void SendTrigger(Collider self, Collider other)
        {
            foreach (var c in self.gameObject.components.ToArray())
                if (c is MonoBehaviour mb && !mb.destroyed) Call(mb, "OnTriggerEnter", other);
        }
    }

    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal IEnumerator routine;
        internal object wait;
        internal double resumeAt;
        internal bool endOfFrame, done;
        internal int lastStep = -1;
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public class AsyncOperation : YieldInstruction
    {
        volatile bool done;
        public bool isDone => done;
        /// <summary>
        /// Progress here is only 0 or 1, while Unity reports values in between as an operation
        /// runs.
        /// </summary>
        public float progress => done ? 1f : 0f;
        internal void Finish() => done = true;
    }

    public enum TouchPhase { Began, Moved, Stationary, Ended, Canceled }

    /// <summary>
    /// Only fingerId, position and phase are kept; Unity's Touch also carries deltaPosition,
    /// deltaTime, tapCount and pressure, which have no counterpart here.
    /// </summary>
    public struct Touch
    {
        public int fingerId { get; set; }
        public Vector2 position { get; set; }
        public TouchPhase phase { get; set; }
    }

    // Touches reported by Host.Touch show in the next frame (one report per finger per frame);
    // Began/Moved turn Stationary in later frames, Ended/Canceled show for one frame.
    public static class Input
    {
        internal static readonly List<Touch> current = new List<Touch>();
        internal static readonly List<Touch> pending = new List<Touch>();

        public static int touchCount => current.Count;
        public static Touch GetTouch(int index) => current[index];

        internal static void Advance()
        {
            current.RemoveAll(t => t.phase == TouchPhase.Ended || t.phase == TouchPhase.Canceled);
            for (int i = 0; i < current.Count; i++)
                current[i] = new Touch { fingerId = current[i].fingerId, position = current[i].position, phase = TouchPhase.Stationary };
            var seen = new HashSet<int>();
            for (int i = 0; i < pending.Count;)
            {
                var t = pending[i];
                if (!seen.Add(t.fingerId)) { i++; continue; }
                pending.RemoveAt(i);
                int at = current.FindIndex(c => c.fingerId == t.fingerId);
                if (at >= 0) current[at] = t; else current.Add(t);
            }
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
    }

    public static class SceneManager
    {
        public static void LoadScene(string sceneName) => Host.LoadScene(sceneName);
        public static Scene GetActiveScene() => new Scene { name = Host.SceneName };
    }
}
