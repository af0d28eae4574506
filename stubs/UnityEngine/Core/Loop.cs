// Stand-in for the Unity engine: the frame loop, Time, coroutines and yield instructions, Application and Debug.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public static class EngineLoop
    {
        public static bool QuitRequested;
        public static int ExitCode;
        static readonly List<Action> fixedHooks = new List<Action>(), frameHooks = new List<Action>();
        internal static event Action FixedStepHooks { add => fixedHooks.Add(value); remove => fixedHooks.Remove(value); }
        internal static event Action FrameHooks { add => frameHooks.Add(value); remove => frameHooks.Remove(value); }
        internal static IEnumerable<T> Live<T>() where T : Object => Registry.Live<T>();

        struct Entry { public MonoBehaviour mb; public Action call; }
        static readonly List<Entry> updates = new List<Entry>(), fixedUpdates = new List<Entry>(), lateUpdates = new List<Entry>();
        internal static readonly List<MonoBehaviour> pending = new List<MonoBehaviour>();
        internal static readonly List<Coroutine> cos = new List<Coroutine>();
        internal static readonly List<(Object o, double due)> doomed = new List<(Object, double)>();
        internal static bool dirty, coDone, inEnd;
        internal static int steps;

        internal static void Register(MonoBehaviour mb)
        {
            var m = mb.msgs = Messages.Of(mb.GetType());
            if (m.update != null) updates.Add(new Entry { mb = mb, call = Messages.Bind(m.update, mb) });
            if (m.fixedUpdate != null) fixedUpdates.Add(new Entry { mb = mb, call = Messages.Bind(m.fixedUpdate, mb) });
            if (m.lateUpdate != null) lateUpdates.Add(new Entry { mb = mb, call = Messages.Bind(m.lateUpdate, mb) });
        }

        public static void Frame()
        {
            Time.frames++;
            float step = Time.captureFramerate > 0 ? 1f / Time.captureFramerate : 1f / 60f;
            Time.udt = step; Time.ut += step;
            Time.dt = step * Time.timeScale; Time.t += Time.dt;
            RunStarts();
            Time.inFixed = true;
            try
            {
                while (Time.ft + Time.fixedDeltaTime <= Time.t + 1e-7)
                {
                    Time.ft += Time.fixedDeltaTime;
                    Run(fixedUpdates);
                    Hooks(fixedHooks);
                    steps++;
                    for (int i = 0; i < cos.Count; i++) { var c = cos[i]; if (!c.done && c.kind == Coroutine.Fixed && steps >= c.frame) c.Step(); }
                }
            }
            finally { Time.inFixed = false; }
            RunStarts();
            Run(updates);
            for (int i = 0; i < cos.Count; i++)
            {
                var c = cos[i];
                if (c.done) continue;
                switch (c.kind)
                {
                    case Coroutine.Next: if (Time.frames >= c.frame) c.Step(); break;
                    case Coroutine.Seconds: if (Time.frames >= c.frame && Time.t >= c.until - 1e-7) c.Step(); break;
                    case Coroutine.Async: if (((AsyncOperation)c.wait).isDone) c.Step(); break;
                }
            }
            Hooks(frameHooks);
            Run(lateUpdates);
            inEnd = true;
            for (int i = 0; i < cos.Count; i++) { var c = cos[i]; if (!c.done && c.kind == Coroutine.End && Time.frames >= c.frame) c.Step(); }
            inEnd = false;
            Destroys();
            Compact();
        }

        public static void Run(float seconds)
        {
            double t0 = Time.t, u0 = Time.ut;
            while (!QuitRequested)
            {
                if (Time.timeScale > 0 ? Time.t - t0 >= seconds - 1e-7 : Time.ut - u0 >= seconds - 1e-7) break;
                Frame();
            }
        }

        public static void Reset()
        {
            Registry.Clear();
            updates.Clear(); fixedUpdates.Clear(); lateUpdates.Clear(); pending.Clear(); cos.Clear(); doomed.Clear();
            Time.t = Time.ft = Time.ut = 0; Time.dt = Time.udt = 0; Time.frames = 0; steps = 0;
            Time.timeScale = 1; Time.fixedDeltaTime = 0.02f; Time.captureFramerate = 0;
            QuitRequested = false; ExitCode = 0; Random.InitState(0);
        }

        static void Run(List<Entry> l)
        {
            int n = l.Count;
            for (int i = 0; i < n; i++)
            {
                var e = l[i]; var mb = e.mb;
                if (!mb.live || !mb.started || mb.destroyed) continue;
                try { e.call(); } catch (Exception x) { Debug.LogException(x, mb); }
            }
        }
        static void Hooks(List<Action> l)
        {
            for (int i = 0; i < l.Count; i++) try { l[i](); } catch (Exception x) { Debug.LogException(x); }
        }
        static void RunStarts()
        {
            for (int i = 0; i < pending.Count; i++)
            {
                var mb = pending[i];
                if (mb.started || !mb.live || mb.destroyed) continue;
                mb.started = true;
                if (Messages.Call(mb.msgs.start, mb) is IEnumerator e) mb.StartCoroutine(e);
            }
            pending.Clear();
        }
        static void Destroys()
        {
            if (doomed.Count == 0) return;
            var keep = new List<(Object, double)>();
            double now = Time.t;
            for (int i = 0; i < doomed.Count; i++)
            {
                var (o, due) = doomed[i];
                if (due > now + 1e-9 && !o.doomed) { if (!o.destroyed) keep.Add((o, due)); continue; }
                DestroyNow(o);
            }
            doomed.Clear(); doomed.AddRange(keep);
        }
        internal static void DestroyNow(Object o)
        {
            if (Object.Dead(o)) return;
            if (o is GameObject g) g.DestroyTree();
            else if (o is Component c) c.DestroyComponent();
            else { o.destroyed = true; Registry.dirty = true; }
        }
        static readonly Predicate<Entry> deadEntry = e => e.mb.destroyed;
        static readonly Predicate<Coroutine> doneCo = c => c.done;
        static void Compact()
        {
            if (dirty) { dirty = false; updates.RemoveAll(deadEntry); fixedUpdates.RemoveAll(deadEntry); lateUpdates.RemoveAll(deadEntry); }
            if (coDone) { coDone = false; cos.RemoveAll(doneCo); }
            Registry.Compact();
        }
    }

    public static class Time
    {
        internal static double t, ft, ut;
        internal static float dt, udt;
        internal static int frames;
        internal static bool inFixed;
        static float fdt = 0.02f, scale = 1f;
        public static float time => (float)(inFixed ? ft : t);
        public static double timeAsDouble => inFixed ? ft : t;
        public static float deltaTime => inFixed ? fdt : dt;
        /// <summary>
        /// Returns the raw scaled step of the current frame, with no smoothing, while Unity smooths
        /// delta time over recent frames.
        /// </summary>
        public static float smoothDeltaTime => dt;
        public static float fixedDeltaTime { get => fdt; set => fdt = Mathf.Max(value, 0.0001f); }
        public static float fixedTime => (float)ft;
        public static double fixedTimeAsDouble => ft;
        public static float unscaledDeltaTime => udt;
        public static float unscaledTime => (float)ut;
        public static double unscaledTimeAsDouble => ut;
        /// <summary>
        /// Reads the simulated unscaled clock, which moves only when EngineLoop.Frame runs. Unity
        /// reads wall-clock time, which keeps running between and during frames.
        /// </summary>
        public static float realtimeSinceStartup => (float)ut;
        public static double realtimeSinceStartupAsDouble => ut;
        /// <summary>
        /// Same as time in this stub, while Unity counts from the last scene load.
        /// </summary>
        public static float timeSinceLevelLoad => time;
        public static float timeScale { get => scale; set => scale = Mathf.Max(0f, value); }
        public static int frameCount => frames;
        public static int captureFramerate { get; set; }
    }

    public class YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction { internal float seconds; public WaitForSeconds(float seconds) { this.seconds = seconds; } }
    public sealed class WaitForFixedUpdate : YieldInstruction { }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }
    public sealed class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> p; public WaitUntil(Func<bool> predicate) { p = predicate; }
        public override bool keepWaiting => !p();
    }
    public sealed class WaitWhile : CustomYieldInstruction
    {
        readonly Func<bool> p; public WaitWhile(Func<bool> predicate) { p = predicate; }
        public override bool keepWaiting => p();
    }
    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        double until = -1;
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; }
        public override bool keepWaiting
        {
            get
            {
                if (until < 0) until = Time.ut + waitTime;
                bool wait = Time.ut < until - 1e-7;
                if (!wait) until = -1;
                return wait;
            }
        }
        public override void Reset() => until = -1;
    }
    public class AsyncOperation : YieldInstruction
    {
        internal bool done;
        public virtual bool isDone { get => done; internal set => done = value; }
        /// <summary>
        /// Jumps straight from 0 to 1 when the operation is done, while Unity reports intermediate
        /// progress.
        /// </summary>
        public virtual float progress => isDone ? 1f : 0f;
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal const int Next = 0, Seconds = 1, Fixed = 2, End = 3, Waiting = 4, Async = 5, Running = 6;
        internal readonly MonoBehaviour owner;
        internal readonly IEnumerator root;
        readonly List<IEnumerator> stack = new List<IEnumerator>(2);
        internal int kind = Running, frame;
        internal double until;
        internal object wait;
        internal bool done;
        List<Coroutine> waiters;
        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { this.owner = owner; root = routine; stack.Add(routine); }

        internal void Step()
        {
            kind = Running; wait = null;
            while (!done)
            {
                var top = stack[stack.Count - 1];
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e, owner); Finish(); return; }
                if (done) return;
                if (!more) { stack.RemoveAt(stack.Count - 1); if (stack.Count == 0) { Finish(); return; } continue; }
                if (Wait(top.Current)) return;
            }
        }
        bool Wait(object y)
        {
            switch (y)
            {
                case WaitForSeconds w: kind = Seconds; until = Time.timeAsDouble + w.seconds; frame = Time.frames + 1; return true;
                case WaitForFixedUpdate _: kind = Fixed; frame = EngineLoop.steps + 1; return true;
                case WaitForEndOfFrame _: kind = End; frame = EngineLoop.inEnd ? Time.frames + 1 : Time.frames; return true;
                case Coroutine c: if (c.done) return false; kind = Waiting; (c.waiters ??= new List<Coroutine>()).Add(this); return true;
                case AsyncOperation a: kind = Async; wait = a; return true;
                case IEnumerator e: stack.Add(e); return false;
                default: kind = Next; frame = Time.frames + 1; return true;
            }
        }
        void Finish()
        {
            Stop();
            var w = waiters; waiters = null;
            if (w != null) foreach (var c in w) if (!c.done && c.kind == Waiting) c.Step();
        }
        internal void Stop() { done = true; owner?.cos?.Remove(this); EngineLoop.coDone = true; }
    }

    public static class Application
    {
        public static void Quit() => Quit(0);
        /// <summary>
        /// Only sets a flag and the exit code, which EngineLoop.Run checks before each frame, while
        /// Unity shuts the player down.
        /// </summary>
        public static void Quit(int exitCode) { EngineLoop.QuitRequested = true; EngineLoop.ExitCode = exitCode; }
        public static bool runInBackground { get; set; }
        /// <summary>
        /// Always true in this stub, while Unity gives false in edit mode.
        /// </summary>
        public static bool isPlaying => true;
        public static string temporaryCachePath => Dir(Path.Combine(Path.GetTempPath(), "UnityEngineStandIn", "Cache"));
        /// <summary>
        /// Made under the system temp folder in this stub, while Unity uses a per-platform folder
        /// named after the company and product.
        /// </summary>
        public static string persistentDataPath => Dir(Path.Combine(Path.GetTempPath(), "UnityEngineStandIn", "Data"));
        /// <summary>
        /// The current working directory in this stub, while Unity points at the Assets folder in
        /// the editor or at the player's data folder in a build.
        /// </summary>
        public static string dataPath => Directory.GetCurrentDirectory();
        static string Dir(string p) { Directory.CreateDirectory(p); return p; }
    }

    public static class Debug
    {
        static string S(object m) => m == null ? "Null" : m.ToString();
        public static void Log(object message) => Console.WriteLine(S(message));
        /// <summary>
        /// The context object is ignored in this stub, while Unity uses it to select that object in
        /// the editor when the message is clicked.
        /// </summary>
        public static void Log(object message, Object context) => Log(message);
        public static void LogFormat(string format, params object[] args) => Log(string.Format(format, args));
        public static void LogWarning(object message) => Console.WriteLine(S(message));
        public static void LogWarning(object message, Object context) => LogWarning(message);
        /// <summary>
        /// Errors and warnings are written to standard output exactly like plain logs, with no log
        /// type kept, while Unity records each message with its type.
        /// </summary>
        public static void LogError(object message) => Console.WriteLine(S(message));
        public static void LogError(object message, Object context) => LogError(message);
        public static void LogException(Exception e) => Console.WriteLine(e.GetType().Name + ": " + e.Message + "\n" + e.StackTrace);
        public static void LogException(Exception e, Object context) => LogException(e);
    }
}
