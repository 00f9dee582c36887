// Stand-in for the engine: the frame loop the Host drives (not a real engine API).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.LowLevel;

namespace UnityEngine.StandIn
{
    /// <summary>
    /// Runs frames as the engine would: RunFrame(dt) advances Time, runs the PlayerLoop systems in order and,
    /// at the Update stage, Start (once) and Update of every active, enabled MonoBehaviour that declares them,
    /// then due Invokes and coroutines; LateUpdate at the PreLateUpdate stage; then Canvas.willRenderCanvases and UI
    /// layout, every enabled camera "renders" (onPreCull, its command buffers' global values, onPostRender), and
    /// Destroy calls made during the frame take effect. AsyncGPUReadback requests answer at the next frame's start.
    /// Awake/OnEnable/OnDisable/OnDestroy run when objects are added, enabled, disabled or destroyed.
    /// Script methods are found by name (any visibility), as the engine does.
    /// </summary>
    public static class EngineLoop
    {
        private static readonly Dictionary<(Type, string), MethodInfo> s_methods = new Dictionary<(Type, string), MethodInfo>();
        private static readonly List<(Object Target, float Due)> s_destroys = new List<(Object, float)>();

        /// <summary>True while RunFrame is running (Destroy then waits for the end of the frame).</summary>
        public static bool InFrame { get; private set; }

        /// <summary>The last exception a script callback threw (callbacks log and go on, as in the engine).</summary>
        public static Exception LastCallbackException { get; private set; }

        /// <summary>Number of script callback exceptions so far.</summary>
        public static int CallbackExceptionCount { get; private set; }

        /// <summary>Where Application.persistentDataPath points.</summary>
        public static void SetPersistentDataPath(string path)
        {
            Application.persistentDataPath = path;
        }

        /// <summary>Headless: SystemInfo.graphicsDeviceType reports Null (no graphics device), as on a dedicated server.</summary>
        public static void SetHeadless(bool headless)
        {
            SystemInfo.graphicsDeviceType = headless ? UnityEngine.Rendering.GraphicsDeviceType.Null : UnityEngine.Rendering.GraphicsDeviceType.OpenGLCore;
        }

        /// <summary>True once Application.Quit was called and no wantsToQuit handler refused.</summary>
        public static bool QuitRequested => Application.QuitRequested;

        /// <summary>Runs one frame of deltaTime seconds.</summary>
        public static void RunFrame(float deltaTime)
        {
            InFrame = true;
            try
            {
                Time.Advance(deltaTime);
                // Readbacks asked for in earlier frames answer now.
                UnityEngine.Rendering.AsyncGPUReadback.Deliver();
                bool ranUpdate = false;
                bool ranLate = false;
                PlayerLoopSystem loop = UnityEngine.LowLevel.PlayerLoop.GetCurrentPlayerLoop();
                if (loop.subSystemList != null)
                {
                    foreach (PlayerLoopSystem stage in loop.subSystemList)
                    {
                        RunSystem(stage);
                        if (stage.type == typeof(UnityEngine.PlayerLoop.Update))
                        {
                            RunScriptUpdate();
                            ranUpdate = true;
                        }
                        else if (stage.type == typeof(UnityEngine.PlayerLoop.PreLateUpdate))
                        {
                            if (!ranUpdate)
                            {
                                RunScriptUpdate();
                                ranUpdate = true;
                            }
                            RunScripts("LateUpdate");
                            ranLate = true;
                        }
                    }
                }
                if (!ranUpdate) RunScriptUpdate();
                if (!ranLate) RunScripts("LateUpdate");
                Canvas.RaiseWillRenderCanvases();
                Camera.RenderAll();
                RunDueDestroys();
            }
            finally
            {
                InFrame = false;
                InputFeed.EndFrame();
            }
        }

        /// <summary>Runs frames of deltaTime each.</summary>
        public static void RunFrames(int count, float deltaTime)
        {
            for (int i = 0; i < count; i++) RunFrame(deltaTime);
        }

        /// <summary>Unloads the scene, as loading another scene does: destroys every game object not kept by
        /// DontDestroyOnLoad (the loaded plug-ins stay).</summary>
        public static void UnloadScene()
        {
            foreach (GameObject go in GameObject.AllLive())
            {
                if (go && go.transform.parent == null && !go.DontDestroyOnLoadSet) Object.DestroyNow(go);
            }
        }

        /// <summary>Ends play: destroys every game object (OnDisable, then OnDestroy) and stops playing.</summary>
        public static void Shutdown()
        {
            InFrame = false;
            foreach (GameObject go in GameObject.AllLive())
            {
                if (go && go.transform.parent == null) Object.DestroyNow(go);
            }
            s_destroys.Clear();
            Application.isPlaying = false;
        }

        private static void RunSystem(PlayerLoopSystem system)
        {
            if (system.updateDelegate != null)
            {
                try
                {
                    system.updateDelegate();
                }
                catch (Exception e)
                {
                    Report(e);
                }
            }
            if (system.subSystemList == null) return;
            foreach (PlayerLoopSystem sub in system.subSystemList) RunSystem(sub);
        }

        private static List<MonoBehaviour> RunningBehaviours()
        {
            List<MonoBehaviour> list = new List<MonoBehaviour>();
            foreach (GameObject go in GameObject.AllLive())
            {
                if (!go.activeInHierarchy) continue;
                foreach (Component c in go.ComponentList)
                {
                    if (c is MonoBehaviour mb && mb.enabled && mb.EnableCalled) list.Add(mb);
                }
            }
            return list;
        }

