// Stand-in for the Unity engine's player loop, time, input, screen and cursor (a plain stand-in,
// not the engine). The host calls EngineLoop.Frame once a frame and feeds the input.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

// The host prints state the engine keeps to itself (the DontDestroyOnLoad mark).
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Host")]

namespace UnityEngine
{
    public static class EngineLoop
    {
        internal static readonly List<GameObject> scene = new List<GameObject>();
        internal static bool buildingAsset;
        private static int _building;
        private static readonly List<Behaviour> PendingAwake = new List<Behaviour>();
        private static readonly List<Object> PendingDestroy = new List<Object>();
        private static readonly List<Coroutine> Coroutines = new List<Coroutine>();
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();

        public static int frameCount { get; private set; }
        public static IEnumerable<GameObject> SceneObjects => scene;

        /// <summary>Runs a prefab builder apart from the scene: its objects never run.</summary>
        public static GameObject BuildAsset(Func<GameObject> build)
        {
            bool was = buildingAsset;
            buildingAsset = true;
            try { return build(); }
            finally { buildingAsset = was; }
        }

        /// <summary>
        /// Host-side: a fresh scene copy of a prefab asset at a pose; setup runs before Awake, as
        /// the network sets up a view before the object wakes.
        /// </summary>
        public static GameObject Spawn(GameObject asset, Vector3 pos, Quaternion rot, Action<GameObject> setup) =>
            Instantiate(asset, pos, rot, setup);

        /// <summary>A fresh scene copy of a prefab asset; Awake runs once it is whole and placed.</summary>
        internal static GameObject Instantiate(GameObject asset, Vector3? pos, Quaternion rot, Action<GameObject> setup = null)
        {
            if (asset.builder == null) throw new ArgumentException(asset.name + " is not a prefab asset.");
            _building++;
            GameObject go;
            try
            {
                go = asset.builder();
                go.name = asset.name + "(Clone)";
                if (pos.HasValue) go.transform.SetPositionAndRotation(pos.Value, rot);
                setup?.Invoke(go);
            }
            finally { _building--; }
            if (_building == 0) FlushAwake();
            return go;
        }

        internal static void Added(Behaviour b)
        {
            if (b.gameObject.isAsset) return;
            if (_building > 0) PendingAwake.Add(b);
            else if (b.gameObject.activeInHierarchy) Awake(b);
        }

        private static void FlushAwake()
        {
            foreach (Behaviour b in PendingAwake.ToArray())
                if (!b.destroyed && b.gameObject.activeInHierarchy) Awake(b);
            PendingAwake.Clear();
        }

        internal static void AwakeTree(GameObject go)
        {
            if (go.isAsset || !go.activeInHierarchy) return;
            foreach (Behaviour b in go.GetComponentsInChildren<Behaviour>(false))
                if (!b.awoken) Awake(b);
        }

        private static void Awake(Behaviour b)
        {
            b.awoken = true;
            Send(b, "Awake");
        }

        private static MethodInfo Message(Type t, string name)
        {
            if (Messages.TryGetValue((t, name), out var m)) return m;
            // Found by name, private ones too, as the engine does.
            for (Type x = t; x != null && x != typeof(Behaviour) && m == null; x = x.BaseType)
                m = x.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, Type.EmptyTypes, null);
            return Messages[(t, name)] = m;
        }

        private static void Send(Behaviour b, string name)
        {
            MethodInfo m = Message(b.GetType(), name);
            if (m == null) return;
            try { m.Invoke(b, null); }
            catch (TargetInvocationException e) { LogException(b.GetType().Name + "." + name, e.InnerException); }
        }

        public static void LogException(string where, Exception e)
        {
            if (e is ExitGUIException) return;
            Console.WriteLine("[Exception] " + where + ": " + e.GetType().Name + ": " + e.Message);
        }

        private static bool Runs(Behaviour b) => !b.destroyed && b.enabled && b.awoken && b.gameObject.activeInHierarchy;

