// Stand-in for the engine's player loop (the engine can't be had here). The host program and the tests
// call Step to run frames: Start, FixedUpdate at the fixed step, Update, Invoke, coroutines, LateUpdate,
// then the end-of-frame destroys. Messages are found by name, public or not, as the engine does.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class EngineHost
    {
        /// <summary>
        /// Every frame adds exactly this much unscaled time in this stub, whereas Unity measures
        /// the real time that passed between frames.
        /// </summary>
        public const float FrameDeltaTime = 1.0f / 60.0f;
        private const double TimeEpsilon = 1e-6;

        private struct PendingCall
        {
            public Object target;
            public string methodName;
            public double time;
        }

        private static readonly SortedDictionary<int, GameObject> s_gameObjects = new SortedDictionary<int, GameObject>();
        private static readonly SortedDictionary<int, MonoBehaviour> s_behaviours = new SortedDictionary<int, MonoBehaviour>();
        private static readonly List<MonoBehaviour> s_pendingStarts = new List<MonoBehaviour>();
        private static readonly List<Coroutine> s_coroutines = new List<Coroutine>();
        private static readonly List<PendingCall> s_invokes = new List<PendingCall>();
        private static readonly List<PendingCall> s_destroys = new List<PendingCall>();
        private static readonly Dictionary<Type, Dictionary<string, MethodInfo>> s_messageCache = new Dictionary<Type, Dictionary<string, MethodInfo>>();
        private static readonly Dictionary<string, Action> s_sceneBuilders = new Dictionary<string, Action>();
        private static string s_requestedScene;
        private static long s_enableCount;

        internal static double s_time;
        internal static double s_fixedTime;
        internal static double s_unscaledTime;
        internal static int s_frameCount;
        internal static bool s_inFixedStep;

        // Input stand-ins fire their events here, before the scripts' Update.
        public static event Action BeforeUpdate;
        // Per-frame input state is cleared here, after LateUpdate.
        public static event Action EndOfFrame;

        //--------------------------------------------------------------------------------------------------------------
        #region Host calls

        public static void Step(int frames = 1)
        {
            for (int i = 0; i < frames; ++i)
                StepFrame();
        }

        // A template object kept inactive and out of the frame loop; Instantiate gives active clones.
        public static GameObject CreatePrefab(string name, Transform parent = null)
        {
            GameObject prefab = new GameObject(name);
            prefab.m_isPrefab = true;
            if (parent != null)
                prefab.transform.SetParentSilently(parent, false);
            return prefab;
        }

        // The builder that makes a scene's objects when the game loads the scene by that name.
        public static void RegisterScene(string name, Action build)
        {
            s_sceneBuilders[name] = build;
        }

        // One frame's key press, seen by Input.GetKeyDown during the next frame.
        public static void PressKey(KeyCode key)
        {
            Input.s_keysDown.Add(key);
        }

        public static void SetMousePosition(Vector3 position)
        {
            Input.mousePosition = position;
        }

        public static void SetScreenSize(int width, int height)
        {
            Screen.width = width;
            Screen.height = height;
        }

        // Destroys every object and resets time, so that each test starts from an empty engine.
        public static void Reset()
        {
            foreach (GameObject go in s_gameObjects.Values.ToArray())
            {
                if (!go.m_destroyed && go.transform.parent == null)
                    DestroyNow(go);
            }
            s_gameObjects.Clear();
            s_behaviours.Clear();
            s_pendingStarts.Clear();
            s_coroutines.Clear();
            s_invokes.Clear();
            s_destroys.Clear();
            s_requestedScene = null;
            Input.s_keysDown.Clear();
            s_time = s_fixedTime = s_unscaledTime = 0.0;
            s_frameCount = 0;
            Time.timeScale = 1.0f;
            Time.fixedDeltaTime = 0.02f;
        }

        #endregion

        //--------------------------------------------------------------------------------------------------------------
        #region Frame

        private static void StepFrame()
        {
            ++s_frameCount;
            LoadRequestedScene();
            RunPendingStarts();

            s_unscaledTime += FrameDeltaTime;
            s_time += FrameDeltaTime * Time.timeScale;

            // The number of fixed steps run in one frame has no cap here, whereas Unity limits it
            // through Time.maximumDeltaTime.
            while (Time.fixedDeltaTime > 0.0f && s_fixedTime + Time.fixedDeltaTime <= s_time + TimeEpsilon)
            {
                s_fixedTime += Time.fixedDeltaTime;
                s_inFixedStep = true;
                RunPendingStarts();
                CallAll("FixedUpdate");
                // No physics simulation runs between FixedUpdate and the fixed-step coroutines, so
                // no collision or trigger messages are sent, unlike Unity, which steps physics at
                // this point.
                ResumeCoroutines(true);
                s_inFixedStep = false;
            }

            if (BeforeUpdate != null)
                BeforeUpdate();
            RunPendingStarts();
            CallAll("Update");
            RunInvokes();
            ResumeCoroutines(false);
            CallAll("LateUpdate");

            if (EndOfFrame != null)
                EndOfFrame();
            Input.s_keysDown.Clear();
            RunDestroys();
        }

        internal static void RequestScene(string name)
        {
            s_requestedScene = name;
        }

        // Every object of the old scene goes, then the new scene's builder makes its objects.
        private static void LoadRequestedScene()
        {
            if (s_requestedScene == null)
                return;
            string name = s_requestedScene;
            s_requestedScene = null;
            Action build;
            if (!s_sceneBuilders.TryGetValue(name, out build))
            {
                Debug.LogError(string.Format("Scene '{0}' couldn't be loaded because it has not been added to the build settings or the AssetBundle has not been loaded.", name));
                return;
            }
            // Every root object is destroyed, with no exception for objects kept across loads,
            // unlike Unity, which keeps objects passed to DontDestroyOnLoad.
            foreach (GameObject go in s_gameObjects.Values.ToArray())
            {
                if (!go.m_destroyed && go.transform.parent == null)
                    DestroyNow(go);
            }
            build();
        }

        private static void RunPendingStarts()
        {
            MonoBehaviour[] pending = s_pendingStarts.ToArray();
            s_pendingStarts.Clear();
            foreach (MonoBehaviour behaviour in pending)
            {
                if (behaviour.m_destroyed || behaviour.m_started || !behaviour.m_onEnableCalled)
                    continue;
                behaviour.m_started = true;
                IEnumerator routine = SendMessage(behaviour, "Start", null) as IEnumerator;
                if (routine != null)
                    StartCoroutine(behaviour, routine, null);
            }
        }

        // A behaviour destroyed earlier in the frame gets no more messages, though it goes only at
        // the frame's end; one enabled during the pass joins the pass of the next frame.
        private static void CallAll(string message)
        {
            long passStart = s_enableCount;
            // Behaviours are called in ascending instance-ID order, because s_behaviours is sorted
            // by that ID; Unity applies no such fixed order and honours Script Execution Order
            // settings instead.
            foreach (MonoBehaviour behaviour in s_behaviours.Values.ToArray())
            {
                if (behaviour.m_started && behaviour.m_onEnableCalled && behaviour.m_enabledAt <= passStart && !behaviour.m_destroyed && !IsBeingDestroyed(behaviour))
                    SendMessage(behaviour, message, null);
            }
        }

        #endregion

        //--------------------------------------------------------------------------------------------------------------
        #region Messages

        private static MethodInfo FindMessage(Type type, string name, int argCount)
        {
            Dictionary<string, MethodInfo> methods;
            if (!s_messageCache.TryGetValue(type, out methods))
                s_messageCache[type] = methods = new Dictionary<string, MethodInfo>();
            string key = name + "/" + argCount;
            MethodInfo found;
            if (methods.TryGetValue(key, out found))
                return found;

            for (Type t = type; t != null && t != typeof(MonoBehaviour) && found == null; t = t.BaseType)
            {
                foreach (MethodInfo method in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (method.Name == name && method.GetParameters().Length == argCount)
                    {
                        found = method;
                        break;
                    }
                }
            }
            methods[key] = found;
            return found;
        }

        // Calls a method by name; what it throws is logged, as the engine does, and the frame goes on.
        internal static object SendMessage(MonoBehaviour target, string name, object[] args)
        {
            MethodInfo method = FindMessage(target.GetType(), name, args != null ? args.Length : 0);
            if (method == null)
                return null;
            try
            {
                return method.Invoke(target, args);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException);
                return null;
            }
        }

        // Sends Awake, OnEnable and OnDisable to the behaviours of a hierarchy whose active state may have
        // changed, and stops the coroutines of those that are no longer active.
        internal static void RefreshActiveState(GameObject go)
        {
            if (go.m_destroyed)
                return;
            foreach (Component component in go.m_components.ToArray())
            {
                MonoBehaviour behaviour = component as MonoBehaviour;
                if (behaviour == null || behaviour.m_destroyed)
                    continue;
                if (go.IsLive && !behaviour.m_awoken)
                {
                    behaviour.m_awoken = true;
                    s_behaviours[behaviour.GetInstanceID()] = behaviour;
                    SendMessage(behaviour, "Awake", null);
                }
                bool shouldRun = behaviour.enabled && go.IsLive && !behaviour.m_destroyed;
                if (shouldRun && !behaviour.m_onEnableCalled)
                {
                    behaviour.m_onEnableCalled = true;
                    behaviour.m_enabledAt = ++s_enableCount;
                    if (!behaviour.m_started)
                        s_pendingStarts.Add(behaviour);
                    SendMessage(behaviour, "OnEnable", null);
                }
                else if (!shouldRun && behaviour.m_onEnableCalled)
                {
                    behaviour.m_onEnableCalled = false;
                    SendMessage(behaviour, "OnDisable", null);
                }
                if (!go.IsLive)
                    StopCoroutines(behaviour, co => true);
            }
            foreach (Transform child in go.transform.m_children.ToArray())
                RefreshActiveState(child.gameObject);
        }

        internal static void Invoke(MonoBehaviour target, string methodName, float delay)
        {
            s_invokes.Add(new PendingCall { target = target, methodName = methodName, time = s_time + delay });
        }

        private static void RunInvokes()
        {
            foreach (PendingCall call in TakeDue(s_invokes))
            {
                MonoBehaviour target = (MonoBehaviour)call.target;
                if (!target.m_destroyed && target.gameObject.IsLive)
                    SendMessage(target, call.methodName, null);
            }
        }

        #endregion

        //--------------------------------------------------------------------------------------------------------------
        #region Coroutines

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine, string methodName)
        {
            if (!owner.gameObject.IsLive)
            {
                Debug.LogError(string.Format("Coroutine couldn't be started because the the game object '{0}' is inactive!", owner.name));
                return null;
            }
            Coroutine coroutine = new Coroutine(owner, routine, methodName);
            s_coroutines.Add(coroutine);
            Advance(coroutine);
            return coroutine;
        }

        internal static void StopCoroutines(MonoBehaviour owner, Predicate<Coroutine> match)
        {
            foreach (Coroutine coroutine in s_coroutines)
            {
                if (coroutine.m_owner == (object)owner && match(coroutine))
                    coroutine.m_done = true;
            }
        }

        // Runs a coroutine up to its next yield and records what it waits for.
        private static void Advance(Coroutine coroutine)
        {
            while (!coroutine.m_done)
            {
                IEnumerator top = coroutine.m_stack.Peek();
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    coroutine.m_done = true;
                    return;
                }
                if (coroutine.m_done)
                    return;
                if (!moved)
                {
                    coroutine.m_stack.Pop();
                    coroutine.m_done = coroutine.m_stack.Count == 0;
                    continue;
                }

                object current = top.Current;
                // Any yielded value not matched below waits a single frame, including a
                // WaitForEndOfFrame, which Unity resumes later in the same frame, once rendering
                // is done.
                coroutine.m_wait = Coroutine.EWait.NextFrame;
                coroutine.m_waitFrame = s_frameCount;
                if (current is WaitForSeconds)
                {
                    coroutine.m_wait = Coroutine.EWait.Seconds;
                    coroutine.m_resumeTime = s_time + ((WaitForSeconds)current).m_Seconds;
                }
                else if (current is WaitForFixedUpdate)
                {
                    coroutine.m_wait = Coroutine.EWait.FixedUpdate;
                }
                else if (current is Coroutine)
                {
                    if (((Coroutine)current).m_done)
                        continue;
                    coroutine.m_wait = Coroutine.EWait.Coroutine;
                    coroutine.m_waitFor = (Coroutine)current;
                }
                else if (current is IEnumerator)
                {
                    coroutine.m_stack.Push((IEnumerator)current);
                    continue;
                }
                return;
            }
        }

        private static void ResumeCoroutines(bool fixedStep)
        {
            foreach (Coroutine coroutine in s_coroutines.ToArray())
            {
                if (coroutine.m_done)
                    continue;
                if (coroutine.m_owner.m_destroyed || !coroutine.m_owner.gameObject.IsLive)
                {
                    coroutine.m_done = true;
                    continue;
                }
                bool resume;
                switch (coroutine.m_wait)
                {
                    case Coroutine.EWait.FixedUpdate: resume = fixedStep; break;
                    case Coroutine.EWait.NextFrame: resume = !fixedStep && s_frameCount > coroutine.m_waitFrame; break;
                    case Coroutine.EWait.Seconds: resume = !fixedStep && s_time + TimeEpsilon >= coroutine.m_resumeTime; break;
                    case Coroutine.EWait.Coroutine: resume = !fixedStep && coroutine.m_waitFor.m_done; break;
                    default: resume = false; break;
                }
                if (resume)
                    Advance(coroutine);
            }
            s_coroutines.RemoveAll(co => co.m_done);
        }

        #endregion

        //--------------------------------------------------------------------------------------------------------------
        #region Objects

        internal static void Register(GameObject go)
        {
            s_gameObjects[go.GetInstanceID()] = go;
        }

        internal static IEnumerable<GameObject> LiveGameObjects()
        {
            return s_gameObjects.Values.ToArray();
        }

        internal static void ScheduleDestroy(Object obj, float delay)
        {
            s_destroys.Add(new PendingCall { target = obj, time = s_time + delay });
        }

        private static bool IsBeingDestroyed(MonoBehaviour behaviour)
        {
            foreach (PendingCall call in s_destroys)
            {
                if (call.time > s_time + TimeEpsilon)
                    continue;
                if (call.target == (object)behaviour)
                    return true;
                GameObject go = call.target as GameObject;
                for (Transform t = behaviour.transform; go != null && t != null; t = t.parent)
                {
                    if (t.gameObject == (object)go)
                        return true;
                }
            }
            return false;
        }

        private static void RunDestroys()
        {
            foreach (PendingCall call in TakeDue(s_destroys))
                DestroyNow(call.target);
        }

        // The calls whose time has come, taken off the list; those added while they run wait a frame.
        private static PendingCall[] TakeDue(List<PendingCall> calls)
        {
            PendingCall[] due = calls.Where(call => call.time <= s_time + TimeEpsilon).ToArray();
            calls.RemoveAll(call => call.time <= s_time + TimeEpsilon);
            return due;
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj.m_destroyed)
                return;
            GameObject go = obj as GameObject;
            Component component = obj as Component;
            if (go != null)
            {
                List<GameObject> hierarchy = new List<GameObject>();
                CollectHierarchy(go, hierarchy);
                foreach (GameObject member in hierarchy)
                    foreach (MonoBehaviour behaviour in member.m_components.OfType<MonoBehaviour>().ToArray())
                        SendDisable(behaviour);
                foreach (GameObject member in hierarchy)
                    foreach (MonoBehaviour behaviour in member.m_components.OfType<MonoBehaviour>().ToArray())
                        SendDestroy(behaviour);
                foreach (GameObject member in hierarchy)
                {
                    foreach (Component c in member.m_components)
                        c.m_destroyed = true;
                    member.m_destroyed = true;
                    s_gameObjects.Remove(member.GetInstanceID());
                }
                if (go.transform.parent != null)
                    go.transform.parent.m_children.Remove(go.transform);
            }
            else if (component != null)
            {
                if (component is Transform)
                {
                    Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
                    return;
                }
                MonoBehaviour behaviour = component as MonoBehaviour;
                if (behaviour != null)
                {
                    SendDisable(behaviour);
                    SendDestroy(behaviour);
                }
                component.m_destroyed = true;
                component.gameObject.m_components.Remove(component);
            }
            else
            {
                obj.m_destroyed = true;
            }
        }

        private static void CollectHierarchy(GameObject go, List<GameObject> hierarchy)
        {
            hierarchy.Add(go);
            foreach (Transform child in go.transform.m_children)
                CollectHierarchy(child.gameObject, hierarchy);
        }

        private static void SendDisable(MonoBehaviour behaviour)
        {
            if (!behaviour.m_onEnableCalled)
                return;
            behaviour.m_onEnableCalled = false;
            SendMessage(behaviour, "OnDisable", null);
        }

        private static void SendDestroy(MonoBehaviour behaviour)
        {
            StopCoroutines(behaviour, co => true);
            s_behaviours.Remove(behaviour.GetInstanceID());
            if (behaviour.m_awoken && !behaviour.m_destroyed)
                SendMessage(behaviour, "OnDestroy", null);
            behaviour.m_destroyed = true;
        }

        #endregion
    }
}
