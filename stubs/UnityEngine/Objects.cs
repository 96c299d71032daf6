// Stand-in for Unity's object model: Object, GameObject, Component, Behaviour, MonoBehaviour, Transform, RectTransform.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        static int lastId;
        internal int id = ++lastId;
        internal bool destroyed;
        string objName = "";

        public virtual string name { get => objName; set => objName = value; }
        public override string ToString() => name + " (" + GetType().FullName + ")";
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => id;

        // A destroyed object compares equal to null and converts to false, as in Unity.
        static bool IsNull(Object o) => ReferenceEquals(o, null) || o.destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);

        public static void Destroy(Object obj)
        {
            if (ReferenceEquals(obj, null) || obj.destroyed) return;
            // Outside a frame the object is destroyed at once, unlike Unity, where Destroy always
            // waits until after the current Update loop; inside a frame it is queued for later.
            if (Host.inFrame) Host.pendingDestroy.Add(obj);
            else Host.DestroyNow(obj);
        }

        /// <summary>
        /// A child object marks its root as kept, unlike Unity, where DontDestroyOnLoad works only
        /// on root objects and only logs a warning for a child.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go == null) return;
            Transform t = go.transform;
            while (t.parentT != null) t = t.parentT;
            t.gameObject.keep = true;
        }

        /// <summary>
        /// Only components are searched, so FindObjectsOfType&lt;GameObject&gt;() returns an empty
        /// array here, unlike Unity, which returns the active GameObjects.
        /// </summary>
        public static T[] FindObjectsOfType<T>() where T : Object =>
            Host.components.Where(c => !c.destroyed && c is T && c.gameObject.activeInHierarchy).Cast<T>().ToArray();

        // Clones the whole GameObject hierarchy of a GameObject or Component; component fields are
        // copied shallowly, and references into the cloned hierarchy are pointed at the clones.
        public static T Instantiate<T>(T original) where T : Object
        {
            GameObject root = original as GameObject ?? (original as Component)?.gameObject;
            if (root == null)
            {
                var copy = (Object)original.MemberwiseClone();
                copy.id = ++lastId;
                copy.name = original.name + "(Clone)";
                return (T)copy;
            }
            var map = new Dictionary<Object, Object>();
            var made = new List<Component>();
            GameObject clone = CloneTree(root, null, map, made);
            clone.name = root.name + "(Clone)";
            foreach (var c in made) Remap(c, map);
            Host.AwakeAll(made);
            return (T)map[original];
        }

        static GameObject CloneTree(GameObject src, Transform parent, Dictionary<Object, Object> map, List<Component> made)
        {
            var g = new GameObject(src.name, false) { tag = src.tag };
            g.active = src.active;
            map[src] = g;
            foreach (var c in src.components)
            {
                var k = (Component)c.MemberwiseClone();
                k.id = ++lastId;
                k.go = g;
                if (k is MonoBehaviour mb) mb.awoken = mb.started = false;
                if (k is Transform t)
                {
                    g.tr = t;
                    t.children = new List<Transform>();
                    t.parentT = parent;
                    parent?.children.Add(t);
                }
                g.components.Add(k);
                Host.components.Add(k);
                map[c] = k;
                made.Add(k);
            }
            foreach (var child in src.transform.children.ToArray()) CloneTree(child.gameObject, g.tr, map, made);
            return g;
        }

        static readonly Dictionary<Type, FieldInfo[]> userFields = new Dictionary<Type, FieldInfo[]>();

        static void Remap(Component c, Dictionary<Object, Object> map)
        {
            Type type = c.GetType();
            if (!userFields.TryGetValue(type, out var fields))
            {
                var list = new List<FieldInfo>();
                for (Type t = type; t != null && t.Assembly != typeof(Object).Assembly; t = t.BaseType)
                    list.AddRange(t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly));
                userFields[type] = fields = list.ToArray();
            }
            // Only fields holding an Object or an Object[] are pointed at clones. List fields keep
            // pointing at the originals, and other reference fields such as number arrays stay
            // shared with the original. Unity instead copies serialized data and remaps references
            // in lists too.
            foreach (var f in fields)
            {
                object v = f.GetValue(c);
                if (v is Object o && map.TryGetValue(o, out var m)) f.SetValue(c, m);
                else if (v is Object[] arr)
                {
                    var copy = (Object[])arr.Clone();
                    for (int i = 0; i < copy.Length; i++)
                        if (!ReferenceEquals(copy[i], null) && map.TryGetValue(copy[i], out var mi)) copy[i] = mi;
                    f.SetValue(c, copy);
                }
            }
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal Transform tr;
        internal bool active = true;
        internal bool keep;

        public string tag { get; set; } = "Untagged";
        public Transform transform => tr;
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (tr.parentT == null || tr.parentT.gameObject.activeInHierarchy);

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, new Type[0]) { }
        public GameObject(string name, params Type[] components) : this(name, false)
        {
            Attach(Array.IndexOf(components, typeof(RectTransform)) >= 0 ? new RectTransform() : new Transform());
            foreach (var t in components)
                if (t != typeof(Transform) && t != typeof(RectTransform)) AddComponent(t);
        }
        internal GameObject(string name, bool unused)
        {
            this.name = name;
            Host.objects.Add(this);
        }

        void Attach(Component c)
        {
            c.go = this;
            if (c is Transform t) tr = t;
            components.Add(c);
            Host.components.Add(c);
        }

        public void SetActive(bool value)
        {
            if (active == value) return;
            active = value;
            var below = GetComponentsInTree();
            if (value) Host.AwakeAll(below);
            else foreach (var c in below) Host.StopRoutines(c);
        }

        internal List<Component> GetComponentsInTree()
        {
            var list = new List<Component>(components);
            foreach (var child in tr.children) list.AddRange(child.gameObject.GetComponentsInTree());
            return list;
        }

        public Component AddComponent(Type componentType)
        {
            var c = (Component)Activator.CreateInstance(componentType, true);
            Attach(c);
            if (c.WantsRect && !(tr is RectTransform)) SwapToRect();
            Host.AwakeAll(new[] { c });
            return c;
        }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        // UI components need a RectTransform: replace the Transform, keeping its values and children.
        void SwapToRect()
        {
            var old = tr;
            var rt = new RectTransform { localPosition = old.localPosition, localScale = old.localScale };
            rt.go = this;
            rt.parentT = old.parentT;
            rt.children = old.children;
            foreach (var child in rt.children) child.parentT = rt;
            if (old.parentT != null) old.parentT.children[old.parentT.children.IndexOf(old)] = rt;
            components[components.IndexOf(old)] = rt;
            Host.components[Host.components.IndexOf(old)] = rt;
            old.destroyed = true;
            tr = rt;
        }

        public Component GetComponent(Type type) => components.FirstOrDefault(c => !c.destroyed && type.IsInstanceOfType(c));
        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

        public T GetComponentInChildren<T>()
        {
            if (!activeInHierarchy) return default;
            var c = GetComponent<T>();
            if (c != null) return c;
            foreach (var child in tr.children)
            {
                c = child.gameObject.GetComponentInChildren<T>();
                if (c != null) return c;
            }
            return default;
        }

        public static GameObject Find(string name) =>
            Host.objects.FirstOrDefault(g => !g.destroyed && g.name == name && g.activeInHierarchy);

        // Calls the instance method of that name on every component; with a value, the
        // one-parameter overload gets it (strings are converted for int/float/bool parameters).
        public void SendMessage(string methodName, object value = null)
        {
            bool received = false;
            foreach (var c in components.ToArray())
            {
                if (c.destroyed) continue;
                MethodInfo m = Host.FindMethod(c.GetType(), methodName, value == null ? 0 : 1)
                               ?? Host.FindMethod(c.GetType(), methodName, value == null ? 1 : 0);
                if (m == null) continue;
                received = true;
                var ps = m.GetParameters();
                object[] args = new object[ps.Length];
                if (ps.Length == 1)
                {
                    Type pt = ps[0].ParameterType;
                    args[0] = value == null ? (pt.IsValueType ? Activator.CreateInstance(pt) : null)
                        : pt.IsInstanceOfType(value) ? value : Convert.ChangeType(value, pt, CultureInfo.InvariantCulture);
                }
                Host.Invoke(m, c, args);
            }
            if (!received) Debug.LogError("SendMessage " + methodName + " has no receiver!");
        }
    }

    public class Component : Object
    {
        internal GameObject go;
        public GameObject gameObject => go;
        public Transform transform => go.tr;
        public string tag { get => go.tag; set => go.tag = value; }
        public override string name
        {
            get => go != null ? go.name : base.name;
            set { if (go != null) go.name = value; else base.name = value; }
        }
        public Component GetComponent(Type type) => go.GetComponent(type);
        public T GetComponent<T>() => go.GetComponent<T>();
        public T GetComponentInChildren<T>() => go.GetComponentInChildren<T>();

        internal virtual bool WantsRect => false;
        internal virtual void Tick(float deltaTime) { }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started;

        // Runs the routine at once up to its first yield, as Unity does.
        public Coroutine StartCoroutine(IEnumerator routine) => Host.StartRoutine(this, routine);
        public void StopCoroutine(Coroutine routine) { if (routine != null) routine.done = true; }
        public void StopCoroutine(IEnumerator routine)
        {
            foreach (var co in Host.routines)
                if (co.owner == this && co.routine == routine) co.done = true;
        }
        public void StopAllCoroutines() => Host.StopRoutines(this);
    }

    // Positions ignore rotation: position = parent.position + Scale(parent.lossyScale, localPosition).
    public class Transform : Component
    {
        internal Transform parentT;
        internal List<Transform> children = new List<Transform>();

        public Vector3 localPosition { get; set; }
        public Vector3 localScale { get; set; } = Vector3.one;

        // Simplification: setting parent keeps the local values (Unity keeps the world ones);
        // use SetParent(p, true) for that.
        public Transform parent { get => parentT; set => SetParent(value, false); }

        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            Vector3 pos = position, scale = lossyScale;
            parentT?.children.Remove(this);
            parentT = newParent;
            newParent?.children.Add(this);
            if (worldPositionStays)
            {
                position = pos;
                Vector3 ps = newParent == null ? Vector3.one : newParent.lossyScale;
                localScale = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
            }
            if (gameObject.activeInHierarchy) Host.AwakeAll(gameObject.GetComponentsInTree());
        }

        static float Div(float a, float b) => b == 0 ? 0 : a / b;

        public Vector3 position
        {
            get => parentT == null ? localPosition : parentT.position + Vector3.Scale(parentT.lossyScale, localPosition);
            set
            {
                if (parentT == null) { localPosition = value; return; }
                Vector3 d = value - parentT.position, s = parentT.lossyScale;
                localPosition = new Vector3(Div(d.x, s.x), Div(d.y, s.y), Div(d.z, s.z));
            }
        }
        public Vector3 lossyScale => parentT == null ? localScale : Vector3.Scale(parentT.lossyScale, localScale);
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];

        // Finds a child by name; a path "a/b" descends.
        public Transform Find(string n)
        {
            Transform t = this;
            foreach (var part in n.Split('/'))
            {
                t = t.children.FirstOrDefault(c => c.name == part);
                if (t == null) return null;
            }
            return t;
        }
    }

    public class RectTransform : Transform
    {
        /// <summary>
        /// These are plain stored values: unlike Unity, changing anchoredPosition or sizeDelta does
        /// not move the object or change localPosition, and layout never updates them.
        /// </summary>
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class HideInInspector : Attribute { }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public sealed class HeaderAttribute : Attribute
    {
        public readonly string header;
        public HeaderAttribute(string header) { this.header = header; }
    }
}