        private static IEnumerable<Behaviour> Behaviours() =>
            scene.ToArray().SelectMany(g => g.components.ToArray()).OfType<Behaviour>();

        private static void Broadcast(string name)
        {
            foreach (Behaviour b in Behaviours())
                if (Runs(b) && b.started) Send(b, name);
        }

        private static void RunStarts()
        {
            foreach (Behaviour b in Behaviours())
                if (Runs(b) && !b.started) { b.started = true; Send(b, "Start"); }
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine { owner = owner, routine = routine };
            Coroutines.Add(c);
            // The first step runs at once, as in the engine.
            Step(c);
            return c;
        }

        private static void Step(Coroutine c)
        {
            c.steppedFrame = frameCount;
            bool more;
            try { more = c.routine.MoveNext(); }
            catch (Exception e) { LogException("coroutine of " + c.owner.GetType().Name, e); more = false; }
            if (more) c.wait = c.routine.Current;
            else Coroutines.Remove(c);
        }

        private static void Resume(Type waitType)
        {
            foreach (Coroutine c in Coroutines.ToArray())
            {
                // Coroutines stop with their behaviour's object.
                if (!c.owner || !c.owner.gameObject.activeInHierarchy) { Coroutines.Remove(c); continue; }
                Type t = c.wait?.GetType();
                bool waitsFrame = t != typeof(WaitForFixedUpdate) && t != typeof(WaitForEndOfFrame);
                if (waitType == null ? waitsFrame && c.steppedFrame < frameCount : t == waitType) Step(c);
            }
        }

        /// <summary>One frame of the player loop.</summary>
        public static void Frame()
        {
            frameCount++;
            Time.BeginFrame();
            GL.primitives = 0;
            RunStarts();
            Time.fixedOwed += Time.deltaTime;
            while (Time.fixedDeltaTime > 0f && Time.fixedOwed >= Time.fixedDeltaTime - 1e-6f)
            {
                Time.fixedOwed -= Time.fixedDeltaTime;
                Time.inFixedStep = true;
                Broadcast("FixedUpdate");
                Resume(typeof(WaitForFixedUpdate));
                Time.inFixedStep = false;
            }
            RunStarts();
            Broadcast("Update");
            Resume(null);
            Broadcast("LateUpdate");
            Imgui.Passes(() => Broadcast("OnGUI"));
            Resume(typeof(WaitForEndOfFrame));
            Input.EndFrame();
            FlushDestroy();
        }

        internal static void QueueDestroy(Object o)
        {
            if (o) PendingDestroy.Add(o);
        }

        private static void FlushDestroy()
        {
            while (PendingDestroy.Count > 0)
            {
                Object o = PendingDestroy[0];
                PendingDestroy.RemoveAt(0);
                if (o is GameObject go) DestroyObject(go);
                else if (o is Component c && !(c is Transform)) DestroyComponent(c);
                else o.destroyed = true;
            }
        }

        private static void DestroyObject(GameObject go)
        {
            if (go.destroyed) return;
            foreach (Transform child in go.transform.children.ToArray()) DestroyObject(child.gameObject);
            foreach (Component c in go.components.ToArray()) DestroyComponent(c);
            go.destroyed = true;
            go.transform.destroyed = true;
            go.transform.parent?.children.Remove(go.transform);
            scene.Remove(go);
        }

