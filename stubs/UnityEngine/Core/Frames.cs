// Stand-in for the engine's player loop, coroutines and yield instructions (the real engine can't be had here).
// Frames.Step plays one frame: Start, FixedUpdate, Update, coroutines, LateUpdate, OnGUI, then end-of-frame destroys.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public sealed class WaitForSecondsRealtime : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSecondsRealtime(float time) { seconds = time; }
    }

    public sealed class WaitForFixedUpdate : YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal IEnumerator root;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal bool done;
        internal object wait;
        internal int waitFrame;
        internal float waitUntil;
        internal int waitFixed;
    }

    public static class Frames
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        internal static readonly List<ScriptableObject> assets = new List<ScriptableObject>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static readonly List<Object> destroyNow = new List<Object>();
        static readonly List<(Object obj, float at)> destroyLater = new List<(Object, float)>();
        static int fixedSteps;

        // Exceptions thrown by scripts, as the engine logs them.
        public static readonly List<Exception> Errors = new List<Exception>();

        public static void Run(float seconds, float dt = 1f / 60f)
        {
            int n = Math.Max(1, (int)Math.Ceiling(seconds / dt - 1e-4));
            for (int i = 0; i < n; i++) Step(dt);
        }

        public static void Step(float dt = 1f / 60f)
        {
            Time.frameCount++;
            Time.unscaledDeltaTime = dt;
            Time.unscaledTime += dt;
            Time.deltaTime = dt;
            Time.time += Time.deltaTime;
            objects.RemoveAll(g => g.destroyed);
            behaviours.RemoveAll(b => b.destroyed);

            foreach (var mb in Live()) EnsureStarted(mb);

            float time = Time.time, delta = Time.deltaTime;
            // This loop runs as many fixed steps as the elapsed time needs, with no upper bound.
            // Unity caps a frame's delta time with Time.maximumDeltaTime, which also limits how
            // many FixedUpdate calls one frame can make.
            while (Time.fixedTime + Time.fixedDeltaTime <= time + 1e-5f)
            {
                Time.fixedTime += Time.fixedDeltaTime;
                Time.time = Time.fixedTime; Time.deltaTime = Time.fixedDeltaTime;
                fixedSteps++;
                foreach (var mb in Live()) { EnsureStarted(mb); if (Alive(mb)) Call(mb, mb.hooks.FixedUpdate); }
                RunCoroutines(c => c.wait is WaitForFixedUpdate && fixedSteps > c.waitFixed);
            }
            Time.time = time; Time.deltaTime = delta;

            foreach (var mb in Live()) { EnsureStarted(mb); if (Alive(mb)) Call(mb, mb.hooks.Update); }
            RunCoroutines(Ready);
            foreach (var mb in Live()) if (mb.started) Call(mb, mb.hooks.LateUpdate);

            GUI.BeginFrame();
            // OnGUI is called once per frame here. Unity calls it several times per frame, one
            // call per GUI event, including separate layout and repaint events and one for each
            // input event.
            foreach (var mb in Live()) if (mb.hooks.OnGUI != null) Call(mb, mb.hooks.OnGUI);
            GUI.EndFrame();

            EndOfFrame();
            Input.EndFrame();
        }

        // Clears the world: every object goes, time starts over.
        public static void Reset()
        {
            foreach (var g in objects.ToArray()) if (!g.destroyed && g.transform.parentT is null) DestroyNow(g);
            foreach (var a in assets) a.destroyed = true;
            objects.Clear(); behaviours.Clear(); assets.Clear(); coroutines.Clear();
            destroyNow.Clear(); destroyLater.Clear(); Errors.Clear();
            Time.time = Time.deltaTime = Time.unscaledTime = Time.unscaledDeltaTime = Time.fixedTime = 0f;
            Time.frameCount = 0; fixedSteps = 0;
            Input.Clear();
            UnityEngine.AddressableAssets.Addressables.cache.Clear();
            UnityEngine.SceneManagement.SceneManager.Clear();
        }

        static IEnumerable<MonoBehaviour> Live() => behaviours.ToArray().Where(Alive);
        static bool Alive(MonoBehaviour mb) => !mb.destroyed && mb.onEnabled;
        static void EnsureStarted(MonoBehaviour mb)
        {
            if (mb.started || !Alive(mb)) return;
            mb.started = true;
            Call(mb, mb.hooks.Start);
        }

        internal static void Call(Object target, MethodInfo m)
        {
            if (m == null) return;
            try
            {
                var r = m.Invoke(target, null);
                if (r is IEnumerator e && target is MonoBehaviour mb) mb.StartCoroutine(e);
            }
            catch (TargetInvocationException e) { LogError(e.InnerException ?? e); }
            catch (Exception e) { LogError(e); }
        }

        static void LogError(Exception e)
        {
            Errors.Add(e);
            Debug.LogException(e);
        }

        // Activation state of a hierarchy changed: Awake/OnEnable/OnDisable as needed.
        internal static void Refresh(GameObject g)
        {
            if (g.destroyed) return;
            bool act = g.activeInHierarchy;
            foreach (var c in g.comps.ToArray())
                if (c is MonoBehaviour mb) mb.Refresh(act);
            if (g.destroyed) return;
            foreach (var ch in g.transform.children.ToArray()) Refresh(ch.go);
        }

        internal static IEnumerable<T> Find<T>(bool all) where T : Object
        {
            foreach (var g in objects.ToArray())
            {
                if (g.destroyed || !(all || g.activeInHierarchy)) continue;
                if (g is T gt) yield return gt;
                foreach (var c in g.comps.ToArray()) if (!c.destroyed && c is T ct) yield return ct;
            }
            if (all) foreach (var a in assets.ToArray()) if (!a.destroyed && a is T at) yield return at;
        }

        // ---- destruction ----
        internal static void QueueDestroy(Object o, float t)
        {
            if (t > 0f) destroyLater.Add((o, Time.time + t));
            else destroyNow.Add(o);
        }

        static void EndOfFrame()
        {
            for (int pass = 0; pass < 10 && destroyNow.Count > 0; pass++)
            {
                var now = destroyNow.ToArray(); destroyNow.Clear();
                foreach (var o in now) DestroyNow(o);
            }
            var due = destroyLater.Where(d => d.at <= Time.time).ToArray();
            destroyLater.RemoveAll(d => d.at <= Time.time);
            foreach (var d in due) DestroyNow(d.obj);
        }

        internal static void DestroyNow(Object o)
        {
            if (o is null || o.destroyed) return;
            if (o is GameObject g)
            {
                if (g.dying) return;
                var all = g.Walk(true).ToList();
                foreach (var x in all) x.dying = true;
                foreach (var x in all) foreach (var c in x.comps.ToArray()) if (c is MonoBehaviour mb && mb.onEnabled) { mb.onEnabled = false; Call(mb, mb.hooks.OnDisable); }
                foreach (var x in all) foreach (var c in x.comps.ToArray()) if (c is MonoBehaviour mb && mb.awoken && !mb.destroyed) { Call(mb, mb.hooks.OnDestroy); mb.StopAllCoroutines(); }
                g.transform.parentT?.children.Remove(g.transform);
                g.transform.parentT = null;
                foreach (var x in all) { foreach (var c in x.comps) c.destroyed = true; x.destroyed = true; }
            }
            else if (o is Transform) Debug.LogError("Destroying the transform component is not allowed.");
            else if (o is Component c)
            {
                if (c is MonoBehaviour mb)
                {
                    if (mb.onEnabled) { mb.onEnabled = false; Call(mb, mb.hooks.OnDisable); }
                    if (mb.awoken) Call(mb, mb.hooks.OnDestroy);
                    mb.StopAllCoroutines();
                }
                c.destroyed = true;
                c.go.comps.Remove(c);
            }
            else o.destroyed = true;
        }

        // ---- coroutines ----
        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null) return null;
            if (!owner.go.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the game object '" + owner.name + "' is inactive!");
                return null;
            }
            var co = new Coroutine { owner = owner, root = routine };
            co.stack.Push(routine);
            coroutines.Add(co);
            Advance(co);
            return co;
        }

        static bool Ready(Coroutine c)
        {
            switch (c.wait)
            {
                case WaitForSeconds _: return Time.frameCount > c.waitFrame && Time.time >= c.waitUntil;
                case WaitForSecondsRealtime _: return Time.frameCount > c.waitFrame && Time.unscaledTime >= c.waitUntil;
                case WaitForFixedUpdate _: return false;
                case Coroutine other: return other.done;
                default: return Time.frameCount > c.waitFrame;
            }
        }

        static void RunCoroutines(Func<Coroutine, bool> ready)
        {
            foreach (var c in coroutines.ToArray())
            {
                if (c.owner.destroyed) c.done = true;
                if (!c.done && ready(c)) Advance(c);
            }
            coroutines.RemoveAll(c => c.done);
        }

        static void Advance(Coroutine co)
        {
            while (!co.done)
            {
                var top = co.stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { LogError(e); co.done = true; return; }
                if (co.done) return;
                if (!more)
                {
                    co.stack.Pop();
                    if (co.stack.Count == 0) co.done = true;
                    continue;
                }
                var y = top.Current;
                if (y is IEnumerator nested) { co.stack.Push(nested); continue; }
                co.wait = y;
                co.waitFrame = Time.frameCount;
                co.waitFixed = fixedSteps;
                if (y is WaitForSeconds ws) co.waitUntil = Time.time + ws.seconds;
                else if (y is WaitForSecondsRealtime wr) co.waitUntil = Time.unscaledTime + wr.seconds;
                else if (y is Coroutine other && other.done) continue;
                return;
            }
        }
    }
}
