/*
 * Stands in for the Unity engine (UnityEngine, UnityEngine.SceneManagement): objects and their
 * lifetime, game objects and components, the time, keys, focus and cursor that the host sets each
 * frame, the maths and colour types, textures and sprites, and per-renderer colour overrides.
 * Nothing is rendered.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum HideFlags { None = 0, DontUnloadUnusedAsset = 32 }

    /// <summary>
    /// Every object is listed from its creation until Destroy, so the Find methods see it; a
    /// destroyed object compares equal to null, as in Unity.
    /// </summary>
    public class Object : Il2CppObjectBase
    {
        private static readonly List<Object> Live = new List<Object>();
        private bool _destroyed;

        public Object()
        {
            Live.Add(this);
        }

        public string name { get; set; }
        public HideFlags hideFlags { get; set; }

        /// <summary>A member-by-member copy, listed as a new object.</summary>
        public static T Instantiate<T>(T original) where T : Object
        {
            T copy = (T)original.MemberwiseClone();
            Live.Add(copy);
            return copy;
        }

        /// <summary>Destroying a game object destroys its components too.</summary>
        public static void Destroy(Object obj)
        {
            if (obj == null) return;
            obj._destroyed = true;
            Live.Remove(obj);
            if (obj is GameObject go) foreach (Component c in go.Components) Destroy(c);
        }

        /// <summary>Live objects of type T, leaving out components of inactive game objects.</summary>
        public static T[] FindObjectsOfType<T>() where T : Object
        {
            return Live.OfType<T>().Where(o => !(o is Component c) || c.gameObject.activeSelf).ToArray();
        }

        public static T FindObjectOfType<T>() where T : Object
        {
            return FindObjectsOfType<T>().FirstOrDefault();
        }

        internal static T[] All<T>() where T : Object
        {
            return Live.OfType<T>().ToArray();
        }

        public static bool operator ==(Object a, Object b)
        {
            if ((object)a == null || a._destroyed) return (object)b == null || b._destroyed;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        public override bool Equals(object other)
        {
            return ReferenceEquals(this, other);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }

    public static class Resources
    {
        /// <summary>Every live object of type T, inactive ones included.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            return Object.All<T>();
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();

        /// <summary>Made in the given scene; one made without a scene is an asset, like a prefab.</summary>
        public GameObject(string name, Scene scene = default)
        {
            this.name = name;
            this.scene = scene;
            transform = AddComponent<Transform>();
        }

        public Transform transform { get; }
        public Scene scene { get; }
        public bool activeSelf { get; private set; } = true;

        public void SetActive(bool value)
        {
            activeSelf = value;
        }

        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T { gameObject = this };
            Components.Add(component);
            return component;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        /// <summary>The stand-in keeps no hierarchy, so these are the game object's own components.</summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : Component
        {
            return gameObject.Components.OfType<T>().ToArray();
        }
    }

    public class MonoBehaviour : Component
    {
    }

    public sealed class Transform : Component
    {
        public Vector3 position { get; set; }
    }

    /// <summary>Unscaled seconds since the start; the host advances it each frame.</summary>
    public static class Time
    {
        public static float unscaledTime { get; set; }
    }

    public static class Input
    {
        /// <summary>Keys that went down this frame; the host fills and clears it.</summary>
        public static readonly HashSet<KeyCode> Pressed = new HashSet<KeyCode>();

        public static bool GetKeyDown(KeyCode key)
        {
            return Pressed.Contains(key);
        }
    }

    public static class Application
    {
        public static bool isFocused { get; set; } = true;
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; }
    }

    public enum KeyCode
    {
        None,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15
    }

    public static class Mathf
    {
        public static int RoundToInt(float f)
        {
            return (int)Math.Round(f);
        }

        public static float Min(float a, float b)
        {
            return a < b ? a : b;
        }
    }

    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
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

        public static Vector3 zero => new Vector3(0f, 0f, 0f);

        public static float Distance(Vector3 a, Vector3 b)
        {
            float dx = a.x - b.x, dy = a.y - b.y, dz = a.z - b.z;
            return (float)Math.Sqrt(dx * dx + dy * dy + dz * dz);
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

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "RGBA({0:F3}, {1:F3}, {2:F3}, {3:F3})", r, g, b, a);
        }
    }

    public struct Color32
    {
        public byte r, g, b, a;

        public Color32(byte r, byte g, byte b, byte a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }
    }

    public enum TextureFormat { RGBA32 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear }

    /// <summary>Keeps its pixels, row 0 at the bottom.</summary>
    public sealed class Texture2D : Object
    {
        private Color32[] _pixels;

        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            _pixels = new Color32[width * height];
        }

        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; }

        public void SetPixels32(Color32[] colors)
        {
            _pixels = (Color32[])colors.Clone();
        }

        public Color32[] GetPixels32()
        {
            return (Color32[])_pixels.Clone();
        }

        /// <summary>Uploads the pixels to the graphics card; there is none here.</summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            return new Sprite { texture = texture };
        }
    }

    public static class Shader
    {
        private static readonly Dictionary<string, int> Ids = new Dictionary<string, int>();

        /// <summary>One id per property name, the same on every call.</summary>
        public static int PropertyToID(string name)
        {
            if (!Ids.TryGetValue(name, out int id)) Ids[name] = id = Ids.Count + 1;
            return id;
        }
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<int, Color> Colors = new Dictionary<int, Color>();

        public void SetColor(int nameID, Color value)
        {
            Colors[nameID] = value;
        }

        /// <summary>The colour set under that id, or transparent black.</summary>
        public Color GetColor(int nameID)
        {
            return Colors.TryGetValue(nameID, out Color c) ? c : default;
        }
    }

    public sealed class Material : Object
    {
    }

    /// <summary>Keeps the colour overrides that a property block last set on it.</summary>
    public sealed class Renderer : Component
    {
        private readonly Dictionary<int, Color> _overrides = new Dictionary<int, Color>();

        public Material sharedMaterial { get; set; }

        public void GetPropertyBlock(MaterialPropertyBlock properties)
        {
            properties.Colors.Clear();
            foreach (KeyValuePair<int, Color> pair in _overrides) properties.Colors[pair.Key] = pair.Value;
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            _overrides.Clear();
            foreach (KeyValuePair<int, Color> pair in properties.Colors) _overrides[pair.Key] = pair.Value;
        }
    }
}

namespace UnityEngine.SceneManagement
{
    /// <summary>A loaded scene; the default value, an asset's, is not valid.</summary>
    public readonly struct Scene
    {
        public Scene(string name)
        {
            this.name = name;
        }

        public string name { get; }

        public bool IsValid()
        {
            return name != null;
        }
    }
}
