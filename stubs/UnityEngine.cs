// Stand-in for the Unity engine, which can't be had here: a scene of components, the frames that
// call Awake, Update and OnGUI by name, sprites and textures, IMGUI that records what each frame
// draws, and a keyboard. Scene, Keyboard.Press and GUI.Click are the host's part.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public class Object
    {
        public string name { get; set; }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            return Scene.Components.OfType<T>().ToArray();
        }
    }

    public class GameObject : Object
    {
        public GameObject(string name)
        {
            this.name = name;
        }

        public Component AddComponent(Type type)
        {
            Component component = (Component)Activator.CreateInstance(type);
            component.gameObject = this;
            Scene.Components.Add(component);
            Scene.Call(component, "Awake");
            return component;
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
    }

    public class MonoBehaviour : Component
    {
    }

    /// <summary>
    /// The host's part: the components in the scene and the frames the engine runs over them.
    /// </summary>
    public static class Scene
    {
        public static readonly List<Component> Components = new List<Component>();

        public static void Clear()
        {
            Components.Clear();
            GUI.Drawn.Clear();
        }

        /// <summary>
        /// Update on every behaviour, then OnGUI; the keys and clicks queued for this frame are
        /// gone after it.
        /// </summary>
        public static void Frame()
        {
            foreach (Component component in Components.ToArray())
            {
                Call(component, "Update");
            }
            GUI.Drawn.Clear();
            foreach (Component component in Components.ToArray())
            {
                Call(component, "OnGUI");
            }
            InputSystem.Keyboard.current.pressed.Clear();
            GUI.clicked.Clear();
        }

        internal static void Call(Component component, string method)
        {
            component.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(component, null);
        }
    }

    public class Texture2D : Object
    {
        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
        }

        public int width { get; private set; }
        public int height { get; private set; }

        /// <summary>
        /// The PNG last loaded, or null while the texture is still the original.
        /// </summary>
        public byte[] data { get; private set; }

        public bool LoadImage(byte[] data)
        {
            byte[] signature = { 137, 80, 78, 71, 13, 10, 26, 10 };
            if (data == null || data.Length < 24 || !data.Take(8).SequenceEqual(signature))
            {
                return false;
            }
            this.width = BigEndian(data, 16);
            this.height = BigEndian(data, 20);
            this.data = data;
            return true;
        }

        private static int BigEndian(byte[] data, int at)
        {
            return (data[at] << 24) | (data[at + 1] << 16) | (data[at + 2] << 8) | data[at + 3];
        }
    }

    public class Sprite : Object
    {
        public Sprite(string name, Texture2D texture)
        {
            this.name = name;
            this.texture = texture;
        }

        public Texture2D texture { get; private set; }
    }

    public class SpriteRenderer : Component
    {
        private Sprite current;

        public Sprite sprite
        {
            get { return current; }
            // Not inlined, so that a patch of set_sprite runs on every assignment.
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { current = value; }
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

    public struct Vector2
    {
        public float x, y;
    }

    public class GUILayoutOption
    {
    }

    /// <summary>
    /// Immediate-mode GUI: each call is recorded in Drawn, and a button returns true on the frame
    /// for which the host clicked its label.
    /// </summary>
    public static class GUI
    {
        public delegate void WindowFunction(int id);

        public static readonly List<string> Drawn = new List<string>();

        internal static readonly HashSet<string> clicked = new HashSet<string>();

        public static void Click(string label)
        {
            clicked.Add(label);
        }

        public static Rect Window(int id, Rect rect, WindowFunction func, string title)
        {
            Drawn.Add("window: " + title);
            func(id);
            return rect;
        }

        public static void Box(Rect rect, string text)
        {
            Drawn.Add("box: " + text);
        }

        public static bool Button(Rect rect, string text)
        {
            Drawn.Add("button: " + text);
            return clicked.Contains(text);
        }

        public static void DragWindow()
        {
        }
    }

    public static class GUILayout
    {
        public static GUILayoutOption Width(float width)
        {
            return new GUILayoutOption();
        }

        public static GUILayoutOption Height(float height)
        {
            return new GUILayoutOption();
        }

        public static Vector2 BeginScrollView(Vector2 position, params GUILayoutOption[] options)
        {
            return position;
        }

        public static void EndScrollView()
        {
        }

        public static void BeginHorizontal()
        {
        }

        public static void EndHorizontal()
        {
        }

        public static bool Button(string text, params GUILayoutOption[] options)
        {
            return GUI.Button(new Rect(), text);
        }

        public static void Label(string text, params GUILayoutOption[] options)
        {
            GUI.Drawn.Add("label: " + text);
        }
    }
}

namespace UnityEngine.UI
{
    public class Image : Component
    {
        public Sprite sprite { get; set; }
    }
}

namespace UnityEngine.UIElements
{
    public class VisualElement
    {
    }
}

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        G
    }

    public class KeyControl
    {
        public bool wasPressedThisFrame { get; internal set; }
    }

    /// <summary>
    /// A key pressed by the host counts as pressed on the next frame only.
    /// </summary>
    public class Keyboard
    {
        public static readonly Keyboard current = new Keyboard();

        internal readonly HashSet<Key> pressed = new HashSet<Key>();

        public void Press(Key key)
        {
            pressed.Add(key);
        }

        public KeyControl this[Key key]
        {
            get { return new KeyControl { wasPressedThisFrame = pressed.Contains(key) }; }
        }
    }
}
