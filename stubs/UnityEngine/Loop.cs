// Stand-in for the Unity engine's player loop and main thread, Time, Screen, Application, Input and Debug.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace UnityEngine
{
    public static class EngineLoop
    {
        internal static readonly List<GameObject> Objects = new List<GameObject>();
        internal static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        internal static readonly List<Object> PendingDestroy = new List<Object>();
        internal static readonly System.Diagnostics.Stopwatch Clock = System.Diagnostics.Stopwatch.StartNew();
        private static MainThreadContext s_Context = new MainThreadContext();
        private static double s_LastFrame;

        public static IEnumerable<GameObject> SceneObjects => Objects.Where(o => o && !o.IsAsset).ToArray();

        public static void Reset()
        {
            // Torn down under the old context, so whatever the teardown posts is dropped with it.
            Install();
            for (int pass = 0; pass < 3 && Objects.Any(o => o); pass++)
            {
                foreach (GameObject go in Objects.ToArray())
                    if (go.transform.parentT is null) Lifecycle.DestroyNow(go);
                ProcessDestroys();
            }
            Objects.Clear();
            Behaviours.Clear();
            PendingDestroy.Clear();
            s_Context = new MainThreadContext();
            Install();
            Time.Reset();
            Input.Reset();
            Screen.Reset();
            Application.isMobilePlatform = false;
            Shader.ResetGlobals();
            RenderSettings.Reset();
            s_LastFrame = Clock.Elapsed.TotalSeconds;
        }

        public static void Frame() => Frame((float)Math.Min(Clock.Elapsed.TotalSeconds - s_LastFrame, 0.1));

        public static void Frame(float deltaTime)
        {
            Install();
            s_LastFrame = Clock.Elapsed.TotalSeconds;
            Time.Advance(deltaTime);
            s_Context.Pump();
            foreach (MonoBehaviour b in Behaviours.ToArray())
                if (b.enableSent && !b.started && !b.destroyed)
                {
                    b.started = true;
                    Lifecycle.Send(b, "Start");
                }
            foreach (MonoBehaviour b in Behaviours.ToArray())
                if (b.enableSent && b.started && !b.destroyed) Lifecycle.Send(b, "Update");
            foreach (MonoBehaviour b in Behaviours.ToArray())
                if (b.enableSent && b.started && !b.destroyed) Lifecycle.Send(b, "LateUpdate");
            ProcessDestroys();
            Input.EndFrame();
        }

        public static bool RunUntil(Func<bool> condition, float timeoutSeconds)
        {
            double end = Clock.Elapsed.TotalSeconds + timeoutSeconds;
            while (!condition())
            {
                if (Clock.Elapsed.TotalSeconds >= end) return false;
                RealTimeFrame();
            }
            return true;
        }

        public static void Run(float seconds)
        {
            double end = Clock.Elapsed.TotalSeconds + seconds;
            while (Clock.Elapsed.TotalSeconds < end) RealTimeFrame();
        }

        private static void RealTimeFrame()
        {
            double start = Clock.Elapsed.TotalSeconds;
            Frame();
            int rest = (int)((start + 1.0 / 60.0 - Clock.Elapsed.TotalSeconds) * 1000.0);
            if (rest > 0) Thread.Sleep(rest);
        }

        public static void Post(Action action) => s_Context.Post(_ => action(), null);

        public static GameObject NewAsset(string name) => new GameObject(name) { assetRoot = true };

        public static void SendApplicationPause(bool paused)
        {
            foreach (MonoBehaviour b in Behaviours.ToArray())
                if (b.awoken && !b.destroyed && b.go.Live) Lifecycle.Send(b, "OnApplicationPause", paused);
        }

        private static void Install()
        {
            MainThreadContext.MainThread = Environment.CurrentManagedThreadId;
            SynchronizationContext.SetSynchronizationContext(s_Context);
        }

        private static void ProcessDestroys()
        {
            while (PendingDestroy.Count > 0)
            {
                Object[] batch = PendingDestroy.ToArray();
                PendingDestroy.Clear();
                foreach (Object obj in batch) Lifecycle.DestroyNow(obj);
            }
            Objects.RemoveAll(o => o.destroyed);
            Behaviours.RemoveAll(b => b.destroyed);
        }

        // Continuations and async void exceptions come back here; each pump runs only what was queued before it began.
        private sealed class MainThreadContext : SynchronizationContext
        {
            internal static int MainThread;
            private readonly ConcurrentQueue<(SendOrPostCallback, object)> m_Queue = new ConcurrentQueue<(SendOrPostCallback, object)>();

            public override void Post(SendOrPostCallback d, object state) => m_Queue.Enqueue((d, state));

            public override void Send(SendOrPostCallback d, object state)
            {
                if (Environment.CurrentManagedThreadId == MainThread)
                {
                    d(state);
                    return;
                }
                using var done = new ManualResetEventSlim();
                Post(s => { try { d(s); } finally { done.Set(); } }, state);
                done.Wait();
            }

            public override SynchronizationContext CreateCopy() => this;

            internal void Pump()
            {
                for (int n = m_Queue.Count; n > 0 && m_Queue.TryDequeue(out (SendOrPostCallback d, object state) item); n--)
                {
                    try { item.d(item.state); }
                    catch (Exception exception) { Debug.LogException(exception); }
                }
            }
        }
    }

    public static class Time
    {
        private static double s_Time;
        public static float deltaTime { get; private set; }
        /// <summary>
        /// There is no time scale here, so scaled and unscaled delta are always equal, unlike
        /// Unity, where Time.timeScale changes deltaTime.
        /// </summary>
        public static float unscaledDeltaTime => deltaTime;
        public static float time => (float)s_Time;
        public static float unscaledTime => (float)s_Time;
        public static float realtimeSinceStartup => (float)EngineLoop.Clock.Elapsed.TotalSeconds;

        internal static void Advance(float dt)
        {
            deltaTime = dt;
            s_Time += dt;
        }

        internal static void Reset()
        {
            deltaTime = 0f;
            s_Time = 0;
        }
    }

    public static class Screen
    {
        public static int width { get; private set; }
        public static int height { get; private set; }
        public static Rect safeArea { get; private set; }
        public static int sleepTimeout { get; set; }
        public static bool autorotateToPortrait { get; set; }
        public static bool autorotateToPortraitUpsideDown { get; set; }
        public static bool autorotateToLandscapeLeft { get; set; }
        public static bool autorotateToLandscapeRight { get; set; }
        public static ScreenOrientation orientation { get; set; }

        static Screen() => Reset();

        // Stand-in only: a new size makes the whole screen safe until SetSafeArea says otherwise.
        public static void SetSize(int width, int height)
        {
            Screen.width = width;
            Screen.height = height;
            safeArea = new Rect(0f, 0f, width, height);
        }

        public static void SetSafeArea(Rect area) => safeArea = area;

        internal static void Reset()
        {
            SetSize(1920, 1080);
            sleepTimeout = SleepTimeout.SystemSetting;
            autorotateToPortrait = autorotateToPortraitUpsideDown = autorotateToLandscapeLeft = autorotateToLandscapeRight = true;
            orientation = ScreenOrientation.LandscapeLeft;
        }
    }

    public static class Application
    {
        public static bool isMobilePlatform { get; set; }
        public static bool runInBackground { get; set; }
        public static event Action Quitting;

        /// <summary>
        /// The folder sits under the program's base directory and is created on first read, unlike
        /// Unity's platform-specific persistent data path.
        /// </summary>
        public static string persistentDataPath =>
            Directory.CreateDirectory(Path.Combine(AppContext.BaseDirectory, "persistent")).FullName;

        /// <summary>
        /// This only raises Quitting and the process keeps running, unlike Unity, where Quit closes
        /// the player.
        /// </summary>
        public static void Quit() => Quitting?.Invoke();
    }

    // Held values (axes, mouse buttons) stay until changed; downs and touches last one frame.
    public static class Input
    {
        private static readonly Dictionary<string, float> s_Axes = new Dictionary<string, float>();
        private static readonly HashSet<string> s_ButtonsDown = new HashSet<string>();
        private static readonly HashSet<KeyCode> s_KeysDown = new HashSet<KeyCode>();
        private static readonly HashSet<int> s_MouseButtons = new HashSet<int>();
        private static readonly List<Touch> s_Touches = new List<Touch>();

        public static bool multiTouchEnabled { get; set; } = true;
        public static float GetAxis(string axisName) => s_Axes.TryGetValue(axisName, out float value) ? value : 0f;
        /// <summary>
        /// This gives the same value as GetAxis, whereas Unity smooths GetAxis and leaves
        /// GetAxisRaw unsmoothed.
        /// </summary>
        public static float GetAxisRaw(string axisName) => GetAxis(axisName);
        public static bool GetButtonDown(string buttonName) => s_ButtonsDown.Contains(buttonName);
        public static bool GetKeyDown(KeyCode key) => s_KeysDown.Contains(key);
        public static bool GetMouseButton(int button) => s_MouseButtons.Contains(button);
        public static int touchCount => s_Touches.Count;
        public static Touch GetTouch(int index) => s_Touches[index];

        public static void SetAxis(string name, float value) => s_Axes[name] = value;
        public static void SetKeyDown(KeyCode key) => s_KeysDown.Add(key);
        public static void SetButtonDown(string name) => s_ButtonsDown.Add(name);
        public static void SetMouseButton(int button, bool down) { if (down) s_MouseButtons.Add(button); else s_MouseButtons.Remove(button); }
        public static void AddTouch(Touch touch) => s_Touches.Add(touch);

        internal static void EndFrame()
        {
            s_ButtonsDown.Clear();
            s_KeysDown.Clear();
            s_Touches.Clear();
        }

        internal static void Reset()
        {
            EndFrame();
            s_Axes.Clear();
            s_MouseButtons.Clear();
            multiTouchEnabled = true;
        }
    }

    public static class Debug
    {
        public static void Log(object message) => Write("[Log] ", message);
        /// <summary>
        /// The context object is dropped here, while Unity attaches it to the log entry.
        /// </summary>
        public static void Log(object message, Object context) => Log(message);
        public static void LogWarning(object message) => Write("[Warning] ", message);
        public static void LogError(object message) => Write("[Error] ", message);
        public static void LogError(object message, Object context) => LogError(message);
        public static void LogException(Exception exception) => Write("[Error] ", exception);
        public static void LogException(Exception exception, Object context) => LogException(exception);

        private static void Write(string prefix, object message) => Console.Out.WriteLine(prefix + (message ?? "Null"));
    }
}
