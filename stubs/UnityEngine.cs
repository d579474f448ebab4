// Stand-in for the Unity engine: a small object model, the value types, and the Time, Screen, Input,
// audio, texture, GUI, camera and canvas members that the plug-in calls. The host sets Time, Screen,
// Input and AudioSettings.dspTime; AudioSource and GUI print what they would play or draw.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

#pragma warning disable CS0660, CS0661, IDE1006
namespace UnityEngine
{
    public readonly record struct EntityId(int Value);

    public class Object
    {
        private static readonly List<Object> Live = new();
        private static int _lastId;
        private EntityId _id;
        private bool _destroyed;

        public Object() => Register(this);
        public string name { get; set; } = "";

        public EntityId GetEntityId() => _id;

        /// <summary>A destroyed object equals null, as in Unity.</summary>
        public static bool operator ==(Object? a, Object? b) =>
            a is null || a._destroyed ? b is null || b._destroyed : ReferenceEquals(a, b);
        public static bool operator !=(Object? a, Object? b) => !(a == b);

        /// <summary>
        /// This does nothing here. Unity keeps the object alive across scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        /// <summary>Destroys at once: a GameObject with its children and components, calling OnDestroy.</summary>
        public static void Destroy(Object target)
        {
            // Unity instead destroys at the end of the current frame, so the object stays usable
            // until then.
            if (target == null) return;
            if (target is GameObject gameObject)
            {
                foreach (var child in gameObject.transform.Children.ToList()) Destroy(child.gameObject);
                gameObject.transform.SetParent(null);
                foreach (var component in Enumerable.Reverse(gameObject.Components.ToList())) Destroy(component);
            }
            else if (target is Component component)
            {
                component.Invoke("OnDestroy");
                component.gameObject.Components.Remove(component);
            }
            target._destroyed = true;
            Live.Remove(target);
        }

        /// <summary>
        /// worldPositionStays is ignored here and the copies get no Awake, unlike Unity.
        /// </summary>
        public static GameObject Instantiate(GameObject original, Transform parent, bool worldPositionStays) =>
            original.Copy(parent);

        internal static T[] FindAll<T>() => Live.OfType<T>().ToArray();

        internal virtual Object Copy()
        {
            var copy = (Object)MemberwiseClone();
            Register(copy);
            return copy;
        }

        private static void Register(Object target)
        {
            target._id = new EntityId(++_lastId);
            Live.Add(target);
        }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.FindAll<T>();
    }

    public readonly struct Scene
    {
        /// <summary>
        /// This is always true here, even for the default Scene that GameObject.scene returns. In
        /// Unity a default Scene is not valid.
        /// </summary>
        public bool IsValid() => true;
    }

    public sealed class GameObject : Object
    {
        internal List<Component> Components = new();
        private bool _activeSelf = true;

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            AddComponent(components.Contains(typeof(RectTransform)) ? typeof(RectTransform) : typeof(Transform));
            foreach (var type in components.Where(type => !typeof(Transform).IsAssignableFrom(type))) AddComponent(type);
        }

        public Transform transform => (Transform)Components[0];
        public Scene scene => default;
        public bool activeInHierarchy => _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// No OnEnable or OnDisable runs here, unlike Unity.
        /// </summary>
        public void SetActive(bool value) => _activeSelf = value;
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault()!;
        public T[] GetComponents<T>() => Components.OfType<T>().ToArray();

        public T[] GetComponentsInChildren<T>(bool includeInactive) =>
            (includeInactive || activeInHierarchy ? GetComponents<T>() : [])
                .Concat(transform.Children.SelectMany(child => child.gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray();

        /// <summary>Calls the named method on every MonoBehaviour of this object that has one.</summary>
        public void SendMessage(string methodName)
        {
            // A method that is missing is skipped silently, whereas Unity's SendMessage logs an
            // error by default when no receiver has it.
            foreach (var behaviour in GetComponents<MonoBehaviour>()) behaviour.Invoke(methodName);
        }

        private Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true)!;
            component.gameObject = this;
            Components.Add(component);
            // Only Awake runs on adding here. Unity would also call OnEnable on an active object.
            component.Invoke("Awake");
            return component;
        }

