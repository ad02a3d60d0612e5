// Stand-in for the Unity engine's object model: objects with Unity's null for destroyed ones,
// GameObjects, components, transforms and behaviours, Instantiate of whole hierarchies, and a
// frame step (Frame.Step, called by the host) that runs Start, Update and coroutines, and the
// scene unload (Frame.UnloadScene) that ends a world.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None, InstanceID }

    public class Object
    {
        private string m_name = "";
        internal bool m_destroyed;

        public virtual string name { get => m_name; set => m_name = value; }

        private static bool Alive(Object o) => o is not null && !o.m_destroyed;

        public static bool operator ==(Object a, Object b) => Alive(a) || Alive(b) ? ReferenceEquals(a, b) : true;
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => Alive(o);
        public override string ToString() => name;

        /// <summary>
        /// Destruction happens at once here. Unity defers Destroy to the end of the current frame,
        /// so the object still counts as alive until then.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (!Alive(obj)) return;
            if (obj is GameObject go) go.DestroyTree();
            else if (obj is Component component) component.Detach();
            obj.m_destroyed = true;
        }

        public static void DontDestroyOnLoad(Object target) => (target is Component c ? c.gameObject : (GameObject)target).m_keepOnLoad = true;

        // Clones the whole hierarchy, points references inside it at the copies, then wakes it.
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            GameObject source = original is Component c ? c.gameObject : (GameObject)(Object)original;
            var map = new Dictionary<Object, Object>();
            GameObject copy = source.CopyTree(null, map);
            copy.name = source.name + "(Clone)";
            copy.transform.localPosition = position;
            copy.transform.localRotation = rotation;
            foreach (Object made in map.Values.ToList()) Remap(made, map);
            copy.Wake();
            return (T)map[original];
        }

        private static void Remap(Object target, Dictionary<Object, Object> map)
        {
            for (Type type = target.GetType(); type != typeof(Object); type = type.BaseType)
            {
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (field.GetValue(target) is Object value && map.TryGetValue(value, out Object mapped))
                        field.SetValue(target, mapped);
                }
            }
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            return GameObject.s_all.Where(go => go.activeInHierarchy)
                .SelectMany(go => go is T self ? new Object[] { self } : go.m_components.ToArray()).OfType<T>().ToArray();
        }

        // Runs a message such as Awake or OnTriggerEnter on the target when its type declares it.
        internal static bool Call(object target, string method, params object[] args)
        {
            for (Type type = target.GetType(); type != null; type = type.BaseType)
            {
                MethodInfo info = type.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(m => m.Name == method && m.GetParameters().Length == args.Length);
                if (info == null) continue;
                try { info.Invoke(target, args); }
                catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
                return true;
            }
            return false;
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> s_all = new List<GameObject>();
        internal readonly List<Component> m_components = new List<Component>();
        internal bool m_keepOnLoad;

        public GameObject(string name = "New Game Object")
        {
            this.name = name;
            transform = (Transform)Attach(new Transform());
            s_all.Add(this);
        }

        public Transform transform { get; }
        public GameObject gameObject => this;
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Neither OnEnable nor OnDisable is ever sent. Unity sends them when an object is
        /// activated or deactivated.
        /// </summary>
        public void SetActive(bool value)
        {
            activeSelf = value;
            if (value) Wake();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            Component component = Attach((Component)Activator.CreateInstance(type, true));
            if (activeInHierarchy && component is MonoBehaviour behaviour) behaviour.Wake();
            return component;
        }

        private Component Attach(Component component)
        {
            component.m_gameObject = this;
            m_components.Add(component);
            if (component is MonoBehaviour behaviour) MonoBehaviour.s_live.Add(behaviour);
            return component;
        }

        public T GetComponent<T>() => m_components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => m_components.OfType<T>().ToArray();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            if (!includeInactive && !activeInHierarchy) return Array.Empty<T>();
            return GetComponents<T>().Concat(transform.m_children.SelectMany(child => child.gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray();
        }

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        // Calls the named method on every component of this object that has it.
        public void SendMessage(string methodName, object value = null)
        {
            // A method that no component has is silently skipped. With Unity's default
            // SendMessageOptions.RequireReceiver, that case logs an error.
            foreach (Component component in m_components.ToArray())
                Call(component, methodName, value == null ? Array.Empty<object>() : new[] { value });
        }

        internal void Wake()
        {
            if (!activeInHierarchy) return;
            foreach (MonoBehaviour behaviour in m_components.OfType<MonoBehaviour>().ToArray()) behaviour.Wake();
            foreach (Transform child in transform.m_children.ToArray()) child.gameObject.Wake();
        }

        internal GameObject CopyTree(Transform parent, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(name) { activeSelf = activeSelf };
            map[this] = copy;
            map[transform] = copy.transform;
            copy.transform.SetParent(parent, false);
            copy.transform.localPosition = transform.localPosition;
            copy.transform.localRotation = transform.localRotation;
            foreach (Component component in m_components.Where(c => c is not Transform))
                map[component] = copy.Attach(component.CloneFor());
            foreach (Transform child in transform.m_children)
                child.gameObject.CopyTree(copy.transform, map);
            return copy;
        }

        internal void DestroyTree()
        {
            foreach (Transform child in transform.m_children.ToArray()) Destroy(child.gameObject);
            foreach (Component component in m_components.ToArray()) Destroy(component);
            transform.SetParent(null, false);
            s_all.Remove(this);
        }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;

        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject.transform;
        public override string name { get => m_gameObject.name; set => m_gameObject.name = value; }

        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
        public T GetComponentInParent<T>() => m_gameObject.GetComponentInParent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentsInChildren<T>(includeInactive);
        public void SendMessage(string methodName, object value = null) => m_gameObject.SendMessage(methodName, value);

        /// <summary>
        /// MemberwiseClone copies every field, private and unserialized ones included. Unity's
        /// Instantiate copies only serialized fields and leaves the rest at their initial values.
        /// </summary>
        internal virtual Component CloneFor() => (Component)MemberwiseClone();

        internal virtual void Detach() => m_gameObject.m_components.Remove(this);
    }

    public class Transform : Component
    {
        internal readonly List<Transform> m_children = new List<Transform>();
        private Transform m_parent;

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Transform parent { get => m_parent; set => SetParent(value); }

        public Vector3 position
        {
            get => m_parent == null ? localPosition : m_parent.position + m_parent.rotation * localPosition;
            set => localPosition = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * (value - m_parent.position);
        }

        public Quaternion rotation
        {
            get => m_parent == null ? localRotation : m_parent.rotation * localRotation;
            set => localRotation = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * value;
        }

        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;
            m_parent?.m_children.Remove(this);
            m_parent = newParent;
            newParent?.m_children.Add(this);
            if (!worldPositionStays) return;
            position = worldPosition;
            rotation = worldRotation;
        }

        // A path such as "a/b" walks down one child name at a time.
        public Transform Find(string path)
        {
            Transform found = this;
            foreach (string part in path.Split('/'))
            {
                found = found.m_children.FirstOrDefault(child => child.name == part);
                if (found == null) return null;
            }
            return found;
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class Collider : Component
    {
        public bool isTrigger { get; set; }
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_seconds;
        public WaitForSeconds(float seconds) { m_seconds = seconds; }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly IEnumerator m_routine;
        internal float m_resumeTime;
        internal int m_resumeFrame;
        internal bool m_done;

        internal Coroutine(IEnumerator routine) { m_routine = routine; }

        // Runs to the next yield and works out when the routine may go on.
        internal void Advance()
        {
            if (!m_routine.MoveNext()) { m_done = true; return; }
            m_resumeFrame = Time.frameCount + 1;
            // Only WaitForSeconds is treated specially. Any other yielded value, a Coroutine
            // included, waits a single frame, while Unity waits for a yielded Coroutine to finish.
            m_resumeTime = m_routine.Current is WaitForSeconds wait ? Time.time + wait.m_seconds : 0f;
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal static readonly List<MonoBehaviour> s_live = new List<MonoBehaviour>();
        private List<Coroutine> m_routines = new List<Coroutine>();
        private bool m_awoken, m_started;

        // Like Unity, the routine runs at once up to its first yield.
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine(routine);
            m_routines.Add(coroutine);
            coroutine.Advance();
            return coroutine;
        }

        internal void Wake()
        {
            if (m_awoken) return;
            m_awoken = true;
            Call(this, "Awake");
        }

        internal override Component CloneFor()
        {
            var copy = (MonoBehaviour)base.CloneFor();
            copy.m_routines = new List<Coroutine>();
            copy.m_awoken = copy.m_started = false;
            return copy;
        }

        internal override void Detach()
        {
            base.Detach();
            s_live.Remove(this);
            if (m_awoken) Call(this, "OnDestroy");
        }

        internal bool Runs => !m_destroyed && enabled && gameObject.activeInHierarchy;

        internal void StepStart()
        {
            if (!Runs || m_started) return;
            m_started = true;
            Call(this, "Start");
        }

        internal void StepRoutines()
        {
            foreach (Coroutine routine in m_routines.ToArray())
            {
                // A disabled behaviour or an inactive object only pauses its routines here. Unity
                // keeps running the coroutines of a disabled behaviour and stops them outright
                // when the object is deactivated.
                if (!Runs) return;
                if (!routine.m_done && Time.frameCount >= routine.m_resumeFrame && Time.time >= routine.m_resumeTime) routine.Advance();
            }
            m_routines.RemoveAll(r => r.m_done);
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    // The stand-in's main loop, stepped by the host: one call is one frame.
    public static class Frame
    {
        public static void Step(float deltaTime = 0.1f)
        {
            Time.frameCount++;
            Time.time += deltaTime;
            MonoBehaviour[] live = MonoBehaviour.s_live.ToArray();
            foreach (MonoBehaviour behaviour in live) behaviour.StepStart();
            foreach (MonoBehaviour behaviour in live)
                if (behaviour.Runs) Object.Call(behaviour, "Update");
            foreach (MonoBehaviour behaviour in live) behaviour.StepRoutines();
        }

        // Stand-in-only: the host leaving a world unloads its scene, as the game does; every root
        // object but those kept with DontDestroyOnLoad goes with it.
        public static void UnloadScene()
        {
            foreach (GameObject root in GameObject.s_all.Where(go => go.transform.parent == null && !go.m_keepOnLoad).ToArray())
                Object.Destroy(root);
        }
    }
}
