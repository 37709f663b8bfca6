// Stand-in for the Unity engine: objects, the scene hierarchy, components and the MonoBehaviour
// lifecycle, run by the host through Host.RunFrame. Only what the project's scripts call.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;

        public virtual string name { get; set; } = "";

        public static bool operator ==(Object x, Object y)
        {
            bool xNull = x is null || x.destroyed, yNull = y is null || y.destroyed;
            if (xNull || yNull) return xNull && yNull;
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) => !(x == y);
        public static implicit operator bool(Object o) => !(o is null) && !o.destroyed;
        public override bool Equals(object other) => other is Object o ? this == o : other is null && destroyed;
        public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);

        /// <summary>Takes effect at the end of the frame.</summary>
        public static void Destroy(Object obj)
        {
            if (!(obj is null)) Host.pendingDestroy.Add(obj);
        }

        /// <summary>
        /// Only a GameObject can be cloned in this stub, since the cast throws for a component.
        /// Unity instead copies the component's whole GameObject and returns the matching copied
        /// component.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            var copy = Host.Clone((GameObject)(Object)original, parent, null, null);
            return (T)(Object)copy;
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            var copy = Host.Clone((GameObject)(Object)original, null, position, rotation);
            return (T)(Object)copy;
        }

        /// <summary>
        /// The sort mode is ignored, so InstanceID gives the same scene-list order as None in this
        /// stub, unlike Unity, which sorts the result by instance ID.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            var found = new List<T>();
            foreach (var go in Host.objects.ToArray())
            {
                if (go.destroyed || !go.activeInHierarchy) continue;
                if (go is T self) found.Add(self);
                foreach (var c in go.components) if (c is T t) found.Add(t);
            }
            return found.ToArray();
        }
    }

    public enum FindObjectsSortMode { None, InstanceID }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Only the constructor runs in this stub, while Unity's CreateInstance also calls the new
        /// object's Awake and OnEnable.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool asset;
        private bool active = true;

        public Transform transform { get; private set; }
        /// <summary>
        /// Any string is accepted as a tag in this stub, whereas Unity throws when a tag is set
        /// that is not defined in the project's tag list.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => active;

        public bool activeInHierarchy
        {
            get
            {
                for (var t = transform; t != null; t = t.parent)
                    if (!t.gameObject.active || t.gameObject.asset) return false;
                return !destroyed;
            }
        }

        public GameObject() : this("New Game Object") { }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            this.components.Add(transform);
            asset = Host.loadingAsset;
            if (!asset) Host.objects.Add(this);
            foreach (var type in components) AddComponent(type);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            foreach (RequireComponent require in type.GetCustomAttributes(typeof(RequireComponent), true))
                if (GetComponent(require.type) == null) AddComponent(require.type);
            if (typeof(Transform).IsAssignableFrom(type))
            {
                if (!(transform is RectTransform)) ReplaceTransform(new RectTransform());
                return transform;
            }
            var component = AddRaw(type);
            if (component is MonoBehaviour behaviour && activeInHierarchy) behaviour.Activate();
            return component;
        }

        internal Component AddRaw(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            components.Add(component);
            if (component is MonoBehaviour behaviour) Host.behaviours.Add(behaviour);
            return component;
        }

        internal void ReplaceTransform(Transform next)
        {
            var old = transform;
            next.gameObject = this;
            next.CopyPose(old);
            next.parentTransform = old.parentTransform;
            if (old.parentTransform != null)
                old.parentTransform.children[old.parentTransform.children.IndexOf(old)] = next;
            next.children.AddRange(old.children);
            foreach (var child in next.children) child.parentTransform = next;
            components[0] = next;
            transform = next;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

        public Component GetComponent(Type type)
        {
            foreach (var c in components) if (type.IsInstanceOfType(c) && !c.destroyed) return c;
            return null;
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            var all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default;
        }

        /// <summary>Self first, then depth first, as Unity orders them.</summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(transform, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(Transform node, bool includeInactive, List<T> found)
        {
            if (node.destroyed || (!includeInactive && !node.gameObject.activeInHierarchy)) return;
            foreach (var c in node.gameObject.components) if (c is T t && !c.destroyed) found.Add(t);
            foreach (var child in node.children.ToArray()) Collect(child, includeInactive, found);
        }

        public bool CompareTag(string value) => tag == value;

        public void SetActive(bool value)
        {
            if (active == value) return;
            Host.ChangeHierarchy(this, () => active = value);
        }

        public static GameObject CreatePrimitive(PrimitiveType type) => Primitives.Create(type);
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public string tag { get => gameObject.tag; set => gameObject.tag = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        private bool isEnabled = true;

        public bool enabled
        {
            get => isEnabled;
            set
            {
                if (isEnabled == value) return;
                isEnabled = value;
                if (this is MonoBehaviour behaviour && gameObject.activeInHierarchy)
                {
                    if (value) behaviour.Activate();
                    else behaviour.Call("OnDisable");
                }
            }
        }

        internal void SetEnabledRaw(bool value) => isEnabled = value;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started;
        private static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();

        internal bool Running => !destroyed && awoken && enabled && gameObject.activeInHierarchy;

        internal void Activate()
        {
            if (!awoken)
            {
                awoken = true;
                Call("Awake");
            }
            if (enabled && !destroyed) Call("OnEnable");
        }

        internal void Call(string method)
        {
            var type = GetType();
            if (!methods.TryGetValue((type, method), out var info))
            {
                for (var t = type; info == null && t != typeof(MonoBehaviour); t = t.BaseType)
                    info = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                methods[(type, method)] = info;
            }
            try
            {
                info?.Invoke(this, null);
            }
            catch (TargetInvocationException e)
            {
                // The script's exception is rethrown with its own stack, so it leaves RunFrame and
                // stops the host's loop. Unity instead logs the exception and carries on with the
                // other scripts and later frames.
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            }
        }

        internal int ExecutionOrder => GetType().GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0;
    }

    public class Transform : Component
    {
        internal Transform parentTransform;
        internal readonly List<Transform> children = new List<Transform>();
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        internal void CopyPose(Transform other)
        {
            localPosition = other.localPosition;
            localRotation = other.localRotation;
            localScale = other.localScale;
        }

        public Transform parent
        {
            get => parentTransform;
            set => SetParent(value);
        }

        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        public int GetSiblingIndex() => parentTransform != null ? parentTransform.children.IndexOf(this) : Host.objects.Where(o => o.transform.parentTransform == null).ToList().IndexOf(gameObject);

        public Vector3 position
        {
            get => parentTransform == null ? localPosition : parentTransform.TransformPoint(localPosition);
            set => localPosition = parentTransform == null ? value : parentTransform.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parentTransform == null ? localRotation : parentTransform.rotation * localRotation;
            set => localRotation = parentTransform == null ? value : Quaternion.Inverse(parentTransform.rotation) * value;
        }

        public Vector3 lossyScale => parentTransform == null ? localScale : Vector3.Scale(parentTransform.lossyScale, localScale);
        public Vector3 forward => rotation * Vector3.forward;

        public Vector3 TransformPoint(Vector3 point)
        {
            var local = localRotation * Vector3.Scale(localScale, point) + localPosition;
            return parentTransform == null ? local : parentTransform.TransformPoint(local);
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            var local = parentTransform == null ? point : parentTransform.InverseTransformPoint(point);
            local = Quaternion.Inverse(localRotation) * (local - localPosition);
            return new Vector3(Divide(local.x, localScale.x), Divide(local.y, localScale.y), Divide(local.z, localScale.z));
        }

        private static float Divide(float value, float scale) => Mathf.Abs(scale) < 1e-12f ? 0f : value / scale;

        public void SetParent(Transform newParent) => SetParent(newParent, true);

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            if (newParent == parentTransform) return;
            Vector3 worldPosition = position, worldScale = lossyScale;
            Quaternion worldRotation = rotation;
            Host.ChangeHierarchy(gameObject, () =>
            {
                parentTransform?.children.Remove(this);
                parentTransform = newParent;
                newParent?.children.Add(this);
            });
            if (!worldPositionStays) return;
            rotation = worldRotation;
            var parentScale = newParent != null ? newParent.lossyScale : Vector3.one;
            localScale = new Vector3(Divide(worldScale.x, parentScale.x), Divide(worldScale.y, parentScale.y), Divide(worldScale.z, parentScale.z));
            position = worldPosition;
        }

        public void SetPositionAndRotation(Vector3 worldPosition, Quaternion worldRotation)
        {
            position = worldPosition;
            rotation = worldRotation;
        }

        public void LookAt(Vector3 target) => rotation = Quaternion.LookRotation(target - position, Vector3.up);
    }

    /// <summary>What the host calls in place of the engine's player loop.</summary>
    public static class Host
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        internal static readonly List<Object> pendingDestroy = new List<Object>();
        internal static bool loadingAsset;

        /// <summary>Starts a fresh, empty scene with the clock at zero.</summary>
        public static void NewScene()
        {
            objects.Clear();
            behaviours.Clear();
            pendingDestroy.Clear();
            Time.time = 0f;
            Time.deltaTime = 0f;
        }

        /// <summary>One frame: Start where due, Update, LateUpdate in execution order, then the deferred destroys.</summary>
        public static void RunFrame(float deltaTime)
        {
            // A frame in this stub runs only Start, Update and LateUpdate, then the deferred
            // destroys. Unity's player loop also runs FixedUpdate, coroutines and rendering.
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            var order = behaviours.OrderBy(b => b.ExecutionOrder).ToArray();
            foreach (var b in order)
                if (b.Running && !b.started)
                {
                    b.started = true;
                    b.Call("Start");
                }
            foreach (var b in order) if (b.Running && b.started) b.Call("Update");
            foreach (var b in order) if (b.Running && b.started) b.Call("LateUpdate");
            var doomed = pendingDestroy.ToArray();
            pendingDestroy.Clear();
            foreach (var obj in doomed) DestroyNow(obj);
        }

        private static void DestroyNow(Object obj)
        {
            if (obj.destroyed) return;
            if (obj is GameObject go)
            {
                go.transform.parentTransform?.children.Remove(go.transform);
                TearDown(go.transform);
            }
            else if (obj is Component c)
            {
                // Destroying a Transform is silently ignored in this stub, whereas Unity refuses
                // it with a logged error.
                if (c is Transform) return;
                Retire(c);
                c.gameObject.components.Remove(c);
            }
            else obj.destroyed = true;
        }

        private static void TearDown(Transform node)
        {
            foreach (var c in node.gameObject.components.ToArray()) Retire(c);
            foreach (var child in node.children.ToArray()) TearDown(child);
            node.gameObject.destroyed = true;
            objects.Remove(node.gameObject);
        }

        private static void Retire(Component c)
        {
            if (c is MonoBehaviour b)
            {
                if (b.Running) b.Call("OnDisable");
                if (b.awoken) b.Call("OnDestroy");
                behaviours.Remove(b);
            }
            c.destroyed = true;
        }

        /// <summary>Applies a change to the hierarchy, then wakes or disables what it turned on or off.</summary>
        internal static void ChangeHierarchy(GameObject root, Action change)
        {
            var before = Subtree(root).Where(g => g.activeInHierarchy).ToHashSet();
            change();
            foreach (var go in Subtree(root))
            {
                bool now = go.activeInHierarchy, was = before.Contains(go);
                if (now == was) continue;
                foreach (var b in go.components.OfType<MonoBehaviour>().ToArray())
                {
                    if (now && go.activeInHierarchy) b.Activate();
                    else if (!now && b.awoken && b.enabled) b.Call("OnDisable");
                }
            }
        }

        private static List<GameObject> Subtree(GameObject root)
        {
            var list = new List<GameObject>();
            void Walk(Transform t)
            {
                list.Add(t.gameObject);
                foreach (var child in t.children) Walk(child);
            }
            Walk(root.transform);
            return list;
        }

        /// <summary>Deep-copies a hierarchy with its serialized fields, then wakes the copies.</summary>
        internal static GameObject Clone(GameObject original, Transform parent, Vector3? position, Quaternion? rotation)
        {
            var map = new Dictionary<Object, Object>();
            var copy = CopyTree(original, map);
            foreach (var pair in map)
                if (pair.Key is Component source && !(source is Transform)) CopyFields(source, (Component)pair.Value, map);
            var root = copy.transform;
            if (parent != null)
            {
                root.parentTransform = parent;
                parent.children.Add(root);
            }
            if (position.HasValue) root.SetPositionAndRotation(position.Value, rotation.Value);
            foreach (var go in Subtree(copy))
                if (go.activeInHierarchy)
                    foreach (var b in go.components.OfType<MonoBehaviour>().ToArray()) b.Activate();
            return copy;
        }

        private static GameObject CopyTree(GameObject source, Dictionary<Object, Object> map)
        {
            // Every copy keeps its source's name in this stub, so the clone's root lacks the
            // "(Clone)" suffix that Unity appends to an instantiated root's name.
            var copy = new GameObject(source.name) { tag = source.tag };
            if (!source.activeSelf) copy.SetActive(false);
            if (source.transform is RectTransform rect)
                copy.ReplaceTransform(new RectTransform { anchorMin = rect.anchorMin, anchorMax = rect.anchorMax, offsetMin = rect.offsetMin, offsetMax = rect.offsetMax, sizeDelta = rect.sizeDelta });
            copy.transform.CopyPose(source.transform);
            map[source] = copy;
            map[source.transform] = copy.transform;
            foreach (var c in source.components)
                if (!(c is Transform) && !c.destroyed) map[c] = copy.AddRaw(c.GetType());
            foreach (var child in source.transform.children)
            {
                var childCopy = CopyTree(child.gameObject, map).transform;
                childCopy.parentTransform = copy.transform;
                copy.transform.children.Add(childCopy);
            }
            return copy;
        }

        private static void CopyFields(Component source, Component target, Dictionary<Object, Object> map)
        {
            if (source is Behaviour behaviour) ((Behaviour)target).SetEnabledRaw(behaviour.enabled);
            for (var type = source.GetType(); type != typeof(MonoBehaviour) && type != typeof(Behaviour) && type != typeof(Component); type = type.BaseType)
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (Serialized(field, type)) field.SetValue(target, Remap(field.GetValue(source), map));
        }

        private static bool Serialized(FieldInfo field, Type owner)
        {
            if (field.IsDefined(typeof(NonSerializedAttribute)) || field.IsInitOnly || field.IsLiteral) return false;
            // The engine's own components keep all their data; scripts keep what Unity serializes.
            return owner.Assembly == typeof(Object).Assembly || field.IsPublic || field.IsDefined(typeof(SerializeField));
        }

        private static object Remap(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out var mapped) ? mapped : o;
                case string _: return value;
                case Array array:
                    var arrayCopy = (Array)array.Clone();
                    for (int i = 0; i < array.Length; i++) arrayCopy.SetValue(Remap(array.GetValue(i), map), i);
                    return arrayCopy;
                case IList list when value.GetType().IsGenericType:
                    var listCopy = (IList)Activator.CreateInstance(value.GetType());
                    foreach (var item in list) listCopy.Add(Remap(item, map));
                    return listCopy;
            }
            var type = value.GetType();
            // In this stub, a class instance without [Serializable] is shared by reference between
            // original and clone. Unity does not serialize such a field, so its clone keeps
            // whatever value its own constructor gives.
            if (type.IsValueType || !type.IsDefined(typeof(SerializableAttribute), false)) return value;
            var clone = Activator.CreateInstance(type, true);
            foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                if (!field.IsDefined(typeof(NonSerializedAttribute))) field.SetValue(clone, Remap(field.GetValue(value), map));
            return clone;
        }
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
        public static float time { get; internal set; }
    }

    public static class Application
    {
        /// <summary>
        /// Always true in this stub, whereas in Unity it is false in the editor outside Play mode.
        /// </summary>
        public static bool isPlaying => true;
        /// <summary>The player's data folder: the folder the program runs from.</summary>
        public static string dataPath => AppContext.BaseDirectory;
        public static string streamingAssetsPath => System.IO.Path.Combine(dataPath, "StreamingAssets");
    }

    public static class PlayerPrefs
    {
        /// <summary>
        /// Values live in memory only and are lost when the process ends, unlike Unity, which
        /// writes PlayerPrefs to persistent storage.
        /// </summary>
        private static readonly Dictionary<string, int> ints = new Dictionary<string, int>();
        public static int GetInt(string key, int defaultValue = 0) => ints.TryGetValue(key, out var v) ? v : defaultValue;
        public static void SetInt(string key, int value) => ints[key] = value;
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    public sealed class RequireComponent : Attribute
    {
        public readonly Type type;
        public RequireComponent(Type type) { this.type = type; }
    }

    [AttributeUsage(AttributeTargets.Class, Inherited = true)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public readonly int order;
        public DefaultExecutionOrder(int order) { this.order = order; }
    }

    public sealed class DisallowMultipleComponent : Attribute { }
    public sealed class ExecuteAlways : Attribute { }
    public sealed class SerializeField : Attribute { }

    public sealed class HeaderAttribute : Attribute
    {
        public HeaderAttribute(string header) { }
    }

    public sealed class TooltipAttribute : Attribute
    {
        public TooltipAttribute(string tooltip) { }
    }

    public sealed class MinAttribute : Attribute
    {
        public MinAttribute(float min) { }
    }

    public sealed class RangeAttribute : Attribute
    {
        public RangeAttribute(float min, float max) { }
    }

    public sealed class ColorUsageAttribute : Attribute
    {
        public ColorUsageAttribute(bool showAlpha, bool hdr) { }
    }

    public sealed class CreateAssetMenuAttribute : Attribute
    {
        public string menuName { get; set; }
        public string fileName { get; set; }
    }
}
