// Stand-in for Unity's engine (UnityEngine): the types and members the plug-in calls, and Host, a
// plain frame loop in place of Unity's player loop (messages, coroutines, audio mixed into
// OnAudioFilterRead, keys, GUI text and clicks). Nothing is rendered and no sound is played.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal static readonly List<Object> Live = new List<Object>();
        private static int lastId;
        private readonly int id = ++lastId;
        private bool destroyed;

        public Object() { Live.Add(this); }
        public string name { get; set; }
        public int GetInstanceID() => id;
        public static implicit operator bool(Object value) => !(value is null) && !value.destroyed;
        public static void DontDestroyOnLoad(Object target) { }

        /// <summary>A GameObject takes its children and components with it; each component gets OnDisable, then OnDestroy.</summary>
        public static void Destroy(Object target)
        {
            // Destruction takes effect at once in this stub, so callers see it on the next line;
            // Unity defers it to the end of the current frame.
            if (!target) return;
            if (target is GameObject gameObject)
            {
                target.destroyed = true;
                foreach (var child in Live.OfType<Transform>().Where(t => t.parent == gameObject.transform).ToList()) Destroy(child.gameObject);
                foreach (var component in gameObject.components.ToList()) Destroy(component);
            }
            if (target is Component behaviour) { Host.Send(behaviour, "OnDisable"); Host.Send(behaviour, "OnDestroy"); }
            target.destroyed = true;
            Live.Remove(target);
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        public GameObject(string name) { this.name = name; transform = AddComponent<Transform>(); }
        public Transform transform { get; }

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            components.Add(component);
            Host.Send(component, "Awake");
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        /// <summary>
        /// includeInactive is ignored, since this stub has no inactive objects; Unity leaves out
        /// components on inactive objects when it is false.
        /// </summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive) => components.OfType<T>()
            .Concat(Live.OfType<Transform>().Where(t => t.parent == transform).SelectMany(t => t.gameObject.GetComponentsInChildren<T>(includeInactive)))
            .ToArray();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public sealed class Transform : Component
    {
        public Transform parent { get; private set; }
        public void SetParent(Transform parent) => this.parent = parent;
    }

    /// <summary>
    /// A plain flag in this stub: changing it sends no OnEnable or OnDisable, which Unity does.
    /// </summary>
    public class Behaviour : Component { public bool enabled { get; set; } = true; }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine) => new Coroutine(this, routine);
        public void StopCoroutine(Coroutine routine) => routine.done = true;
    }

    public class ScriptableObject : Object { }

    /// <summary>Runs to its first yield when started; `yield return null` resumes next frame, WaitForSecondsRealtime once that time has passed.</summary>
    public sealed class Coroutine
    {
        private static readonly List<Coroutine> Running = new List<Coroutine>();
        private readonly MonoBehaviour owner;
        private readonly IEnumerator routine;
        private int frame;
        private float wakeAt;
        internal bool done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { this.owner = owner; this.routine = routine; Running.Add(this); Advance(); }

        private void Advance()
        {
            done = !routine.MoveNext();
            frame = Time.frameCount;
            // Only WaitForSecondsRealtime waits here. Any other yielded value, a nested
            // IEnumerator or Coroutine included, resumes next frame, whereas Unity waits for a
            // nested routine to finish.
            wakeAt = routine.Current is WaitForSecondsRealtime wait ? Time.realtimeSinceStartup + wait.time : 0f;
        }

        internal static void ResumeAll()
        {
            foreach (var coroutine in Running.ToList())
                if (!coroutine.done && coroutine.owner && coroutine.frame < Time.frameCount && Time.realtimeSinceStartup >= coroutine.wakeAt) coroutine.Advance();
            Running.RemoveAll(coroutine => coroutine.done || !coroutine.owner);
        }
    }

    public sealed class WaitForSecondsRealtime
    {
        internal readonly float time;
        public WaitForSecondsRealtime(float time) => this.time = time;
    }

    public enum AudioClipLoadType { DecompressOnLoad, CompressedInMemory }
    public enum AudioDataLoadState { Loaded, Failed }

    /// <summary>
    /// Fixed at 48000 in this stub; in Unity it follows the audio output device.
    /// </summary>
    public static class AudioSettings { public static int outputSampleRate { get; } = 48000; }

    public sealed class AudioClip : Object
    {
        private float[] data;
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => samples / (float)frequency;
        /// <summary>
        /// Settable in this stub; Unity's AudioClip.loadType is read-only and comes from the import
        /// settings.
        /// </summary>
        public AudioClipLoadType loadType { get; set; }
        /// <summary>
        /// Always Loaded here, the enum's default; Unity reports the clip's real load state, Failed
        /// included.
        /// </summary>
        public AudioDataLoadState loadState { get; }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };

        /// <summary>Offsets count sample frames, as in Unity.</summary>
        public bool SetData(float[] data, int offsetSamples) { Array.Copy(data, 0, this.data, offsetSamples * channels, data.Length); return true; }
        public bool GetData(float[] data, int offsetSamples) { Array.Copy(this.data, offsetSamples * channels, data, 0, data.Length); return true; }
        internal float Sample(int frame, int channel) => data[frame * channels + Math.Min(channel, channels - 1)];
    }

    public sealed class AudioSource : Behaviour
    {
        private double position;
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        /// <summary>
        /// Nothing plays on Awake in this stub even when this is true; Unity starts the clip then.
        /// </summary>
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public bool isPlaying { get; private set; }
        public void Play() { position = 0; isPlaying = clip; }
        public void Stop() => isPlaying = false;

        /// <summary>Mixes this frame's time of the clip, resampled to the output rate, into a stereo buffer for the object's filters.</summary>
        internal void Mix(float seconds)
        {
            int rate = AudioSettings.outputSampleRate, frames = (int)Math.Round(seconds * rate);
            var buffer = new float[frames * 2];
            for (var i = 0; i < frames; i++)
            {
                var frame = (int)((position + (double)i / rate) * clip.frequency);
                if (frame >= clip.samples) { isPlaying = false; break; }
                for (var c = 0; c < 2; c++) buffer[i * 2 + c] = clip.Sample(frame, c) * volume;
            }
            position += (double)frames / rate;
            // Filters get a stereo buffer on the main thread here; Unity calls OnAudioFilterRead
            // on its audio thread with the output's channel count.
            foreach (var filter in gameObject.components.OfType<MonoBehaviour>()) Host.Send(filter, "OnAudioFilterRead", buffer, 2);
        }
    }

    public static class Time
    {
        public static int frameCount { get; internal set; }
        /// <summary>
        /// Advanced only by the seconds given to Host.Step, not by the wall clock as in Unity.
        /// </summary>
        public static float realtimeSinceStartup { get; internal set; }
    }

    public enum KeyCode { Backspace, Tab, Return, Escape, KeypadEnter, Keypad8, UpArrow, DownArrow, LeftArrow, RightArrow, PageUp, PageDown, F5, F9, LeftShift, RightShift }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>();
        public static bool GetKeyDown(KeyCode key) => Held.Contains(key);
        /// <summary>
        /// True only in the one frame after Host.Press, so a key can't stay held across frames as
        /// it can in Unity.
        /// </summary>
        public static bool GetKey(KeyCode key) => Held.Contains(key);
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().ToArray();
    }

    public static class Mathf
    {
        public static int Clamp(int value, int min, int max) => Math.Max(min, Math.Min(max, value));
        public static float Clamp(float value, float min, float max) => Math.Max(min, Math.Min(max, value));
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Ceil(float value) => (float)Math.Ceiling(value);
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1f, 1f, 1f);
    }

    public struct Vector2 { public float x, y; }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public struct Matrix4x4
    {
        public Vector3 scale;
        public static Matrix4x4 Scale(Vector3 vector) => new Matrix4x4 { scale = vector };
    }

    public sealed class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }

    public class Texture : Object { }

    public sealed class Texture2D : Texture
    {
        public Texture2D(int width, int height) { }
        public static Texture2D whiteTexture { get; } = new Texture2D(1, 1);
        public void SetPixel(int x, int y, Color color) { }
        public void Apply() { }
    }

    public static class Screen
    {
        public static int width { get; } = 1920;
        public static int height { get; } = 1080;
    }

    public enum FontStyle { Normal, Bold }
    public enum TextAnchor { MiddleLeft, MiddleCenter }
    public enum TextClipping { Overflow, Clip }

    public sealed class GUIStyleState
    {
        public Texture2D background;
        public Color textColor;
    }

    public sealed class GUIStyle
    {
        public int fontSize;
        public FontStyle fontStyle;
        public bool wordWrap;
        public TextAnchor alignment;
        public RectOffset padding;
        public TextClipping clipping;
        public GUIStyleState normal = new GUIStyleState(), hover = new GUIStyleState(), active = new GUIStyleState();

        public GUIStyle() { }
        /// <summary>Copies nothing: no style is read, as nothing is rendered.</summary>
        public GUIStyle(GUIStyle other) { }
    }

    public sealed class GUISkin
    {
        public GUIStyle label { get; } = new GUIStyle();
        public GUIStyle button { get; } = new GUIStyle();
    }

    /// <summary>Draws nothing: Label and Button record their text for the host, and a Button whose text holds what the host clicked returns true.</summary>
    public static class GUI
    {
        internal static string clicked;
        public static GUISkin skin { get; } = new GUISkin();
        public static Matrix4x4 matrix { get; set; }
        public static Color color { get; set; } = Color.white;
        public static int depth { get; set; }
        public static void Label(Rect position, string text, GUIStyle style) => Host.Drawn.Add(text);

        public static bool Button(Rect position, string text, GUIStyle style)
        {
            Host.Drawn.Add(text);
            if (clicked == null || !text.Contains(clicked)) return false;
            clicked = null;
            return true;
        }

        public static void DrawTexture(Rect position, Texture image) { }
        /// <summary>
        /// Returns the given position unchanged, as nothing scrolls here; Unity returns the
        /// position after the user's scrolling.
        /// </summary>
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, bool alwaysShowHorizontal, bool alwaysShowVertical) => scrollPosition;
        public static void EndScrollView() { }
    }

    /// <summary>What the host calls in place of Unity's player loop.</summary>
    public static class Host
    {
        private static readonly HashSet<KeyCode> pressed = new HashSet<KeyCode>();
        private static string click;
        /// <summary>The texts of the last frame's Labels and Buttons, in draw order.</summary>
        public static readonly List<string> Drawn = new List<string>();

        /// <summary>Keys go down, and are held, in the next frame.</summary>
        public static void Press(params KeyCode[] keys) => pressed.UnionWith(keys);
        /// <summary>The next frame's first Button whose text contains this text is clicked.</summary>
        public static void Click(string text) => click = text;

        /// <summary>One frame: time, Update, coroutines, audio of the playing sources, OnGUI.</summary>
        public static void Step(float seconds)
        {
            Time.frameCount++;
            Time.realtimeSinceStartup += seconds;
            Input.Held.UnionWith(pressed);
            pressed.Clear();
            foreach (var behaviour in Enabled<MonoBehaviour>()) Send(behaviour, "Update");
            Coroutine.ResumeAll();
            foreach (var source in Enabled<AudioSource>()) if (source.isPlaying) source.Mix(seconds);
            Drawn.Clear();
            GUI.clicked = click;
            click = null;
            foreach (var behaviour in Enabled<MonoBehaviour>()) Send(behaviour, "OnGUI");
            GUI.clicked = null;
            Input.Held.Clear();
        }

        /// <summary>Destroys every object and starts time over, for a new world.</summary>
        public static void Reset()
        {
            foreach (var target in Object.Live.ToList()) Object.Destroy(target);
            Time.frameCount = 0;
            Time.realtimeSinceStartup = 0f;
        }

        private static List<T> Enabled<T>() where T : Behaviour => Object.Live.OfType<T>().Where(b => b.enabled).ToList();

        /// <summary>Calls a message by name, private ones too, on a live component that has it.</summary>
        internal static void Send(Component target, string message, params object[] args)
        {
            if (target) target.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(target, args);
        }
    }
}