        private static void RunScriptUpdate()
        {
            foreach (MonoBehaviour mb in RunningBehaviours())
            {
                if (mb.StartCalled || !mb.isActiveAndEnabled) continue;
                mb.StartCalled = true;
                object result = Call(mb, "Start");
                if (result is IEnumerator routine && mb) mb.StartCoroutine(routine);
            }
            RunScripts("Update");
            RunInvokesAndCoroutines();
        }

        private static void RunScripts(string method)
        {
            foreach (MonoBehaviour mb in RunningBehaviours())
            {
                if (!mb.StartCalled || !mb.isActiveAndEnabled) continue;
                Call(mb, method);
            }
        }

        private static void RunInvokesAndCoroutines()
        {
            foreach (MonoBehaviour mb in RunningBehaviours())
            {
                for (int i = 0; i < mb.Invokes.Count; i++)
                {
                    (string method, float due, float repeat) = mb.Invokes[i];
                    if (due > Time.time) continue;
                    if (repeat > 0f) mb.Invokes[i] = (method, due + repeat, repeat);
                    else mb.Invokes.RemoveAt(i--);
                    Call(mb, method);
                    if (!mb) break;
                }
                foreach (Coroutine co in mb.Coroutines.ToArray())
                {
                    if (!co.Done) StepCoroutine(co);
                }
            }
        }

        /// <summary>Moves a coroutine on unless it waits for time or for another coroutine.</summary>
        internal static void StepCoroutine(Coroutine co)
        {
            // A routine moves on at most once a frame (one started this frame waits for the next).
            if (co.LastStepFrame == Time.frameCount) return;
            if (co.Waiting is Coroutine inner && !inner.Done) return;
            if (co.WaitUntil > Time.time) return;
            co.Waiting = null;
            co.LastStepFrame = Time.frameCount;
            while (co.Stack.Count > 0)
            {
                IEnumerator top = co.Stack.Peek();
                bool more;
                try
                {
                    more = top.MoveNext();
                }
                catch (Exception e)
                {
                    Report(e);
                    Finish(co);
                    return;
                }
                if (!more)
                {
                    co.Stack.Pop();
                    continue;
                }
                object current = top.Current;
                if (current is IEnumerator nested)
                {
                    co.Stack.Push(nested);
                    continue;
                }
                if (current is WaitForSeconds wait) co.WaitUntil = Time.time + wait.Seconds;
                else if (current is Coroutine other) co.Waiting = other;
                return;
            }
            Finish(co);
        }

        private static void Finish(Coroutine co)
        {
            co.Done = true;
            co.Owner.Coroutines.Remove(co);
        }

        internal static void ScheduleDestroy(Object obj, float delay)
        {
            if (delay <= 0f && !InFrame)
            {
                Object.DestroyNow(obj);
                return;
            }
            s_destroys.Add((obj, Time.time + Math.Max(0f, delay)));
        }

        private static void RunDueDestroys()
        {
            List<(Object, float)> due = s_destroys.FindAll(d => d.Due <= Time.time);
            s_destroys.RemoveAll(d => d.Due <= Time.time);
            foreach ((Object target, float _) in due) Object.DestroyNow(target);
        }

        /// <summary>Awake (once) and OnEnable for a component whose game object is active.</summary>
        internal static void Activate(Component c)
        {
            if (c.IsDestroyed) return;
            if (!c.AwakeCalled)
            {
                c.AwakeCalled = true;
                if (c is MonoBehaviour) Call(c, "Awake");
                if (c.IsDestroyed || !c.gameObject.activeInHierarchy) return;
            }
            if (c is Behaviour b && !b.enabled) return;
            if (c.EnableCalled) return;
            c.EnableCalled = true;
            if (c is MonoBehaviour) Call(c, "OnEnable");
        }

        /// <summary>OnDisable if it is running; OnDestroy too when destroying (only if it ever woke).</summary>
        internal static void Deactivate(Component c, bool destroying)
        {
            if (c.IsDestroyed) return;
            if (c.EnableCalled)
            {
                c.EnableCalled = false;
                if (c is MonoBehaviour) Call(c, "OnDisable");
            }
            if (destroying && c.AwakeCalled && c is MonoBehaviour mb)
            {
                mb.StopAllCoroutines();
                mb.CancelInvoke();
                Call(c, "OnDestroy");
            }
        }

        internal static void ApplyActiveChanges(List<(GameObject, bool)> before)
        {
            foreach ((GameObject go, bool was) in before)
            {
                if (go.IsDestroyed) continue;
                bool now = go.activeInHierarchy;
                if (was == now) continue;
                foreach (Component c in go.ComponentList.ToArray())
                {
                    if (now) Activate(c);
                    else Deactivate(c, false);
                }
            }
        }

        /// <summary>Calls a parameterless script method by name if the type declares one; returns its result.</summary>
        internal static object Call(Component target, string method)
        {
            MethodInfo m = Find(target.GetType(), method);
            if (m == null) return null;
            try
            {
                return m.Invoke(target, null);
            }
            catch (TargetInvocationException e)
            {
                Report(e.InnerException ?? e);
            }
            catch (Exception e)
            {
                Report(e);
            }
            return null;
        }

        private static MethodInfo Find(Type type, string method)
        {
            if (s_methods.TryGetValue((type, method), out MethodInfo found)) return found;
            for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                found = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, Type.EmptyTypes, null);
                if (found != null) break;
            }
            s_methods[(type, method)] = found;
            return found;
        }

        private static void Report(Exception e)
        {
            LastCallbackException = e;
            CallbackExceptionCount++;
            Debug.LogException(e);
        }
    }
}
