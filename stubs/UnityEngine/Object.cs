// Stand-in for the engine's object model (objects, components, game objects, transforms): written from the plug-in's calls, holding only the members it uses.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public enum FindObjectsSortMode
    {
        None,
    }

    // Base of every engine object: a name, an instance id and the engine's null semantics
    // (a destroyed object compares equal to null and converts to false).
    public class Object
    {
        private static int s_engineNextId;
        private static readonly List<WeakReference<Object>> s_engineAssets = new List<WeakReference<Object>>();
        private static int s_enginePruneAt = 256;

        private readonly int m_engineId;
        private string m_engineName = "";
        internal bool m_engineDestroyed;

        public Object()
        {
            m_engineId = ++s_engineNextId;
            if (!(this is Component) && !(this is GameObject))
            {
                // Assets (materials, fonts, sprites...) are only tracked weakly, for FindObjectsOfTypeAll.
                lock (s_engineAssets)
                {
                    if (s_engineAssets.Count >= s_enginePruneAt)
                    {
                        s_engineAssets.RemoveAll(w => !w.TryGetTarget(out Object o) || o.m_engineDestroyed);
                        s_enginePruneAt = Math.Max(256, s_engineAssets.Count * 2);
                    }
                    s_engineAssets.Add(new WeakReference<Object>(this));
                }
            }
        }

        public string name
        {
            get
            {
                if (this is Component c && !ReferenceEquals(c.m_engineGameObject, null))
                {
                    return c.m_engineGameObject.m_engineName;
                }
                return m_engineName;
            }
            set
            {
                if (this is Component c && !ReferenceEquals(c.m_engineGameObject, null))
                {
                    c.m_engineGameObject.m_engineName = value ?? "";
                    return;
                }
                m_engineName = value ?? "";
            }
        }

        public int GetInstanceID() => m_engineId;

        internal static bool EngineAlive(Object o) => !ReferenceEquals(o, null) && !o.m_engineDestroyed;

        // Position by reference: List.IndexOf would use the null semantics of Equals.
        internal static int EngineIndex<T>(List<T> list, T item) where T : Object
        {
            for (int i = 0; i < list.Count; i++)
            {
                if (ReferenceEquals(list[i], item))
                {
                    return i;
                }
            }
            return -1;
        }

        public static bool operator ==(Object x, Object y)
        {
            bool xAlive = EngineAlive(x);
            bool yAlive = EngineAlive(y);
            if (!xAlive && !yAlive)
            {
                return true;
            }
            return ReferenceEquals(x, y) && xAlive;
        }

        public static bool operator !=(Object x, Object y) => !(x == y);

        public static implicit operator bool(Object exists) => EngineAlive(exists);

        public override bool Equals(object other)
        {
            if (other == null)
            {
                return !EngineAlive(this);
            }
            return other is Object o && this == o;
        }

        public override int GetHashCode() => m_engineId;

        public override string ToString() => name + " (" + GetType().FullName + ")";

        // Deep copy of a game object tree (or of a component's tree, or a plain asset), named "<name>(Clone)".
        public static T Instantiate<T>(T original) where T : Object
        {
            return (T)EngineClone.Clone(original, null, false, null, null);
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            return (T)EngineClone.Clone(original, parent, false, null, null);
        }

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            return (T)EngineClone.Clone(original, parent, worldPositionStays, null, null);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            return (T)EngineClone.Clone(original, null, true, position, rotation);
        }

        // Destruction happens at the end of the current frame (or after t seconds of game time).
        public static void Destroy(Object obj, float t = 0f)
        {
            if (!EngineAlive(obj))
            {
                return;
            }
            EngineLoop.ScheduleDestroy(obj, t);
        }

        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets = false)
        {
            if (!EngineAlive(obj))
            {
                return;
            }
            EngineLoop.DestroyNow(obj);
        }

        /// <summary>
        /// The body is empty in this stub, so the target gets no special treatment; Unity keeps a
        /// root game object, with its children, alive when a new scene is loaded.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            return EngineLoop.FindAll<T>(false).ToArray();
        }

        internal static List<T> EngineAssets<T>() where T : Object
        {
            var result = new List<T>();
            lock (s_engineAssets)
            {
                foreach (var weak in s_engineAssets)
                {
                    if (weak.TryGetTarget(out Object o) && !o.m_engineDestroyed && o is T t)
                    {
                        result.Add(t);
                    }
                }
            }
            return result;
        }
    }

    public class Component : Object
    {
        internal GameObject m_engineGameObject;
        internal bool m_engineAwoken;

        public GameObject gameObject => m_engineGameObject;

        public Transform transform => ReferenceEquals(m_engineGameObject, null) ? null : m_engineGameObject.transform;

        public bool CompareTag(string tag) => m_engineGameObject.CompareTag(tag);

        public T GetComponent<T>() => m_engineGameObject.GetComponent<T>();
        public T GetComponentInChildren<T>() => m_engineGameObject.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => m_engineGameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => m_engineGameObject.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_engineGameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => m_engineGameObject.GetComponentInParent<T>();

        // Lifecycle hooks the engine calls; MonoBehaviour routes them to the script's own methods.
        internal virtual void EngineAwake()
        {
        }

        internal virtual void EngineEnable()
        {
        }

        internal virtual void EngineDisable()
        {
        }

        internal virtual void EngineDestroy()
        {
        }
    }

    public class Behaviour : Component
    {
        internal bool m_engineEnabled = true;

        public bool enabled
        {
            get => m_engineEnabled;
            set
            {
                if (m_engineEnabled == value)
                {
                    return;
                }
                m_engineEnabled = value;
                if (m_engineAwoken && !m_engineDestroyed && !ReferenceEquals(m_engineGameObject, null) && m_engineGameObject.activeInHierarchy)
                {
                    if (value)
                    {
                        EngineLoop.Call(EngineEnable);
                    }
                    else
                    {
                        EngineLoop.Call(EngineDisable);
                    }
                }
            }
        }

        public bool isActiveAndEnabled => m_engineEnabled && !ReferenceEquals(m_engineGameObject, null) && m_engineGameObject.activeInHierarchy;
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_engineComponents = new List<Component>();
        internal Transform m_engineTransform;
        internal bool m_engineActiveSelf = true;

        /// <summary>
        /// In this stub these are plain fields that take any value; in Unity, setting a tag that is
        /// not defined in the project throws, and setting a layer outside 0 to 31 is refused with
        /// an error.
        /// </summary>
        public string tag = "Untagged";
        public int layer;

        public GameObject(string name)
        {
            this.name = name;
            EngineAttachTransform(new Transform());
            EngineLoop.RegisterGameObject(this);
        }

        public GameObject(string name, params Type[] components)
            : this(name)
        {
            foreach (Type type in components)
            {
                AddComponent(type);
            }
        }

        // Used by Instantiate: the transform type is chosen by the caller and nothing is added.
        internal GameObject(string name, Transform transform)
        {
            this.name = name;
            EngineAttachTransform(transform);
            EngineLoop.RegisterGameObject(this);
        }

        private void EngineAttachTransform(Transform transform)
        {
            transform.m_engineGameObject = this;
            m_engineTransform = transform;
            m_engineComponents.Add(transform);
        }

        public Transform transform => m_engineTransform;

        public bool activeSelf => m_engineActiveSelf;

        public bool activeInHierarchy
        {
            get
            {
                for (Transform t = m_engineTransform; !ReferenceEquals(t, null); t = t.m_engineParent)
                {
                    if (!t.m_engineGameObject.m_engineActiveSelf)
                    {
                        return false;
                    }
                }
                return true;
            }
        }

        /// <summary>
        /// In this stub a tag that is not defined just compares unequal and gives false, while
        /// Unity also reports an error for a tag that is not defined.
        /// </summary>
        public bool CompareTag(string tag) => this.tag == tag;

        public void SetActive(bool value)
        {
            if (m_engineActiveSelf == value)
            {
                return;
            }
            bool was = activeInHierarchy;
            m_engineActiveSelf = value;
            bool now = activeInHierarchy;
            if (was != now && !m_engineDestroyed)
            {
                EngineLoop.PropagateActive(this, now);
            }
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            if (componentType == typeof(Transform))
            {
                return m_engineTransform;
            }
            if (componentType == typeof(RectTransform))
            {
                return EngineEnsureRectTransform();
            }
            if (typeof(UnityEngine.EventSystems.UIBehaviour).IsAssignableFrom(componentType) || componentType == typeof(Canvas))
            {
                EngineEnsureRectTransform();
            }
            var component = (Component)Activator.CreateInstance(componentType, true);
            component.m_engineGameObject = this;
            m_engineComponents.Add(component);
            EngineLoop.RegisterComponent(component);
            if (activeInHierarchy)
            {
                EngineLoop.Activate(component);
            }
            return component;
        }

        // UI components live on a RectTransform: the plain Transform is swapped for one in place.
        internal RectTransform EngineEnsureRectTransform()
        {
            if (m_engineTransform is RectTransform existing)
            {
                return existing;
            }
            Transform old = m_engineTransform;
            var rect = new RectTransform();
            rect.m_engineGameObject = this;
            rect.m_engineLocalPosition = old.m_engineLocalPosition;
            rect.m_engineLocalRotation = old.m_engineLocalRotation;
            rect.m_engineLocalScale = old.m_engineLocalScale;
            rect.m_engineParent = old.m_engineParent;
            if (!ReferenceEquals(old.m_engineParent, null))
            {
                List<Transform> siblings = old.m_engineParent.m_engineChildren;
                siblings[EngineIndex(siblings, old)] = rect;
            }
            foreach (Transform child in old.m_engineChildren)
            {
                child.m_engineParent = rect;
                rect.m_engineChildren.Add(child);
            }
            old.m_engineChildren.Clear();
            old.m_engineParent = null;
            old.m_engineDestroyed = true;
            m_engineComponents[EngineIndex(m_engineComponents, old)] = rect;
            m_engineTransform = rect;
            return rect;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in m_engineComponents)
            {
                if (c is T t)
                {
                    return t;
                }
            }
            return default(T);
        }

        public Component GetComponent(Type type)
        {
            foreach (Component c in m_engineComponents)
            {
                if (type.IsInstanceOfType(c))
                {
                    return c;
                }
            }
            return null;
        }

        public T[] GetComponents<T>()
        {
            var results = new List<T>();
            foreach (Component c in m_engineComponents)
            {
                if (c is T t)
                {
                    results.Add(t);
                }
            }
            return results.ToArray();
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            var results = new List<T>();
            EngineCollectChildren(this, includeInactive, results, true);
            return results.Count > 0 ? results[0] : default(T);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var results = new List<T>();
            EngineCollectChildren(this, includeInactive, results, false);
            return results.ToArray();
        }

        private static bool EngineCollectChildren<T>(GameObject go, bool includeInactive, List<T> results, bool firstOnly)
        {
            if (!includeInactive && !go.activeInHierarchy)
            {
                return false;
            }
            foreach (Component c in go.m_engineComponents)
            {
                if (c is T t)
                {
                    results.Add(t);
                    if (firstOnly)
                    {
                        return true;
                    }
                }
            }
            foreach (Transform child in go.m_engineTransform.m_engineChildren.ToArray())
            {
                if (EngineCollectChildren(child.m_engineGameObject, includeInactive, results, firstOnly))
                {
                    return true;
                }
            }
            return false;
        }

        // This object or the nearest active parent holding a T.
        public T GetComponentInParent<T>()
        {
            for (Transform t = m_engineTransform; !ReferenceEquals(t, null); t = t.m_engineParent)
            {
                GameObject go = t.m_engineGameObject;
                if (!go.activeInHierarchy)
                {
                    continue;
                }
                foreach (Component c in go.m_engineComponents)
                {
                    if (c is T found)
                    {
                        return found;
                    }
                }
            }
            return default(T);
        }

    }

    public class Transform : Component, IEnumerable
    {
        internal Transform m_engineParent;
        internal readonly List<Transform> m_engineChildren = new List<Transform>();
        internal Vector3 m_engineLocalPosition = Vector3.zero;
        internal Quaternion m_engineLocalRotation = Quaternion.identity;
        internal Vector3 m_engineLocalScale = Vector3.one;

        public Transform parent
        {
            get => m_engineParent;
            set => SetParent(value, true);
        }

        public int childCount => m_engineChildren.Count;

        public Transform GetChild(int index)
        {
            if (index < 0 || index >= m_engineChildren.Count)
            {
                // In this stub this throws ArgumentOutOfRangeException; Unity throws
                // UnityException with the same message.
                throw new ArgumentOutOfRangeException(nameof(index), "Transform child out of bounds");
            }
            return m_engineChildren[index];
        }

        public void SetParent(Transform p) => SetParent(p, true);

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (!Object.EngineAlive(p))
            {
                p = null;
            }
            if (ReferenceEquals(p, m_engineParent))
            {
                return;
            }
            if (!ReferenceEquals(p, null) && p.IsChildOf(this))
            {
                return;
            }
            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;
            Vector3 worldScale = lossyScale;
            GameObject go = m_engineGameObject;
            bool wasActive = go.activeInHierarchy;
            if (!ReferenceEquals(m_engineParent, null))
            {
                m_engineParent.m_engineChildren.RemoveAt(EngineIndex(m_engineParent.m_engineChildren, this));
            }
            m_engineParent = p;
            if (!ReferenceEquals(p, null))
            {
                p.m_engineChildren.Add(this);
            }
            if (worldPositionStays)
            {
                position = worldPosition;
                rotation = worldRotation;
                Vector3 parentScale = ReferenceEquals(p, null) ? Vector3.one : p.lossyScale;
                m_engineLocalScale = new Vector3(
                    parentScale.x != 0f ? worldScale.x / parentScale.x : worldScale.x,
                    parentScale.y != 0f ? worldScale.y / parentScale.y : worldScale.y,
                    parentScale.z != 0f ? worldScale.z / parentScale.z : worldScale.z);
            }
            bool nowActive = go.activeInHierarchy;
            if (wasActive != nowActive && !go.m_engineDestroyed)
            {
                EngineLoop.PropagateActive(go, nowActive);
            }
        }

        public bool IsChildOf(Transform parent)
        {
            for (Transform t = this; !ReferenceEquals(t, null); t = t.m_engineParent)
            {
                if (ReferenceEquals(t, parent))
                {
                    return true;
                }
            }
            return false;
        }

        // Direct child by name, or a "a/b/c" path of names below this transform.
        public Transform Find(string n)
        {
            Transform current = this;
            foreach (string part in n.Split('/'))
            {
                if (part.Length == 0)
                {
                    continue;
                }
                Transform next = null;
                foreach (Transform child in current.m_engineChildren)
                {
                    if (child.name == part)
                    {
                        next = child;
                        break;
                    }
                }
                if (next == null)
                {
                    return null;
                }
                current = next;
            }
            return current;
        }

        public Vector3 localPosition
        {
            get => m_engineLocalPosition;
            set => m_engineLocalPosition = value;
        }

        public Quaternion localRotation
        {
            get => m_engineLocalRotation;
            set => m_engineLocalRotation = value.normalized;
        }

        public Vector3 localScale
        {
            get => m_engineLocalScale;
            set => m_engineLocalScale = value;
        }

        public Vector3 position
        {
            get => ReferenceEquals(m_engineParent, null) ? m_engineLocalPosition : m_engineParent.TransformPoint(m_engineLocalPosition);
            set => m_engineLocalPosition = ReferenceEquals(m_engineParent, null) ? value : m_engineParent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => ReferenceEquals(m_engineParent, null) ? m_engineLocalRotation : m_engineParent.rotation * m_engineLocalRotation;
            set => localRotation = ReferenceEquals(m_engineParent, null) ? value : Quaternion.Inverse(m_engineParent.rotation) * value;
        }

        public Vector3 lossyScale => ReferenceEquals(m_engineParent, null) ? m_engineLocalScale : Vector3.Scale(m_engineParent.lossyScale, m_engineLocalScale);

        public Vector3 forward
        {
            get => rotation * Vector3.forward;
            set => rotation = Quaternion.LookRotation(value);
        }

        public Vector3 right
        {
            get => rotation * Vector3.right;
            set => rotation = Quaternion.FromToRotation(Vector3.right, value);
        }

        public Vector3 up
        {
            get => rotation * Vector3.up;
            set => rotation = Quaternion.FromToRotation(Vector3.up, value);
        }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 local = Matrix4x4.TRS(m_engineLocalPosition, m_engineLocalRotation, m_engineLocalScale);
                return ReferenceEquals(m_engineParent, null) ? local : m_engineParent.localToWorldMatrix * local;
            }
        }

        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 TransformPoint(Vector3 point)
        {
            Vector3 p = m_engineLocalPosition + m_engineLocalRotation * Vector3.Scale(m_engineLocalScale, point);
            return ReferenceEquals(m_engineParent, null) ? p : m_engineParent.TransformPoint(p);
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 p = ReferenceEquals(m_engineParent, null) ? point : m_engineParent.InverseTransformPoint(point);
            p = Quaternion.Inverse(m_engineLocalRotation) * (p - m_engineLocalPosition);
            return EngineDivide(p, m_engineLocalScale);
        }

        private static Vector3 EngineDivide(Vector3 v, Vector3 s)
        {
            return new Vector3(s.x != 0f ? v.x / s.x : 0f, s.y != 0f ? v.y / s.y : 0f, s.z != 0f ? v.z / s.z : 0f);
        }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public void RotateAround(Vector3 point, Vector3 axis, float angle)
        {
            Quaternion q = Quaternion.AngleAxis(angle, axis);
            position = point + q * (position - point);
            rotation = q * rotation;
        }

        public IEnumerator GetEnumerator() => m_engineChildren.ToArray().GetEnumerator();
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Only the constructor runs in this stub; Unity's CreateInstance also calls the new
        /// object's Awake and OnEnable.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    // Copies game object trees for Instantiate: every component's instance fields are copied
    // through reflection, references into the copied tree are pointed at the copies.
    internal static class EngineClone
    {
        private static readonly HashSet<Type> s_engineBases = new HashSet<Type>
        {
            typeof(Object), typeof(Component), typeof(Behaviour), typeof(MonoBehaviour), typeof(Transform), typeof(GameObject),
        };

        private static readonly Dictionary<Type, List<FieldInfo>> s_fields = new Dictionary<Type, List<FieldInfo>>();

        internal static Object Clone(Object original, Transform parent, bool worldPositionStays, Vector3? position, Quaternion? rotation)
        {
            if (!Object.EngineAlive(original))
            {
                throw new ArgumentException("The Object you want to instantiate is null.");
            }
            GameObject sourceRoot = original as GameObject ?? (original as Component)?.gameObject;
            if (ReferenceEquals(sourceRoot, null))
            {
                Object copy = CreateLike(original.GetType());
                CopyFields(original, copy, null);
                copy.name = original.name + "(Clone)";
                return copy;
            }

            var map = new Dictionary<Object, Object>();
            var pairs = new List<KeyValuePair<Component, Component>>();
            GameObject root = CopyTree(sourceRoot, map, pairs);
            root.name = sourceRoot.name + "(Clone)";
            foreach (KeyValuePair<Component, Component> pair in pairs)
            {
                if (!(pair.Key is Transform))
                {
                    CopyFields(pair.Key, pair.Value, map);
                }
            }

            Transform rootTransform = root.m_engineTransform;
            Transform sourceTransform = sourceRoot.m_engineTransform;
            bool attach = Object.EngineAlive(parent);
            bool keepWorld = !attach || worldPositionStays || position.HasValue;
            if (keepWorld)
            {
                // The copy starts where the original stands in the world.
                rootTransform.m_engineLocalPosition = sourceTransform.position;
                rootTransform.m_engineLocalRotation = sourceTransform.rotation;
                rootTransform.m_engineLocalScale = sourceTransform.lossyScale;
            }
            if (attach)
            {
                // Attached while inactive, so the lifecycle starts only once, below.
                bool saved = root.m_engineActiveSelf;
                root.m_engineActiveSelf = false;
                rootTransform.SetParent(parent, keepWorld);
                root.m_engineActiveSelf = saved;
            }
            if (position.HasValue)
            {
                rootTransform.position = position.Value;
                rootTransform.rotation = rotation.Value;
            }
            if (root.activeInHierarchy)
            {
                EngineLoop.PropagateActive(root, true);
            }
            return original is GameObject ? (Object)root : map[original];
        }

        private static GameObject CopyTree(GameObject source, Dictionary<Object, Object> map, List<KeyValuePair<Component, Component>> pairs)
        {
            Transform sourceTransform = source.m_engineTransform;
            var transform = (Transform)CreateLike(sourceTransform.GetType());
            transform.m_engineLocalPosition = sourceTransform.m_engineLocalPosition;
            transform.m_engineLocalRotation = sourceTransform.m_engineLocalRotation;
            transform.m_engineLocalScale = sourceTransform.m_engineLocalScale;
            var copy = new GameObject(source.name, transform);
            copy.m_engineActiveSelf = source.m_engineActiveSelf;
            copy.tag = source.tag;
            copy.layer = source.layer;
            map[source] = copy;
            map[sourceTransform] = transform;
            pairs.Add(new KeyValuePair<Component, Component>(sourceTransform, transform));
            if (transform is RectTransform)
            {
                CopyFields(sourceTransform, transform, null);
            }

            foreach (Component component in source.m_engineComponents)
            {
                if (component is Transform || component.m_engineDestroyed)
                {
                    continue;
                }
                var clone = (Component)CreateLike(component.GetType());
                clone.m_engineGameObject = copy;
                if (component is Behaviour behaviour)
                {
                    ((Behaviour)clone).m_engineEnabled = behaviour.m_engineEnabled;
                }
                copy.m_engineComponents.Add(clone);
                map[component] = clone;
                pairs.Add(new KeyValuePair<Component, Component>(component, clone));
            }
            foreach (Transform child in sourceTransform.m_engineChildren)
            {
                if (child.m_engineGameObject.m_engineDestroyed)
                {
                    continue;
                }
                GameObject childCopy = CopyTree(child.m_engineGameObject, map, pairs);
                childCopy.m_engineTransform.m_engineParent = transform;
                transform.m_engineChildren.Add(childCopy.m_engineTransform);
            }
            foreach (Component component in copy.m_engineComponents)
            {
                if (!(component is Transform))
                {
                    EngineLoop.RegisterComponent(component);
                }
            }
            return copy;
        }

        private static Object CreateLike(Type type)
        {
            try
            {
                return (Object)Activator.CreateInstance(type, true);
            }
            catch (MissingMethodException)
            {
                return (Object)System.Runtime.Serialization.FormatterServices.GetUninitializedObject(type);
            }
        }

        private static List<FieldInfo> Fields(Type type)
        {
            lock (s_fields)
            {
                if (s_fields.TryGetValue(type, out List<FieldInfo> fields))
                {
                    return fields;
                }
                fields = new List<FieldInfo>();
                for (Type t = type; t != null && !s_engineBases.Contains(t); t = t.BaseType)
                {
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        fields.Add(f);
                    }
                }
                s_fields[type] = fields;
                return fields;
            }
        }

        /// <summary>
        /// In this stub every instance field declared below the engine base classes is copied,
        /// private and non-serialized ones included; Unity's Instantiate copies only the serialized
        /// fields.
        /// </summary>
        private static void CopyFields(Object source, Object target, Dictionary<Object, Object> map)
        {
            foreach (FieldInfo field in Fields(source.GetType()))
            {
                field.SetValue(target, CopyValue(field.GetValue(source), map));
            }
        }

        private static object CopyValue(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case null:
                    return null;
                case Object o:
                    return map != null && map.TryGetValue(o, out Object mapped) ? mapped : o;
                // In this stub a new empty event replaces the original, so listeners set up in the
                // inspector are lost as well; Unity's Instantiate keeps these persistent listeners
                // and drops only those added at run time.
                case Events.UnityEventBase e:
                    // Listeners added at run time belong to the original only.
                    return Activator.CreateInstance(e.GetType(), true);
                case Array array:
                {
                    var copy = (Array)array.Clone();
                    if (map != null && !array.GetType().GetElementType().IsValueType)
                    {
                        for (int i = 0; i < copy.Length; i++)
                        {
                            if (copy.GetValue(i) is Object element && map.TryGetValue(element, out Object m))
                            {
                                copy.SetValue(m, i);
                            }
                        }
                    }
                    return copy;
                }
            }
            Type type = value.GetType();
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var source = (IList)value;
                var copy = (IList)Activator.CreateInstance(type);
                foreach (object element in source)
                {
                    copy.Add(element is Object o && map != null && map.TryGetValue(o, out Object m) ? m : CopyValue(element, map));
                }
                return copy;
            }
            // Serializable data classes are copied as the engine's serializer copies them: a new
            // object holding copies of their fields.
            if (type.IsClass && type.IsSerializable && type.Assembly != typeof(object).Assembly
                && !typeof(Delegate).IsAssignableFrom(type))
            {
                object copy = System.Runtime.Serialization.FormatterServices.GetUninitializedObject(type);
                foreach (FieldInfo field in Fields(type))
                {
                    field.SetValue(copy, CopyValue(field.GetValue(value), map));
                }
                return copy;
            }
            return value;
        }
    }
}