        private static void DestroyComponent(Component c)
        {
            if (c.destroyed || c is Transform) return;
            // Only OnDestroy is sent here; Unity sends OnDisable to an enabled behaviour before
            // OnDestroy, and this stub sends no OnEnable or OnDisable messages at all.
            if (c is Behaviour b && b.awoken) Send(b, "OnDestroy");
            c.destroyed = true;
            c.gameObject.components.Remove(c);
        }
    }

    public static class Time
    {
        /// <summary>A frame is 1/60 s of unscaled time.</summary>
        public const float FrameLength = 1f / 60f;

        internal static float fixedOwed;
        internal static bool inFixedStep;
        private static float _deltaTime;

        public static float timeScale { get; set; } = 1f;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        /// <summary>
        /// unscaledDeltaTime is fixed at 1/60 s in this stub, so every frame lasts exactly the
        /// same, unlike Unity, which measures the real time between frames.
        /// </summary>
        public static float unscaledDeltaTime => FrameLength;
        public static float unscaledTime { get; private set; }
        public static float time { get; private set; }
        // Inside a fixed step, deltaTime is the step, as in the engine.
        public static float deltaTime => inFixedStep ? fixedDeltaTime : _deltaTime;

        internal static void BeginFrame()
        {
            unscaledTime += FrameLength;
            _deltaTime = FrameLength * timeScale;
            time += _deltaTime;
        }
    }

    public enum KeyCode
    {
        None, A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Space, Escape, Return, Tab, Backspace, Delete, LeftShift, RightShift, LeftControl, RightControl, LeftAlt, RightAlt,
        UpArrow, DownArrow, LeftArrow, RightArrow,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>(), Down = new HashSet<KeyCode>(), Up = new HashSet<KeyCode>();
        private static readonly bool[] Buttons = new bool[3], ButtonsDown = new bool[3], ButtonsUp = new bool[3];
        private static float _axisX, _axisY;

        public static Vector3 mousePosition { get; private set; }
        public static Vector2 mouseScrollDelta { get; private set; }

        public static bool GetKey(KeyCode k) => Held.Contains(k);
        public static bool GetKeyDown(KeyCode k) => Down.Contains(k);
        public static bool GetKeyUp(KeyCode k) => Up.Contains(k);
        public static bool GetMouseButton(int b) => Buttons[b];
        public static bool GetMouseButtonDown(int b) => ButtonsDown[b];
        public static bool GetMouseButtonUp(int b) => ButtonsUp[b];
        /// <summary>
        /// Any axis other than Mouse X and Mouse Y gives 0 in this stub, while Unity reads the axes
        /// set up in its input manager, such as Horizontal.
        /// </summary>
        public static float GetAxisRaw(string axis) => axis == "Mouse X" ? _axisX : axis == "Mouse Y" ? _axisY : 0f;

        // Host-side controls.
        public static void SetKey(KeyCode k, bool held)
        {
            if (held && Held.Add(k)) Down.Add(k);
            if (!held && Held.Remove(k)) Up.Add(k);
        }

        public static void SetMouseButton(int b, bool held)
        {
            if (held && !Buttons[b]) ButtonsDown[b] = true;
            if (!held && Buttons[b]) ButtonsUp[b] = true;
            Buttons[b] = held;
        }

        public static void SetMousePosition(float x, float y) => mousePosition = new Vector3(x, y, 0f);
        public static void SetScroll(float d) => mouseScrollDelta = new Vector2(0f, d);
        public static void SetAxes(float x, float y) { _axisX = x; _axisY = y; }

        /// <summary>Edges, the wheel and the mouse axes last one frame.</summary>
        internal static void EndFrame()
        {
            Down.Clear();
            Up.Clear();
            Array.Clear(ButtonsDown, 0, 3);
            Array.Clear(ButtonsUp, 0, 3);
            mouseScrollDelta = default;
            _axisX = _axisY = 0f;
        }
    }

    public static class Screen
    {
        /// <summary>
        /// Screen width and height can be set here and start at 1280 by 720; in Unity they are
        /// read-only and report the real window size.
        /// </summary>
        public static int width { get; set; } = 1280;
        public static int height { get; set; } = 720;
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        /// <summary>
        /// Lock state and visibility are only stored in this stub; in Unity setting them locks or
        /// hides the system cursor.
        /// </summary>
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public static class Application
    {
        /// <summary>The desktop is not rebuilt: the address is printed.</summary>
        public static void OpenURL(string url) => Console.WriteLine("[OpenURL] " + url);
    }
}
