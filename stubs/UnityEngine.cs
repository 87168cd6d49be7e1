// Stand-in for the Unity engine, which no registry serves. It is not rebuilt: it holds only the
// types and members that ChatterBox calls, keeps their state, and draws and plays nothing. The
// FrameDriver at the end runs frames for the tests and the example host.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a = 1f)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color white { get { return new Color(1f, 1f, 1f, 1f); } }

        /// <summary>
        /// Unity's Color.ToString prints three fixed decimals, as in RGBA(1.000, 0.000, 0.000,
        /// 1.000). This stub drops trailing zeros and gives RGBA(1, 0, 0, 1).
        /// </summary>
        public override string ToString()
        {
            return string.Format(System.Globalization.CultureInfo.InvariantCulture, "RGBA({0:0.###}, {1:0.###}, {2:0.###}, {3:0.###})", r, g, b, a);
        }
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }
    }

    public struct Rect
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }
    }

    public static class Mathf
    {
        public static float Clamp(float value, float min, float max) { return value < min ? min : value > max ? max : value; }
        public static float Clamp01(float value) { return Clamp(value, 0f, 1f); }
        public static float Min(float a, float b) { return Math.Min(a, b); }
        public static float Max(float a, float b) { return Math.Max(a, b); }
        public static float Abs(float value) { return Math.Abs(value); }
        public static float Pow(float f, float p) { return (float)Math.Pow(f, p); }
        /// <summary>
        /// Unity's Mathf.Approximately uses a tolerance that grows with the larger magnitude of the
        /// two values. Here the tolerance is a fixed 1e-6, so large floats that differ in their
        /// last bits compare unequal.
        /// </summary>
        public static bool Approximately(float a, float b) { return Math.Abs(a - b) < 1e-6f; }
        public static float Repeat(float t, float length) { return Clamp(t - (float)Math.Floor(t / length) * length, 0f, length); }

        /// <summary>A hash in 0..1 stands in for the engine's smooth noise.</summary>
        public static float PerlinNoise(float x, float y)
        {
            double v = Math.Sin(x * 12.9898 + y * 78.233) * 43758.5453;
            return (float)(v - Math.Floor(v));
        }
    }

    public static class Debug
    {
        public static void LogWarning(object message) { Write("Warning", message); }
        public static void LogError(object message) { Write("Error", message); }

        private static void Write(string kind, object message)
        {
            string line = kind + ": " + message;
            FrameDriver.Log.Add(line);
            Console.WriteLine(line);
        }
    }

    public static class Time
    {
        public static float timeScale = 1f;
        public static float time;
        public static float fixedTime;
        public static float unscaledTime;
        public static float unscaledDeltaTime;
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed at 1920 by 1080, where Unity reports the real window size. Any layout computed
        /// from Screen sees these values unless a test assigns others.
        /// </summary>
        public static int width = 1920;
        public static int height = 1080;
    }

    public class Object
    {
        internal static readonly List<Object> Live = new List<Object>();
        internal bool destroyed;

        public Object()
        {
            Live.Add(this);
        }

        public string name { get; set; }

        /// <summary>
        /// Destruction happens at once, so an == null check later in the same frame is already
        /// true. Unity marks the object and destroys it after the current Update loop.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj == null)
            {
                return;
            }

            obj.destroyed = true;
            Live.Remove(obj);
            GameObject gameObject = obj as GameObject;
            if (gameObject != null)
            {
                foreach (Component component in gameObject.components.ToList())
                {
                    Destroy(component);
                }
            }

            Component asComponent = obj as Component;
            if (asComponent != null)
            {
                asComponent.gameObject.components.Remove(asComponent);
            }
        }

        /// <summary>
        /// Copies the object and its components; fields that point at the original's components
        /// point at the copies, as in the engine.
        /// </summary>
        public static T Instantiate<T>(T original) where T : Object
        {
            GameObject source = original as GameObject;
            // Only a GameObject can be copied here; any other original leaves source null and
            // throws. Unity also clones a Component, copies child objects and appends "(Clone)" to
            // the name, while this copy keeps the original's name and has no children.
            GameObject copy = new GameObject(source.name);
            var map = new Dictionary<Component, Component> { { source.transform, copy.transform } };
            foreach (Component component in source.components.Where(c => !(c is Transform)))
            {
                Component clone = (Component)component.MemberwiseClone();
                clone.gameObject = copy;
                Live.Add(clone);
                copy.components.Add(clone);
                map[component] = clone;
            }

            foreach (Component clone in map.Values)
            {
                foreach (FieldInfo field in clone.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    Component target = field.GetValue(clone) as Component;
                    if (target != null && map.ContainsKey(target))
                    {
                        field.SetValue(clone, map[target]);
                    }
                }
            }

            return copy as T;
        }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            return Live.OfType<T>().ToArray();
        }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = ReferenceEquals(a, null) || a.destroyed;
            bool bNull = ReferenceEquals(b, null) || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) { return !(a == b); }

        public static implicit operator bool(Object obj) { return obj != null; }

        public override bool Equals(object other) { return ReferenceEquals(this, other); }

        public override int GetHashCode() { return base.GetHashCode(); }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name = "GameObject")
        {
            this.name = name;
            AddComponent<Transform>();
        }

        public Transform transform { get { return GetComponent<Transform>(); } }

        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T();
            component.gameObject = this;
            component.name = name;
            components.Add(component);
            return component;
        }

        public T GetComponent<T>() where T : Component
        {
            return components.OfType<T>().FirstOrDefault();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }

        public T GetComponentInChildren<T>(bool includeInactive) where T : Component
        {
            // Only the component's own object is searched, since this stub keeps no child
            // hierarchy. Unity also searches the children, and GetComponentsInChildren below has
            // the same limit.
            return gameObject.GetComponent<T>();
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : Component
        {
            return gameObject.components.OfType<T>().ToArray();
        }
    }

    public class Transform : Component
    {
        public Vector3 position;

        public void Translate(float x, float y, float z)
        {
            position = new Vector3(position.x + x, position.y + y, position.z + z);
        }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    /// <summary>FrameDriver calls a live behaviour's Update and OnGUI each frame.</summary>
    public class MonoBehaviour : Behaviour
    {
    }

    public class Material : Object
    {
        public Material(string name)
        {
            this.name = name;
        }
    }

    public enum TextureFormat { ARGB32 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public TextureWrapMode wrapMode;
        public FilterMode filterMode;
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat format = TextureFormat.ARGB32, bool mipChain = false)
        {
            this.width = width;
            this.height = height;
        }

        /// <summary>
        /// The pixels are discarded and Apply does nothing, so a texture built here carries only
        /// its size. Unity stores the pixels and uploads them.
        /// </summary>
        public void SetPixels(Color[] colors) { }

        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth)
        {
            this.width = width;
            this.height = height;
        }

        public void Release() { }
    }

    public class Camera : Behaviour
    {
        public RenderTexture targetTexture;

        public void ResetAspect() { }

        public void Render() { }
    }

    public class Light : Behaviour
    {
        public Color color;
    }

    public enum AnimatorUpdateMode { Normal, UnscaledTime }
    public enum AnimationCullingType { AlwaysAnimate, BasedOnRenderers }
    public enum WrapMode { Default = 0, Once = 1, Loop = 2, PingPong = 4, ClampForever = 8 }

    public class Animator : Behaviour
    {
        public AnimatorUpdateMode updateMode;

        public void Update(float deltaTime) { }
    }

    public class AnimationClip : Object
    {
        public float length;
    }

    public class AnimationState
    {
        public AnimationClip clip;
        public string name;
        public bool enabled;
        public float weight;
        public float time;
        public WrapMode wrapMode;
    }

    public class Animation : Behaviour
    {
        private readonly List<AnimationState> states = new List<AnimationState>();
        public AnimationCullingType cullingType;

        public AnimationState this[string name]
        {
            get { return states.FirstOrDefault(s => s.name == name); }
        }

        public string playing { get; private set; }

        public void AddClip(AnimationClip clip, string newName)
        {
            if (this[newName] == null)
            {
                states.Add(new AnimationState { clip = clip, name = newName });
            }
        }

        public bool Play(string animation)
        {
            AnimationState state = this[animation];
            if (state == null)
            {
                return false;
            }

            state.enabled = true;
            state.time = 0f;
            // Unity's Play also stops the other animations in the same layer. Here other states
            // stay enabled, and only playing records the last name.
            playing = animation;
            return true;
        }

        public void Sample() { }
    }

    public class AudioClip : Object
    {
        public float length;
    }

    /// <summary>Keeps what would play; a clip that doesn't loop ends after its length of real time.</summary>
    public class AudioSource : Behaviour
    {
        private float startedAt;
        private bool started;
        public AudioClip clip;
        public float volume = 1f;
        public bool loop;

        public bool isPlaying
        {
            get { return started && clip != null && (loop || Time.unscaledTime - startedAt < clip.length); }
        }

        public void Play()
        {
            started = true;
            startedAt = Time.unscaledTime;
        }

        public void Stop() { started = false; }
    }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public class GUIContent
    {
        public string text;

        public GUIContent(string text)
        {
            this.text = text;
        }
    }

    public class GUIStyleState
    {
        public Color textColor = Color.white;
    }

    public class GUIStyle
    {
        public GUIStyleState normal = new GUIStyleState();
        public TextAnchor alignment;
        public bool wordWrap;
        /// <summary>
        /// Unity's default fontSize is 0, which uses the font's own size. Here it is 14, and
        /// CalcHeight multiplies it into every height.
        /// </summary>
        public int fontSize = 14;

        /// <summary>Wraps at an average glyph width of half the font size.</summary>
        public float CalcHeight(GUIContent content, float width)
        {
            float lineWidth = (content.text ?? string.Empty).Length * fontSize * 0.5f;
            int lineCount = wordWrap && width > 0f ? Math.Max(1, (int)Math.Ceiling(lineWidth / width)) : 1;
            return lineCount * fontSize * 1.3f;
        }
    }

    /// <summary>Records each call in FrameDriver.Drawn; Button is true when FrameDriver pressed its label.</summary>
    public static class GUI
    {
        public static Color color = Color.white;

        public static void Box(Rect position, string text) { FrameDriver.Draw("Box", position, text, null, color); }

        public static void Label(Rect position, string text, GUIStyle style)
        {
            Color c = style.normal.textColor;
            FrameDriver.Draw("Label", position, text, null, new Color(c.r * color.r, c.g * color.g, c.b * color.b, c.a * color.a), style.alignment);
        }

        public static void DrawTexture(Rect position, Texture image) { FrameDriver.Draw("Texture", position, null, image, color); }

        public static bool Button(Rect position, string text)
        {
            FrameDriver.Draw("Button", position, text, null, color);
            bool pressed = FrameDriver.pressed == text;
            if (pressed)
            {
                FrameDriver.pressed = null;
            }

            return pressed;
        }
    }

    public static class Graphics
    {
        public static void DrawTexture(Rect screenRect, Texture texture, Material mat)
        {
            FrameDriver.Draw("Texture", screenRect, mat == null ? null : mat.name, texture, GUI.color);
        }
    }

    /// <summary>One thing that GUI drew in the last frame.</summary>
    public sealed class Drawn
    {
        public string Kind;
        public Rect Rect;
        public string Text;
        public Texture Texture;
        public Color Color;
        public TextAnchor Alignment;

        public override string ToString()
        {
            return string.Format("{0} '{1}'{2} {3} at ({4:0},{5:0} {6:0}x{7:0})", Kind, Text, Texture == null ? "" : " [" + Texture.name + "]", Color, Rect.x, Rect.y, Rect.width, Rect.height);
        }
    }

    /// <summary>
    /// Not part of the engine: runs frames for the tests and the example host. Each frame advances
    /// the clocks, calls Update and then OnGUI on every live MonoBehaviour, and records what GUI drew.
    /// </summary>
    public static class FrameDriver
    {
        public static readonly List<Drawn> Drawn = new List<Drawn>();
        public static readonly List<string> Log = new List<string>();
        internal static string pressed;

        /// <summary>Presses the button with this label in the next frame.</summary>
        public static void Press(string label) { pressed = label; }

        public static void Run(float seconds = 1f / 60f)
        {
            Time.unscaledDeltaTime = seconds;
            Time.unscaledTime += seconds;
            Time.time += seconds * Time.timeScale;
            Time.fixedTime += seconds * Time.timeScale;
            Drawn.Clear();
            foreach (string method in new[] { "Update", "OnGUI" })
            {
                foreach (MonoBehaviour behaviour in Object.FindObjectsOfType<MonoBehaviour>())
                {
                    if (behaviour != null && behaviour.enabled)
                    {
                        MethodInfo info = behaviour.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                        if (info != null)
                        {
                            info.Invoke(behaviour, null);
                        }
                    }
                }
            }

            pressed = null;
        }

        /// <summary>Runs frames of a tenth of a second until this much time has passed.</summary>
        public static void Wait(float seconds)
        {
            for (float waited = 0f; waited < seconds - 1e-4f; waited += 0.1f)
            {
                Run(Math.Min(0.1f, seconds - waited));
            }
        }

        /// <summary>The audio sources that are playing, and their volume.</summary>
        public static IEnumerable<AudioSource> Playing
        {
            get { return Object.FindObjectsOfType<AudioSource>().Where(s => s.isPlaying); }
        }

        /// <summary>Destroys every object and sets the clocks back, for a fresh start.</summary>
        public static void Reset()
        {
            foreach (Object obj in Object.Live.ToList())
            {
                obj.destroyed = true;
            }

            Object.Live.Clear();
            Drawn.Clear();
            Log.Clear();
            pressed = null;
            Time.timeScale = 1f;
            Time.time = Time.fixedTime = Time.unscaledTime = 0f;
        }

        internal static void Draw(string kind, Rect rect, string text, Texture texture, Color color, TextAnchor alignment = TextAnchor.UpperLeft)
        {
            Drawn.Add(new Drawn { Kind = kind, Rect = rect, Text = text, Texture = texture, Color = color, Alignment = alignment });
        }
    }
}