        internal GameObject Copy(Transform? parent)
        {
            var copy = (GameObject)base.Copy();
            copy.name = name + "(Clone)";
            copy.Components = Components.Select(component => (Component)component.Copy()).ToList();
            foreach (var component in copy.Components) component.gameObject = copy;
            copy.transform.SetParent(parent);
            foreach (var child in transform.Children) child.gameObject.Copy(copy.transform);
            return copy;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; } = null!;
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);

        public T? GetComponentInParent<T>(bool includeInactive) where T : class =>
            GetComponent<T>() ?? transform.parent?.GetComponentInParent<T>(includeInactive);

        internal void Invoke(string methodName) =>
            GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes)?.Invoke(this, null);
    }

    public class Transform : Component
    {
        internal List<Transform> Children = new();
        public Transform? parent { get; private set; }
        /// <summary>
        /// This is a plain stored value, so moving a parent does not move its children, unlike
        /// Unity's world position.
        /// </summary>
        public Vector3 position { get; set; }
        public Quaternion localRotation { get; set; }
        public Vector3 localScale { get; set; } = new(1f, 1f, 1f);

        public void SetParent(Transform? newParent)
        {
            parent?.Children.Remove(this);
            parent = newParent;
            newParent?.Children.Add(this);
        }

        internal override Object Copy()
        {
            var copy = (Transform)base.Copy();
            copy.Children = new();
            copy.parent = null;
            return copy;
        }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 pivot { get; set; }
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; }
        /// <summary>
        /// Only the pivot and sizeDelta count here. Unity's rect also adds the anchor span of the
        /// parent's size.
        /// </summary>
        public Rect rect => new(-pivot.x * sizeDelta.x, -pivot.y * sizeDelta.y, sizeDelta.x, sizeDelta.y);
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => this != null && enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour { }

    public struct Vector2(float x, float y)
    {
        public float x = x, y = y;
        public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.x + b.x, a.y + b.y);
        public static Vector2 operator *(Vector2 a, float d) => new(a.x * d, a.y * d);
        public static Vector2 operator *(float d, Vector2 a) => a * d;
        public override readonly string ToString() => $"({x:0.#}, {y:0.#})";
    }

    public struct Vector3(float x, float y, float z)
    {
        public float x = x, y = y, z = z;
        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator /(Vector3 a, float d) => new(a.x / d, a.y / d, a.z / d);
        public static float Distance(Vector3 a, Vector3 b) => MathF.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y) + (a.z - b.z) * (a.z - b.z));
        public override readonly string ToString() => $"({x:0.#}, {y:0.#}, {z:0.#})";
    }

    public struct Quaternion
    {
        public static Quaternion identity => default;
    }

    public struct Color(float r, float g, float b, float a = 1f)
    {
        public float r = r, g = g, b = b, a = a;
        public static Color white => new(1f, 1f, 1f);
        public override readonly string ToString() => $"RGBA({r:0.##}, {g:0.##}, {b:0.##}, {a:0.##})";
    }

    public struct Rect(float x, float y, float width, float height)
    {
        public float x = x, y = y, width = width, height = height;
        public readonly Vector2 center => new(x + width / 2f, y + height / 2f);
        public override readonly string ToString() => $"(x:{x:0.#}, y:{y:0.#}, width:{width:0.#}, height:{height:0.#})";
    }

    public static class Mathf
    {
        public static float Clamp01(float value) => Math.Clamp(value, 0f, 1f);
    }

    public static class Time
    {
        public static float time { get; set; }
        public static int frameCount { get; set; }
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public enum KeyCode { None = 0, G = 103 }

    public static class Input
    {
        /// <summary>The keys that went down on this frame.</summary>
        public static HashSet<KeyCode> KeysDown { get; } = new();
        public static bool GetKeyDown(KeyCode key) => KeysDown.Contains(key);
    }

    public static class AudioSettings
    {
        public static double dspTime { get; set; }
    }

    public sealed class AudioClip : Object
    {
        private float[] _samples = [];
        private int _frames, _frequency;

        public float length => (float)_frames / _frequency;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new() { name = name, _frames = lengthSamples, _frequency = frequency, _samples = new float[lengthSamples * channels] };

        public bool SetData(float[] data, int offsetSamples)
        {
            Array.Copy(data, 0, _samples, offsetSamples, Math.Min(data.Length, _samples.Length - offsetSamples));
            return true;
        }
    }

    /// <summary>PlayOneShot prints the clip, its volume and which of its object's sources plays it.</summary>
    public sealed class AudioSource : Behaviour
    {
        public bool playOnAwake { get; set; } = true;
        public bool loop { get; set; }
        public float spatialBlend { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public int priority { get; set; } = 128;
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;

        public void PlayOneShot(AudioClip clip, float volumeScale) =>
            Console.WriteLine($"[Audio] {clip.name} volume {volumeScale * volume:0.##} source {Array.IndexOf(gameObject.GetComponents<AudioSource>(), this)}");
    }

    public class Texture : Object
    {
        public int width { get; internal set; }
        public int height { get; internal set; }
    }

    public sealed class Texture2D : Texture
    {
        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
        }
    }

    public static class ImageConversion
    {
        private static readonly byte[] PngSignature = [137, 80, 78, 71, 13, 10, 26, 10];

        /// <summary>Takes a PNG's size from its IHDR chunk; anything else is refused.</summary>
        public static bool LoadImage(this Texture2D texture, byte[] data)
        {
            // Unity's LoadImage also reads JPG and decodes the pixels, while this reads only the
            // PNG size.
            if (data.Length < 24 || !data.AsSpan(0, 8).SequenceEqual(PngSignature)) return false;
            texture.width = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(16));
            texture.height = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(20));
            return true;
        }
    }

    /// <summary>Prints each draw with the current GUI.color.</summary>
    public static class GUI
    {
        public static Color color { get; set; } = Color.white;
        public static void DrawTexture(Rect position, Texture image) => Console.WriteLine($"[GUI] texture {image.name} {position} {color}");
        public static void Label(Rect position, string text) => Console.WriteLine($"[GUI] label \"{text}\" {position} {color}");
    }

    /// <summary>Looks along +z from its position; one world unit is 100 pixels.</summary>
    public sealed class Camera : Behaviour
    {
        /// <summary>
        /// Any active, enabled camera is returned here. Unity takes the first enabled camera tagged
        /// MainCamera.
        /// </summary>
        public static Camera? main => Object.FindAll<Camera>().FirstOrDefault(camera => camera.isActiveAndEnabled);

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            var offset = position - transform.position;
            return new(Screen.width / 2f + offset.x * 100f, Screen.height / 2f + offset.y * 100f, offset.z);
        }
    }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    [Flags]
    public enum AdditionalCanvasShaderChannels { None = 0 }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public Camera? worldCamera { get; set; }
        public float planeDistance { get; set; } = 100f;
        public bool pixelPerfect { get; set; }
        public AdditionalCanvasShaderChannels additionalShaderChannels { get; set; }
        public int targetDisplay { get; set; }
        public bool overrideSorting { get; set; }
        public int sortingLayerID { get; set; }
        public int sortingOrder { get; set; }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
    }

    /// <summary>
    /// Find never gives null here, whereas Unity returns null for a shader it cannot find.
    /// </summary>
    public sealed class Shader : Object
    {
        /// <summary>The loaded shader of that name, made when none is.</summary>
        public static Shader Find(string name) =>
            Object.FindAll<Shader>().FirstOrDefault(shader => shader.name == name) ?? new Shader { name = name };
    }

    public sealed class Material(Shader shader) : Object
    {
        public Shader shader { get; set; } = shader;
    }
}

namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        public Color color { get; set; } = Color.white;
        public Material? material { get; set; }
        public bool raycastTarget { get; set; } = true;
    }

    public sealed class Image : Graphic { }

    public sealed class RawImage : Graphic { }
}

namespace TMPro
{
    public sealed class TextMeshProUGUI : UnityEngine.UI.Graphic { }
}
