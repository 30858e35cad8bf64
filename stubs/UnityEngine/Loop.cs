// Stand-in for the engine's script runtime: MonoBehaviour messages, coroutines, Invoke, Time and the frame loop the host ticks.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class MonoBehaviour : Behaviour
    {
        internal bool m_engineStarted;
        internal readonly List<EngineInvoke> m_engineInvokes = new List<EngineInvoke>();

        internal override void EngineAwake() => EngineLoop.Send(this, EngineLoop.Messages(GetType()).Awake);

        internal override void EngineEnable() => EngineLoop.Send(this, EngineLoop.Messages(GetType()).OnEnable);

        internal override void EngineDisable() => EngineLoop.Send(this, EngineLoop.Messages(GetType()).OnDisable);

        internal override void EngineDestroy() => EngineLoop.Send(this, EngineLoop.Messages(GetType()).OnDestroy);

        // Runs the routine at once up to its first yield, then once per frame from the loop.
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null)
            {
                throw new NullReferenceException("routine is null");
            }
            if (ReferenceEquals(gameObject, null) || !gameObject.activeInHierarchy || m_engineDestroyed)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }
            var coroutine = new Coroutine(this, routine);
            EngineLoop.AddCoroutine(coroutine);
            EngineLoop.Resume(coroutine);
            return coroutine;
        }

        public void StopAllCoroutines() => EngineLoop.StopCoroutines(this, null);

        // Calls the named method of this script after time seconds of game time.
        public void Invoke(string methodName, float time)
        {
            MethodInfo method = EngineLoop.FindMessage(GetType(), methodName);
            if (method == null)
            {
                Debug.LogError("Trying to Invoke method: " + GetType().Name + "." + methodName + " couldn't be called.");
                return;
            }
            m_engineInvokes.Add(new EngineInvoke { Method = method, Due = Time.time + time });
            EngineLoop.AddInvoker(this);
        }

        public void CancelInvoke(string methodName) => m_engineInvokes.RemoveAll(i => i.Method.Name == methodName);
    }

    internal sealed class EngineInvoke
    {
        public MethodInfo Method;
        public float Due;
    }

    public class YieldInstruction
    {
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour m_owner;
        internal readonly IEnumerator m_routine;
        internal readonly Stack<IEnumerator> m_stack = new Stack<IEnumerator>();
        internal bool m_done;
        internal object m_wait;
        internal float m_resumeAt;
        internal int m_stepFrame = -1;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            m_owner = owner;
            m_routine = routine;
            m_stack.Push(routine);
        }
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_Seconds;

        public WaitForSeconds(float seconds)
        {
            m_Seconds = seconds;
        }
    }

    // Loading and requests finish at once in this stand-in: a coroutine yielding one goes straight on.
    public class AsyncOperation : YieldInstruction
    {
    }

    public static class Time
    {
        internal static float s_time;
        internal static float s_deltaTime;
        internal static float s_unscaledTime;
        internal static float s_unscaledDeltaTime;
        internal static int s_frameCount;

        public static float time => s_time;
        public static float deltaTime => s_deltaTime;
        public static float unscaledTime => s_unscaledTime;
        public static float unscaledDeltaTime => s_unscaledDeltaTime;
        public static int frameCount => s_frameCount;
    }

    public static class Debug
    {
        public static void Log(object message) => System.Console.WriteLine(message);

        public static void LogWarning(object message) => System.Console.WriteLine("[Warning] " + message);

        public static void LogError(object message) => System.Console.Error.WriteLine("[Error] " + message);

        public static void LogException(Exception exception) => System.Console.Error.WriteLine("[Exception] " + exception);
    }

    // The frame loop the host drives, and the registry of live objects behind it.
    public static class EngineLoop
    {
        internal sealed class MessageSet
        {
            public MethodInfo Awake;
            public MethodInfo Start;
            public MethodInfo Update;
            public MethodInfo LateUpdate;
            public MethodInfo FixedUpdate;
            public MethodInfo OnEnable;
            public MethodInfo OnDisable;
            public MethodInfo OnDestroy;
            public MethodInfo OnApplicationQuit;
        }

        private static readonly Dictionary<Type, MessageSet> s_messages = new Dictionary<Type, MessageSet>();
        private static readonly HashSet<GameObject> s_gameObjects = new HashSet<GameObject>();
        private static readonly List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>();
        private static readonly List<Coroutine> s_coroutines = new List<Coroutine>();
        private static readonly List<MonoBehaviour> s_invokers = new List<MonoBehaviour>();
        private static readonly List<KeyValuePair<Object, float>> s_pendingDestroy = new List<KeyValuePair<Object, float>>();

        // Advances the clocks by deltaTime seconds and runs one frame: pending Starts, FixedUpdate,
        // Update, coroutines, Invokes, LateUpdate, then deferred destroys.
        public static void Tick(float deltaTime)
        {
            Time.s_frameCount++;
            Time.s_deltaTime = deltaTime;
            Time.s_unscaledDeltaTime = deltaTime;
            // Both clocks always advance by the same deltaTime here because this stub has no time
            // scale. In Unity, time and deltaTime follow Time.timeScale, while unscaledTime and
            // unscaledDeltaTime do not.
            Time.s_time += deltaTime;
            Time.s_unscaledTime += deltaTime;

            RunStarts();
            // FixedUpdate runs exactly once per Tick here, with whatever step the host passes.
            // Unity instead runs it zero or more times per frame on its own fixed timestep.
            RunMessage(m => m.FixedUpdate);
            RunMessage(m => m.Update);
            RunCoroutines();
            RunInvokes();
            RunMessage(m => m.LateUpdate);
            RunDestroys();
            s_behaviours.RemoveAll(b => b.m_engineDestroyed);
        }

        // Sends OnApplicationQuit to every live script, as the engine does on shutdown, then
        // destroys every object at the end of the frame (so each script's OnDestroy runs).
        public static void Quit()
        {
            foreach (MonoBehaviour behaviour in s_behaviours.ToArray())
            {
                if (!behaviour.m_engineDestroyed)
                {
                    Send(behaviour, Messages(behaviour.GetType()).OnApplicationQuit);
                }
            }
            foreach (GameObject go in s_gameObjects.Where(g => g != null && g.transform.parent == null).ToArray())
            {
                Object.Destroy(go);
            }
        }

        internal static MessageSet Messages(Type type)
        {
            lock (s_messages)
            {
                if (!s_messages.TryGetValue(type, out MessageSet set))
                {
                    set = new MessageSet
                    {
                        Awake = FindMessage(type, "Awake"),
                        Start = FindMessage(type, "Start"),
                        Update = FindMessage(type, "Update"),
                        LateUpdate = FindMessage(type, "LateUpdate"),
                        FixedUpdate = FindMessage(type, "FixedUpdate"),
                        OnEnable = FindMessage(type, "OnEnable"),
                        OnDisable = FindMessage(type, "OnDisable"),
                        OnDestroy = FindMessage(type, "OnDestroy"),
                        OnApplicationQuit = FindMessage(type, "OnApplicationQuit"),
                    };
                    s_messages[type] = set;
                }
                return set;
            }
        }

        // A parameterless instance method of that name declared by the script or its script bases.
        internal static MethodInfo FindMessage(Type type, string name)
        {
            for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                MethodInfo method = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method != null)
                {
                    return method;
                }
            }
            return null;
        }

        internal static void Send(MonoBehaviour target, MethodInfo method)
        {
            if (method == null)
            {
                return;
            }
            try
            {
                object result = method.Invoke(target, null);
                // Here any message that returns an enumerator is started as a coroutine, including
                // Awake, Update and OnEnable. Unity does this only for some messages, such as
                // Start, and does not run Awake or Update as coroutines.
                if (result is IEnumerator routine && !target.m_engineDestroyed)
                {
                    target.StartCoroutine(routine);
                }
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
            }
        }

        internal static void Call(Action action)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }

        internal static void RegisterGameObject(GameObject go)
        {
            s_gameObjects.Add(go);
        }

        internal static void RegisterComponent(Component component)
        {
            if (component is MonoBehaviour behaviour)
            {
                s_behaviours.Add(behaviour);
            }
        }

        internal static IEnumerable<GameObject> LiveGameObjects()
        {
            return s_gameObjects.Where(g => !g.m_engineDestroyed).OrderBy(g => g.GetInstanceID()).ToList();
        }

        internal static List<T> FindAll<T>(bool includeInactive) where T : Object
        {
            var results = new List<T>();
            if (!typeof(Component).IsAssignableFrom(typeof(T)) && typeof(T) != typeof(Object))
            {
                if (typeof(T) == typeof(GameObject))
                {
                    foreach (GameObject go in LiveGameObjects())
                    {
                        if (includeInactive || go.activeInHierarchy)
                        {
                            results.Add((T)(Object)go);
                        }
                    }
                    return results;
                }
                return Object.EngineAssets<T>();
            }
            foreach (GameObject go in LiveGameObjects())
            {
                if (!includeInactive && !go.activeInHierarchy)
                {
                    continue;
                }
                foreach (Component c in go.m_engineComponents)
                {
                    if (c is T found && !c.m_engineDestroyed)
                    {
                        results.Add(found);
                    }
                }
            }
            return results;
        }

        // A game object's effective active state changed: wake, enable or disable its components and
        // those of its children that follow it.
        internal static void PropagateActive(GameObject go, bool active)
        {
            foreach (Component component in go.m_engineComponents.ToArray())
            {
                if (component.m_engineDestroyed)
                {
                    continue;
                }
                if (active)
                {
                    Activate(component);
                }
                else
                {
                    if (component is Behaviour behaviour && behaviour.m_engineEnabled && component.m_engineAwoken)
                    {
                        Call(component.EngineDisable);
                    }
                    if (component is MonoBehaviour script)
                    {
                        StopCoroutines(script, null);
                    }
                }
            }
            foreach (Transform child in go.m_engineTransform.m_engineChildren.ToArray())
            {
                GameObject childGo = child.m_engineGameObject;
                if (childGo.m_engineActiveSelf && !childGo.m_engineDestroyed)
                {
                    PropagateActive(childGo, active);
                }
            }
        }

        // Awake (once) and OnEnable of a component whose game object is active.
        internal static void Activate(Component component)
        {
            if (!component.m_engineAwoken)
            {
                component.m_engineAwoken = true;
                Call(component.EngineAwake);
            }
            if (component is Behaviour behaviour && behaviour.m_engineEnabled && !component.m_engineDestroyed
                && component.gameObject.activeInHierarchy)
            {
                Call(component.EngineEnable);
            }
        }

        private static void RunStarts()
        {
            bool any = true;
            while (any)
            {
                any = false;
                foreach (MonoBehaviour behaviour in s_behaviours.ToArray())
                {
                    if (!behaviour.m_engineStarted && behaviour.m_engineAwoken && !behaviour.m_engineDestroyed && behaviour.isActiveAndEnabled)
                    {
                        behaviour.m_engineStarted = true;
                        Send(behaviour, Messages(behaviour.GetType()).Start);
                        any = true;
                    }
                }
            }
        }

        private static void RunMessage(Func<MessageSet, MethodInfo> pick)
        {
            foreach (MonoBehaviour behaviour in s_behaviours.ToArray())
            {
                if (!behaviour.m_engineStarted || behaviour.m_engineDestroyed || !behaviour.isActiveAndEnabled)
                {
                    continue;
                }
                MethodInfo method = pick(Messages(behaviour.GetType()));
                if (method != null)
                {
                    Send(behaviour, method);
                }
            }
        }

        internal static void AddCoroutine(Coroutine coroutine)
        {
            s_coroutines.Add(coroutine);
        }

        internal static void StopCoroutines(MonoBehaviour owner, IEnumerator routine)
        {
            foreach (Coroutine coroutine in s_coroutines)
            {
                if (ReferenceEquals(coroutine.m_owner, owner) && (routine == null || ReferenceEquals(coroutine.m_routine, routine)))
                {
                    coroutine.m_done = true;
                }
            }
        }

        private static void RunCoroutines()
        {
            foreach (Coroutine coroutine in s_coroutines.ToArray())
            {
                if (coroutine.m_done)
                {
                    continue;
                }
                if (coroutine.m_owner.m_engineDestroyed)
                {
                    coroutine.m_done = true;
                    continue;
                }
                bool ready;
                switch (coroutine.m_wait)
                {
                    case WaitForSeconds _:
                        ready = Time.s_time >= coroutine.m_resumeAt;
                        break;
                    case Coroutine other:
                        ready = other.m_done;
                        break;
                    default:
                        // null and anything else: the next frame.
                        ready = coroutine.m_stepFrame != Time.s_frameCount;
                        break;
                }
                if (ready)
                {
                    Resume(coroutine);
                }
            }
            s_coroutines.RemoveAll(c => c.m_done);
        }

        // Steps the coroutine until it yields something to wait for, or ends.
        internal static void Resume(Coroutine coroutine)
        {
            coroutine.m_stepFrame = Time.s_frameCount;
            coroutine.m_wait = null;
            while (!coroutine.m_done)
            {
                if (coroutine.m_stack.Count == 0 || coroutine.m_owner.m_engineDestroyed)
                {
                    coroutine.m_done = true;
                    return;
                }
                IEnumerator top = coroutine.m_stack.Peek();
                bool more;
                try
                {
                    more = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    coroutine.m_done = true;
                    return;
                }
                if (coroutine.m_done)
                {
                    return;
                }
                if (!more)
                {
                    coroutine.m_stack.Pop();
                    continue;
                }
                object yielded = top.Current;
                switch (yielded)
                {
                    case IEnumerator nested:
                        coroutine.m_stack.Push(nested);
                        continue;
                    case AsyncOperation _:
                        continue;
                    case Coroutine other when other.m_done:
                        continue;
                    case WaitForSeconds wait:
                        coroutine.m_resumeAt = Time.s_time + wait.m_Seconds;
                        break;
                }
                coroutine.m_wait = yielded;
                return;
            }
        }

        internal static void AddInvoker(MonoBehaviour behaviour)
        {
            if (!s_invokers.Contains(behaviour))
            {
                s_invokers.Add(behaviour);
            }
        }

        private static void RunInvokes()
        {
            foreach (MonoBehaviour behaviour in s_invokers.ToArray())
            {
                if (behaviour.m_engineDestroyed)
                {
                    behaviour.m_engineInvokes.Clear();
                    continue;
                }
                foreach (EngineInvoke invoke in behaviour.m_engineInvokes.ToArray())
                {
                    if (Time.s_time < invoke.Due || !behaviour.m_engineInvokes.Contains(invoke))
                    {
                        continue;
                    }
                    behaviour.m_engineInvokes.Remove(invoke);
                    Send(behaviour, invoke.Method);
                }
            }
            s_invokers.RemoveAll(b => b.m_engineInvokes.Count == 0);
        }

        internal static void ScheduleDestroy(Object obj, float delay)
        {
            s_pendingDestroy.Add(new KeyValuePair<Object, float>(obj, Time.s_time + Math.Max(0f, delay)));
        }

        private static void RunDestroys()
        {
            if (s_pendingDestroy.Count == 0)
            {
                return;
            }
            KeyValuePair<Object, float>[] due = s_pendingDestroy.Where(p => p.Value <= Time.s_time).ToArray();
            s_pendingDestroy.RemoveAll(p => p.Value <= Time.s_time);
            foreach (KeyValuePair<Object, float> pending in due)
            {
                if (Object.EngineAlive(pending.Key))
                {
                    DestroyNow(pending.Key);
                }
            }
        }

        internal static void DestroyNow(Object obj)
        {
            switch (obj)
            {
                case GameObject go:
                    DestroyGameObject(go);
                    break;
                case Transform _:
                    Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
                    break;
                case Component component:
                    DestroyComponent(component);
                    break;
                default:
                    obj.m_engineDestroyed = true;
                    break;
            }
        }

        private static void DestroyComponent(Component component)
        {
            GameObject go = component.m_engineGameObject;
            if (component is Behaviour behaviour && behaviour.m_engineEnabled && component.m_engineAwoken && go.activeInHierarchy)
            {
                Call(component.EngineDisable);
            }
            if (component.m_engineAwoken)
            {
                Call(component.EngineDestroy);
            }
            component.m_engineDestroyed = true;
            go.m_engineComponents.RemoveAt(Object.EngineIndex(go.m_engineComponents, component));
            if (component is MonoBehaviour script)
            {
                StopCoroutines(script, null);
                script.m_engineInvokes.Clear();
            }
        }

        private static void DestroyGameObject(GameObject root)
        {
            var tree = new List<GameObject>();
            CollectTree(root, tree);
            foreach (GameObject go in tree)
            {
                if (!go.activeInHierarchy)
                {
                    continue;
                }
                foreach (Component component in go.m_engineComponents.ToArray())
                {
                    if (component is Behaviour behaviour && behaviour.m_engineEnabled && component.m_engineAwoken && !component.m_engineDestroyed)
                    {
                        Call(component.EngineDisable);
                    }
                }
            }
            foreach (GameObject go in tree)
            {
                foreach (Component component in go.m_engineComponents.ToArray())
                {
                    if (component.m_engineAwoken && !component.m_engineDestroyed)
                    {
                        Call(component.EngineDestroy);
                    }
                    component.m_engineDestroyed = true;
                    if (component is MonoBehaviour script)
                    {
                        StopCoroutines(script, null);
                        script.m_engineInvokes.Clear();
                    }
                }
                go.m_engineDestroyed = true;
                s_gameObjects.Remove(go);
            }
            Transform transform = root.m_engineTransform;
            if (!ReferenceEquals(transform.m_engineParent, null))
            {
                transform.m_engineParent.m_engineChildren.RemoveAt(Object.EngineIndex(transform.m_engineParent.m_engineChildren, transform));
                transform.m_engineParent = null;
            }
        }

        private static void CollectTree(GameObject go, List<GameObject> tree)
        {
            tree.Add(go);
            foreach (Transform child in go.m_engineTransform.m_engineChildren.ToArray())
            {
                CollectTree(child.m_engineGameObject, tree);
            }
        }
    }
}
