// Stand-in for the Unity engine: the player loop that the host drives (not an engine API).
// The host builds its scene objects, then calls Frame(); each frame runs Start, FixedUpdate, Update, coroutines,
// animation, LateUpdate, rendering (OnPreRender, visibility, OnRenderImage), OnGUI, end-of-frame coroutines and
// the pending destroys, finding each message by name as the engine does.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>One text that the GUI drew this frame.</summary>
    public struct ScreenText
    {
        public Rect rect;
        public string text;
        public Color color;
    }

    public static class EngineHost
    {
        public static float FrameStep = 1f / 60f;

        /// <summary>The texts the GUI drew during the last OnGUI pass, in drawing order.</summary>
        public static readonly List<ScreenText> ScreenTexts = new List<ScreenText>();

        /// <summary>True once the application has quit (Application.Quit, or Quit from the host).</summary>
        public static bool HasQuit { get; private set; }

        internal static readonly List<GameObject> s_Objects = new List<GameObject>();
        internal static readonly List<Component> s_Components = new List<Component>();
        internal static readonly List<Object> s_PendingDestroy = new List<Object>();
        internal static readonly List<Coroutine> s_Coroutines = new List<Coroutine>();
        internal static bool s_QuitRequested;
        internal static string s_PendingScene;
        internal static string s_SceneName = "";

        static readonly Dictionary<(Type, string, int), MethodInfo> s_Messages = new Dictionary<(Type, string, int), MethodInfo>();
        static readonly Dictionary<Camera, RenderTexture> s_CameraTargets = new Dictionary<Camera, RenderTexture>();

        /// <summary>Drops every object and starts time again, as a fresh start of the player.</summary>
        public static void Reset()
        {
            foreach (GameObject go in s_Objects.ToArray())
                if (go.transform.parent == null)
                    DestroyNow(go);
            s_Objects.Clear();
            s_Components.Clear();
            s_PendingDestroy.Clear();
            s_Coroutines.Clear();
            s_CameraTargets.Clear();
            ScreenTexts.Clear();
            s_QuitRequested = HasQuit = false;
            s_PendingScene = null;
            s_SceneName = "";
            Time.Reset();
            Input.Reset();
            DeviceType = DeviceType.Desktop;
            GUI.Reset();
            Application.dataPath = null;
        }

        public static void Frames(int count)
        {
            for (int i = 0; i < count && !HasQuit; i++)
                Frame();
        }

        public static void Frame()
        {
            if (HasQuit)
                return;
            if (s_PendingScene != null)
                LoadPendingScene();
            Time.Advance(FrameStep);
            RunStarts();
            // FixedUpdate runs exactly once per frame here, with the same FrameStep; the engine
            // runs it zero or more times per frame on its own fixed timestep.
            Broadcast("FixedUpdate");
            ResumeCoroutines(Coroutine.Wait.FixedUpdate);
            Broadcast("Update");
            ResumeCoroutines(Coroutine.Wait.Frame);
            ResumeCoroutines(Coroutine.Wait.Seconds);
            ResumeCoroutines(Coroutine.Wait.Routine);
            foreach (Animator animator in Live<Animator>())
                if (animator.isActiveAndEnabled)
                    animator.Advance(Time.deltaTime);
            Broadcast("LateUpdate");
            Render();
            RunGui();
            ResumeCoroutines(Coroutine.Wait.EndOfFrame);
            foreach (AudioSource source in Live<AudioSource>())
                source.Advance(Time.unscaledDeltaTime);
            Input.EndFrame();
            s_Coroutines.RemoveAll(c => c.m_Done);
            foreach (Object obj in s_PendingDestroy.ToArray())
                DestroyNow(obj);
            s_PendingDestroy.Clear();
            if (s_QuitRequested)
                Quit();
        }

        /// <summary>OnGUI runs once for each key pressed this frame (a KeyDown event), then once for the repaint.</summary>
        static void RunGui()
        {
            List<Event> events = new List<Event>();
            foreach (KeyCode key in Input.s_Held)
                if (key < KeyCode.Mouse0 && !Input.s_HeldBefore.Contains(key))
                    events.Add(new Event { type = EventType.KeyDown, keyCode = key });
            foreach (char c in Input.s_Typed)
                events.Add(new Event { type = EventType.KeyDown, character = c });
            // Only key presses and typed characters become OnGUI events here. The engine also
            // sends mouse, scroll-wheel and key-up events, with a Layout event before each one,
            // and this loop produces none of them.
            foreach (Event e in events)
            {
                e.mousePosition = new Vector2(Input.s_MousePosition.x, Screen.height - Input.s_MousePosition.y);
                Event.current = e;
                Broadcast("OnGUI");
            }
            ScreenTexts.Clear();
            Event.current = new Event { type = EventType.Repaint, mousePosition = new Vector2(Input.s_MousePosition.x, Screen.height - Input.s_MousePosition.y) };
            Broadcast("OnGUI");
            Event.current = null;
        }

        /// <summary>The user's folder (Application.persistentDataPath).</summary>
        public static string PersistentDataPath { get { return Application.persistentDataPath; } set { Application.persistentDataPath = value; } }

        /// <summary>Presses or releases a key or mouse button (KeyCode.Mouse0...).</summary>
        public static void SetKey(KeyCode key, bool down)
        {
            if (down)
                Input.s_Held.Add(key);
            else
                Input.s_Held.Remove(key);
        }

        /// <summary>Types text: one KeyDown event per character in the next frame.</summary>
        public static void TypeText(string text) { Input.s_Typed += text; }

        /// <summary>Moves the mouse to a screen position (pixels, origin at the bottom left, as the engine's).</summary>
        public static void SetMousePosition(Vector2 position) { Input.s_MousePosition = position; }

        public static void Scroll(float delta) { Input.s_ScrollDelta.y += delta; }

        /// <summary>The kind of device the player runs on (SystemInfo.deviceType).</summary>
        public static DeviceType DeviceType = DeviceType.Desktop;

        /// <summary>
        /// A pointer (a mouse button's or a touch's id) goes down or up on an object, as the UI event system tells
        /// that object's pointer handlers.
        /// </summary>
        public static void Pointer(GameObject target, int pointerId, bool down)
        {
            EventSystems.PointerEventData data = new EventSystems.PointerEventData { pointerId = pointerId };
            // Only the target's own components are told, and data.position stays zero; the
            // engine's event system hands the event to the nearest object up the hierarchy that
            // has a handler, and it fills in the pointer's position.
            foreach (Component component in target.GetComponents<Component>())
                if (down && component is EventSystems.IPointerDownHandler press)
                    press.OnPointerDown(data);
                else if (!down && component is EventSystems.IPointerUpHandler release)
                    release.OnPointerUp(data);
        }

        /// <summary>Sets a named input axis (legacy joystick axes).</summary>
        public static void SetAxis(string axisName, float value) { Input.s_Axes[axisName] = value; }

        /// <summary>The joysticks that the engine's legacy input sees, by name.</summary>
        public static List<string> JoystickNames { get { return Input.s_Joysticks; } }

        /// <summary>Quits as closing the window does: OnApplicationQuit, then every object is destroyed.</summary>
        public static void Quit()
        {
            if (HasQuit)
                return;
            foreach (MonoBehaviour mb in Live<MonoBehaviour>())
                if (mb.gameObject.activeInHierarchy)
                    Send(mb, "OnApplicationQuit");
            foreach (GameObject go in s_Objects.ToArray())
                if (go.transform.parent == null)
                    DestroyNow(go);
            HasQuit = true;
        }

        /// <summary>The window gains or loses the focus: OnApplicationFocus to every behaviour, disabled ones too.</summary>
        public static void SetFocus(bool hasFocus)
        {
            foreach (MonoBehaviour mb in Live<MonoBehaviour>())
                if (mb.gameObject.activeInHierarchy)
                    Send(mb, "OnApplicationFocus", hasFocus);
        }

        /// <summary>Runs a component's context-menu entry, as the editor does when it is picked.</summary>
        public static void InvokeContextMenu(Component component, string menuItem)
        {
            for (Type t = component.GetType(); t != null; t = t.BaseType)
                foreach (MethodInfo m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    foreach (ContextMenu attribute in m.GetCustomAttributes(typeof(ContextMenu), false))
                        if (attribute.menuItem == menuItem)
                        {
                            m.Invoke(component, null);
                            return;
                        }
            throw new ArgumentException("No context menu '" + menuItem + "' on " + component.GetType().Name);
        }

        /// <summary>Draws the gizmos of the scene, as the editor's scene view does.</summary>
        public static void DrawGizmos()
        {
            Broadcast("OnDrawGizmos");
        }

        /// <summary>
        /// Hands an interleaved sample buffer to the audio filters, as the audio device does: first those beside each
        /// playing source (the buffer stands for its samples), then those on each listener's object (the mix).
        /// </summary>
        public static void MixAudio(float[] data, int channels)
        {
            // The filters run synchronously on the host's thread, and the one buffer is passed to
            // each filter in turn; the engine calls OnAudioFilterRead on its audio thread.
            List<Behaviour> owners = new List<Behaviour>(Live<AudioSource>().FindAll(source => source.isPlaying));
            owners.AddRange(Live<AudioListener>());
            foreach (Behaviour owner in owners)
                if (owner.isActiveAndEnabled)
                    foreach (MonoBehaviour mb in owner.GetComponents<MonoBehaviour>())
                        if (mb.enabled)
                            Send(mb, "OnAudioFilterRead", data, channels);
        }

        internal static List<T> Live<T>()
        {
            List<T> list = new List<T>();
            foreach (Component c in s_Components.ToArray())
                if (c is T t && !c.m_Destroyed)
                    list.Add(t);
            return list;
        }

        /// <summary>Calls a message on a component if its type has a method of that name and argument count.</summary>
        internal static object Send(Component target, string message, params object[] args)
        {
            Type type = target.GetType();
            var key = (type, message, args.Length);
            if (!s_Messages.TryGetValue(key, out MethodInfo method))
            {
                for (Type t = type; t != null && method == null; t = t.BaseType)
                    foreach (MethodInfo m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (m.Name == message && m.GetParameters().Length == args.Length)
                        {
                            method = m;
                            break;
                        }
                s_Messages[key] = method;
            }
            if (method == null)
                return null;
            try
            {
                object result = method.Invoke(target, args);
                if (result is IEnumerator routine && target is MonoBehaviour mb)
                    mb.StartCoroutine(routine);
                return result;
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException);
                return null;
            }
        }

        static void Broadcast(string message)
        {
            bool afterStart = message != "OnDrawGizmos";
            foreach (MonoBehaviour mb in Live<MonoBehaviour>())
                if (!mb.m_Destroyed && mb.isActiveAndEnabled && (mb.m_Started || !afterStart))
                    Send(mb, message);
        }

        static void RunStarts()
        {
            bool started = true;
            while (started)
            {
                started = false;
                foreach (MonoBehaviour mb in Live<MonoBehaviour>())
                    if (!mb.m_Started && !mb.m_Destroyed && mb.isActiveAndEnabled)
                    {
                        mb.m_Started = started = true;
                        Send(mb, "Start");
                    }
            }
        }

        static void ResumeCoroutines(Coroutine.Wait phase)
        {
            foreach (Coroutine c in s_Coroutines.ToArray())
                if (c.IsDue(phase))
                    c.Step();
        }

        static void Render()
        {
            List<Camera> cameras = Live<Camera>().FindAll(c => c.isActiveAndEnabled);
            foreach (Renderer r in Live<Renderer>())
            {
                // A renderer counts as visible whenever any active camera exists, with no frustum
                // or occlusion test; the engine marks it visible only when some camera actually
                // renders it.
                bool visible = cameras.Count > 0 && r.enabled && r.gameObject.activeInHierarchy;
                if (visible != r.isVisible)
                {
                    r.isVisible = visible;
                    SendToObject(r.gameObject, visible ? "OnBecameVisible" : "OnBecameInvisible");
                }
            }
            foreach (Camera camera in cameras)
            {
                SendToObject(camera.gameObject, "OnPreRender");
                if (!s_CameraTargets.TryGetValue(camera, out RenderTexture target))
                    s_CameraTargets[camera] = target = new RenderTexture(Screen.width, Screen.height, 24);
                SendToObject(camera.gameObject, "OnRenderImage", target, null);
                SendToObject(camera.gameObject, "OnPostRender");
            }
        }

        static void SendToObject(GameObject go, string message, params object[] args)
        {
            foreach (MonoBehaviour mb in go.GetComponents<MonoBehaviour>())
                if (mb.enabled)
                    Send(mb, message, args);
        }

        internal static void ComponentAdded(Component c)
        {
            s_Components.Add(c);
            if (c is MonoBehaviour mb && c.gameObject.activeInHierarchy)
            {
                mb.m_Awoken = true;
                Send(mb, "Awake");
                if (mb.enabled && !mb.m_Destroyed)
                    Send(mb, "OnEnable");
            }
        }

        /// <summary>Sends Awake/OnEnable or OnDisable through an object whose activeInHierarchy changed.</summary>
        internal static void ActivationChanged(GameObject go, bool active)
        {
            foreach (Component c in go.m_Components.ToArray())
            {
                if (!(c is MonoBehaviour mb) || mb.m_Destroyed)
                    continue;
                if (active && !mb.m_Awoken)
                {
                    mb.m_Awoken = true;
                    Send(mb, "Awake");
                }
                if (mb.enabled)
                    Send(mb, active ? "OnEnable" : "OnDisable");
                if (!active)
                    mb.StopAllCoroutines();
            }
            for (int i = 0; i < go.transform.childCount; i++)
            {
                GameObject child = go.transform.GetChild(i).gameObject;
                if (child.m_ActiveSelf)
                    ActivationChanged(child, active);
            }
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj.m_Destroyed)
                return;
            if (obj is GameObject go)
            {
                for (int i = go.transform.childCount - 1; i >= 0; i--)
                    DestroyNow(go.transform.GetChild(i).gameObject);
                for (int i = go.m_Components.Count - 1; i >= 0; i--)
                    DestroyComponent(go.m_Components[i]);
                go.transform.SetParent(null, false);
                s_Objects.Remove(go);
            }
            else if (obj is Component c)
            {
                DestroyComponent(c);
                c.gameObject.m_Components.Remove(c);
            }
            obj.m_Destroyed = true;
        }

        static void DestroyComponent(Component c)
        {
            if (c is MonoBehaviour mb)
            {
                if (mb.enabled && mb.gameObject.activeInHierarchy)
                    Send(mb, "OnDisable");
                if (mb.m_Awoken)
                    Send(mb, "OnDestroy");
                mb.StopAllCoroutines();
            }
            c.m_Destroyed = true;
            s_Components.Remove(c);
        }

        static void LoadPendingScene()
        {
            foreach (GameObject go in s_Objects.ToArray())
                if (go.transform.parent == null && !go.m_DontDestroyOnLoad)
                    DestroyNow(go);
            s_SceneName = s_PendingScene;
            s_PendingScene = null;
        }

        /// <summary>Copies a hierarchy with its components' serialized fields; references inside it point at the copies.</summary>
        internal static GameObject CloneGameObject(GameObject original, Transform parent)
        {
            Dictionary<Object, Object> map = new Dictionary<Object, Object>();
            GameObject copy = CloneTree(original, parent, map);
            copy.name = original.name + "(Clone)";
            copy.transform.localPosition = original.transform.position;
            copy.transform.localRotation = original.transform.rotation;
            foreach (KeyValuePair<Object, Object> pair in map)
                if (pair.Key is Component source && !(source is Transform))
                    CopyFields(source, (Component)pair.Value, map);
            foreach (KeyValuePair<Object, Object> pair in map)
                if (pair.Value is Component c && !(c is Transform))
                    ComponentAdded(c);
            return copy;
        }

        static GameObject CloneTree(GameObject original, Transform parent, Dictionary<Object, Object> map)
        {
            GameObject copy = new GameObject(original.name);
            copy.m_ActiveSelf = original.m_ActiveSelf;
            copy.transform.SetParent(parent, false);
            copy.transform.localPosition = original.transform.localPosition;
            copy.transform.localRotation = original.transform.localRotation;
            copy.transform.localScale = original.transform.localScale;
            map[original] = copy;
            map[original.transform] = copy.transform;
            foreach (Component c in original.m_Components)
            {
                if (c is Transform)
                    continue;
                Component cc = (Component)Activator.CreateInstance(c.GetType(), true);
                cc.m_GameObject = copy;
                copy.m_Components.Add(cc);
                map[c] = cc;
            }
            for (int i = 0; i < original.transform.childCount; i++)
                CloneTree(original.transform.GetChild(i).gameObject, copy.transform, map);
            return copy;
        }

        static void CopyFields(Component source, Component target, Dictionary<Object, Object> map)
        {
            if (source is Behaviour b)
                ((Behaviour)target).m_Enabled = b.m_Enabled;
            // The engine's own components keep all their state; scripts copy what the engine serializes.
            for (Type t = source.GetType(); t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (t.Namespace == "UnityEngine" || ((f.IsPublic || f.IsDefined(typeof(SerializeField), false)) && !f.IsDefined(typeof(NonSerializedAttribute), false)))
                        f.SetValue(target, CopyValue(f.GetValue(source), map));
        }

        static object CopyValue(object value, Dictionary<Object, Object> map)
        {
            if (value is Object o)
                return map.TryGetValue(o, out Object mapped) ? mapped : o;
            if (value is Array array)
            {
                Array copy = (Array)array.Clone();
                for (int i = 0; i < copy.Length; i++)
                    copy.SetValue(CopyValue(copy.GetValue(i), map), i);
                return copy;
            }
            // Apart from arrays, values that are not engine objects are passed on by reference, so
            // a List or serializable class field ends up shared between the original and the copy;
            // the engine's Instantiate gives the copy its own instances.
            return value;
        }
    }
}
